/*
 * Chooses how much of a script a run plays, from the whole script (0) down to a single instruction
 * (3).
 */
using System.ComponentModel;

namespace PlayerLogic.DataTypes
{
	/// <summary>
	/// What to play
	/// </summary>
	public enum PlayMode
	{
		[Description("Script")]
		SCRIPT = 0,

		[Description("Section")]
		SECTION = 1,

		[Description("Step")]
		STEP = 2,

		[Description("Instruction")]
		INSTRUCTION = 3
	}
}
