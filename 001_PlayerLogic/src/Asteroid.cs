/*
 * One asteroid seen in a frame, as a mutable value: position, shape type, size code, per-frame
 * velocity, whether that velocity is known, and a hit flag.
 */
using System;

namespace PlayerLogic
{
	public struct Asteroid : GameObject
	{
		int x, y;
		int type;
		int size;
		bool hasDirection;
		bool isHit;
		double dx;
		double dy;
		public int Size { get { return size; } set { size = value; } }
		public int Type { get { return type; } set { type = value; } }
		public int X { get { return x; } set { x = value; } }
		public int Y { get { return y; } set { y = value; } }
		public bool HasDirection { get { return hasDirection; } set { hasDirection = value; } }
		public bool IsHit { get { return isHit; } set { isHit = value; } }
		public double DX { get { return dx; } set { dx = value; } }
		public double DY { get { return dy; } set { dy = value; } }
		/// <summary>
		/// Size code 0 gives radius 33, code 15 gives 18, and any other code gives 10.5.
		/// </summary>
		public double Radius { get { return Size==0 ? 33 : (Size==15 ? 18 : 10.5); } }
	}
}
