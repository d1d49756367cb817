/*
 * Saves a file through either a browser download or a Windows save dialog. When a Playwright
 * integrator factory was supplied and yields a running browser, Execute checks the target path and
 * asks the browser to save the pending download within a timeout. Otherwise it finds the save
 * dialog by its caption and fills in the path through WinUtils. Both routes share the same
 * parameter validation, optional delay and failure error code, and cancellation exceptions escape
 * instead of becoming error results.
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
using PlayerLogic.WebPlayer.Playwright;

namespace PlayerLogic.Commands
{
    public class ChooseFileToSaveCommand : BaseCommand
    {
        /// <summary>
        /// Optional factory for the running browser. It is invoked on each Execute, and a null
        /// factory or a null result selects the dialog route.
        /// </summary>
        private readonly Func<Task<PlaywrightWebAutomationIntegrator>> _runningPlaywrightBrowser;

        public ChooseFileToSaveCommand(
            Func<Task<PlaywrightWebAutomationIntegrator>> runningPlaywrightBrowser = null)
        {
            _runningPlaywrightBrowser = runningPlaywrightBrowser;
        }

        public override async Task<InstructionExecutePluginResult> Execute(CommandParams commandParams, CancellationToken token)
        {
            var fileSaveCmdParams = commandParams as ChooseFileToSaveCommandParams;
            if (fileSaveCmdParams == null)
            {
                return InstructionExecutePluginResult.BuildErrorResult(
                    "Invalid SetFileForSaveDialog command parameters",
                    ErrorCodes.SetFileForSaveOpenGeneralError);
            }

            TokenUtils.ThrowIfCancellationRequested(token);
            
            if (fileSaveCmdParams.HasInvalidParameters)
            {
                return InstructionExecutePluginResult.BuildErrorResult(
                    fileSaveCmdParams.ErrorMessage,
                    ErrorCodes.SetFileForSaveOpenGeneralError);
            }

            TokenUtils.ThrowIfCancellationRequested(token);

            // Sleep counts seconds here as well, so Sleep = 2 waits 2000 ms before the browser or
            // dialog is touched.
            if (fileSaveCmdParams.Sleep.HasValue && fileSaveCmdParams.Sleep.Value > 0)
            {
                await Task.Delay(fileSaveCmdParams.Sleep.Value * 1000, token);
                TokenUtils.ThrowIfCancellationRequested(token);
            }

            var playwrightBrowser = _runningPlaywrightBrowser == null ? null : await _runningPlaywrightBrowser();
            if (playwrightBrowser != null)
            {
                string errorMessage = null;
                // The target path is checked, using the overwrite flag, before waiting for any
                // download. A refused path is reported with the message WinUtils writes into
                // errorMessage.
                if (!WinUtils.CheckForFileErrors(fileSaveCmdParams.Path, false, fileSaveCmdParams.ShouldOverwriteFile, ref errorMessage))
                {
                    return InstructionExecutePluginResult.BuildErrorResult(
                        errorMessage,
                        ErrorCodes.SetFileForSaveOpenFailed);
                }

                // TimeoutMs is set by SetExecutionContext and is 0 when there was no instruction.
                // Zero or a negative value falls back to 10 seconds, while TimeoutMs = 2500 gives
                // 2.5 seconds.
                var timeout = fileSaveCmdParams.TimeoutMs > 0
                    ? TimeSpan.FromMilliseconds(fileSaveCmdParams.TimeoutMs)
                    : TimeSpan.FromSeconds(10);
                
                // The exception filter rethrows OperationCanceledException untouched, so a
                // cancelled run stays cancelled. Any other exception from saving the download
                // becomes a failure result carrying its message.
                try
                {
                    var saved = await playwrightBrowser.SaveDownloadAsync(fileSaveCmdParams.Path, timeout, token);
                    return saved
                        ? new InstructionExecutePluginResult(InstructionRunStatus.Success)
                        : InstructionExecutePluginResult.BuildErrorResult(
                            "No file download to save",
                            ErrorCodes.SetFileForSaveOpenFailed);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    return InstructionExecutePluginResult.BuildErrorResult(
                        ex.Message,
                        ErrorCodes.SetFileForSaveOpenFailed);
                }
            }
            
            // Reached only when there is no browser. The dialog call gets no token, so
            // cancellation is checked only after it returns.
            var windowHandle = WinUtils.GetSaveFileWindow(fileSaveCmdParams.CaptureTitle);
            var (res, msg) =
                await WinUtils.ChooseFileInSaveWindow(windowHandle, fileSaveCmdParams.Path, fileSaveCmdParams.ShouldOverwriteFile);
            
            TokenUtils.ThrowIfCancellationRequested(token);
            
            return res
                ? new InstructionExecutePluginResult(InstructionRunStatus.Success)
                : InstructionExecutePluginResult.BuildErrorResult(
                    msg,
                    ErrorCodes.SetFileForSaveOpenFailed);
        }
    }

    public class ChooseFileToSaveCommandParams : CommandParams
    {
        public string Path { get; set; } = string.Empty;
        public string CaptureTitle { get; set; } = string.Empty;
        public int? Sleep { get; set; }
        public bool ShouldOverwriteFile { get; set; }

        public ChooseFileToSaveCommandParams(TelraVan.Interfaces.Player.IPlayParameters playParameters, System.Collections.Generic.IEnumerable<TelraVan.Player.PlayableScript.PlayableScriptVariable> variables)
            : base(playParameters, variables)
        {
        }
    }
}
