/*
 * JSON answer for one user action: the commands, an optional request for user input and the next
 * action. ErrorMessage has no JSON name attribute, and ToString prints only the commands and
 * NextAction.
 */
using System.Linq;
using System.Text.Json.Serialization;

namespace PlayerLogic.WebPlayer.ConvertVideoSmartReport.Models
{
    public class UserActionToPlaywrightCommands
    {
        [JsonPropertyName("commands")]
        public PlaywrightCommand[] Commands { get; set; } = Array.Empty<PlaywrightCommand>();

        [JsonPropertyName("needs_user_input")]
        public NeedsUserInputSignal? NeedsUserInput { get; set; }

        [JsonPropertyName("next_action")]
        public string NextAction { get; set; } = string.Empty;

        public string ErrorMessage { get; set; } = string.Empty;
        public override string ToString()
        {
            return $"Commands:{Environment.NewLine}" +
                   $"{string.Join(Environment.NewLine, Commands.Select(c => c.ToString()))}" +
                   $"{Environment.NewLine}NextAction: {NextAction}";
        }
    }
}
