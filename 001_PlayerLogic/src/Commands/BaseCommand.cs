using Cyvovel.Infra.Utils;
using TelraVan.Player;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PlayerLogic.Commands
{
    public abstract class BaseCommand : ICommand
    {
        protected BaseCommand()
        {
        }

        protected BaseCommand(IDictionary<string, string> cyvovelVariables)
        {
            CyvovelVariables = cyvovelVariables;
        }

        public IDictionary<string, string> CyvovelVariables { get; }

        public abstract Task<InstructionExecutePluginResult> Execute(
            CommandParams commandParams, CancellationToken token);

        /// <summary>
        /// Attaches a screenshot only when the step requests one and a result exists. An empty
        /// capture leaves the result without a screenshot or id.
        /// </summary>
        public void TakeScreenshot(CommandParams commandParams, InstructionExecutePluginResult result)
        {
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
    }
}
