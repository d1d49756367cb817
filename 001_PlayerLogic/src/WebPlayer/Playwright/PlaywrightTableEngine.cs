/*
 * Adapts a Playwright page to the table helper's engine interface. Id and XPath lookups become
 * Playwright "xpath=" selectors, go through the resolve function given at construction, and each
 * match is wrapped as a PlaywrightTableElementHandle. Scrolling, scripting and geometry checks
 * unwrap those handles back to locators and run JavaScript or page mouse and keyboard actions, so
 * every handle passed in must be a PlaywrightTableElementHandle. The scroll and geometry methods
 * catch exceptions and log them or return fallbacks, while lookups, script execution and the Tab
 * press let exceptions propagate.
 */
using Microsoft.Playwright;
using NLog;
using Cyvovel.Infra.Log;
using PlayerLogic.WebPlayer.Selenium;
using PlayerLogic.WebPlayer.Tables;
using PlayerLogic.WebPlayer.WebSelectors;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PlayerLogic.WebPlayer.Playwright
{
    /// <summary>
    /// Wraps an existing Playwright <see cref="IPage"/> as the table helper's
    /// <see cref="ITableEngine"/>. Element resolution is delegated back to the integrator (through the
    /// supplied <c>resolve</c> function) so the wrapper reuses the
    /// <c>GetElementsFromIframeBySelectorType</c> wiring rather than duplicating it.
    /// </summary>
    internal sealed class PlaywrightTableEngine : ITableEngine
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly IPage _page;
        private readonly Func<string, ILocator> _resolve;

        internal PlaywrightTableEngine(IPage page, Func<string, ILocator> resolve)
        {
            _page = page;
            _resolve = resolve;
        }

        /// <summary>
        /// Matches every element whose id equals the given value, so a page that repeats an id
        /// yields several handles.
        /// </summary>
        public IReadOnlyList<ITableElementHandle> FindElementsById(string id) =>
            Resolve("xpath=//*[@id=" + XPathLiteral.Of(id) + "]");

        public IReadOnlyList<ITableElementHandle> FindElements(string xpath) => Resolve("xpath=" + xpath);

        public void ScrollByMouse(ITableElementHandle element, int scrollY, int scrollX = 0)
        {
            try
            {
                ILocator locator = Unwrap(element);
                // The script clips the element's rectangle to the viewport and returns the centre
                // of the visible part plus the rectangle's own left and top, or null when nothing
                // is visible; e.g. left -50 and right 150 in an 800-wide window clip to 0..150,
                // giving centre x 75.
                float[] center = locator.EvaluateAsync<float[]>(@"(el) => {
                        const r = el.getBoundingClientRect();
                        const left = Math.max(r.left, 0), right = Math.min(r.right, window.innerWidth);
                        const top = Math.max(r.top, 0), bottom = Math.min(r.bottom, window.innerHeight);
                        if (right <= left || bottom <= top) return null;
                        return [(left + right) / 2, (top + bottom) / 2, r.left, r.top];
                    }").GetAwaiter().GetResult();
                if (center == null || center.Length != 4)
                    return; // no visible part - the caller's reached-line/bounds check settles this
                // the viewport goes through the owning frame's matrix; the page mouse is page-relative
                LocatorBoundingBoxResult box = locator.BoundingBoxAsync().GetAwaiter().GetResult();
                // center[2] and center[3] are viewport coordinates inside the element's frame
                // while the bounding box is page-relative, so their difference is the frame's
                // offset; with box.X 300 and r.left 100 the offset is 200 and a centre x of 75
                // becomes mouse x 275. Without a box the point is used unshifted.
                float frameX = box == null ? 0f : box.X - center[2];
                float frameY = box == null ? 0f : box.Y - center[3];
                _page.Mouse.MoveAsync(center[0] + frameX, center[1] + frameY).GetAwaiter().GetResult();
                // WheelAsync takes the horizontal delta first, the reverse of this method's
                // parameter order.
                _page.Mouse.WheelAsync(scrollX, scrollY).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                // a re-resolved target may be stale; the helper's own exhaustion logic handles it
                Logger.Warn(ex, LogCyvovelContext.RecorderControl, "[PlaywrightTables] Exception in ScrollByMouse");
            }
        }

        /// <summary>
        /// Hovering makes Playwright scroll the element into view before moving the mouse onto it.
        /// </summary>
        public void ScrollByMouse(ITableElementHandle element)
        {
            try
            {
                Unwrap(element).HoverAsync().GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, LogCyvovelContext.RecorderControl, "[PlaywrightTables] Exception in ScrollByMouse (hover)");
            }
        }

        /// <summary>
        /// Evaluates the wrapped script on the root html element obtained through resolve,
        /// discarding the result.
        /// </summary>
        public void ExecuteJS(string script)
            => _resolve("xpath=/html")
                .EvaluateAsync<object>(PlaywrightScript.Wrap(script))
                .GetAwaiter().GetResult();

        public void ExecuteJS(string script, ITableElementHandle element)
            => Unwrap(element)
                .EvaluateAsync(PlaywrightScript.WrapWithElement(script))
                .GetAwaiter().GetResult();

        public ChromiumSeleniumIntegrator.ScrollDirection GetHorizontalScrollDirection(ITableElementHandle cell)
        {
            try
            {
                // Compares left edges of the focused element and the cell: active left 100 and
                // cell left 400 give 'right'; equal edges or no focused element give 'none'.
                string direction = Unwrap(cell).EvaluateAsync<string>(@"(cell) => {
                        const active = document.activeElement;
                        if (!active) return 'none';
                        const activeRect = active.getBoundingClientRect();
                        const cellRect = cell.getBoundingClientRect();
                        if (activeRect.left < cellRect.left) return 'right';
                        if (activeRect.left > cellRect.left) return 'left';
                        return 'none';
                    }").GetAwaiter().GetResult();
                switch (direction)
                {
                    case "left":
                        return ChromiumSeleniumIntegrator.ScrollDirection.Left;
                    case "right":
                        return ChromiumSeleniumIntegrator.ScrollDirection.Right;
                    default:
                        return ChromiumSeleniumIntegrator.ScrollDirection.None;
                }
            }
            catch (Exception)
            {
                // Any failure falls back to Right.
                return ChromiumSeleniumIntegrator.ScrollDirection.Right;
            }
        }

        public bool IsCellInWindow(ITableElementHandle cell)
        {
            try
            {
                // True only when both horizontal edges are inside the viewport width; vertical
                // position is not checked, and clientWidth is used when innerWidth is 0.
                return Unwrap(cell).EvaluateAsync<bool>(@"(cell) => {
                        const r = cell.getBoundingClientRect();
                        return r.left >= 0 && r.right <= (window.innerWidth || document.documentElement.clientWidth);
                    }").GetAwaiter().GetResult();
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void SendTabToActiveElement()
            => _page.Keyboard.PressAsync("Tab").GetAwaiter().GetResult();

        private IReadOnlyList<ITableElementHandle> Resolve(string selector)
            => PlaywrightElementReads.Matches(_resolve(selector))
                .Select(match => (ITableElementHandle)new PlaywrightTableElementHandle(match))
                .ToList();

        /// <summary>The wrapped Playwright <see cref="ILocator"/> behind a helper handle.</summary>
        private static ILocator Unwrap(ITableElementHandle handle)
            => ((PlaywrightTableElementHandle)handle).Locator;
    }
}
