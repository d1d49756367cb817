/*
 * Saucer game object held as a value type with plain backing fields for position, velocity, size
 * and the direction and hit flags. Because it is a struct, each copy taken from elsewhere changes
 * independently of the stored one.
 */
namespace PlayerLogic
{
	public struct Saucer : GameObject
	{
		private int x;		// im Bereich -512...511
		private int y;		// im Bereich -384...383
		private int size;
		private bool hasDirection;
		private bool isHit;
		private double dx, dy;

		#region Properties

		public int Size {
			get { return size; }
			set { size = value; }
		}

		public int X {
			get { return x; }
			set { x = value; }
		}

		public int Y {
			get { return y; }
			set { y = value; }
		}

		public bool HasDirection {
			get { return hasDirection; }
			set { hasDirection = value; }
		}

		public bool IsHit {
			get { return isHit; }
			set { isHit = value; }
		}

		public double DX {
			get { return dx; }
			set { dx = value; }
		}

		public double DY {
			get { return dy; }
			set { dy = value; }
		}

		public double Radius {
			// Only a size of exactly 14 gives radius 8; every other size, including 0, gives 16.
			get { return size == 14 ? 8 : 16; }
		}

		#endregion
	}
}
