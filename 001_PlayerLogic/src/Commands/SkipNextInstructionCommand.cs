using Cyvovel.Infra;
using Cyvovel.Infra.Data.Enums;
using TelraVan.Player;

namespace PlayerLogic.Commands;

/// <summary>
/// Marks the script's next instruction to be skipped when Expression, evaluated to a bool before the
/// command runs, is true; otherwise the script goes on as recorded.
/// </summary>
public class SkipNextInstructionCommand : BaseCommand
{
    public override async Task<InstructionExecutePluginResult> Execute(CommandParams commandParams, CancellationToken token)
    {
        if (commandParams is not SkipNextInstructionParams cmdParams || cmdParams.HasInvalidParameters)
        {
            return InstructionExecutePluginResult.BuildErrorResult("Invalid SkipInstruction command parameters", ErrorCodes.InvalidArgument);
        }

        TokenUtils.ThrowIfCancellationRequested(token);

        return await Task.FromResult(new InstructionExecutePluginResult(InstructionRunStatus.Passed)
        {
            SkipNextInstruction = cmdParams.Expression
        });
    }
}
