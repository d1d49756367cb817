/*
 * Result of converting one user action. Each factory sets Outcome and only the one member that
 * goes with it: ConvertedInstructions for Converted, Intervention for NeedsUserInput, ErrorMessage
 * for Failed. Readers should branch on Outcome first, since Intervention is null under the other
 * outcomes. Unless set, ConvertedInstructions is empty and ErrorMessage is an empty string.
 */
using TelraVan.Player.PlayableScript;

namespace PlayerLogic.WebPlayer.ConvertVideoSmartReport.Models
{
    public class UserActionResult
    {
        public UserActionOutcome Outcome { get; init; }
        public IReadOnlyList<PlayableScriptBaseInstruction> ConvertedInstructions { get; init; } = Array.Empty<PlayableScriptBaseInstruction>();
        public UserInterventionOptions Intervention { get; init; }
        public string ErrorMessage { get; init; } = string.Empty;

        public static UserActionResult Converted(IReadOnlyList<PlayableScriptBaseInstruction> instructions)
        {
            return new UserActionResult
            {
                Outcome = UserActionOutcome.Converted,
                ConvertedInstructions = instructions
            };
        }

        public static UserActionResult NeedsUserInput(UserInterventionOptions options)
        {
            return new UserActionResult
            {
                Outcome = UserActionOutcome.NeedsUserInput,
                Intervention = options
            };
        }

        public static UserActionResult Failed(string errorMessage)
        {
            return new UserActionResult
            {
                Outcome = UserActionOutcome.Failed,
                ErrorMessage = errorMessage
            };
        }
    }
}
