using Cyvovel.Infra;
using Cyvovel.Infra.Data.Enums;
using Cyvovel.Infra.Utils.win;
using TelraVan.Player;

namespace PlayerLogic.Commands;

/// <summary>
/// Shows Message in a window titled Title and waits for the user. A message box only needs OK; a
/// confirm dialog passes on OK and fails on Cancel.
/// </summary>
public class PopupCommand : BaseCommand
{
    public override async Task<InstructionExecutePluginResult> Execute(CommandParams commandParams, CancellationToken token)
    {
        if (commandParams is not PopupCommandParams cmdParams || cmdParams.HasInvalidParameters)
        {
            return InstructionExecutePluginResult.BuildErrorResult("Invalid popup command parameters", ErrorCodes.InvalidArgument);
        }

        TokenUtils.ThrowIfCancellationRequested(token);

        var buttons = cmdParams.Type == PopupType.ConfirmDialog ? Win32Api.MB_OKCANCEL : Win32Api.MB_OK;
        var answer = Win32Api.MessageBox(IntPtr.Zero, cmdParams.Message, cmdParams.Title, buttons | Win32Api.MB_TOPMOST);

        TokenUtils.ThrowIfCancellationRequested(token);

        var result = cmdParams.Type == PopupType.ConfirmDialog
            ? InstructionExecutePluginResult.BuildResult(answer == Win32Api.IDOK, "The dialog was not confirmed", ErrorCodes.Failure)
            : new InstructionExecutePluginResult(InstructionRunStatus.Passed);
        return await Task.FromResult(result);
    }
}
