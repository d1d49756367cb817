using PlayerLogic.Commands;
using TelraVan.Interfaces.Player;
using TelraVan.Player;
using TelraVan.Player.PlayableScript;

namespace PlayScript;

/// <summary>
/// Plays command instructions through the commands factory, with the run's parameters. A command
/// instruction that assigns to a parameter hands its actual value to that parameter.
/// </summary>
public class CommandPlayerPlugin : PlayerPlugin
{
    private readonly ICommandsFactory commandsFactory;
    private readonly IPlayParameters playParameters;

    public CommandPlayerPlugin(ICommandsFactory commandsFactory, IPlayParameters playParameters)
    {
        this.commandsFactory = commandsFactory;
        this.playParameters = playParameters;
    }

    public override async Task<InstructionExecutePluginResult> Execute(PlayableScriptBaseInstruction instruction, InstructionConfiguration instructionCfg, CancellationToken token, List<ParameterDetails> parameters = null)
    {
        var result = await commandsFactory.ExecuteCommand(playParameters, (PlayableScriptCommandInstruction)instruction, instructionCfg, token);
        if (instruction.IsAssignToParameter)
        {
            result.AssignParameterValue = result.ActualValue;
        }

        return result;
    }
}
