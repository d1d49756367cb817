using Newtonsoft.Json;

namespace PlayerLogic.WebPlayer
{
    /// <summary>
    /// The AI's choice among the frame-healing candidates, as deserialized JSON. A SelectedIndex
    /// outside the candidates means none fits.
    /// </summary>
    public class IframeHealingAiResponse
    {
        [JsonProperty("selectedIndex")]
        public int SelectedIndex { get; set; } = -1;

        [JsonProperty("confidence")]
        public string Confidence { get; set; }

        [JsonProperty("reasoning")]
        public string Reasoning { get; set; }
    }
}
