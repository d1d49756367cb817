/*
 * Before an instruction runs, optionally waits for network activity to settle and reports the wait
 * through the indication queue. The returned boolean tells the caller whether a wait took place.
 */
using System.Threading.Tasks;
using TelraVan.Player.PlayableScript;
using PlayerLogic.Interfaces.WebPlayer;

namespace PlayerLogic.WebPlayer
{
    public partial class WebInstructionPlayer
    {
        private async Task<bool> WaitForNetworkIdleBeforeExecutionAsync(PlayableScriptWebInstruction webInstruction,
            IWebAutomationIntegrator webAutomationIntegrator)
        {
            if (webInstruction?.WaitTimeMode == null || webInstruction.WaitTimeMode == WaitTimeMode.None)
            {
                return false;
            }

            // A missing WaitTime falls back to 10, in whatever unit
            // WaitForNetworkIdleIfSupportedAsync expects.
            var waitTime = webInstruction.WaitTime ?? 10;

            // The indication is queued before the await, so WAITING_FOR_NETWORK is visible while
            // the wait is in progress.
            InstructionIndicationQueue.Enqueue(new InstructionIndication(webInstruction.Uid, "WAITING_FOR_NETWORK"));

            await WaitForNetworkIdleIfSupportedAsync(webAutomationIntegrator, waitTime, webInstruction.WaitTimeMode.Value);

            return true;
        }
    }
}
