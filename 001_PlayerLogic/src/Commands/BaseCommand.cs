/*
 * Common base for player commands: it keeps the variable dictionary handed to the second
 * constructor, leaves Execute to subclasses, and offers helpers that attach a screenshot to a
 * result or open a target in the default program.
 */
using Cyvovel.Infra.Data.Enums;
using Cyvovel.Infra.Log;
using Cyvovel.Infra.Utils;
using NLog;
using TelraVan.Player;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace PlayerLogic.Commands
{
    public abstract class BaseCommand : ICommand
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        protected BaseCommand()
        {
        }

        protected BaseCommand(IDictionary<string, string> cyvovelVariables)
        {
            CyvovelVariables = cyvovelVariables;
        }

        /// <summary>
        /// Get-only and set only by the second constructor, so commands built with the
        /// parameterless one see null.
        /// </summary>
        public IDictionary<string, string> CyvovelVariables { get; }

        public abstract Task<InstructionExecutePluginResult> Execute(
            CommandParams commandParams, CancellationToken token);

        public void TakeScreenshot(CommandParams commandParams, InstructionExecutePluginResult result)
        {
            // Nothing is attached when screenshots are off, the result is null or the capture
            // comes back empty; each attached image gets a new Guid.
            if (commandParams.ShouldTakeScreenshot && result != null)
            {
                string screenshot = ImageHelper.GetCurrentMonitorScreenshotAsBase64();
                if (! string.IsNullOrEmpty(screenshot))
                {
                    result.Screenshot = screenshot;
                    result.ScreenshotId = Guid.NewGuid();
                }
            }
        }

        /// <summary>
        /// Opens the target (a URL, a mailto: link or a file) in the system's default program. Null
        /// when it opened; otherwise the failure is logged and its error result returned.
        /// </summary>
        protected static InstructionExecutePluginResult OpenInDefaultProgram(string target, string errorMessage)
        {
            try
            {
                // UseShellExecute lets the operating system choose the handler; the process handle
                // is disposed at once without waiting for the process to exit.
                using var process = Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
                return null;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, LogCyvovelContext.Player, $"{errorMessage} {target}");
                return InstructionExecutePluginResult.BuildErrorResult(errorMessage, ErrorCodes.CommandFailedExecution);
            }
        }
    }
}
