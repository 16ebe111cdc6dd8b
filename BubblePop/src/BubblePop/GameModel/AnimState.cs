/*
 * Stages of an end-of-game animation, valued 0 to 3 in order.
 */
namespace BubblePop.GameModel {

	public enum AnimState
	{
		ShowScore,
		ShowBumpersAndMissions,
		ShowHighScores,
		Done
	}
}
