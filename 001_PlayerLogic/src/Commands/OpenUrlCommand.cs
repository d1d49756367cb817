using System.Diagnostics;
using NLog;
using Cyvovel.Infra;
using Cyvovel.Infra.Data.Enums;
using Cyvovel.Infra.Log;
using TelraVan.Player;

namespace PlayerLogic.Commands;

/// <summary>
/// Opens Url in the system's default browser.
/// </summary>
public class OpenUrlCommand : BaseCommand
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    public override async Task<InstructionExecutePluginResult> Execute(CommandParams commandParams, CancellationToken token)
    {
        if (commandParams is not OpenUrlCommandParams cmdParams || cmdParams.HasInvalidParameters)
        {
            return InstructionExecutePluginResult.BuildErrorResult("Invalid OpenUrl command parameters", ErrorCodes.InvalidArgument);
        }

        TokenUtils.ThrowIfCancellationRequested(token);

        if (!Uri.TryCreate(cmdParams.Url, UriKind.Absolute, out var uri))
        {
            return InstructionExecutePluginResult.BuildErrorResult($"'{cmdParams.Url}' is not a valid URL", ErrorCodes.InvalidArgument);
        }

        try
        {
            using var process = Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Logger.Error(ex, LogCyvovelContext.Player, $"Error opening URL {uri}");
            return InstructionExecutePluginResult.BuildErrorResult("Error opening URL", ErrorCodes.CommandFailedExecution);
        }

        return await Task.FromResult(new InstructionExecutePluginResult(InstructionRunStatus.Passed));
    }
}
