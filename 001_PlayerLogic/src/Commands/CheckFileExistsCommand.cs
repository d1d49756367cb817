/*
 * Checks whether a file exists at the path in the command parameters and reports the answer as an
 * instruction result. Execute validates in stages: first the parameter type, then any error
 * recorded while the variables were parsed, then the path syntax. It checks the cancellation token
 * between stages and only then asks the file system. A missing file gets its own error code,
 * separate from the general code used for every other failure.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using TelraVan.Player;
using Cyvovel.Infra;
using Cyvovel.Infra.Data.Enums;
using Cyvovel.Infra.Log;

namespace PlayerLogic.Commands
{
    public class CheckFileExistsCommand : BaseCommand
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public override async Task<InstructionExecutePluginResult> Execute(CommandParams commandParams, CancellationToken token)
        {
            var checkFileExistsParams = commandParams as CheckFileExistsCommandParams;
            if (checkFileExistsParams == null)
            {
                return InstructionExecutePluginResult.BuildErrorResult(
                    "Invalid CheckFileExists command parameters",
                    ErrorCodes.CheckFileExistsGeneralError);
            }

            TokenUtils.ThrowIfCancellationRequested(token);
            
            if (checkFileExistsParams.HasInvalidParameters)
            {
                return InstructionExecutePluginResult.BuildErrorResult(
                    checkFileExistsParams.ErrorMessage,
                    ErrorCodes.CheckFileExistsGeneralError);
            }

            TokenUtils.ThrowIfCancellationRequested(token);
            
            try
            {
                // The FileInfo constructor is used only for its validation. It throws for a null
                // or empty path or one with invalid characters, so the default empty Path ends up
                // here as "Invalid file path" and not as a missing file.
                new FileInfo(checkFileExistsParams.Path);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, LogCyvovelContext.Player, "Invalid file path in CheckFileExists command");
                return InstructionExecutePluginResult.BuildErrorResult(
                    "Invalid file path",
                    ErrorCodes.CheckFileExistsGeneralError);
            }

            TokenUtils.ThrowIfCancellationRequested(token);
            
            // File.Exists returns false instead of throwing for directories, inaccessible paths
            // and similar cases, so all of those are reported with CheckFileExistsNoFile.
            var result = File.Exists(checkFileExistsParams.Path)
                ? new InstructionExecutePluginResult(InstructionRunStatus.Success)
                : InstructionExecutePluginResult.BuildErrorResult(
                    "File doesn't exist",
                    ErrorCodes.CheckFileExistsNoFile);

            return await Task.FromResult(result);
        }
    }

    public class CheckFileExistsCommandParams : CommandParams
    {
        public string Path { get; set; } = string.Empty;

        public CheckFileExistsCommandParams(TelraVan.Interfaces.Player.IPlayParameters playParameters, System.Collections.Generic.IEnumerable<TelraVan.Player.PlayableScript.PlayableScriptVariable> variables)
            : base(playParameters, variables)
        {
        }
    }
}
