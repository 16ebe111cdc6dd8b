/*
 * Button states: clickable and non-clickable versions of normal, grey, highlighted and invisible.
 */
namespace Salad
{
	public enum GameButtonState
	{
		ClickableNormal = 0,
		ClickableGrey,
		ClickableHighlighted,
		ClickableInvisible,
		NonClickableNormal,
		NonClickableGrey,
		NonClickableHighlighted,
		NonClickableInvisible
	}
}
