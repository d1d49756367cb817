/*
 * Plays a cookie web instruction through the given web automation integrator and returns a web
 * instruction result.
 */
using TelraVan.Player;
using TelraVan.Player.PlayableScript;

namespace PlayerLogic.Interfaces.WebPlayer
{
	/// <summary>
	/// Handles cookie actions
	/// </summary>
	public interface ICookieInstructionPlayer
	{		
		WebInstructionPlayerResult Play(PlayableScriptWebInstruction webInstruction, IWebAutomationIntegrator webAutomationIntegrator);
	}
}
