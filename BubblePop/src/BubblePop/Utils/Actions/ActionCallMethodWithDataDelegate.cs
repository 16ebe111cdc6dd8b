/*
 * Callback signature taking the sender and one data object, returning nothing.
 */
namespace BubblePop.Utils.Actions
{
    public delegate void ActionCallMethodWithDataDelegate(object sender, object data);
}
