/*
 * Declares the hooks a player plugin receives during a script run: before the script, init,
 * resume, execute, after the script, and the pre-activity, pre-expected and post-step hooks around
 * each step.
 */
using TelraVan.Player;
using TelraVan.Player.PlayableScript;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PlayerLogic.Interfaces.PlayerPlugins
{
	/// <summary>
	/// Player plugins interface
	/// </summary>
	public interface IPlayerPlugin
	{
		void PreScript(object data, int instructionNumber);

		Task Init(CancellationToken token);

		void PreResumeScript();

		/// <summary>
		/// Execute is the only hook that returns a result; Init returns a plain Task and the other
		/// hooks return nothing.
		/// </summary>
		Task<InstructionExecutePluginResult> Execute(PlayableScriptBaseInstruction instruction, InstructionConfiguration instructionCfg, CancellationToken token, List<ParameterDetails>? parameters = null);

		void PostScript();

		void PreActivity(PlayableScriptStep step);

		void PreExpected(PlayableScriptStep step);

		void PostStep(PlayableScriptStep step);

		void PreExecuteForTheFirstTimeInStepActivity(PlayableScriptBaseInstruction instruction);

		void PreExecuteForTheFirstTimeInStepExpected(PlayableScriptBaseInstruction instruction);
	}
}
