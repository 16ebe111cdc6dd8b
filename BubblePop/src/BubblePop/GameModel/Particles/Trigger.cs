using Microsoft.Xna.Framework;
using ProjectMercury;

namespace BubblePop.GameModel.Particles
{
    /// <summary>
    /// Fires its effect instance at Position every update while SelfTermTime (seconds) is above 0.
    /// Setting SelfTermTime to 0 stops it; the particles already out live on until they fade.
    /// </summary>
    public class Trigger
    {
        public Vector3 Position;
        public float SelfTermTime;
        public EffectInstance Parent;
    }

    /// <summary>
    /// One trigger's own copy of a named effect.
    /// </summary>
    public class EffectInstance
    {
        public ParticleEffect ParticleEffect;
    }
}
