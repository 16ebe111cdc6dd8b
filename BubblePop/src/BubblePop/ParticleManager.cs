using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Salad;

namespace BubblePop
{
    /// <summary>
    /// The main menu's star particles: small stars that twinkle and drift up around the logo.
    /// </summary>
    public class ParticleManager
    {
        public static readonly ParticleManager Instance = new ParticleManager();

        /// <summary>
        /// Star cells of the mainmenu/menustars sheet: three small ones, then two large ones
        /// (the last is the logo sparkle's cell).
        /// </summary>
        public static Rectangle[] STARS_SOURCES =
        {
            new Rectangle(0, 0, 32, 32),
            new Rectangle(32, 0, 32, 32),
            new Rectangle(64, 0, 32, 32),
            new Rectangle(0, 40, 96, 106),
            new Rectangle(0, 149, 96, 106),
        };

        private class Star
        {
            public Vector2 Position;
            public int Cell;
            public float Age, Life;
        }

        private readonly Random random = new Random();
        private readonly Star[] stars = new Star[10];

        private ParticleManager()
        {
            for (int i = 0; i < stars.Length; i++)
            {
                stars[i] = new Star();
                Respawn(stars[i]);
                // Start part way through their lives so they do not all twinkle together.
                stars[i].Age = (float)random.NextDouble() * stars[i].Life;
            }
        }

        public void Update(GameTime gameTime)
        {
            float seconds = (float)gameTime.ElapsedGameTime.TotalSeconds;
            foreach (var star in stars)
            {
                star.Age += seconds;
                star.Position.Y -= 15 * seconds;
                if (star.Age >= star.Life)
                    Respawn(star);
            }
        }

        public void Draw(SaladSpriteBatch batch)
        {
            Texture2D tex = AssetHelper.GetTexture("mainmenu/menustars");
            foreach (var star in stars)
            {
                // Brightest half way through its life, invisible at both ends.
                float glow = 1 - Math.Abs(2 * star.Age / star.Life - 1);
                Rectangle src = STARS_SOURCES[star.Cell];
                batch.Draw(tex, star.Position, src, Color.White * glow, star.Age * 2,
                    new Vector2(src.Width, src.Height) / 2, 0.4f + 0.6f * glow, SpriteEffects.None, 0);
            }
        }

        // A new star at a random spot around the logo (centred at 800, 325).
        private void Respawn(Star star)
        {
            star.Position = new Vector2(random.Next(350, 1250), random.Next(150, 500));
            star.Cell = random.Next(3);
            star.Age = 0;
            star.Life = 2 + 2 * (float)random.NextDouble();
        }
    }
}
