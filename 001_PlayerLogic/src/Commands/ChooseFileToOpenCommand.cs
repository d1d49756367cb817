/*
 * Selects a file in a Windows file-open dialog that is already showing. Execute validates the
 * parameters and optionally waits. It then finds the dialog window by its caption and hands the
 * path to WinUtils, turning the returned success flag and message into an instruction result.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using TelraVan.Player;
using Cyvovel.Infra;
using Cyvovel.Infra.Data.Enums;
using Cyvovel.Infra.Log;
using Cyvovel.Infra.Utils.win;

namespace PlayerLogic.Commands
{
    public class ChooseFileToOpenCommand : BaseCommand
    {
        public override async Task<InstructionExecutePluginResult> Execute(CommandParams commandParams, CancellationToken token)
        {
            var fileCmdParams = commandParams as ChooseFileToOpenCommandParams;
            if (fileCmdParams == null || fileCmdParams.HasInvalidParameters)
            {
                return InstructionExecutePluginResult.BuildErrorResult(
                    "Invalid SetFileForOpenDialog command parameters",
                    ErrorCodes.ChooseFileOpenGeneralError);
            }

            TokenUtils.ThrowIfCancellationRequested(token);

            // Sleep counts seconds and is skipped when it is null, zero or negative; for example,
            // Sleep = 3 waits 3000 ms. Cancelling the token ends the wait early with an exception
            // from Task.Delay.
            if (fileCmdParams.Sleep.HasValue && fileCmdParams.Sleep.Value > 0)
            {
                await Task.Delay(fileCmdParams.Sleep.Value * 1000, token);
                TokenUtils.ThrowIfCancellationRequested(token);
            }

            var windowHandle = WinUtils.GetOpenFileWindow(fileCmdParams.CaptureTitle);
            // The token is not passed into the dialog interaction, so cancellation is only noticed
            // after it returns, at the following check.
            var (res, msg) = await WinUtils.ChooseFileInOpenWindow(windowHandle, fileCmdParams.Path);
            
            TokenUtils.ThrowIfCancellationRequested(token);
            
            return res
                ? new InstructionExecutePluginResult(InstructionRunStatus.Success)
                : InstructionExecutePluginResult.BuildErrorResult(
                    msg,
                    ErrorCodes.ChooseFileOpenFailed);
        }
    }

    public class ChooseFileToOpenCommandParams : CommandParams
    {
        public string Path { get; set; } = string.Empty;
        public string CaptureTitle { get; set; } = string.Empty;
        public int? Sleep { get; set; }

        public ChooseFileToOpenCommandParams(TelraVan.Interfaces.Player.IPlayParameters playParameters, System.Collections.Generic.IEnumerable<TelraVan.Player.PlayableScript.PlayableScriptVariable> variables)
            : base(playParameters, variables)
        {
        }
    }
}
