using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Media;

namespace Salad
{
    // Loads a game's assets a piece at a time (PreLoad first, then the list in order) and hands them out by name
    public static class AssetHelper
    {

        // Instances per sound effect, so a sound can overlap itself
        const int SOUND_INSTANCES = 3;

        static SaladGame game;
        static ContentManager content;
        static Dictionary<string, Asset> assets;
        static Dictionary<string, object> loaded;
        static Queue<Asset> queue;
        static int queueSize;

        public static void Initialize(SaladGame game, ContentManager content, List<Asset> assets)
        {
            AssetHelper.game = game;
            AssetHelper.content = content;
            AssetHelper.assets = new Dictionary<string, Asset>();
            foreach (Asset a in assets.Where(a => a.Load == null))
                AssetHelper.assets[a.Name] = a;
            loaded = new Dictionary<string, object>();
            // Load steps have LoadType Normal, so they keep their place among the Normal items
            queue = new Queue<Asset>(assets.Where(a => a.Load == null && a.LoadType == LoadType.PreLoad)
                .Concat(assets.Where(a => a.Load != null || a.LoadType == LoadType.Normal)));
            queueSize = queue.Count;
        }

        // PreLoad items are queued first, so they are done once the next item is not one
        public static bool DoneFirstLoad
        {
            get { return queue.Count == 0 || queue.Peek().Load != null || queue.Peek().LoadType != LoadType.PreLoad; }
        }

        public static bool Loaded { get { return queue.Count == 0; } }

        public static float PercentLoaded
        {
            get { return queueSize == 0 ? 100f : 100f * (queueSize - queue.Count) / queueSize; }
        }

        // Loads the next queued item; true when nothing is left
        public static bool LoadOne()
        {
            if (queue.Count > 0)
            {
                Asset a = queue.Peek();
                if (a.Load != null)
                    a.Load(game, content);
                else
                    Get<object>(a.Name, a.Type);
                // Dequeued only after loading, so Loaded stays false while the last step runs
                queue.Dequeue();
            }
            return queue.Count == 0;
        }

        // Loads an asset now; names not in the list are textures
        public static void Demand(string name)
        {
            Asset a;
            Get<object>(name, assets.TryGetValue(name, out a) ? a.Type : AssetType.Texture);
        }

        public static Texture2D GetTexture(string name) { return Get<Texture2D>(name, AssetType.Texture); }

        public static SpriteFont GetFont(string name) { return Get<SpriteFont>(name, AssetType.Font); }

        public static BMFont GetBMFont(string name) { return Get<BMFont>(name, AssetType.BMFont); }

        public static Song GetSong(string name) { return Get<Song>(name, AssetType.Song); }

        // Instance i of a sound effect's pool, or null past its end
        public static SoundEffectInstance GetSoundEffectInstance(string name, int i)
        {
            SoundEffectInstance[] pool = Get<SoundEffectInstance[]>(name, AssetType.SoundEffect);
            return i < pool.Length ? pool[i] : null;
        }

        // Anything not loaded yet is loaded on the spot
        static T Get<T>(string name, AssetType type) where T : class
        {
            object value;
            if (!loaded.TryGetValue(name, out value))
            {
                value = Load(name, type);
                loaded[name] = value;
            }
            return value as T;
        }

        static object Load(string name, AssetType type)
        {
            switch (type)
            {
                case AssetType.Font:
                    return content.Load<SpriteFont>(name);
                case AssetType.BMFont:
                    return new BMFont(content, name);
                case AssetType.SoundEffect:
                    // No .xnb is built for sounds, so the .wav is read directly
                    using (var stream = TitleContainer.OpenStream(content.RootDirectory + "/" + name + ".wav"))
                    {
                        SoundEffect effect = SoundEffect.FromStream(stream);
                        return Enumerable.Range(0, SOUND_INSTANCES).Select(i => effect.CreateInstance()).ToArray();
                    }
                case AssetType.Song:
                    // An absolute path, since a relative one is read from the working directory
                    return Song.FromUri(name, new Uri(System.IO.Path.Combine(AppContext.BaseDirectory, content.RootDirectory, name + ".ogg")));
                default:
                    return content.Load<Texture2D>(name);
            }
        }

    }
}
