using Newtonsoft.Json;
using TelraVan.Player.PlayableScript;

namespace PlayerLogic.WebPlayer.WebSelectors
{
    /// <summary>
    /// One way of locating the element of a web instruction: a value (an XPath, a CSS selector, a
    /// script, a location) and how it must be run.
    /// </summary>
    public class WebSelector
    {
        [JsonConstructor]
        public WebSelector(SelectorType type, MustBeRunWith mustBeRunWith = MustBeRunWith.XPath)
        {
            Id = Guid.NewGuid();
            Type = type;
            MustBeRunWith = mustBeRunWith;
        }

        /// <summary>
        /// Copies the selector, keeping its id, so the copy can be changed without touching the
        /// recorded one.
        /// </summary>
        public WebSelector(WebSelector selector)
        {
            Id = selector.Id;
            Type = selector.Type;
            MustBeRunWith = selector.MustBeRunWith;
            Value = selector.Value;
            TextCondition = selector.TextCondition;
            IsEnabled = selector.IsEnabled;
            LocationData = selector.LocationData;
        }

        public Guid Id { get; set; }

        public SelectorType Type { get; set; }

        public MustBeRunWith MustBeRunWith { get; set; }

        public string Value { get; set; } = string.Empty;

        public string TextCondition { get; set; }

        public bool? IsEnabled { get; set; }

        public ElementLocationData LocationData { get; set; }

        /// <summary>
        /// An absolute XPath from the document root ("/html[1]/body[1]/..."), which can be
        /// shortened step by step when it no longer matches.
        /// </summary>
        public bool IsFullXpath()
        {
            return !string.IsNullOrEmpty(Value) && Value.StartsWith("/") && !Value.StartsWith("//");
        }

        /// <summary>
        /// The selector locates the element by its text, so a found element's text must match the
        /// recorded text.
        /// </summary>
        public bool MustValidateText()
        {
            return !string.IsNullOrEmpty(Value) && (Value.Contains("text()") || Value.Contains("string()"));
        }
    }
}
