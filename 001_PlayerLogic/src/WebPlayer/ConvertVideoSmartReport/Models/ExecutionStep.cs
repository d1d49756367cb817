/*
 * One user action, kept alongside its original wording, and the commands it became; the screenshot
 * bytes stay in memory and are left out of the JSON.
 */
using System.Text.Json.Serialization;

namespace PlayerLogic.WebPlayer.ConvertVideoSmartReport.Models
{
    public class ExecutionStep
    {
        [JsonPropertyName("userAction")]
        public string UserAction { get; set; } = string.Empty;

        [JsonPropertyName("originalUserAction")]
        public string OriginalUserAction { get; set; } = string.Empty;

        [JsonPropertyName("commands")]
        public List<PlaywrightCommand> Commands { get; set; } = new List<PlaywrightCommand>();

        [JsonIgnore]
        public byte[]? ScreenshotBytes { get; set; }
    }
}
