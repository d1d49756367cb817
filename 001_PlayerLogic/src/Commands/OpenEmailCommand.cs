using System.Diagnostics;
using NLog;
using Cyvovel.Infra;
using Cyvovel.Infra.Data.Enums;
using Cyvovel.Infra.Log;
using TelraVan.Player;

namespace PlayerLogic.Commands;

/// <summary>
/// Opens a new e-mail to To with Subject and Body in the system's default mail program (a mailto: link).
/// </summary>
public class OpenEmailCommand : BaseCommand
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    public override async Task<InstructionExecutePluginResult> Execute(CommandParams commandParams, CancellationToken token)
    {
        if (commandParams is not OpenEmailCommandParams cmdParams || cmdParams.HasInvalidParameters)
        {
            return InstructionExecutePluginResult.BuildErrorResult("Invalid OpenEmail command parameters", ErrorCodes.InvalidArgument);
        }

        TokenUtils.ThrowIfCancellationRequested(token);

        var mailto = $"mailto:{Uri.EscapeDataString(cmdParams.To)}" +
                     $"?subject={Uri.EscapeDataString(cmdParams.Subject)}&body={Uri.EscapeDataString(cmdParams.Body)}";
        try
        {
            using var process = Process.Start(new ProcessStartInfo(mailto) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Logger.Error(ex, LogCyvovelContext.Player, "Error opening e-mail");
            return InstructionExecutePluginResult.BuildErrorResult("Error opening e-mail", ErrorCodes.CommandFailedExecution);
        }

        return await Task.FromResult(new InstructionExecutePluginResult(InstructionRunStatus.Passed));
    }
}
