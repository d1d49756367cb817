using TelraVan.Interfaces.Player;
using TelraVan.Player;
using TelraVan.Player.PlayableScript;

namespace PlayerLogic.Commands
{
    public interface ICommandsFactory
    {
        Task<InstructionExecutePluginResult> ExecuteCommand(
            IPlayParameters playParameters,
            PlayableScriptCommandInstruction instruction,
            InstructionConfiguration instructionCfg,
            CancellationToken token);
    }
}
