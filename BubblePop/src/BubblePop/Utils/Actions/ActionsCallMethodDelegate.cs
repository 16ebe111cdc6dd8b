/*
 * Callback signature taking only the sender; EffectCallMethod passes its sprite.
 */
namespace BubblePop.Utils.Actions
{
    public delegate void ActionsCallMethodDelegate(object sender);
}
