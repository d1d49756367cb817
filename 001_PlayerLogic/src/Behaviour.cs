/*
 * Base class for players: AnalyzeFrame returns the keys to press for one frame as an OR of these
 * flags.
 */
namespace PlayerLogic
{
	public abstract class Behaviour
	{
		protected const byte KEY_HYPERSPACE = 1;
		protected const byte KEY_FIRE = 2;
		protected const byte KEY_THRUST = 4;
		protected const byte KEY_RIGHT = 8;
		protected const byte KEY_LEFT = 16;

		public abstract byte AnalyzeFrame (GameStatus game, int frameFactor, FeedbackTarget feedback);
	}
}
