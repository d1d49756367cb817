using System.Text.Json.Serialization;

namespace PlayerLogic.WebPlayer.ConvertVideoSmartReport.Models
{
    /// <summary>
    /// Structured signal asking the user for input. The Type tells what is missing: a URL, an
    /// element, a user name or a password. Candidates lists suggestions to choose from.
    /// </summary>
    public class NeedsUserInputSignal
    {
        public const string MissingUrlType = "missing_url";
        public const string ElementNotFoundType = "element_not_found";
        public const string MissingUserType = "missing_user";
        public const string MissingPasswordType = "missing_password";

        [JsonPropertyName("type")]
        public string Type { get; set; } = string.Empty;

        [JsonPropertyName("reason")]
        public string Reason { get; set; } = string.Empty;

        [JsonPropertyName("candidates")]
        public List<string> Candidates { get; set; } = new List<string>();

        /// <summary>
        /// The Is* checks trim Type and ignore case, so " Missing_URL " still matches. A null Type
        /// matches none.
        /// </summary>
        [JsonIgnore]
        public bool IsMissingUrl => string.Equals(Type?.Trim(), MissingUrlType, StringComparison.OrdinalIgnoreCase);

        [JsonIgnore]
        public bool IsMissingUser => string.Equals(Type?.Trim(), MissingUserType, StringComparison.OrdinalIgnoreCase);

        [JsonIgnore]
        public bool IsMissingPassword => string.Equals(Type?.Trim(), MissingPasswordType, StringComparison.OrdinalIgnoreCase);

        [JsonIgnore]
        public bool IsElementNotFound => string.Equals(Type?.Trim(), ElementNotFoundType, StringComparison.OrdinalIgnoreCase);
    }
}
