/*
 * Vertical alignments, Top, Center and Bottom, valued 0 to 2.
 */
namespace Salad
{
    public enum VerticalAlign
    {
        Top,
        Center,
        Bottom
    }

}
