using Cyvovel.Infra;
using Cyvovel.Infra.Data.Enums;
using TelraVan.Player;

namespace PlayerLogic.Commands;

/// <summary>
/// Opens Url in the system's default browser.
/// </summary>
public class OpenUrlCommand : BaseCommand
{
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

        return await Task.FromResult(OpenInDefaultProgram(uri.AbsoluteUri, "Error opening URL") ?? new InstructionExecutePluginResult(InstructionRunStatus.Passed));
    }
}
