// Stand-in for the Mercury Particle Engine's SpriteBatch renderer (ProjectMercury.Renderers).
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ProjectMercury.Renderers
{
    public static class SpriteBatchRenderer
    {
        /// <summary>
        /// Draws every live particle of the effects in one additive batch with the given transform.
        /// The batch must not be begun.
        /// </summary>
        public static void RenderEffects(SpriteBatch batch, IEnumerable<ParticleEffect> effects, Matrix transform)
        {
            batch.Begin(SpriteSortMode.Deferred, BlendState.Additive, null, null, null, null, transform);
            foreach (var effect in effects)
            {
                foreach (var emitter in effect.Emitters)
                {
                    // An emitter has no texture until the game loads its content.
                    if (emitter.ParticleTexture == null)
                        continue;
                    var origin = new Vector2(emitter.ParticleTexture.Width, emitter.ParticleTexture.Height) / 2;
                    foreach (var particle in emitter.Particles)
                        batch.Draw(emitter.ParticleTexture, particle.Position, null, emitter.ReleaseColour * emitter.Opacity(particle),
                            0, origin, particle.Scale, SpriteEffects.None, 0);
                }
            }
            batch.End();
        }
    }
}
