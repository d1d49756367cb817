using Newtonsoft.Json;

namespace PlayerLogic.WebPlayer
{
    /// <summary>
    /// Holds the model's scroll decision as deserialized JSON; call SanitizeXpaths before using any
    /// XPath field, since the model may return typographic quotes.
    /// </summary>
    public class ScrollDetectionAiResponse
    {
        [JsonProperty("needsScroll")]
        public bool NeedsScroll { get; set; }

        [JsonProperty("targetWord")]
        public string? TargetWord { get; set; }

        [JsonProperty("scrollContainerX")]
        public int? ScrollContainerX { get; set; }

        [JsonProperty("scrollContainerY")]
        public int? ScrollContainerY { get; set; }

        [JsonProperty("scrollContainerXpath")]
        public string? ScrollContainerXpath { get; set; }

        // XPath template to target the word element, e.g. "//*[@id='extractedContent']//*[text()='hello']"
        [JsonProperty("targetWordXpathTemplate")]
        public string? TargetWordXpathTemplate { get; set; }

        // A visible word present in BOTH pre-scroll and post-scroll screenshots used as positional anchor.
        [JsonProperty("visibleAnchorWord")]
        public string? VisibleAnchorWord { get; set; }

        [JsonProperty("direction")]
        public string? Direction { get; set; } // "down" | "up" | "left" | "right"

        [JsonProperty("scrollMechanism")]
        public string? ScrollMechanism { get; set; } // "content" | "scrollbar"

        [JsonProperty("scrollbarHandleXpath")]
        public string? ScrollbarHandleXpath { get; set; }

        [JsonProperty("scrollbarTrackXpath")]
        public string? ScrollbarTrackXpath { get; set; }

        [JsonProperty("confidence")]
        public string? Confidence { get; set; } // "high" | "medium" | "low"

        [JsonProperty("explanation")]
        public string? Explanation { get; set; }

        // AI sometimes returns Unicode curly/smart quotes instead of straight quotes
        // Which breaks XPath. This sanitizes them all back to straight quotes.
        public void SanitizeXpaths()
        {
            ScrollContainerXpath = SanitizeXpath(ScrollContainerXpath);
            TargetWordXpathTemplate = SanitizeXpath(TargetWordXpathTemplate);
            ScrollbarHandleXpath = SanitizeXpath(ScrollbarHandleXpath);
            ScrollbarTrackXpath = SanitizeXpath(ScrollbarTrackXpath);
        }

        private static string? SanitizeXpath(string? xpath)
        {
            // Null and empty pass through unchanged, so fields the model omitted stay null rather
            // than becoming empty strings.
            if (string.IsNullOrEmpty(xpath)) return xpath;
            return xpath
                .Replace('\u201C', '"')   // “
                .Replace('\u201D', '"')   // ”
                .Replace('\u2018', '\'')  // ‘
                .Replace('\u2019', '\''); // ’
        }
    }
}
