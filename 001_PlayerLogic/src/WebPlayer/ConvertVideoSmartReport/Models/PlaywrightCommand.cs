/*
 * One Playwright command with its arguments, candidate selectors and captured result. These
 * serialize as JSON, except the password value, which exists only in memory and is put in at play
 * time.
 */
using System.Linq;
using System.Text.Json.Serialization;

namespace PlayerLogic.WebPlayer.ConvertVideoSmartReport.Models
{
    public class PlaywrightCommand
    {
        [JsonPropertyName("command")]
        public string Command { get; set; } = string.Empty;
        [JsonPropertyName("arguments")]
        public string[] Arguments { get; set; } = Array.Empty<string>();
        [JsonPropertyName("selectors")]
        public SelectorResult[] Selectors { get; set; } = Array.Empty<SelectorResult>();
        [JsonPropertyName("screenshot")]
        public string Screenshot { get; set; } = string.Empty;
        [JsonPropertyName("capturedValue")]
        public string? CapturedValue { get; set; }
        [JsonPropertyName("capturedTagName")]
        public string? CapturedTagName { get; set; }
        [JsonPropertyName("changedPage")]
        public bool ChangedPage { get; set; }
        [JsonPropertyName("optional")]
        public bool Optional { get; set; }

        /// <summary>
        /// Value put in place of the password placeholder when the command is played.
        /// Not serialized.
        /// </summary>
        [JsonIgnore]
        public string? SensitiveValue { get; set; }

        /// <summary>
        /// Any non-null value counts, so an empty string still marks the command as sensitive.
        /// </summary>
        [JsonIgnore]
        public bool IsSensitive => SensitiveValue != null;

        /// <summary>
        /// A null argument becomes empty, and an index outside Arguments throws. For a sensitive
        /// command with SensitiveValue "pw1", the argument "user {{CYVOVEL_PASSWORD}}" resolves to
        /// "user pw1"; for a command that is not sensitive, the placeholder is returned unchanged.
        /// </summary>
        public string ResolveArgument(int index)
        {
            string argument = Arguments[index] ?? string.Empty;
            return IsSensitive ? argument.Replace("{{CYVOVEL_PASSWORD}}", SensitiveValue) : argument;
        }

        /// <summary>
        /// Joins the raw Arguments, so the placeholder appears in the text and SensitiveValue never
        /// does.
        /// </summary>
        public override string ToString()
        {
            return $"Command: {Command} Arguments: {string.Join(" ", Arguments)}" +
                   (Optional ? " Optional: true" : string.Empty) +
                   $" Selectors: [{string.Join(", ", Selectors.Select(s => $"{s.Type}: {s.Selector}"))}]";
        }
    }
}
