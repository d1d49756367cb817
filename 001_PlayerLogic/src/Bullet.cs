/*
 * One shot seen in a frame, as a mutable value: position, per-frame velocity, a saucer flag, a
 * danger flag and a life counter. Setting IsHit has no effect, and its radius is fixed at 1.
 */
namespace PlayerLogic
{
	public struct Bullet : GameObject
	{
		int x, y;
		bool hasDirection;
		public bool IsDangerous;
		public bool FromSaucer;
		public int LifeCounter;
		double dx;
		double dy;

		/// <summary>
		/// Counts down from 70, so a counter of 50 leaves 20 frames and a counter of 70 or more
		/// leaves 0.
		/// </summary>
		public int FramesLeft { get { return LifeCounter<70 ? 70-LifeCounter : 0; } }
		public int X { get { return x; } set { x = value; } }
		public int Y { get { return y; } set { y = value; } }
		public bool HasDirection { get { return hasDirection; } set { hasDirection = value; } }
		public bool IsHit { get { return false; } set {  } }
		public double DX { get { return dx; } set { dx = value; } }
		public double DY { get { return dy; } set { dy = value; } }
		public double Radius { get { return 1; } }
	}
}
