/*
 * Kinds of bubble bonus, Default first at 0, then four deletion kinds.
 */
namespace BubblePop.GameModel {
public enum BubbleBonus
{
	Default,
	DeleteColor,
	DeleteRadius,
	DeleteRow,
	DeleteColumn,
}
}
