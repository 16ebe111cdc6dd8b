/*
 * A drawable image looked up by name through AssetHelper, with position, scale, rotation, tint and
 * opacity. It also holds a list of effects that are stepped on each Update. AddAction binds an
 * effect to the sprite before adding it, and ClearAction marks every effect ended and then drops
 * them all. Draw does nothing while Visible is false.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using BubblePop.Utils.Actions;
using Salad;

namespace BubblePop.Utils
{
    public class Sprite
    {
        public String Name;
        public Vector2 Position;
        public Vector2 Scale = Vector2.One;
        public Vector2 Origin;
        public float Rotation;
        public Color Color = Color.White;
        public Rectangle? SourceRectangle = null;
        public float Opacity = 1f;
        public SpriteEffects SpriteEffect;
        public bool Visible = true;

        public List<BaseEffect> Effects = new List<BaseEffect>();

        public Sprite(String name)
        {
            Name = name;
        }

        public virtual void Update(TimeSpan gameTime)
        {
            foreach (BaseEffect effect in Effects)
            {
                effect.Step(gameTime);
            }
        }

        public virtual void Draw(SaladSpriteBatch batch)
        {
            if (Visible)
                batch.Draw(AssetHelper.GetTexture(Name), Position, SourceRectangle, Color * Opacity, Rotation, Origin, Scale, SpriteEffect, 0);
        }

        public void AddAction(BaseEffect effect)
        {
            // The target is bound before the effect joins the list, so its first Step already has
            // the sprite.
            effect.InitializeTarget(this);
            Effects.Add(effect);
        }

        public void ClearAction()
        {
            foreach (BaseEffect effect in Effects)
            {
                // Each effect is flagged as ended before the list is emptied, so any code still
                // holding an effect sees that it stopped.
                effect.IsEnd = true;
            }

            Effects.Clear();
        }

        /// <summary>
        /// Sets the origin to the middle of the texture
        /// </summary>
        public void SetCenter()
        {
            Origin.X = AssetHelper.GetTexture(Name).Width / 2;
            // Uses integer division, as the Bubble constructor does.
            Origin.Y = AssetHelper.GetTexture(Name).Height / 2;
        }

    }
}
