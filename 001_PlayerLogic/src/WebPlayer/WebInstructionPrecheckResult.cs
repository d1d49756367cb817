/*
 * An immutable outcome of a pre-execution check, in one of three forms: Continue carries nothing,
 * Skip sets SkipByInstructions, and Done carries a finished player result.
 */
using TelraVan.Player;

namespace PlayerLogic.WebPlayer
{
    public sealed class WebInstructionPrecheckResult
    {
        public bool SkipByInstructions { get; init; }

        public WebInstructionPlayerResult Result { get; init; }

        /// <summary>
        /// Done(null) gives HasResult false, so it reads the same as Continue.
        /// </summary>
        public bool HasResult => Result != null;

        public static WebInstructionPrecheckResult Continue()
        {
            return new WebInstructionPrecheckResult();
        }

        public static WebInstructionPrecheckResult Skip()
        {
            return new WebInstructionPrecheckResult
            {
                SkipByInstructions = true
            };
        }

        public static WebInstructionPrecheckResult Done(WebInstructionPlayerResult result)
        {
            return new WebInstructionPrecheckResult
            {
                Result = result
            };
        }
    }
}
