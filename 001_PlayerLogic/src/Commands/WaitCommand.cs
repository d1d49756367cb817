/*
 * Pauses the play for a requested number of seconds, or until the current instruction's timeout
 * expires. It first rejects the wrong parameter type, flagged parameters and negative seconds.
 * When an instruction id and an execute manager are both given and a timeout time is set, the wait
 * lasts until that time. Otherwise it lasts Seconds. Cancellation during the delay surfaces
 * through Task.Delay's token.
 */
using TelraVan.Player;
using Cyvovel.Infra;
using Cyvovel.Infra.Data.Enums;
using Cyvovel.Gui.Common.Localization;
using Cyvovel.Infra.Interfaces;

namespace PlayerLogic.Commands
{
    public class WaitCommand : BaseCommand
    {
        private readonly string _instructionId;
        private readonly IInstructionExecuteManager _instructionExecuteManager;

        /// <summary>
        /// Both arguments default to null, and then only the Seconds value is used.
        /// </summary>
        public WaitCommand(string instructionId = null, IInstructionExecuteManager instructionExecuteManager = null)
        {
            _instructionId = instructionId;
            _instructionExecuteManager = instructionExecuteManager;
        }

        public override async Task<InstructionExecutePluginResult> Execute(CommandParams commandParams, CancellationToken token)
        {
            if (commandParams is not WaitCommandParams cmdParams)
            {
                return InstructionExecutePluginResult.BuildErrorResult("Invalid Wait command parameters", ErrorCodes.CommandInvalidWait);
            }

            TokenUtils.ThrowIfCancellationRequested(token);

            if (cmdParams.HasInvalidParameters)
            {
                return InstructionExecutePluginResult.BuildErrorResult(cmdParams.ErrorMessage, ErrorCodes.CommandInvalidWait);
            }

            TokenUtils.ThrowIfCancellationRequested(token);

            // Negative seconds are rejected even when the timeout path would set the wait.
            if (cmdParams.Seconds < 0)
            {
                return InstructionExecutePluginResult.BuildErrorResult(
                    string.Format(CyvovelStrings.TheParameterIsInvalid, cmdParams.Seconds),
                    ErrorCodes.CommandInvalidWait,
                    new[] { cmdParams.Seconds.ToString() });
            }

            var timeoutExpiration = !string.IsNullOrEmpty(_instructionId) && _instructionExecuteManager != null
                ? _instructionExecuteManager.GetTimeoutExpirationTime(_instructionId)
                : DateTime.MinValue;

            // Example: expiry 2.5 s ahead gives 2501 ms and ignores Seconds; an expiry already
            // past gives a negative wait, and Seconds 3 without an expiry gives 3000 ms.
            var waitTime = timeoutExpiration > DateTime.MinValue
                ? (int)(timeoutExpiration.Subtract(DateTime.UtcNow).TotalMilliseconds + 1)
                : cmdParams.Seconds * 1000;

            // A zero or negative wait passes at once without calling Task.Delay.
            if (waitTime > 0)
            {
                await Task.Delay(waitTime, token);
            }

            return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
        }
    }
}
