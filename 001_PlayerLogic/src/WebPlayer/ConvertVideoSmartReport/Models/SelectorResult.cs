using System.Text.Json.Serialization;

namespace PlayerLogic.WebPlayer.ConvertVideoSmartReport.Models
{
    /// <summary>
    /// One way of locating an element, with how many elements it matched when it was produced.
    /// </summary>
    public class SelectorResult
    {
        [JsonPropertyName("selector")]
        public string Selector { get; set; } = string.Empty;

        [JsonPropertyName("type")]
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public SelectorType Type { get; set; }
        
        [JsonPropertyName("target")]
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public TargetType Target { get; set; }

        // How the selector was produced (e.g. "page-message").
        [JsonPropertyName("strategy")]
        public string Strategy { get; set; } = string.Empty;

        // How many elements the selector matches (0 = not found, 1 = ideal)
        [JsonPropertyName("elementCount")]
        public int ElementCount { get; set; }

        // For two-coordinate click events: whether Source and Target select the same element
        [JsonPropertyName("elementMatch")]
        public bool ElementMatch { get; set; }
    }
}
