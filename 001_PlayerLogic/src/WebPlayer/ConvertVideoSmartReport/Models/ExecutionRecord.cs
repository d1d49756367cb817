/*
 * Serializable record of one source file and the ordered steps of commands produced from it.
 */
using System.Text.Json.Serialization;

namespace PlayerLogic.WebPlayer.ConvertVideoSmartReport.Models
{
    public class ExecutionRecord
    {
        [JsonPropertyName("sourceFile")]
        public string SourceFile { get; set; } = string.Empty;
        [JsonPropertyName("steps")]
        public List<ExecutionStep> Steps { get; set; } = new List<ExecutionStep>();
    }
}
