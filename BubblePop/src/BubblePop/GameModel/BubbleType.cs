/*
 * Bubble colours valued 1 to 8, with None at 0 for no bubble.
 */
namespace BubblePop.GameModel
{
    public enum BubbleType
    {
        None=0,

        Blue=1,
        Green=2,
        Red=3,
        Violet=4,

        White=5,
        Yellow=6,
        LightBlue=7,
        Orange=8
    }

}
