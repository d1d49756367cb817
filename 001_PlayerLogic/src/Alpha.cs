/*
 * Builds the per-frame control byte for the ship from the shared GameStatus. It scans the
 * asteroids for the cheapest target, counted in frames to hit plus turning cost, and for the
 * soonest collision threat, which replaces that target. A live saucer then replaces the aim again.
 * The final aim sets the rotation bits, fire is set on alternate frames, and hyperspace is
 * requested when something is too close. It also writes target and intercept points back into
 * GameStatus.
 */
using System;

namespace PlayerLogic
{
	[Behaviour("Alpha")]
	public class Alpha : Behaviour
	{
		private int tick;
		private int fav_x, fav_y;
		/// <summary>
		/// After a frame that fires, the next frame always clears this without testing, so the fire
		/// bit is set at most every other frame.
		/// </summary>
		private bool hasFired = false;

		public override byte AnalyzeFrame(GameStatus game, int frameFactor, FeedbackTarget feedback) {
			byte result = 0;
			// minfinal is the smallest surface gap (centre distance minus radius) over asteroids
			// and saucer; mindist is the lowest frame cost seen so far.
			int minfinal = int.MaxValue, mindist = minfinal;
			int objectsLefttoFire = -1, angleToFireX = 0, angleToFireY = 0, angleToFireZ = 0;
			int relX, relY;
			int temp;
			double currentDdist;
			int radiusship;
			double angle;
			int nextCollisionObject = -1;
			double closestCollisionDistance = Double.MaxValue;

			if (!game.hasShip) return result;

			// testen auf kollisionen
			for (int i = 0; i < game.numAsteroids; ++i) {
				// Asteroids that have a direction and are already hit are ignored entirely.
				if (game.asteroids[i].HasDirection && game.asteroids[i].IsHit) continue;
				 
				// fuer jeden asteroid
				relX = Utility.normalizeX(game.asteroids[i].X - game.shipX);
				relY = Utility.normalizeY(game.asteroids[i].Y - game.shipY);
				// Surface gap, rounded: relX 30, relY 40 gives distance 50, and radius 16 leaves
				// (int)(50.5 - 16) = 34.
				radiusship = (int)(Math.Sqrt(relX * (double)relX + relY * (double)relY) +0.5 - game.asteroids[i].Radius);
				if (radiusship < minfinal) minfinal = radiusship;		// distanz speichern
				// feuern
				Utility.InterceptCorrection2(game, relX, relY, game.asteroids[i].DX, game.asteroids[i].DY, out relX, out relY, out angleToFireZ);
				
				// The lead point can cross a screen edge, so it is wrapped back into -512..511 and
				// -384..383.
				relX = Utility.normalizeX(relX);
				relY = Utility.normalizeY(relY);

				// Frame cost of a shot: flight distance to the surface at bullet speed plus 2
				// frames, rounded.
				radiusship = (int)((Math.Sqrt(relX * (double)relX + relY * (double)relY) - game.asteroids[i].Radius) / GameStatus.BULLETSPEED + 2 + 0.5);       // 2 frames verzögerung durch aufnehmen des knopfdrucks, vefrehung des schuffs
				// Only targets costing under 72 frames are candidates.
				if (radiusship < 72) {      // nur wenn innerhalb entfernungsvektor
					// testen ob vorhandene sicht reicht
					angle = Utility.AngleBetween(relX, relY, game.shipAX, game.shipAY) / Utility.PI128;
					// The angle is in 256-steps-per-turn units, and every 3 units add one frame,
					// so 12 units off costs 4 more frames.
					radiusship += (int)Math.Abs(angle) / 3; // in frames umrechnen

					if (radiusship < mindist) {
						mindist = radiusship;
						objectsLefttoFire = i;
						angleToFireX = relX;			// relativ zu unserem schiff
						angleToFireY = relY;
						fav_x = relX;
						fav_y = relY;
					}
				}

				// Tests the lead-corrected position, not the current one, against a radius of 27
				// plus the asteroid's own radius; -1 means no crossing.
				currentDdist = Utility.CalculateNextCollisionDistance(relX, relY, game.asteroids[i].DX, game.asteroids[i].DY, 0, 0, 27 + game.asteroids[i].Radius);
				if (currentDdist >= 0 && currentDdist < 180) {
					if (currentDdist < closestCollisionDistance) {
						closestCollisionDistance = currentDdist;
						nextCollisionObject = i;
					}
				}
			}
			// The soonest threat within 180 replaces the cheapest target, and its lead is
			// recomputed from its current position.
			if (nextCollisionObject >= 0) {
				angleToFireX = Utility.normalizeX(game.asteroids[nextCollisionObject].X - game.shipX);
				angleToFireY = Utility.normalizeY(game.asteroids[nextCollisionObject].Y - game.shipY);
				Utility.InterceptCorrection2(game, angleToFireX, angleToFireY, game.asteroids[nextCollisionObject].DX, game.asteroids[nextCollisionObject].DY, out angleToFireX, out angleToFireY, out angleToFireZ);

				angleToFireX = Utility.normalizeX(angleToFireX);
				angleToFireY = Utility.normalizeY(angleToFireY);

				objectsLefttoFire = nextCollisionObject;
			}

			// recalculate
			if (objectsLefttoFire >= 0 && game.asteroids[objectsLefttoFire].HasDirection) {
				game.targetX = game.asteroids[objectsLefttoFire].X; game.targetY = game.asteroids[objectsLefttoFire].Y;
				game.interceptX = game.shipX + angleToFireX; game.interceptY = game.shipY + angleToFireY;
			}

			if (game.hasSaucer && !game.saucer.IsHit) {
				angleToFireX = Utility.normalizeX(game.saucer.X - game.shipX);
				angleToFireY = Utility.normalizeY(game.saucer.Y - game.shipY);
				temp = (int)(Math.Sqrt(angleToFireX * (double)angleToFireX + angleToFireY * (double)angleToFireY) + 0.5);
				temp -= (int)(game.saucer.Radius);
				if (temp < minfinal) minfinal = temp;
					angleToFireX = Utility.normalizeX(game.saucer.X - game.shipX);
					angleToFireY = Utility.normalizeY(game.saucer.Y - game.shipY);
					// Lead is applied only when hadSaucer is set; otherwise the aim is the
					// saucer's current position.
					if (game.hadSaucer) Utility.InterceptCorrection2(game, angleToFireX, angleToFireY, game.saucer.DX, game.saucer.DY, out angleToFireX, out angleToFireY, out angleToFireZ);
				game.targetX = game.saucer.X; game.targetY = game.saucer.Y;
				game.interceptX = game.shipX + angleToFireX; game.interceptY = game.shipY + angleToFireY;
				objectsLefttoFire = -1;
			}


			// winkel zum ziel für naechstes frame ausrechnen
			game.framesToFire = (int) game.frameNumber;
			angle = Utility.AngleBetween(angleToFireX, angleToFireY, game.shipEX, game.shipEY) / Utility.PI128;
			// Turn only when 3 or more units off. The sign of the cross product gives the side,
			// and a positive value sets 16.
			if (angle >= 3) {
				if (game.shipEX * angleToFireY - game.shipEY * angleToFireX > 0) result |= 16;	// links herum
				else result |= 8;
			}

			if (!hasFired) {
				if (game.WillHitSomething()) {
					result |= 2;
					hasFired = true;
				}
			} else hasFired = false;

			// A gap under 27 or a critical bullet sets bit 1, with reason code "CBL" for a bullet,
			// else "MDR".
			if (minfinal < 27 || game.hasCriticalBullet) {
				result |= 1;
				feedback.HyperSpaceReason = game.hasCriticalBullet ? "CBL" : "MDR";
			}
			return result;
		}
	}
}
