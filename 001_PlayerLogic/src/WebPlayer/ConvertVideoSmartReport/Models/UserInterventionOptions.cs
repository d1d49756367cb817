/*
 * Describes what a user is asked to supply or choose when an action cannot go ahead on its own.
 * Its JSON fields are a type, a reason, the user action concerned and a list of suggestions, each
 * pairing a label with an action. Type defaults to "suggestion".
 */
using System.Text.Json.Serialization;

namespace PlayerLogic.WebPlayer.ConvertVideoSmartReport.Models
{
    public class UserInterventionOptions
    {
        [JsonPropertyName("type")]
        public string Type { get; set; } = "suggestion";

        [JsonPropertyName("reason")]
        public string Reason { get; set; } = string.Empty;

        [JsonPropertyName("userAction")]
        public string UserAction { get; set; } = string.Empty;

        [JsonPropertyName("suggestions")]
        public List<UserInterventionSuggestion> Suggestions { get; set; } = new List<UserInterventionSuggestion>();

        /// <summary>
        /// Built with no suggestions, because the user has to type the name; the password factory
        /// below works the same way with type "missingPassword".
        /// </summary>
        public static UserInterventionOptions ForMissingUser(string userAction)
        {
            return new UserInterventionOptions
            {
                Type = "missingUser",
                Reason = "This action logs in, but no user name was provided. Enter the user name to use.",
                UserAction = userAction,
                Suggestions = new List<UserInterventionSuggestion>()
            };
        }

        public static UserInterventionOptions ForMissingPassword(string userAction)
        {
            return new UserInterventionOptions
            {
                Type = "missingPassword",
                Reason = "This action fills a password field, but no password was provided. Enter the password to use.",
                UserAction = userAction,
                Suggestions = new List<UserInterventionSuggestion>()
            };
        }
    }

    /// <summary>
    /// One choice offered to the user: the Label is what is shown and the Action is what that
    /// choice stands for.
    /// </summary>
    public class UserInterventionSuggestion
    {
        [JsonPropertyName("label")]
        public string Label { get; set; } = string.Empty;

        [JsonPropertyName("action")]
        public string Action { get; set; } = string.Empty;
    }
}
