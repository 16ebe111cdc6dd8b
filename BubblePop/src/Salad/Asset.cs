namespace Salad
{
    // Kind of content an asset name refers to
    public enum AssetType { Texture, Font, BMFont, SoundEffect, Song }

    // One entry of a game's load list: a named content item, or a load step run in its turn
    public class Asset
    {

        public string Name;
        public AssetType Type;
        public LoadType LoadType;

        // Set for a load step, which has no name
        public AssetLoad Load;

        public Asset(string name, AssetType type, LoadType loadType = LoadType.Normal)
        {
            Name = name;
            Type = type;
            LoadType = loadType;
        }

        public Asset(AssetLoad load)
        {
            Load = load;
        }

    }
}
