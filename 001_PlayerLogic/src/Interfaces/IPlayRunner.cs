using TelraVan.Player;
using TelraVan.Player.PlayableScript;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PlayerLogic.Interfaces
{
	/// <summary>
	/// Handles running plugins before and after a script run
	/// </summary>
	public interface IPlayRunner
	{
		/// <summary>
		/// Execute instruction
		/// </summary>
        /// <param name="instruction">The instruction to execute</param>
		/// <param name="instructionConfiguration">The instruction configuration</param>
		/// <param name="skipPreExecuteWork">Idenfity if PreExecute work should be skipped, skipping in screnshot command</param>
		Task<InstructionExecutePluginResult> Execute(PlayableScriptBaseInstruction instruction, InstructionConfiguration instructionConfiguration, CancellationToken token, bool skipPreExecuteWork = false, List<ParameterDetails>? parameters = null);

		/// <summary>
		/// Execute pre-Script steps for each plugin
		/// </summary>
		/// <param name="pluginTypes">Array of plugins to run pre script workload for</param>
		void PreScript(HashSet<PlayableScriptPluginType> pluginTypes, object data, int instructionNumber);

		/// <summary>
		/// Execute init step for each plugin
		/// </summary>
		/// <param name="pluginTypes">Plugins to run init for</param>
		Task Init(HashSet<PlayableScriptPluginType> pluginTypes, CancellationToken token);

		/// <summary>
		/// Execute post-Script steps for each plugin
		/// </summary>
		/// <param name="pluginTypes">Plugins to run post script</param>
		void PostScript(HashSet<PlayableScriptPluginType> pluginTypes);

		/// <summary>
		/// Execute post-Step steps for each plugin
		/// </summary>
		/// <param name="step">Step to run post-step for</param>
		void PostStep(PlayableScriptStep step);

		/// <summary>
		/// Execute pre-Activity steps for each plugin
		/// </summary>
		/// <param name="step">Step to run pre-activity for</param>
		void PreActivity(PlayableScriptStep step);

		/// <summary>
		/// Execute pre-Expected steps for each plugin
		/// </summary>
		/// <param name="step">Step to run pre-expected for</param>
		void PreExpected(PlayableScriptStep step);
	}
}
