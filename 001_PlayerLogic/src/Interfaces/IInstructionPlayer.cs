/*
 * Plays one script instruction to a completed run result, or executes it under a given
 * configuration and returns the plugin result.
 */
using TelraVan.Player;
using TelraVan.Player.PlayableScript;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PlayerLogic.DataTypes;

namespace PlayerLogic.Interfaces
{
	/// <summary>
	/// Plays a Cyvovel Script Instruction
	/// </summary>
	public interface IInstructionPlayer
	{
		Task<InstructionRunCompletedResult> Play(PlayableScriptBaseInstruction instruction, CancellationToken token);

		/// <summary>
		/// skipPreExecuteWork and parameters are optional; callers that leave them out get false
		/// and null.
		/// </summary>
		Task<InstructionExecutePluginResult> Execute(PlayableScriptBaseInstruction instruction,
			InstructionConfiguration instructionConfiguration, CancellationToken token, bool skipPreExecuteWork = false,
			List<ParameterDetails>? parameters = null);
	}
}
