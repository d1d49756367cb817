using TelraVan.Player.PlayableScript;

namespace PlayerLogic.Interfaces.PlayerPlugins
{
	/// <summary>
	/// Calculates which plugin should play the instruction
	/// </summary>
	public interface IPluginTypeCalculator
	{
		/// <summary>
		/// Calculates which plugin should play the instruction
		/// </summary>
		PlayableScriptPluginType Calculate(PlayableScriptBaseInstruction instruction);
	}
}
