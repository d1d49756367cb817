/*
 * Drives a Chromium page through Selenium: it presses keys, types text, selects dropdown options,
 * draws highlights, scrolls, runs scripts and looks up elements. Key presses go through
 * SendKeysWithSelenium first. When the driver reports that the element cannot be interacted with,
 * IsElementInViewport decides between a direct SendKeys and a JavaScript scroll followed by a
 * retry. Element lookups use the first available context in the order CurrentWebDriver,
 * CurrentShadowDom, WebDriver, and only the last one gets the native DOM stale-reference and
 * empty-result retries. Most page work runs through JsExecuter scripts that receive the Selenium
 * element as arguments[0]. The UseOldViewportLogic setting switches the viewport check off, so
 * every path that consults it then treats the element as off screen.
 */
using NLog.Config;
using OpenQA.Selenium;
using OpenQA.Selenium.Interactions;
using OpenQA.Selenium.Support.Extensions;
using OpenQA.Selenium.Support.UI;
using PlayerLogic.Interfaces.WebPlayer;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using Cyvovel.Infra;
using Cyvovel.Infra.Log;
using Cyvovel.Infra.Utils;
using Cyvovel.Infra.Utils.Task;
using Cyvovel.Infra.Text;
using OpenQA.Selenium.Remote;

namespace PlayerLogic.WebPlayer.Selenium;

public abstract partial class ChromiumSeleniumIntegrator
{
    /// <summary>
    /// Sends one key to an element and returns without doing anything for wrappers that are not
    /// SeleniumElementWrapper. The key string is passed as both key and key code, so only the names
    /// mapped in TranslateKeyCodeToSeleniumKeys become Selenium key codes, and anything else, such
    /// as "a", is typed literally.
    /// </summary>
    public async Task PressSpecialKey(IElementWrapper elementWrapper, string key, CancellationToken token)
    {
        if (elementWrapper is not SeleniumElementWrapper seleniumElementWrapper)
            return;

        var keyString = TranslateKeyCodeToSeleniumKeys(key, key);

        try
        {
            // Try standard Selenium first
            var seleniumElement = seleniumElementWrapper.SeleniumElement;
            // Passing false for shouldClearValue makes SendKeysWithSelenium do a single
            // move-and-type pass with no value check and no retry.
            await SendKeysWithSelenium(seleniumElementWrapper, keyString, false, token);
        }
        catch (Exception ex) when (ex is ElementNotInteractableException || ex is InvalidOperationException){
            // Only ElementNotInteractableException and InvalidOperationException reach this
            // handler. Any other exception, and any exception thrown by the retries below,
            // propagates to the caller.
            if (PlayerSettingsProvider.GetSettings().UseOldViewportLogic)
            {
                // With the old logic IsElementInViewport always returns false, so this call always
                // runs scrollIntoView before the second attempt.
                this.ExecuteScrollIntoElementWithJavaScript(seleniumElementWrapper);
                await SendKeysWithSelenium(seleniumElementWrapper, keyString, false, token);
            }
            else
            {
                Logger.Info(LogCyvovelContext.Player, "Caught " + ex.GetType().Name + " in PressSpecialKey, checking if element is actually visible");

                // Check if element is actually visible
                var isInViewport = this.IsElementInViewport(seleniumElementWrapper);

                // Under the new logic a visible element is typed into directly, because scrolling
                // would change nothing. Otherwise the element is scrolled into view and the full
                // Selenium path is retried once.
                if (isInViewport)
                {
                    // Element IS visible, Selenium just failed for another reason (likely high DPI)
                    Logger.Info(LogCyvovelContext.Player, "Element is visible but Selenium failed (likely high DPI issue). Using direct SendKeys.");

                    // Use direct send keys without scroll
                    seleniumElementWrapper.SeleniumElement?.SendKeys(keyString);
                }
                else
                {
                    // Element is NOT visible, scroll needed
                    Logger.Info(LogCyvovelContext.Player, "Element is not visible, scrolling into view");
                    // ExecuteScrollIntoElementWithJavaScript repeats the viewport check itself
                    // before scrolling, so this costs a second script round trip.
                    this.ExecuteScrollIntoElementWithJavaScript(seleniumElementWrapper);

                    // Retry Selenium after scroll
                    await SendKeysWithSelenium(seleniumElementWrapper, keyString, false, token);
                }
            }
        }
    }

    /// <summary>
    /// Sends the key through an Actions chain to whatever has focus in the page, with no target
    /// element. keyCode chooses the Selenium key, and key is typed when keyCode is not one of the
    /// mapped names.
    /// </summary>
    public void PressKeyWithoutElement(string key, string keyCode)
    {
        var action = new Actions(WebDriver);
        var keyString = TranslateKeyCodeToSeleniumKeys(key, keyCode);
        action.SendKeys(keyString).Build().Perform();
    }

    /// <summary>
    /// Maps DOM-style key names to Selenium key codes by keyCode alone. For example, keyCode
    /// "Enter" gives Keys.Return, while keyCode "F5" falls to the default and returns key
    /// unchanged. Matching is exact and case-sensitive, so "enter" is not mapped.
    /// </summary>
    private string TranslateKeyCodeToSeleniumKeys(string key, string keyCode)
    {
        switch (keyCode)
        {
            case "Enter":
                return OpenQA.Selenium.Keys.Return;
            case "Tab":
                return OpenQA.Selenium.Keys.Tab;
            case "Escape":
                return OpenQA.Selenium.Keys.Escape;
            case "PageUp":
                return OpenQA.Selenium.Keys.PageUp;
            case "PageDown":
                return OpenQA.Selenium.Keys.PageDown;
            case "ArrowLeft":
                return OpenQA.Selenium.Keys.ArrowLeft;
            case "End":
                return OpenQA.Selenium.Keys.End;
            case "Home":
                return OpenQA.Selenium.Keys.Home;
            case "ArrowUp":
                return OpenQA.Selenium.Keys.ArrowUp;
            case "ArrowRight":
                return OpenQA.Selenium.Keys.ArrowRight;
            case "ArrowDown":
                return OpenQA.Selenium.Keys.ArrowDown;
            default:
                return key;
        }
    }

    /// <summary>
    /// Types textValue into the element after moving the pointer over it. With shouldClearValue it
    /// clears the field first, then reads back the value attribute, and repeats for up to three
    /// passes until the value equals textValue ignoring case. Without shouldClearValue exactly one
    /// pass runs. performClickWithActions switches to a single Actions chain that moves and types,
    /// with no clearing and no check.
    /// </summary>
    private async Task SendKeysWithSelenium(SeleniumElementWrapper seleniumElementWrapper, string textValue, bool shouldClearValue, CancellationToken token, bool performClickWithActions = false, bool useBackupStrategyForInputCleaning = false)
    {
        var seleniumElement = seleniumElementWrapper.SeleniumElement;
        var actions = new Actions(WebDriver);
        bool valueIsCorrect = false;
        int retryCount = 0;
        if (!performClickWithActions)
        {
            do
            {
                // Handle shouldClearValue for inputs
                if (shouldClearValue)
                {

                    // The first pass uses Clear() unless the backup strategy is requested. Every
                    // later pass, and every pass under the backup strategy, deletes characters
                    // with key presses instead.
                    if (retryCount == 0 && !useBackupStrategyForInputCleaning)
                    {
                        seleniumElement.Clear(); // Normal clearing of text value
                    }
                    else
                    {
                        var inputValue = seleniumElement?.GetAttribute("value") ?? "";
                        // Sends one Backspace and one Delete per character of the current value,
                        // so a value "abc" gets three of each, which removes text on both sides of
                        // the caret. A null element yields an empty value and no key presses.
                        for (int i = 0; i < inputValue.Length; i++)
                        {
                            seleniumElement.SendKeys(OpenQA.Selenium.Keys.Backspace); // Clearing value using backspace
                            seleniumElement.SendKeys(OpenQA.Selenium.Keys.Delete);
                        }
                    }
                }

                // The pointer moves to the element on every pass, before typing.
                actions.MoveToElement(seleniumElement).Perform();

                seleniumElement?.SendKeys(textValue);

                if (shouldClearValue)
                {
                    // The wait grows with the pass number: 0 ms after the first pass, 500 ms after
                    // the second and 1000 ms after the third, which gives the page time to apply
                    // the value. Cancelling token throws from here.
                    await TaskUtils.WaitAndThrowIfCancelledAsync(retryCount * 500, token);
                    try
                    {
                        var value = seleniumElement?.GetAttribute("value");

                        // The comparison ignores case and culture. A null value, or one the page
                        // reformatted, counts as wrong and triggers another pass while fewer than
                        // three passes have run.
                        if (value?.Equals(textValue, StringComparison.InvariantCultureIgnoreCase) == true)
                        {
                            valueIsCorrect = true;
                        }
                    }
                    catch (Exception)
                    {
                        // If reading the value fails, the method stops without another pass and
                        // without passing an exception to the caller.
                        return;
                    }
                }

                retryCount++;

                // Without clearing there is nothing to verify, so the loop ends after one pass
                // whatever valueIsCorrect holds. Ending after three passes with no match is not
                // reported either.
                if (!shouldClearValue)
                    break;
            } while (valueIsCorrect == false && retryCount < 3);
        }
        else
        {
            // The Actions path types without clearing the field and without reading back the
            // value.
            var move = new Actions(WebDriver);
            move.MoveToElement(seleniumElementWrapper.SeleniumElement).SendKeys(textValue)
                .Perform();
        }
    }

    /// <summary>
    /// Marks an element with a 1.5px solid border in SuccessColor or FailColor and tags it with
    /// cyvovelAttribute="highlight". Non-Selenium wrappers are ignored.
    /// </summary>
    public void HighlightElement(IElementWrapper elementWrapper, bool success)
    {
        if (elementWrapper is SeleniumElementWrapper elementWrapperSelenium)
        {
            var borderColorHex = success ? SuccessColor : FailColor;
            JsExecuter.ExecuteScript($"arguments[0].style.border = \"1.5px solid {borderColorHex}\"", elementWrapperSelenium.Element);
            JsExecuter.ExecuteScript($"arguments[0].setAttribute('cyvovelAttribute', 'highlight')", elementWrapperSelenium.Element);
        }
    }

    /// <summary>
    /// Resets the border to none on each Selenium element in the list and skips other wrapper
    /// types. The cyvovelAttribute tag set by HighlightElement stays on the element.
    /// </summary>
    public void ClearHighlights(List<IElementWrapper> elements)
    {
        elements.ForEach(element =>
        {
            if (element is SeleniumElementWrapper seleniumElement)
            {
                JsExecuter.ExecuteScript($"arguments[0].style.border = \"none\"", seleniumElement.Element);
            }
        });
    }

    /// <summary>
    /// Draws a temporary overlay box at a rectangle given in zoomed coordinates. Each value is
    /// divided by zoom and truncated to an int, so x=300 with zoom 1.5 becomes 200, and width=101
    /// with zoom 2 becomes 50.
    /// </summary>
    public void HighlightLocationPoint(int x, int y, int width, int height, float zoom)
    {
        int adjustedX = (int)(x / zoom);
        int adjustedY = (int)(y / zoom);
        int adjustedWidth = (int)(width / zoom);
        int adjustedHeight = (int)(height / zoom);

        // The script first replaces any earlier overlay with the same id. It adds the scroll
        // offsets so the box, placed absolutely in the document, sits at the given viewport point.
        // It uses the highest z-index and disables pointer events so the box never blocks clicks.
        // After 3000 ms it removes both the box and its keyframe style, which matches two 1.5 s
        // pulses.
        var script = $@"
                (function() {{
                    var existing = document.getElementById('cyvovel-location-highlight');
                    if (existing) existing.remove();
                    var div = document.createElement('div');
                    div.id = 'cyvovel-location-highlight';
                    div.style.position = 'absolute';
                    div.style.left = ({adjustedX} + window.scrollX) + 'px';
                    div.style.top = ({adjustedY} + window.scrollY) + 'px';
                    div.style.width = '{adjustedWidth}px';
                    div.style.height = '{adjustedHeight}px';
                    div.style.backgroundColor = 'rgba(234, 179, 8, 0.25)';
                    div.style.border = '2px solid rgba(234, 179, 8, 0.8)';
                    div.style.borderRadius = '3px';
                    div.style.zIndex = '2147483647';
                    div.style.pointerEvents = 'none';
                    div.style.boxSizing = 'border-box';
                    div.style.animation = 'cyvovel-pulse 1.5s ease-in-out 2';
                    var style = document.createElement('style');
                    style.textContent = '@keyframes cyvovel-pulse {{ 0% {{ opacity: 1; }} 50% {{ opacity: 0.4; }} 100% {{ opacity: 1; }} }}';
                    document.head.appendChild(style);
                    document.body.appendChild(div);
                    setTimeout(function() {{ div.remove(); style.remove(); }}, 3000);
                }})();";

        JsExecuter.ExecuteScript(script);
    }

    /// <summary>
    /// Reports whether the element's center lies horizontally within the viewport, with 50 px
    /// tolerance, and its box lies vertically between the top edge and 50 px above the bottom edge.
    /// Any script error or unexpected result returns false. With the old-logic setting it returns
    /// false without checking.
    /// </summary>
    protected bool IsElementInViewport(SeleniumElementWrapper seleniumElementWrapper)
    {
        if (PlayerSettingsProvider.GetSettings().UseOldViewportLogic)
            return false;

        try
        {
            // Check if we're in an iframe context
            bool isInIframe = WebDriverIframeLocations.Any();

            // Inside frames, the element's rectangle is shifted by each ancestor frame's offset up
            // to the top window, stopping at a cross-origin boundary, and is measured against the
            // top window's size. Outside frames the visual viewport is used when available.
            // Example outside frames: with viewport height 800, an element with top 700 and bottom
            // 760 fails because 760 exceeds 750, while top 100 and bottom 140 passes.
            var result = JsExecuter.ExecuteScript(@"
                    const element = arguments[0];
                    const isInIframe = arguments[1];

                    const rect = element.getBoundingClientRect();

                    let viewportHeight, viewportWidth;
                    let adjustedTop = rect.top;
                    let adjustedBottom = rect.bottom;
                    let adjustedLeft = rect.left;
                    let adjustedRight = rect.right;
                    let iframeChain = [];

                    // If in iframe, calculate position relative to top window
                    if (isInIframe && window.top !== window.self) {
                        // Get the top window viewport size
                        viewportHeight = window.top.innerHeight || window.top.document.documentElement.clientHeight;
                        viewportWidth = window.top.innerWidth || window.top.document.documentElement.clientWidth;

                        // Walk up the iframe chain and accumulate offsets
                        let currentWindow = window;
                        while (currentWindow !== window.top) {
                            try {
                                // Get the iframe element in the parent window
                                const frameElement = currentWindow.frameElement;
                                if (frameElement) {
                                    const frameRect = frameElement.getBoundingClientRect();
                                    adjustedTop += frameRect.top;
                                    adjustedBottom += frameRect.top;
                                    adjustedLeft += frameRect.left;
                                    adjustedRight += frameRect.left;

                                    iframeChain.push({
                                        top: frameRect.top,
                                        left: frameRect.left
                                    });
                                }
                                currentWindow = currentWindow.parent;
                            } catch (e) {
                                // Cross-origin iframe, can't access parent
                                break;
                            }
                        }
                    } else {
                        const visualViewport = window.visualViewport;
                        viewportHeight = visualViewport ? visualViewport.height : (window.innerHeight || document.documentElement.clientHeight);
                        viewportWidth = visualViewport ? visualViewport.width : (window.innerWidth || document.documentElement.clientWidth);
                    }

                    const centerX = adjustedLeft + rect.width / 2;
                    const centerY = adjustedTop + rect.height / 2;
                    const margin = 50; // pixels tolerance

                    const isVisible = (
                        centerX >= -margin &&
                        centerX <= viewportWidth + margin &&
                        adjustedTop >= 0 &&
                        adjustedBottom <= viewportHeight - margin
                    );

                    return {
                        visible: isVisible,
                        centerX: centerX,
                        centerY: centerY,
                        rectTop: adjustedTop,
                        rectBottom: adjustedBottom,
                        rectLeft: adjustedLeft,
                        rectRight: adjustedRight,
                        iframeRectTop: rect.top,
                        iframeRectBottom: rect.bottom,
                        viewportHeight: viewportHeight,
                        viewportWidth: viewportWidth,
                        isInIframe: isInIframe,
                        iframeChain: iframeChain
                    };
                ", seleniumElementWrapper.SeleniumElement, isInIframe);

            // The driver returns a JavaScript object as a dictionary, and any other shape makes
            // the method return false below. Only visible decides the result; the other values are
            // read for the log line.
            var resultDict = result as Dictionary<string, object>;
            if (resultDict != null)
            {
                var visible = Convert.ToBoolean(resultDict["visible"]);
                var centerY = Convert.ToDouble(resultDict["centerY"]);
                var rectTop = Convert.ToDouble(resultDict["rectTop"]);
                var rectBottom = Convert.ToDouble(resultDict["rectBottom"]);
                var iframeRectTop = Convert.ToDouble(resultDict["iframeRectTop"]);
                var iframeRectBottom = Convert.ToDouble(resultDict["iframeRectBottom"]);
                var viewportHeight = Convert.ToDouble(resultDict["viewportHeight"]);

                // Enhanced logging for iframe debugging
                if (isInIframe)
                {
                    Logger.Info(LogCyvovelContext.Player, $"[Viewport Check] Element in iframe: " +
                        $"iframe-relative Y={iframeRectTop:F0}-{iframeRectBottom:F0}, " +
                        $"page-relative Y={rectTop:F0}-{rectBottom:F0} (center: {centerY:F0}) | " +
                        $"Main viewport height: {viewportHeight:F0} | " +
                        $"IsVisible: {visible}");
                }
                else
                {
                    Logger.Info(LogCyvovelContext.Player, $"[Viewport Check] Element Y: {rectTop:F0}-{rectBottom:F0} (center: {centerY:F0}) | " +
                        $"Viewport height: {viewportHeight:F0} | " +
                        $"IsVisible: {visible}");
                }
                return visible;
            }
            return false;
        }
        catch (Exception ex)
        {
            Logger.Warn(LogCyvovelContext.Player, "Error checking element viewport visibility: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Scrolls the element to the top of the viewport only when IsElementInViewport says it is not
    /// visible, so an element already in view stays where it is. Under the old viewport logic it
    /// always scrolls.
    /// </summary>
    protected void ExecuteScrollIntoElementWithJavaScript(SeleniumElementWrapper seleniumElementWrapper)
    {
        Logger.Debug(LogCyvovelContext.Player, "scroll into element by JS");

        // Check if element is already in viewport before scrolling
        var isInViewport = this.IsElementInViewport(seleniumElementWrapper);
        if (!isInViewport)
        {
            Logger.Info(LogCyvovelContext.Player, "Element not in viewport, scrolling into view");
            this.JsExecuter.ExecuteScript("arguments[0].scrollIntoView(true);", seleniumElementWrapper.SeleniumElement);
        }
        else
        {
            Logger.Info(LogCyvovelContext.Player, "Element already in viewport, skipping scroll");
        }
    }

    /// <summary>
    /// Scrolls an off-screen element to the vertical middle of the window and leaves elements
    /// already in view alone.
    /// </summary>
    protected void ExecuteScrollIntoMiddleWithJavaScript(SeleniumElementWrapper seleniumElementWrapper)
    {
        Logger.Debug(LogCyvovelContext.Player, "scroll into middle of element by JS");

        // Check if element is already in viewport before scrolling
        var isInViewport = this.IsElementInViewport(seleniumElementWrapper);
        if (!isInViewport)
        {
            Logger.Info(LogCyvovelContext.Player, "Element not in viewport, scrolling to middle");
            // scrollIntoView runs first. The absolute top is then the viewport rectangle's top
            // plus pageYOffset, which does not depend on where the first scroll left the page. For
            // an element at absolute 2000 with innerHeight 800, the page scrolls to 1600, putting
            // the element's top at 400. Horizontal scroll is reset to 0.
            this.JsExecuter.ExecuteScript(@"
                    arguments[0].scrollIntoView(true);
                    const elementRect = arguments[0].getBoundingClientRect();
                    const absoluteElementTop = elementRect.top + window.pageYOffset;
                    const middle = absoluteElementTop - (window.innerHeight / 2);
                    window.scrollTo(0, middle);
                ", seleniumElementWrapper.SeleniumElement);
        }
        else
        {
            Logger.Info(LogCyvovelContext.Player, "Element already in viewport, skipping scroll to middle");
        }
    }


    /// <summary>
    /// Runs a script in the current page or frame context without arguments and discards its
    /// result.
    /// </summary>
    public void ExecuteJS(string strToExecute)
    {
        Logger.Debug(LogCyvovelContext.Player, "Execute JS");
        this.JsExecuter.ExecuteScript(strToExecute);
    }

    public void ExecuteJS(string strToExecute, IWebElement parameter)
    {
        Logger.Debug(LogCyvovelContext.Player, "Execute JS with parameter");
        this.JsExecuter.ExecuteScript(strToExecute, parameter);
    }

    public IReadOnlyList<IElementWrapper> FindElementsByXPath(string xpath)
    {
        // Wraps each match from FindElements, so these lookups follow the same context order and
        // native DOM retries.
        return FindElements(By.XPath(xpath)).Select(e => (IElementWrapper)new SeleniumElementWrapper(e)).ToList();
    }

    /// <summary>
    /// The script's arguments[0] gets the underlying Selenium element. Any other wrapper, or null,
    /// only logs a warning and runs nothing.
    /// </summary>
    public void ExecuteJS(string strToExecute, IElementWrapper element)
    {
        // Only Selenium elements can be passed to scripts on the Selenium engine.
        if (element is not SeleniumElementWrapper seleniumElement)
        {
            Logger.Warn(LogCyvovelContext.Player, $"ExecuteJS was given a {element?.GetType().Name ?? "null"} on the Selenium engine; skipping.");
            return;
        }
        ExecuteJS(strToExecute, seleniumElement.SeleniumElement);
    }

    public object ExecuteAndReturnJS(string strToExecute)
    {
        Logger.Debug(LogCyvovelContext.Player, "Execute JS and return result");
        return this.JsExecuter.ExecuteScript(strToExecute);
    }

    /// <summary>
    /// The script receives args as arguments[0], arguments[1] and so on, in order.
    /// </summary>
    public object ExecuteAndReturnJS(string strToExecute, params object[] args)
    {
        return this.JsExecuter.ExecuteScript(strToExecute, args);
    }

    public object ExecuteAndReturnJS(string strToExecute, IElementWrapper element)
    {
        // See the note on ExecuteJS(string, IElementWrapper).
        if (element is not SeleniumElementWrapper seleniumElement)
        {
            Logger.Warn(LogCyvovelContext.Player, $"ExecuteAndReturnJS was given a {element?.GetType().Name ?? "null"} on the Selenium engine; skipping.");
            // For a non-Selenium element the script is not run and the method returns a new empty
            // object in place of a script result.
            return new();
        }
        return JsExecuter.ExecuteScript(strToExecute, seleniumElement.SeleniumElement);
    }

    /// <summary>
    /// These tab methods call WebDriver directly and ignore CurrentWebDriver and CurrentShadowDom.
    /// </summary>
    public IReadOnlyCollection<string> GetAllTabHandles() => WebDriver.WindowHandles;
    public string GetCurrentTabHandle() => WebDriver.CurrentWindowHandle;
    public void SwitchToTabHandle(string handle) => WebDriver.SwitchTo().Window(handle);

    /// <summary>
    /// Reads innerText, which reflects the rendered text, unlike the textContent used for option
    /// matching further down.
    /// </summary>
    public string GetElementTextUsingJavascript(IWebElement element)
    {
        return (string)JsExecuter.ExecuteScript("return arguments[0].innerText", element);
    }

    /// <summary>
    /// The first non-null context among CurrentWebDriver and CurrentShadowDom answers the lookup
    /// directly, with no retry. Only the top-level WebDriver lookup gets the stale-reference
    /// fallback and, when it finds nothing, the one-off recheck with native DOM members restored.
    /// </summary>
    public ReadOnlyCollection<IWebElement> FindElements(By by)
    {
        if (CurrentWebDriver != null)
            return CurrentWebDriver.FindElements(by);
        if (CurrentShadowDom != null)
            return CurrentShadowDom.FindElements(by);

        var elements = FindWithNativeDomFallback(() => WebDriver.FindElements(by));
        if (elements.Count == 0)
            elements = RetryEmptyLookupOnPatchedPage(by, elements);
        return elements;
    }

    /// <summary>
    /// Runs a driver-level lookup, retrying once with the page's native DOM members restored when
    /// the lookup reports a stale element reference. Iframe searches skip the toggles; a
    /// page-level switch does not reach into the iframe documents.
    /// </summary>
    private T FindWithNativeDomFallback<T>(Func<T> lookup)
    {
        try
        {
            return lookup();
        }
        catch (StaleElementReferenceException ex)
        {
            // The retry is refused, and the original exception rethrown, when a frame is active,
            // when the driver exposes no native DOM control, or when TryEnable(true) fails. The
            // second lookup runs once, and any exception it throws propagates.
            var nativeDom = (WebDriver as INativeDomAwareDriver)?.NativeDom;
            if ((WebDriverIframeLocations != null && WebDriverIframeLocations.Any()) || nativeDom == null || !nativeDom.TryEnable(true))
                throw;

            // Only the first line of the exception message goes into the log.
            Logger.Warn(LogCyvovelContext.Player, $"Driver-level lookup reported a stale element ('{ex.Message.Split('\n')[0]}'); retrying with native DOM members restored.");
            return lookup();
        }
    }

    private ReadOnlyCollection<IWebElement> RetryEmptyLookupOnPatchedPage(By by, ReadOnlyCollection<IWebElement> empty)
    {
        // On a restorable page an empty driver-level result may come from a replaced native DOM
        // member rather than a missing element, so re-run the lookup once with the members
        // restored to tell the two cases apart.
        var nativeDom = (WebDriver as INativeDomAwareDriver)?.NativeDom;
        // No recheck runs when the driver exposes no native DOM control, when the members are
        // already enabled, or when a frame is active. In those cases the empty result is returned
        // as given.
        if (nativeDom == null || nativeDom.Enabled || (WebDriverIframeLocations != null && WebDriverIframeLocations.Any()))
            return empty;

        // Polled waits hit this branch on every empty poll; repeating the toggles and the warning
        // each time would only spam the log with the same message.
        var now = DateTime.UtcNow;
        // lastEmptyLookupRetryUtc is shared by every lookup on this instance. Calls at 0.0 s and
        // 0.4 s therefore recheck only once, while a call at 1.2 s rechecks again.
        if ((now - lastEmptyLookupRetryUtc).TotalSeconds < 1)
            return empty;
        lastEmptyLookupRetryUtc = now;

        // This path calls TryEnable with false, where the stale-reference path calls it with true.
        if (!nativeDom.TryEnable(false))
            return empty;

        var retried = WebDriver.FindElements(by);
        if (retried.Count == 0)
        {
            // If the lookup with members restored also finds nothing, the members are disabled
            // again so the page returns to its earlier state, and the original empty result is
            // kept.
            nativeDom.Disable();
            return empty;
        }

        // A successful recheck leaves the members enabled, so later lookups skip this method
        // through the Enabled check above.
        nativeDom.LogEnabled();
        Logger.Warn(LogCyvovelContext.Player, $"Driver-level lookup returned nothing on a page that replaces native DOM members; with them restored it found {retried.Count} element(s).");
        return retried;
    }

    /// <summary>
    /// Uses the same context order as FindElements. A NoSuchElementException from the top-level
    /// driver triggers the rate-limited recheck. The method returns the first element the recheck
    /// finds, or else rethrows the original exception.
    /// </summary>
    public IWebElement FindElement(By by)
    {
        if (CurrentWebDriver != null)
            return CurrentWebDriver.FindElement(by);
        if (CurrentShadowDom != null)
            return CurrentShadowDom.FindElement(by);
        try
        {
            return FindWithNativeDomFallback(() => WebDriver.FindElement(by));
        }
        catch (NoSuchElementException)
        {
            var retried = RetryEmptyLookupOnPatchedPage(by, new ReadOnlyCollection<IWebElement>(new List<IWebElement>()));
            if (retried.Count == 0)
                throw;
            return retried[0];
        }
    }

    /// <summary>
    /// The base class reports a ratio of 1; derived classes can override it.
    /// </summary>
    public virtual double GetScreenRatio()
    {
        return 1;
    }

    /// <summary>
    /// Chooses a select option in this order: wildcard pattern, recorded option value in
    /// selectedCode, case-insensitive trimmed visible text, then, with runByJs, trimmed
    /// textContent. A multi-select is cleared first unless ctrlKeyPressed is set, so only then is
    /// the new choice added to the existing ones. Non-Selenium wrappers are ignored.
    /// </summary>
    public void SelectElement(IElementWrapper elementWrapper, string selectedValue, bool ctrlKeyPressed,
        bool runByJs, string selectedCode = "", bool selectedValueIsPattern = false)
    {
        if (elementWrapper is SeleniumElementWrapper seleniumElementWrapper)
        {
            try
            {
                var selectElement = new OpenQA.Selenium.Support.UI.SelectElement(seleniumElementWrapper.SeleniumElement);
                if (selectElement.IsMultiple && ctrlKeyPressed == false)
                {
                    selectElement.DeselectAll();
                }

                // Wildcard patterns pick the first option that matches them.
                if (selectedValueIsPattern && OptionTextMatcher.IsPattern(selectedValue))
                {
                    SelectOptionByWildcard(selectElement, selectedValue, runByJs);
                    return;
                }

                // A recorded option value is the stable key; select by it when present.
                if (!string.IsNullOrEmpty(selectedCode))
                {
                    selectElement.SelectByValue(selectedCode);
                    return;
                }

                // Both sides are lowercased and trimmed, so "  Blue " matches an option shown as
                // "blue".
                var option = selectElement.Options.FirstOrDefault(op => op.Text.ToLower().Trim() == selectedValue.ToLower().Trim());
                if (option == null)
                {
                    // textContent includes text that the Selenium Text property may omit, so this
                    // second pass can find options the first one missed. The match is clicked
                    // rather than selected through SelectElement.
                    if (runByJs) // Select option by JS
                    {
                        var lowerSelectedValue = selectedValue.Trim().ToLower();
                        option = null;
                        foreach (var op in selectElement.Options)
                        {
                            var trimmedText = (string)JsExecuter.ExecuteScript("return arguments[0].textContent;", op);
                            if (trimmedText.Trim().ToLower() == lowerSelectedValue)
                            {
                                option = op;
                                break;
                            }
                        }

                        if (option != null)
                        {
                            option.Click();
                        }
                        else
                        {
                            // The handler below does not catch InvalidOperationException, so an
                            // unmatched value reaches the caller.
                            throw new InvalidOperationException();
                        }
                    }
                    else
                    {
                        throw new InvalidOperationException();
                    }
                }
                else
                {
                    // option holds the matched option at this point, so the selection uses its
                    // exact text rather than the caller's spelling.
                    selectElement.SelectByText((option != null) ? option.Text : selectedValue);
                }
            }
            catch (NoSuchElementException)
            {
                // Reached when a Selenium selection by value, text or index finds no matching
                // option. It tries the trimmed selectedValue as an option value, then the trimmed
                // selectedCode. If that last attempt throws, the exception propagates; with no
                // selectedCode the failure is swallowed.
                try
                {
                    var selectElement = new OpenQA.Selenium.Support.UI.SelectElement(seleniumElementWrapper.SeleniumElement);
                    selectElement.SelectByValue(selectedValue.Trim()); //Cases where recorder expects by value and not by index

                }
                catch (Exception)
                {
                    if (!string.IsNullOrEmpty(selectedCode))
                    {
                        new OpenQA.Selenium.Support.UI.SelectElement(seleniumElementWrapper.SeleniumElement).SelectByValue(selectedCode.Trim());
                    }
                }
            }
        }
    }

    /// <summary>
    /// Selects the first option the wildcard pattern matches - on the option's text,
    /// on its textContent, and on its value. With runByJs the option is clicked,
    /// otherwise it is selected by index.
    /// </summary>
    private void SelectOptionByWildcard(OpenQA.Selenium.Support.UI.SelectElement selectElement, string selectedValue, bool runByJs)
    {
        // Reads the text, textContent and value of every option in one script call. A non-list
        // result becomes an empty list, and any non-string part becomes null.
        var options = ((JsExecuter.ExecuteScript(
            "return Array.from(arguments[0].options, function (o) { return [o.text, o.textContent, o.value]; });",
            selectElement.WrappedElement) as IEnumerable<object>) ?? Array.Empty<object>())
            .Select(option => ((option as IEnumerable<object>) ?? Array.Empty<object>()).Select(part => part as string).ToList())
            .ToList();

        // First column a pattern matches wins, across options - an exact option further down
        // the list never beats a wildcard match an earlier column produces.
        var matchIndex = Enumerable.Range(0, 3)
            .Select(column => OptionTextMatcher.FindIndex(options.Select(option => option.ElementAtOrDefault(column)).ToList(), selectedValue))
            .FirstOrDefault(found => found >= 0, -1);

        // An index below zero means no column matched. For pattern "Bl*" with texts "Red" and
        // "Blue", the text column already gives index 1 and the value column is never consulted.
        if (matchIndex < 0)
            throw new InvalidOperationException($"No dropdown option matches '{selectedValue}'");

        Logger.Info(LogCyvovelContext.Player, $"Dropdown value '{selectedValue}' matched option #{matchIndex}");
        // The index is applied to selectElement.Options, which relies on the script's options
        // array listing the options in the same order.
        if (runByJs)
            selectElement.Options[matchIndex].Click();
        else
            selectElement.SelectByIndex(matchIndex);
    }

    /// <summary>
    /// Returns every attribute of the element as a JSON object string that maps each name to its
    /// value, for example {"id":"q","type":"text"}. On any script error it logs the error and
    /// returns an empty string.
    /// </summary>
    public string GetAttributesOfElement(IWebElement webElement)
    {
        // Try to get attributes by javascript
        try
        {
            string jsonString = (string)this.JsExecuter.ExecuteScript("var items = {}; for (index = 0; index < arguments[0].attributes.length; ++index) { items[arguments[0].attributes[index].name] = arguments[0].attributes[index].value }; return JSON.stringify(items);", webElement);

            return jsonString;
        }
        catch (Exception exc)
        {
            Logger.Error(exc, LogCyvovelContext.Player, "Error occurred");
            return "";
        }
    }
}
