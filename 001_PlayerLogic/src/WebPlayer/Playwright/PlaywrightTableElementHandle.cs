using Microsoft.Playwright;
using PlayerLogic.WebPlayer.Selenium;
using PlayerLogic.WebPlayer.Tables;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PlayerLogic.WebPlayer.Playwright
{
    /// <summary>
    /// Wraps an auto-waiting Playwright <see cref="ILocator"/> as the table helper's
    /// <see cref="ITableElementHandle"/>.
    /// </summary>
    internal sealed class PlaywrightTableElementHandle : ITableElementHandle
    {
        // bounded: throwing on a not-yet-clickable cell is exactly what lets the
        // helper's wait-and-retry/scroll loops make progress, while a hung page
        // cannot stall them
        private const int ClickTimeoutMs = 2000;

        private readonly ILocator _locator;

        internal PlaywrightTableElementHandle(ILocator locator) => _locator = locator;

        /// <summary>The wrapped Playwright locator (shared elements must unwrap, not re-resolve).</summary>
        internal ILocator Locator => _locator;

        public string GetAttribute(string name) => PlaywrightElementReads.GetAttribute(_locator, name);

        /// <summary>
        /// Raw DOM attribute with no property fallback; returns null when the attribute is absent.
        /// </summary>
        public string GetDomAttribute(string name) => _locator.GetAttributeAsync(name).GetAwaiter().GetResult();

        public string GetDomProperty(string name) => PlaywrightElementReads.GetDomProperty(_locator, name);

        public string TagName => PlaywrightElementReads.TagName(_locator);

        public string Text => PlaywrightElementReads.Text(_locator);

        public IReadOnlyList<ITableElementHandle> FindElements(string xpath) =>
            PlaywrightElementReads.Descendants(_locator, xpath)
                .Select(l => (ITableElementHandle)new PlaywrightTableElementHandle(l))
                .ToList();

        public ITableElementHandle FindElement(string xpath)
        {
            var matches = PlaywrightElementReads.Descendants(_locator, xpath);
            // Empty matches throw the table-specific exception so helper code can catch it without
            // depending on Playwright types.
            if (matches.Count == 0)
                throw new TableElementNotFoundException("No element matched '" + xpath + "'.");
            // Only the first match is used when several descendants satisfy the XPath.
            return new PlaywrightTableElementHandle(matches[0]);
        }

        public void Click()
        {
            try
            {
                _locator.ClickAsync(new LocatorClickOptions { Timeout = ClickTimeoutMs }).GetAwaiter().GetResult();
            }
            catch (System.TimeoutException ex)
            {
                // shape-compatible with Selenium's WebDriverTimeoutException, which the table
                // helper's retry sweeps already handle
                throw new TableElementNotInteractableException("The element did not become clickable.", ex);
            }
            catch (PlaywrightException ex)
            {
                // Any other Playwright failure, such as a detached or covered element, is reported
                // as not interactable so the same retry path applies.
                throw new TableElementNotInteractableException("The element did not become clickable.", ex);
            }
        }

        /// <summary>
        /// Types character by character, so key events fire the way they would for a real user
        /// instead of setting the value directly.
        /// </summary>
        public void SendKeys(string text) => _locator.PressSequentiallyAsync(text).GetAwaiter().GetResult();

        public void PressKey(string key) => _locator.PressAsync(key).GetAwaiter().GetResult();

        public string GetInnerTextByJs() => PlaywrightElementReads.InnerTextByJs(_locator);

        public bool IsSameElementAs(ITableElementHandle other)
        {
            // Handles from another engine are never treated as the same element.
            if (!(other is PlaywrightTableElementHandle theirs))
                return false;

            // node identity via JS === on both element handles: works for the same
            // node re-resolved between calls and for the active element
            IElementHandle mine = _locator.ElementHandleAsync().GetAwaiter().GetResult();
            IElementHandle total = theirs._locator.ElementHandleAsync().GetAwaiter().GetResult();
            // A locator that resolves to no node cannot be compared and counts as different.
            if (mine == null || total == null)
                return false;

            // The second handle is passed in as the script argument, so === compares the two DOM
            // nodes inside the page.
            return mine.EvaluateAsync<bool>("(a, b) => a === b", total).GetAwaiter().GetResult();
        }
    }
}
