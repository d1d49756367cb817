/*
 * A diagnostic behaviour that appends the ship's rotation vector and the angle derived from it to
 * a log file each frame. It logs them beside an angle predicted from the frame number and presses
 * right on odd frames only.
 */
using System;
using System.IO;

namespace PlayerLogic
{
	[Behaviour("Checker")]
	public class Checker : Behaviour
	{
		StreamWriter file;

		public Checker ()
		{
			file = new StreamWriter("astro_checker.log", true);
			file.AutoFlush = true;
			file.WriteLine("New Instance at {0}", DateTime.Now.ToString("yyyyMMdd-HHmm"));
		}


		public override byte AnalyzeFrame (GameStatus game, int frameFactor, FeedbackTarget feedback)
		{
			// The arguments are in reverse order compared with Atan2(y, x), and the loop lifts
			// negative results into the range 0 to 360.
			double angle = Math.Atan2( game.shipRX, game.shipRY ) * 180 / Math.PI - 90;
			while(angle<0)
				angle += 360;
			// The last value assumes 3 units of turn per frame since frame 2, with 256 units to a
			// full circle.
			file.WriteLine("Frame {0}: ShipRotation: {1:F3} / {2:F3} / {3:F1}° / {4:F1}°", game.frameNumber, game.shipRX, game.shipRY, angle, 360 * (((game.frameNumber-2) * 3) & 255) / 256.0);
			if((game.frameNumber&1) == 0)
				return 0;
			return KEY_RIGHT;
		}
	}
}
