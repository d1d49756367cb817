using TelraVan.Player.PlayableScript;
using PlayerLogic.WebPlayer;
using WebRecorder.Common.Context;

namespace PlayerLogic.Interfaces.WebPlayer
{
	/// <summary>
	/// Captures web element
	/// </summary>
	public interface ICaptureElementInstructionPlayer
	{
		/// <summary>
		/// Plays
		/// </summary>
		CaptureElementInstructionPlayerResult Play(PlayableScriptWebInstruction webInstruction, IElementWrapper elementWrapper, RuleObject rule);
	}
}
