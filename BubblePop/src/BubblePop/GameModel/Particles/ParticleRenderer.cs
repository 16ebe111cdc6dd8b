using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using ProjectMercury;
using ProjectMercury.Emitters;
using ProjectMercury.Renderers;
using Salad;

namespace BubblePop.GameModel.Particles
{
    /// <summary>
    /// Runs the game's particle effects. Effects are defined here by name; each trigger gets its own
    /// copy, so callers may change its emitters (LineEmitter.Length).
    /// </summary>
    public class ParticleRenderer
    {
        public static readonly ParticleRenderer Instance = new ParticleRenderer();

        private readonly Dictionary<string, ParticleEffect> effects = new Dictionary<string, ParticleEffect>
        {
            // Burst when a star is earned.
            { "stardust", Effect(new Emitter { Budget = 60, Term = 1f, ReleaseQuantity = 40, ReleaseSpeed = 220, ReleaseColour = new Color(255, 230, 120), ReleaseScale = 1.5f }) },
            // Banner trails: a line as wide as the banner (the tutorial sweep sets 1200).
            { "yellowdust", Effect(new LineEmitter { Budget = 400, Term = 0.8f, ReleaseQuantity = 4, ReleaseSpeed = 60, ReleaseColour = new Color(255, 220, 80), ReleaseScale = 1f }) },
            { "pinkdust", Effect(new LineEmitter { Budget = 400, Term = 0.8f, ReleaseQuantity = 4, ReleaseSpeed = 60, ReleaseColour = new Color(255, 120, 200), ReleaseScale = 1f }) },
            // Slow glow left behind the comet as it moves.
            { "comettrail", Effect(new Emitter { Budget = 200, Term = 1.5f, ReleaseQuantity = 2, ReleaseSpeed = 20, ReleaseColour = new Color(170, 220, 255), ReleaseScale = 1.5f }) },
        };

        private readonly List<Trigger> triggers = new List<Trigger>();
        private readonly List<EffectInstance> instances = new List<EffectInstance>();

        private static ParticleEffect Effect(Emitter emitter)
        {
            var effect = new ParticleEffect();
            effect.Emitters.Add(emitter);
            return effect;
        }

        public void Initialize(SaladGame game)
        {
            ClearParticles();
        }

        public void LoadContent(ContentManager content)
        {
            var texture = content.Load<Texture2D>("particles/dot");
            foreach (var emitter in effects.Values.SelectMany(e => e.Emitters))
                emitter.ParticleTexture = texture;
        }

        public Trigger TriggerEffectInstance(Vector2 pos, string effect, float selfTermTime = 0)
        {
            var instance = new EffectInstance { ParticleEffect = effects[effect].DeepCopy() };
            var trigger = new Trigger { Position = new Vector3(pos, 0), SelfTermTime = selfTermTime, Parent = instance };
            instance.ParticleEffect.Trigger(pos);
            instances.Add(instance);
            if (selfTermTime > 0)
                triggers.Add(trigger);
            return trigger;
        }

        public void Update(GameTime gameTime)
        {
            float seconds = (float)gameTime.ElapsedGameTime.TotalSeconds;
            foreach (var trigger in triggers)
            {
                if (trigger.SelfTermTime > 0)
                    trigger.Parent.ParticleEffect.Trigger(new Vector2(trigger.Position.X, trigger.Position.Y));
                trigger.SelfTermTime -= seconds;
            }
            triggers.RemoveAll(t => t.SelfTermTime <= 0);

            foreach (var instance in instances)
                instance.ParticleEffect.Update(seconds);
            // An instance is finished when no trigger fires it and its last particle has died.
            instances.RemoveAll(i => i.ParticleEffect.ActiveParticlesCount == 0 && !triggers.Any(t => t.Parent == i));
        }

        /// <summary>
        /// Draws over what the caller drew so far: ends the caller's batch, draws the particles with
        /// the transform, then begins the batch again in the state it had.
        /// </summary>
        public void Draw(SaladSpriteBatch batch, Matrix transform)
        {
            if (instances.Count == 0)
                return;
            batch.End();
            SpriteBatchRenderer.RenderEffects(batch, instances.Select(i => i.ParticleEffect), transform);
            batch.Begin();
        }

        public void ClearParticles()
        {
            triggers.Clear();
            instances.Clear();
        }
    }
}
