/*
 * Contract for playing a web system-message instruction through a supplied automation integrator,
 * returning a web instruction result.
 */
using TelraVan.Player;
using TelraVan.Player.PlayableScript;

namespace PlayerLogic.Interfaces.WebPlayer;

public interface IWebSystemMessageInstructionPlayer
{
    Task<WebInstructionPlayerResult> Play(PlayableScriptWebSystemMessageInstruction webInstruction,
        IWebAutomationIntegrator webAutomationIntegrator, InstructionConfiguration instructionConfiguration, CancellationToken token);
}
