using PlayerLogic.WebPlayer.Selenium;
using PlayerLogic.WebPlayer.WebSelectors;
using System;
using MustBeRunWith = TelraVan.Player.PlayableScript.MustBeRunWith;

namespace PlayerLogic.WebPlayer.Playwright
{
    /// <summary>
    /// Maps a recorded <see cref="WebSelector"/> to a Playwright action that Playwright can run natively:
    /// a <see cref="PlaywrightSelectorKind.Locator"/> the driver resolves with its own auto-waiting
    /// locator engine, screen <see cref="PlaywrightSelectorKind.Coordinates"/>, or
    /// <see cref="PlaywrightSelectorKind.JavaScript"/>.
    ///
    /// XPath normalises whitespace with <see cref="SeleniumElementFinder.NormalizeTextComparison"/>
    /// because the web recorder translates (X)HTML to XML, which collapses whitespace at parse time;
    /// Playwright evaluates live HTML, where a source newline + indent would break the comparison.
    /// </summary>
    public static class PlaywrightSelectorTranslator
    {
        /// <summary>
        /// Never returns null; an unknown MustBeRunWith throws ArgumentException rather than
        /// guessing a strategy.
        /// </summary>
        public static PlaywrightSelectorTranslation Translate(WebSelector webSelector)
        {
            if (webSelector == null)
                throw new ArgumentNullException(nameof(webSelector));

            // A null selector value is treated as empty, so the branches below never concatenate
            // null.
            var value = webSelector.Value ?? string.Empty;

            switch (webSelector.MustBeRunWith)
            {
                case MustBeRunWith.XPath:
                // The healed table-cell selectors (TableCellById) hold XPaths.
                case MustBeRunWith.BothRunsSameTime:
                    // The "xpath=" and "css=" prefixes pin Playwright's selector engine instead of
                    // letting it infer one from the string.
                    return Locator("xpath=" + SeleniumElementFinder.NormalizeTextComparison(value));

                case MustBeRunWith.CSS:
                    return Locator("css=" + value);

                case MustBeRunWith.ID:
                    // An attribute selector rather than "#id" keeps ids that start with a digit or
                    // contain CSS metacharacters valid.
                    return Locator("css=[id=\"" + EscapeCssAttributeValue(value) + "\"]");

                case MustBeRunWith.NAME:
                    return Locator("css=[name=\"" + EscapeCssAttributeValue(value) + "\"]");

                case MustBeRunWith.Class:
                    return Locator("css=" + value);

                case MustBeRunWith.ClassName:
                    // The ~= match tests one whitespace-separated class token, so "a" matches
                    // class="a b" but not class="ab".
                    return Locator("css=[class~=\"" + EscapeCssAttributeValue(value) +  "\"]");

                case MustBeRunWith.LinkText:
                    // XPathLiteral quotes the text so apostrophes or double quotes in link text
                    // cannot end the literal early.
                    return Locator("xpath=//a[normalize-space(.)=" + XPathLiteral.Of(value) + "]");

                case MustBeRunWith.PartialLinkText:
                    return Locator("xpath=//a[contains(normalize-space(.)," + XPathLiteral.Of(value) + ")]");

                case MustBeRunWith.Coordinates:
                    // Coordinates and script are passed through unchanged; only locator kinds are
                    // rewritten.
                    return new PlaywrightSelectorTranslation(PlaywrightSelectorKind.Coordinates, value);

                case MustBeRunWith.JavaScript:
                    return new PlaywrightSelectorTranslation(PlaywrightSelectorKind.JavaScript, value);

                default:
                    throw new ArgumentException($"MustBeRunWith: {webSelector.MustBeRunWith} is not defined.");
            }
        }

        private static PlaywrightSelectorTranslation Locator(string selector)
            => new PlaywrightSelectorTranslation(PlaywrightSelectorKind.Locator, selector);

        /// <summary>
        /// Escapes a value for use inside a double-quoted CSS attribute value, e.g.
        /// <c>[id="&lt;value&gt;"]</c>. Backslashes are doubled and double-quotes escaped.
        /// Internal so the pure escaping logic can be unit-tested directly.
        /// </summary>
        internal static string EscapeCssAttributeValue(string value)
            => (value ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"");
    }
}
