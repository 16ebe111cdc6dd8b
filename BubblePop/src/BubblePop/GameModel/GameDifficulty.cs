/*
 * Three difficulty levels, Easy to Hard, valued 0 to 2.
 */
namespace BubblePop.GameModel {

	public enum GameDifficulty
	{
		Easy, 
		Normal, 
		Hard
	}
}
