using System;

namespace PlayerLogic
{
	public class Utility
	{
		private static int nextId = 0;
		public static int GetNewID() {
			return ++nextId;
		}

		public const double PI180 = 0.017453292519943295;	// (2*Pi)/360 -- Winkel in Bogenmaß umwandeln
		public const double PI128 = 0.02454369260617026;	// (2*Pi)/256 -- return des ship.angle in Bogenmaß

		/// <summary>
		/// C# % keeps the sign of a, so a negative remainder is shifted up by m. For example, -3
		/// mod 8 gives 5. m must be positive.
		/// </summary>
		public static int modulus(int a, int m){
			int result = a % m;
			if (result < 0) return result + m;
			else return result;
		}

		/// <summary>
		/// Wraps onto the 1024-wide playfield in -512...511. For example, 600 becomes -424.
		/// </summary>
		public static int normalizeX(int x) {
			while (x < -512) x += 1024;
			while (x > 511) x -= 1024;
			return x;
		}

		public static double normalizeX(double x) {
			while (x < -512) x += 1024;
			while (x > 511) x -= 1024;
			return x;
		}

		/// <summary>
		/// Wraps onto the 768-high playfield in -384...383. For example, 400 becomes -368.
		/// </summary>
		public static int normalizeY(int y) {
			while (y < -384) y += 768;
			while (y > 383) y -= 768;
			return y;
		}

		public static double normalizeY(double y) {
			while (y < -384) y += 768;
			while (y > 383) y -= 768;
			return y;
		}

		public static double Length(double dx, double dy) {
			return Math.Sqrt(dx * dx + dy * dy);
		}

		public static double Distance(double x1, double y1, double x2, double y2) {
			return Math.Sqrt((x1-x2) * (x1-x2) + (y1-y2) * (y1-y2));
		}

		/// <summary>
		/// Aus den Geschwindigkeits-Vektoren wird der Winkel berechnet.
		/// Rückgabebereich: -270...90
		/// </summary>
		public static double AngleFromVect(double dx, double dy) {
			// The arguments are swapped against the usual Atan2(y, x). For (1, 0) this gives 90 -
			// 90 = 0.
			return (Math.Atan2(dx, dy)) * 180 / Math.PI - 90;
		}

		/// <summary>
		/// One turn is 256 steps, counted clockwise. Angle 64 gives a = 270°, so dx = 0 and dy =
		/// -1.
		/// </summary>
		public static void DirectionFromAngleByte(byte angle, out double dx, out double dy) {
			double a = (256 - angle) * 360.0 / 256 * Math.PI / 180;
			dx = Math.Cos(a);
			dy = Math.Sin(a);
		}

		/// <summary>
		/// Prüft, ob der übergebenen Punkt (relativ zum Nullpunkt) innerhalb des übergebenen rhombischen Bereichs liegt.
		/// </summary>
		public static bool IsInside(double x, double y, double radius) {
			// The halving cancels out. Each axis must be within radius, and |x| + |y| within 1.5 *
			// radius. With radius 16, (16, 8) is inside.
			return Math.Abs(x) / 2 <= radius / 2 && Math.Abs(y) / 2 <= radius / 2 && Math.Abs(x) / 2 + Math.Abs(y) / 2 <= radius * 3 / 4;
		}

		/// <summary>
		/// returns the angle between the value pairs in rad
		/// </summary>
		public static double AngleBetween(double x1, double y1, double x2, double y2) {
			// Result lies in 0...π. A zero-length vector divides by zero and yields NaN.
			return Math.Acos((x1 * x2 + y1 * y2) / (Length(x1, y1) * Length(x2, y2)));
		}

		/// <param name="x1">Relative X-Position von Obj1</param>
		/// <param name="y1">Relative Y-Position von Obj1</param>
		/// <param name="dx1">Relativer X-Vektor von Obj1</param>
		/// <param name="dy1">Relativer Y-Vektor von Obj1</param>
		/// <param name="x2">Relative X-Position von Obj2</param>
		/// <param name="y2">Relative Y-Position von Obj2</param>
		/// <param name="dx2">Relativer X-Vektor von Obj2</param>
		/// <param name="dy2">Relativer Y-Vektor von Obj2</param>
		/// <param name="dist">Abstand der Objekte zum Zeitpunkt der größten Annäherung</param>
		/// <returns>Frame bis zum nächsten Abstand</returns>
		public static int NearestDistance(double x1, double y1, double dx1, double dy1, double x2, double y2, double dx2, double dy2, out double dist) {
			dist = 0; int rv = 0;
			double a = (dx1 - dx2) * (dx1 - dx2) + (dy1 - dy2) * (dy1 - dy2);			// wenn 0 dann parallel 
			// Returns -1 if the relative speed is near zero or the closest approach lies in the
			// past. Otherwise t is rounded to whole frames.
			if (a < 0.001) return -1;													// Vektoren sind parallel
			double t = -((dx1 - dx2) * (x1 - x2) + (dy1 - dy2) * (y1 - y2)) / a;
			if (t < 0) return -1;
			t = (int)(t + 0.5);															// runden

			dist = Utility.Distance(x1 + dx1 * t, y1 + dy1 * t, x2 + dx2 * t, y2 + dy2 * t);			// distanz zum schnittpunkt
			rv = (int)t;
			return rv;
		}

		public static void InterceptCorrection(
			GameStatus game,
			int targetX,							// target X,Y are normalized relative to our ship!
			int targetY,
			double targetSpeedX,
			double targetSpeedY,
			out int hitPointX,						// returned are normalized relative to our ship!
			out int hitPointY,
			out int frames
		) {
			// frames is the target's travel time to the hit point minus the shot's flight time at
			// 8 units per frame.
			double hitTime = CalcOptimalHitTime(game, targetX, targetY, targetSpeedX, targetSpeedY);

			hitPointX = targetX + (int)(targetSpeedX * hitTime);
			hitPointY = targetY + (int)(targetSpeedY * hitTime);

			double t = Utility.Distance(targetX, targetY, hitPointX, hitPointY) / Utility.Length(targetSpeedX, targetSpeedY);
			double f = Utility.Length(hitPointX, hitPointY) / GameStatus.BULLETSPEED;
			frames = (int)(t - f + 0.5);
		}

		public static void InterceptCorrection2(
			GameStatus game,
			int targetX,							// target X,Y are normalized relative to our ship!
			int targetY,
			double targetSpeedX,
			double targetSpeedY,
			out int hitPointX,						// returned are normalized relative to our ship!
			out int hitPointY,
			out int frames
			) {
			double hitX = targetX;
			double hitY = targetY;
			double deltaT = 2;
			int iter;

			// Fixed-point iteration that refines the flight time from the latest hit point, at 8
			// units per frame plus latenz. A resting target at (80, 0) with latenz 0 gives deltaT
			// = 10.
			for (iter = 0; iter < 5; iter++) {
				deltaT = Math.Sqrt(hitX * hitX + hitY * hitY) / GameStatus.BULLETSPEED + game.latenz;
				hitX = targetX + targetSpeedX * deltaT;
				hitY = targetY + targetSpeedY * deltaT;
			}

			hitPointX = (int)(hitX + 0.5);
			hitPointY = (int)(hitY + 0.5);
			frames = (int)(deltaT + 0.1);
		}

		public static double CalcOptimalHitTime(GameStatus game, int px, int py, double dx, double dy) {
			// lsg quadratische gleichung
			double x = px;
			double vx = dx;
			double y = py;
			double vy = dy;
			double c1 = game.shipAX * GameStatus.BULLETSPEED + game.shipDX;
			double c2 = game.shipAY * GameStatus.BULLETSPEED + game.shipDY;
			//          x^2 + vx^2*t^2 - c^2*t^2 + 2(x*VX + y*VY)*t + y^2 + VY^2 * t^2 = 0
			// = (2(x*VX + y*VY))^2 - 4(VX^2 + VY^2 - C1^2 - C2^2)(x^2+y^2)
			// = -2x*VX - 2y*VY -/+ sqrt((2(x*VX + y*VY))^2 - 4(VX^2 + VY^2 - C1^2 - C2^2)(x^2+y^2)) / 2(VX^2 + VY^2 - C1^2 - C2^2)


			double sqrtOrig = (2 * x * vx + 2 * y * vy) * (2 * x * vx + 2 * y * vy) - 4 * (vx * vx + vy * vy - c1 * c1 - c2 * c2) * (x * x + y * y);

			// A negative discriminant makes Sqrt return NaN, and a NaN t1 fails the test below.
			double t1 = (-2 * x * vx - 2 * y * vy - Math.Sqrt(sqrtOrig)) / (2 * (vx * vx + vy * vy - c1 * c1 - c2 * c2));
			double t2 = (-2 * x * vx - 2 * y * vy + Math.Sqrt(sqrtOrig)) / (2 * (vx * vx + vy * vy - c1 * c1 - c2 * c2));

			// Takes t1 when it is non-negative, otherwise t2, even if t2 is negative or NaN.
			if (t1 >= 0) return t1;
			else return t2;
		}

		public static int CalcOptimalFireTime(GameStatus game, double tx, double ty, double tdx, double tdy, double bdx, double bdy) {
			double min = 1048576.0;
			int frame = 0, optimum = 0;
			double comp;

			// Steps the target forward as long as its distance to the shot line keeps shrinking.
			// It stops at the first frame that is no closer.
			while (true) {
				comp = PointToLineDistance(0, 0, bdx, bdy, tx, ty);
				if (comp >= min) break;
				min = comp;
				tx += tdx;
				ty += tdy;
				frame++;
			}

			double l = Utility.Length(tx, ty) / GameStatus.BULLETSPEED + 0.5;
			int shipFrames = (int)l;

			// Only fires if the path passes within 8 units and the target arrives later than the
			// shot would.
			if (min < 8 && frame > shipFrames) {
				optimum = frame - shipFrames;
			}
			return optimum;
		}

		public static double CalculateNextCollisionDistance(double objectX, double objectY, double objectDX, double objectDY, double pointX, double pointY, double criticalDist) {
			double dist = -1.0, minDist = 36000;
			double temp;
			double newX, newY;

			// Tests the object and its eight wrapped copies, offset by ±1024 and ±768.
			for (int smoothingX = -1; smoothingX < 2; smoothingX++) {
				for (int smoothingY = -1; smoothingY < 2; smoothingY++) {
					newX = objectX + smoothingX * 1024;
					newY = objectY + smoothingY * 768;
					temp = Utility.PointToLineDistance(newX, newY, newX + objectDX, newY + objectDY, pointX, pointY);
					if (temp < criticalDist) {
						double t = (Utility.Distance(newX, newY, pointX, pointY) / Utility.Length(objectDX, objectDY));
						// Keeps the copy with the shortest travel time among those whose infinite
						// path line passes within criticalDist.
						if (t < minDist) { minDist = t; dist = temp; }
					}
				}
			}
			// -1 means no copy comes close. Otherwise the result is in frames, not distance.
			if (dist < 0) return -1;

			return minDist;
		}

		public static double PointToLineDistance(double lineX0, double lineY0, double lineX1, double lineY1, double pointX, double pointY) {
			// Perpendicular distance to the infinite line. Identical line points divide by zero.
			return Math.Abs((lineX1 - lineX0) * (lineY0 - pointY) - (lineX0 - pointX) * (lineY1 - lineY0)) /
				Math.Sqrt(Math.Pow((lineX1 - lineX0), 2) + Math.Pow((lineY1 - lineY0), 2));
		}

		public static bool CalcIntersection(double x1, double y1, double x2, double y2, double x3, double y3, double x4, double y4,
		out double ix, out double iy) {
			bool boo = false;
			double n = (y4 - y3) * (x2 - x1) - (x4 - x3) * (y2 - y1);
			ix = 0; iy = 0;
			// Near-parallel lines count as a hit at the first start point when they lie within 8
			// units of each other.
			if (Math.Abs(n) < 0.00001) {
				// if parallel, then check if the lines (nearly) coincide
				// and if so, return the start point
				if (PointToLineDistance(x3, y3, x4, y4, x1, y1) < 8) {
					ix = x1;
					iy = y1;
					boo = true;
				}
			} else {
				double U = ((x4 - x3) * (y1 - y3) - (y4 - y3) * (x1 - x3)) / n;
				double V = ((x2 - x1) * (y1 - y3) - (y2 - y1) * (x1 - x3)) / n;
				// Strict bounds, so touching at an end point does not count.
				if (U > 0 && U < 1 && V > 0 && V < 1) {
					ix = x1 + U * (x2 - x1);
					iy = y1 + U * (y2 - y1);
					boo = true;
				}
			}
			return boo;
		}

		/// <summary>
		/// A range on the 256-step angle ring, both ends inclusive. It wraps when left &gt; right.
		/// </summary>
		public struct Interval
		{
			private byte left;
			private byte right;

			public Interval(byte l, byte r)
			{
				left = l; right = r;
			}

			public byte Value {
				get {
					if (left > right)
						return (byte)((left + right + 256) >> 1); 
					return (byte)((left + right) >> 1);
				}
			}

			public void Shift(int d)
			{
				// Byte addition wraps modulo 256, so negative d turns the range the other way.
				left += (byte)(d & 0xff);
				right += (byte)(d & 0xff);
			}

			public void Intersect(Interval other)
			{
				// Pulls each end inward until it falls inside other. With no overlap at all, other
				// is taken as is.
				for (; left != right; ++left)
					if (other.IsInside(left)) break;
				for (; left != right; --right)
					if (other.IsInside(right)) break;
				if (left == right && !other.IsInside(left)) {
					left = other.left; right = other.right;
				}
			}

			private bool IsInside(byte i)
			{
				if (left > right)
					return i >= left || i <= right;
				return i >= left && i <= right;
			}
		}

		private static Interval[] shipAngles = null;
		private static byte[] angleHelper = { 7, 4, 4, 4,4,4,4,4,4, 4,4,4,4,4,4,4,
										  1, 4, 4, 4,4,4,4,4,4, 4,4,4,4,4,4,4,
										  7, 4,4,4,4,4,4,4,4, 4,4,4,4,4,4,4,
										  1, 4,4,4,4,4,4,4,4, 4,4,4,4,4,4,4 };

		public static Interval AngleIntervalFromShipRotation(double rx, double ry) {
			double anglereal = Math.Atan2(rx, ry) * 180 / Math.PI - 90;
			while (anglereal < 0) anglereal += 360;
			// Rounds to one of 64 direction sectors.
			int index = (int) (anglereal / 360 * 64 + 0.5) % 64;

			if (shipAngles == null) {
				shipAngles = new Interval[64];
				// The widths sum to 256, so the 64 ranges cover the whole ring, starting 3 steps
				// before zero.
				byte start = 256 - 3;
				int index2 = 0;
				foreach (var v in angleHelper) {
					shipAngles[index2++] = new Interval(start, (byte) (start + v - 1)); // end inclusive interval !!!
					start += v;
				}
			}

			return shipAngles[index];
		}
	}
}
