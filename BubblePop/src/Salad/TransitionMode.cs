/*
 * Screen transition stages: fading and sliding in and out, plus None and a pop-in without fade.
 */
namespace Salad
{
    public enum TransitionMode
    {
        None,
        StartFadingIn,
        FadingIn,
        FadedIn,
        StartFadingOut,
        FadingOut,
        StartSlidingIn,
        SlidingIn,
        SlidIn,
        StartSlidingOut,
        SlidingOut,
        PoppedInNoFade
    }
}
