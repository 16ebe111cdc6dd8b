// Stand-in for the Mercury Particle Engine's emitters (ProjectMercury.Emitters): particles are
// released at a point (or along a line), fly off in random directions, fade out and die.
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ProjectMercury.Emitters
{
    public class Particle
    {
        public Vector2 Position;
        public Vector2 Velocity;
        public float Scale;
        public float Age;
    }

    public class Emitter
    {
        protected static readonly Random Random = new Random();

        /// <summary>Most particles alive at once; a trigger releases no more than this allows.</summary>
        public int Budget = 100;
        /// <summary>Particle lifetime in seconds; opacity fades linearly to 0 over it.</summary>
        public float Term = 1f;
        public int ReleaseQuantity = 10;
        /// <summary>Each particle's speed is random between 0 and this, in pixels a second.</summary>
        public float ReleaseSpeed = 100f;
        public Color ReleaseColour = Color.White;
        /// <summary>Each particle's scale is random between half of this and this.</summary>
        public float ReleaseScale = 1f;
        public float ReleaseOpacity = 1f;
        public Texture2D ParticleTexture;

        List<Particle> particles = new List<Particle>();

        public IList<Particle> Particles
        {
            get { return particles; }
        }

        public int ActiveParticlesCount
        {
            get { return particles.Count; }
        }

        public Emitter DeepCopy()
        {
            var copy = (Emitter)MemberwiseClone();
            copy.particles = new List<Particle>();
            return copy;
        }

        public void Trigger(Vector2 position)
        {
            for (int i = 0; i < ReleaseQuantity && particles.Count < Budget; i++)
            {
                float angle = (float)(Random.NextDouble() * MathHelper.TwoPi);
                float speed = (float)Random.NextDouble() * ReleaseSpeed;
                particles.Add(new Particle
                {
                    Position = position + ReleaseOffset(),
                    Velocity = new Vector2((float)Math.Cos(angle), (float)Math.Sin(angle)) * speed,
                    Scale = ReleaseScale * (0.5f + 0.5f * (float)Random.NextDouble()),
                });
            }
        }

        public void Update(float seconds)
        {
            for (int i = particles.Count - 1; i >= 0; i--)
            {
                var particle = particles[i];
                particle.Age += seconds;
                particle.Position += particle.Velocity * seconds;
                if (particle.Age >= Term)
                    particles.RemoveAt(i);
            }
        }

        public float Opacity(Particle particle)
        {
            return ReleaseOpacity * (1 - particle.Age / Term);
        }

        /// <summary>Where a particle starts, relative to the trigger position.</summary>
        protected virtual Vector2 ReleaseOffset()
        {
            return Vector2.Zero;
        }
    }

    /// <summary>
    /// Releases particles along a horizontal line of Length pixels centred on the trigger position.
    /// </summary>
    public class LineEmitter : Emitter
    {
        public int Length = 100;

        protected override Vector2 ReleaseOffset()
        {
            return new Vector2(((float)Random.NextDouble() - 0.5f) * Length, 0);
        }
    }
}
