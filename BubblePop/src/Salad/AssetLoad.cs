/*
 * Delegate type taking the game and its content manager, for loading assets.
 */
using Microsoft.Xna.Framework.Content;
namespace Salad
{
    public delegate void AssetLoad(SaladGame game, ContentManager content);
}
