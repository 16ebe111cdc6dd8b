/*
 * Horizontal text alignments; TextSprite sends every value except Center through fitted drawing.
 */
namespace Salad
{
    public enum FontMode
    {
        LeftJustify,
        RightJustify,
        Center
    }

}
