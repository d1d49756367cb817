using Cyvovel.Infra;
using Cyvovel.Infra.Data.Enums;
using TelraVan.Player;

namespace PlayerLogic.Commands;

/// <summary>
/// Opens a new e-mail to To with Subject and Body in the system's default mail program (a mailto: link).
/// </summary>
public class OpenEmailCommand : BaseCommand
{
    public override async Task<InstructionExecutePluginResult> Execute(CommandParams commandParams, CancellationToken token)
    {
        if (commandParams is not OpenEmailCommandParams cmdParams || cmdParams.HasInvalidParameters)
        {
            return InstructionExecutePluginResult.BuildErrorResult("Invalid OpenEmail command parameters", ErrorCodes.InvalidArgument);
        }

        TokenUtils.ThrowIfCancellationRequested(token);

        var mailto = $"mailto:{Uri.EscapeDataString(cmdParams.To)}" +
                     $"?subject={Uri.EscapeDataString(cmdParams.Subject)}&body={Uri.EscapeDataString(cmdParams.Body)}";
        return await Task.FromResult(OpenInDefaultProgram(mailto, "Error opening e-mail") ?? new InstructionExecutePluginResult(InstructionRunStatus.Passed));
    }
}
