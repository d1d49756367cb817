/*
 * Sink through which behaviours report hyperspace reasons, views, exit and debug lines.
 */
namespace PlayerLogic
{
	public interface FeedbackTarget
	{
		string HyperSpaceReason {
			set;
		}
		void UpdateView(GameStatus game);
		void AcknowledgeExit();


		void DrawDebugLine(double x1, double y1, double x2, double y2);
	}
}
