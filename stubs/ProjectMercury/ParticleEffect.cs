// Stand-in for the Mercury Particle Engine (ProjectMercury): an effect is a list of emitters that
// are triggered and updated together.
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using ProjectMercury.Emitters;

namespace ProjectMercury
{
    public class ParticleEffect
    {
        public List<Emitter> Emitters = new List<Emitter>();

        public int ActiveParticlesCount
        {
            get { return Emitters.Sum(e => e.ActiveParticlesCount); }
        }

        public void Trigger(Vector2 position)
        {
            foreach (var emitter in Emitters)
                emitter.Trigger(position);
        }

        public void Update(float seconds)
        {
            foreach (var emitter in Emitters)
                emitter.Update(seconds);
        }

        /// <summary>
        /// A copy with the same settings and no particles, so each user can change its emitters.
        /// </summary>
        public ParticleEffect DeepCopy()
        {
            return new ParticleEffect { Emitters = Emitters.Select(e => e.DeepCopy()).ToList() };
        }
    }
}
