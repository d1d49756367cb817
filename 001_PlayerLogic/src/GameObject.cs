/*
 * Shared shape of screen objects: position, velocity, radius, direction and hit flags.
 */
namespace PlayerLogic
{
	public interface GameObject
	{
		int X { get; set; }
		int Y { get; set; }

		bool HasDirection { get; set; }
		bool IsHit { get; set; }

		double DX { get; set; }
		double DY { get; set; }
		double Radius { get; }
	}
}
