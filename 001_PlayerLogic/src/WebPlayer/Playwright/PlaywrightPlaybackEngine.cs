/*
 * Drives web playback on a browser context that it borrows from PlaywrightBrowserProvider and
 * never closes. StartAsync subscribes to the context's page, console, error and request events,
 * picks the page to drive and attaches a recorder bridge; StopAsync and Dispose remove those
 * subscriptions and forget the context. Element actions turn a WebSelector and its frame chain
 * into a locator rooted at the current page, check the first match and let ElementSearchLadder
 * turn the outcome into a verdict, while coordinate actions run hit-test scripts inside the page.
 * Event handlers fill shared state that the tab, dialog, download, network-idle and console-log
 * methods read later: the pages in open order, the pending dialog and download, the in-flight
 * requests and the buffered console lines. Page-bound calls go through RequireStarted, so
 * StartAsync must run first.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Playwright;
using TelraVan.Player.PlayableScript;
using TelraVan.WebRecorder;
using Cyvovel.Infra.Config;
using Cyvovel.Infra.Log;
using Cyvovel.Infra.Utils;
using NLog;
using PlayerLogic.Interfaces.WebPlayer;
using PlayerLogic.WebPlayer.WebSelectors;

namespace PlayerLogic.WebPlayer.Playwright
{
    /// <summary>
    /// Playback driver built on Playwright. The browser lives in
    /// <see cref="PlaywrightBrowserProvider"/>; this class borrows its context, drives the
    /// current page and attaches a recording bridge to the same context.
    /// </summary>
    public sealed class PlaywrightPlaybackEngine : IWebPlaybackEngine, IDisposable
    {
        private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly PlaywrightBrowserProvider _browserProvider;
        /// <summary>
        /// Set by StartAsync and set back to null by StopAsync. The cookie methods and the Context
        /// property throw the not-started error while it is null.
        /// </summary>
        private IBrowserContext _context;

        /// <summary>
        /// Port the recorder bridge listens on.
        /// </summary>
        private const int PlayerWebSocketPort = 5001;
        /// <summary>
        /// Stays null when attaching the recorder failed. The bridge reads the driven page through
        /// a lambda over _page, so it follows every tab switch without being told.
        /// </summary>
        private PlaywrightRecorderBridge _recorder;

        /// <summary>
        /// The tab playback currently drives — where clicks, fills and probes go.
        /// <see cref="SwitchToTabAsync"/> and <see cref="SwitchToRecordedTabAsync"/> move this;
        /// everything else follows.
        /// </summary>
        private IPage _page;
        /// <summary>
        /// Only the most recent dialog from any tracked page is kept, and a newer one replaces it.
        /// It is cleared by CloseAlertDialogAsync and by ReleaseContextSubscriptions.
        /// </summary>
        private IDialog _pendingDialog;

        /// <summary>
        /// Pages in the order they were opened in the context — open order, not the
        /// visible tab-strip order.
        /// </summary>
        private readonly List<IPage> _pagesInOpenOrder = new();
        /// <summary>
        /// Keyed by the request object so that the finished and failed events can remove the same
        /// entry. The request handlers write to it from Playwright's event threads while
        /// WaitForNetworkIdleAsync reads it, which is why a concurrent dictionary is used.
        /// </summary>
        private readonly ConcurrentDictionary<IRequest, TrackedRequest> _inflight = new();
        /// <summary>
        /// Five seconds. It is used both as the context's default timeout and as the explicit
        /// timeout on each element action, so a refused action surfaces as a TimeoutException after
        /// this long.
        /// </summary>
        internal const int ActionTimeoutMs = 5000;
        /// <summary>
        /// Thirty seconds. It is the context default for navigation and the fallback when
        /// NavigateAsync gets a timeout of 0 or less.
        /// </summary>
        private const int NavigationTimeoutMs = 30_000;
        public PlaywrightTabRegistry Tabs => _browserProvider.Tabs;

        public string EngineName => "Playwright";

        /// <summary>
        /// Needs both the driven page to be open and the provider to report started. Once the
        /// current tab closes, the engine reports not started even when other tabs are still alive,
        /// until a switch or a new StartAsync sets _page again.
        /// </summary>
        public bool IsStarted => _page is { IsClosed: false } && _browserProvider.IsStarted;
        public string PendingDialogMessage => _pendingDialog?.Message;
        public PlaywrightBrowserProvider BrowserProvider => _browserProvider;
        #region Session

        /// <summary>
        /// Hit-tests the top-left corner of the element's bounding box and follows each hit into
        /// its shadow root, for at most 50 levels, so that the deepest element at that point is
        /// compared. It returns true only when that deepest hit is the element itself; a child of
        /// the element or anything drawn over it gives false.
        /// </summary>
        private const string RealOverlayCheckJs = @"el => {
              var r = el.getBoundingClientRect();
              var x = r.left, y = r.top;
              var root = document, hit = null, visits = 0;
              while (root && visits++ < 50) {
                var found = root.elementFromPoint ? root.elementFromPoint(x, y) : null;
                if (!found) break;
                hit = found;
                root = found.shadowRoot;
              }
              return hit === el;
            }";

        /// <summary>
        /// Does nothing when the whole box is already inside the viewport. Otherwise it aligns the
        /// element's top with the viewport, then scrolls so that the top sits half a viewport down.
        /// Example: innerHeight 800 and a page offset of 1200 after scrollIntoView give scrollTo(0,
        /// 1200 + top - 400).
        /// </summary>
        private const string ScrollIntoMiddleJs = @"el => {
              var box = el.getBoundingClientRect();
              var inViewport = box.top >= 0 && box.left >= 0
                && box.bottom <= (window.innerHeight || document.documentElement.clientHeight)
                && box.right <= (window.innerWidth || document.documentElement.clientWidth);
              if (inViewport) { return; }
              el.scrollIntoView(true);
              var after = el.getBoundingClientRect();
              window.scrollTo(0, after.top + window.pageYOffset - (window.innerHeight / 2));
            }";

        public PlaywrightPlaybackEngine(PlaywrightBrowserProvider browserProvider)
        {
            _browserProvider = browserProvider;
        }

        /// <summary>
        /// A second call while the engine is still started returns early and changes nothing, so
        /// repeated starts are cheap. After a stop, or after the driven page has closed, it goes
        /// through the whole set-up again.
        /// </summary>
        public async Task StartAsync(WebRecorderBrowserType browserType, CancellationToken token = default)
        {
            if (IsStarted)
            {
                Logger.Debug(LogCyvovelContext.General, "[PlaywrightEngine] Already started; reusing the running browser.");
                return;
            }

            // Runs before any new subscription so that handlers are never attached twice and pages
            // from an earlier context never mix into the open-order list. It also unsubscribes
            // from the previous _context, if there is one.
            ReleaseContextSubscriptions();

            Logger.Info(LogCyvovelContext.General, $"[PlaywrightEngine] Ensuring shared browser for {browserType}.");
            // The provider either creates the shared context or returns the existing one for this
            // browser type.
            _context = await _browserProvider.EnsureContextAsync(browserType);

            // Playback begins with recording switched off on the shared browser.
            await _browserProvider.SetRecordingActiveAsync(false);

            // Context-level defaults, so every page opened later inherits them without further
            // set-up.
            _context.SetDefaultTimeout(ActionTimeoutMs);
            _context.SetDefaultNavigationTimeout(NavigationTimeoutMs);
            // Each subscription here has a matching removal in ReleaseContextSubscriptions. Adding
            // a handler here means removing it there too, or a restarted engine would receive each
            // event twice.
            _context.Page += OnPageOpened;
            _context.Console += OnConsoleMessage;
            _context.WebError += OnWebError;
            _context.Request += OnRequestStarted;
            _context.RequestFinished += OnRequestSettled;
            _context.RequestFailed += OnRequestSettled;

            // Pages the context already holds count as tabs to switch between.
            foreach (var page in _context.Pages)
            {
                // Pages that were already open do not raise the Page event for a new subscriber,
                // so they are fed through the same handler by hand, with a null sender, to get
                // registered in the list and in the tab registry.
                if (!page.IsClosed)
                {
                    OnPageOpened(null, page);
                }
            }

            // An earlier _page that is still open is kept. Otherwise the newest open page is
            // taken, or a fresh page is created, which the Page subscription above then records.
            if (_page is not { IsClosed: false })
            {
                _page = _pagesInOpenOrder.Count > 0 && !_pagesInOpenOrder[^1].IsClosed
                           ? _pagesInOpenOrder[^1]
                           : await _context.NewPageAsync();
            }

            // Starts only after _page is set, because the bridge reads the current page through
            // its lambda.
            await StartRecorderAsync(token);

            // The viewport is read here only to log it.
            var (width, height, dpr) = await GetViewportAsync(token);
            Logger.Info(LogCyvovelContext.General, $"[PlaywrightEngine] Started on shared browser. viewport={width}x{height} dpr={dpr}");
        }

        /// <summary>
        /// Attaches the recorder to the shared context so recording works on the browser
        /// playback drives. A failure is logged and playback continues without it.
        /// </summary>
        private async Task StartRecorderAsync(CancellationToken token)
        {
            try
            {
                // The recorder's script files are found under the application's base directory.
                var contentDir = RecorderScripts.DefaultDirectory(AppContext.BaseDirectory);
                // The page is passed as a lambda rather than a value, so the bridge always sees
                // the page playback is driving right now.
                _recorder = new PlaywrightRecorderBridge(
                    contentDir, PlayerWebSocketPort, () => _page, Tabs, _browserProvider);
                await _recorder.StartAsync(_context, token);
            }
            catch (Exception ex)
            {
                // Cleared so that nothing keeps a bridge that only half started.
                _recorder = null;
                Logger.Error(LogCyvovelContext.General, "[PlaywrightRecorder] Could not attach the recorder; playback "
                    + "continues but recording on this browser will not work: " + ex.Message);
            }
        }

        /// <summary>
        /// A timeout of 0 selects NavigationTimeoutMs in the overload below.
        /// </summary>
        public Task NavigateAsync(string url, CancellationToken token = default)
            => NavigateAsync(url, timeoutMs: 0, token);

        public async Task NavigateAsync(string url, int timeoutMs, CancellationToken token = default)
        {
            // Throws the not-started error before any navigation is attempted.
            var page = RequireStarted();
            // Navigation returns once the document has loaded; a timeout of 0 keeps the
            // navigation default.
            try
            {
                await page.GotoAsync(url, new PageGotoOptions
                {
                    WaitUntil = WaitUntilState.DOMContentLoaded,
                    Timeout = timeoutMs > 0 ? timeoutMs : NavigationTimeoutMs
                });
            }
            catch (PlaywrightException ex) when (IsSupersededNavigation(ex))
            {
                Logger.Info(LogCyvovelContext.Player, $"[PlaywrightEngine] Navigation to {url} was superseded by the page's " +
                    "own; waiting for the document that won.");
                // Waits on the same page object, which by now holds whatever document the redirect
                // produced.
                await WaitForTheDocumentThatWonAsync(page);
            }
        }

        /// <summary>
        /// A landing page often sends itself straight on, so the document the load state refers
        /// to is already gone by the time it is asked about: re-asking waits for the one that won.
        /// </summary>
        private static bool IsSupersededNavigation(PlaywrightException error)
            => error.Message.Contains("net::ERR_ABORTED", StringComparison.Ordinal);

        /// <summary>
        /// Waits for DOMContentLoaded of the document the page currently holds. When the browser
        /// fails to answer, the failure is logged and the method returns, so the navigation counts
        /// as done; any other exception propagates to the caller.
        /// </summary>
        private static async Task WaitForTheDocumentThatWonAsync(IPage page)
        {
            try
            {
                await page.WaitForLoadStateAsync(LoadState.DOMContentLoaded,
                    new PageWaitForLoadStateOptions { Timeout = NavigationTimeoutMs });
            }
            catch (Exception ex) when (BrowserProbe.IsFailureToAnswer(ex))
            {
                Logger.Info(LogCyvovelContext.Player, $"[PlaywrightEngine] The document that replaced {page.Url} " +
                    "did not settle: " + ex.Message);
            }
        }

        /// <summary>
        /// Sets the window state through a CDP session on the current page. Failures are logged by
        /// WithBrowserWindowAsync and never thrown.
        /// </summary>
        public Task MaximizeWindowAsync()
            => WithBrowserWindowAsync("maximize", (session, windowId, _) => SetWindowBoundsAsync(
                session, windowId, new Dictionary<string, object> { ["windowState"] = "maximized" }));

        /// <summary>
        /// Moves the window to the top-left corner at a fixed size, but only when the current
        /// bounds call for it.
        /// </summary>
        public Task ApplySideBySideWindowAsync()
            => WithBrowserWindowAsync("place side by side", async (session, windowId, bounds) =>
            {
                // Missing bounds count as needing a resize.
                if (!NeedsSideBySideResize(bounds)) { return; }
                // Restore first: a maximized window ignores size-only requests.
                await SetWindowBoundsAsync(session, windowId, new Dictionary<string, object>
                {
                    ["windowState"] = "normal"
                });
                // Fixed size applied at the screen origin once the window is back in the normal
                // state.
                await SetWindowBoundsAsync(session, windowId, new Dictionary<string, object>
                {
                    ["left"] = 0,
                    ["top"] = 0,
                    ["width"] = 1457,
                    ["height"] = 980
                });
            });

        /// <summary>
        /// A missing width or height is read as 0, and any windowState other than "maximized"
        /// counts as not maximized. Example: bounds {windowState: "normal", width: 1920} become
        /// (false, 1920, 0), and BrowserWindowLayout decides from those three values.
        /// </summary>
        private static bool NeedsSideBySideResize(JsonElement? bounds)
        {
            if (bounds is not { } b) { return true; }
            var maximized = b.TryGetProperty("windowState", out var state) && state.GetString() == "maximized";
            var width = b.TryGetProperty("width", out var w) ? w.GetInt32() : 0;
            var height = b.TryGetProperty("height", out var h) ? h.GetInt32() : 0;
            return BrowserWindowLayout.NeedsSideBySideResize(maximized, width, height);
        }

        /// <summary>
        /// Opens a CDP session on the current page, asks for the window that holds the page and
        /// passes the window id and its bounds to the change. Every error other than cancellation
        /// is logged and swallowed, so window placement never fails a run. The session is detached
        /// in the finally block on every path.
        /// </summary>
        private async Task WithBrowserWindowAsync(string action,
                                                  Func<ICDPSession, int, JsonElement?, Task> change)
        {
            var page = RequireStarted();
            ICDPSession session = null;
            try
            {
                session = await page.Context.NewCDPSessionAsync(page);
                var window = await session.SendAsync("Browser.getWindowForTarget");
                // Without a window id nothing can be changed. Returning here still runs the
                // finally block, which detaches the session.
                if (window is null || !window.Value.TryGetProperty("windowId", out var windowId))
                {
                    Logger.Warn(LogCyvovelContext.Player, $"[PlaywrightEngine] Could not resolve the browser window to {action}.");
                    return;
                }
                // Bounds are optional in the answer; null makes NeedsSideBySideResize ask for a
                // resize.
                var bounds = window.Value.TryGetProperty("bounds", out var b) ? (JsonElement?)b : null;
                await change(session, windowId.GetInt32(), bounds);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Cancellation is left out of the filter so it still reaches the caller.
                Logger.Warn(ex, LogCyvovelContext.Player, $"[PlaywrightEngine] Failed to {action} the browser window.");
            }
            finally
            {
                if (session is not null)
                {
                    // A failed detach is only logged, so it never hides the outcome of the change.
                    try { await session.DetachAsync(); }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        Logger.Debug(LogCyvovelContext.Player, $"[PlaywrightEngine] Detaching the window CDP session failed: {ex.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// The protocol takes the window id and a nested bounds object. The keys passed in are sent
        /// as given, so a call may set only the state, or only the position and size.
        /// </summary>
        private static Task SetWindowBoundsAsync(ICDPSession session, int windowId, Dictionary<string, object> bounds)
            => session.SendAsync("Browser.setWindowBounds", new Dictionary<string, object>
            {
                ["windowId"] = windowId,
                ["bounds"] = bounds
            });

        /// <summary>
        /// Three separate page evaluations, returning the inner width and height in CSS pixels and
        /// the device pixel ratio. The cancellation token is not used.
        /// </summary>
        public async Task<(double X, double Y, double Zoom)> GetViewportAsync(
            CancellationToken token = default)
        {
            var page = RequireStarted();
            var innerWidth = await page.EvaluateAsync<double>("() => window.innerWidth");
            var innerHeight = await page.EvaluateAsync<double>("() => window.innerHeight");
            var dpr = await page.EvaluateAsync<double>("() => window.devicePixelRatio");
            return (innerWidth, innerHeight, dpr);
        }

        public async Task SetViewportAsync(int width, int height, CancellationToken token = default)
        {
            var page = RequireStarted();
            // Sets the page's viewport size; the read-back below checks what the page actually
            // reports.
            await page.SetViewportSizeAsync(width, height);

            // Read back instead of trusting SetViewportSizeAsync, so a mismatch between the
            // requested and the real inner size shows up in the log.
            var (actualWidth, actualHeight, _) = await GetViewportAsync(token);
            // Compares the doubles read from the page exactly against the requested integers. For
            // example, 1280x720 requested and 1280x705 reported logs a warning, and the method
            // still returns normally.
            if (actualWidth != width || actualHeight != height)
            {
                Logger.Warn(LogCyvovelContext.Player, $"[ViewportSize] Requested {width}x{height} but got {actualWidth}x{actualHeight}. " +
                    $"Recorded LOCATION coordinates will resolve against the wrong box.");
            }
        }

        #endregion

        #region Element operations

        /// <summary>
        /// Reports how many elements match, and whether the first match is visible and enabled; the
        /// other matches are counted but not checked. It returns ElementProbe.NotFound on zero
        /// matches. A selector that does not translate to a locator throws from ResolveLocator.
        /// </summary>
        public async Task<ElementProbe> ProbeAsync(WebSelector selector,
                                                   IReadOnlyList<PlaywrightFrameChain.FrameStep> frameChain,
                                                   CancellationToken token = default)
        {
            var locator = ResolveLocator(selector, frameChain);
            // Counts matches without waiting, so an element that appears a moment later reads as
            // not found.
            var matchCount = await locator.CountAsync();
            if (matchCount == 0) { return ElementProbe.NotFound; }

            var first = locator.First;
            return new ElementProbe(matchCount,
                                    await first.IsVisibleAsync(),
                                    await first.IsEnabledAsync());
        }

        /// <summary>
        /// NoWaitAfter stops the click from waiting for any navigation it starts. The force flag is
        /// chosen by ClickPastAnythingOnTopAsync, which calls this lambda up to twice.
        /// </summary>
        public Task<ElementSearchVerdict> ClickAsync(WebSelector selector,
                                                     IReadOnlyList<PlaywrightFrameChain.FrameStep> frameChain,
                                                     CancellationToken token = default)
            => ActOnAsync(selector, frameChain, locator => ClickPastAnythingOnTopAsync(
                locator, force => locator.ClickAsync(new LocatorClickOptions
                {
                    Timeout = ActionTimeoutMs,
                    NoWaitAfter = true,
                    Force = force
                })));

        /// <summary>
        /// Clicks the way Selenium's native click behaves. A click refused because the
        /// element is not enabled is forced through. A click refused because something is
        /// drawn over the element is forced through when the element still takes the hit
        /// test; otherwise the element is scrolled into the middle of the viewport and
        /// clicked again.
        /// </summary>
        public async Task ClickPastAnythingOnTopAsync(ILocator locator, Func<bool, Task> act)
        {
            // Used as a flag: 1 means the first try failed because the element was not enabled.
            var attempts = 0;
            try
            {
                // The first attempt is never forced, so Playwright's own actionability checks run
                // first.
                await act(false);
                return;
            }
            catch (Exception ex) when (ElementWasNotEnabled(ex))
            {
                attempts = 1;
            }
            catch (Exception ex) when (PointerWasIntercepted(ex))
            {
                Logger.Info(LogCyvovelContext.Player, "[PlaywrightEngine] Something is drawn over the element; checking whether it would really take the click.");
            }
            // A disabled element is forced straight away, with no overlay check and no scrolling.
            if (attempts == 1)
            {
                Logger.Info(LogCyvovelContext.Player, "[PlaywrightEngine] Element is not enabled (aria-disabled); force-clicking, as Selenium does not check enabled state.");
                await act(true);
                return;
            }

            // When the overlay check cannot be run it counts as a real overlay, so the uncertain
            // case goes down the scroll-and-retry path instead of forcing the click.
            if (!await IsARealOverlayAsync(locator))
            {
                // The element still takes the hit test at its corner, so the click is forced through.
                Logger.Info(LogCyvovelContext.Player, "[PlaywrightEngine] The click still reaches the element; clicking through, as Selenium does with Actions.");
                await act(true);
                return;
            }

            // A real overlay: scroll the element into the middle and click again.
            Logger.Info(LogCyvovelContext.Player, "[PlaywrightEngine] A real overlay is over the element; scrolling it into the middle and clicking again, as Selenium does.");
            await ScrollIntoMiddleAsync(locator);
            // The retry is unforced, so an element that is still covered raises a timeout, which
            // propagates to the caller with Playwright's description of what intercepted it.
            await act(false);
        }

        /// <summary>
        /// The action timed out because another element intercepts pointer events.
        /// </summary>
        private static bool PointerWasIntercepted(Exception error)
            => error is TimeoutException && error.Message.Contains("intercepts pointer events");

        /// <summary>
        /// The action timed out because the element is not enabled.
        /// </summary>
        private static bool ElementWasNotEnabled(Exception error)
            => error is TimeoutException && error.Message.Contains("element is not enabled");

        /// <summary>
        /// Inverts RealOverlayCheckJs: true means the element itself does not take the hit at its
        /// corner.
        /// </summary>
        private static async Task<bool> IsARealOverlayAsync(ILocator locator)
        {
            try
            {
                return !await locator.EvaluateAsync<bool>(RealOverlayCheckJs);
            }
            catch (Exception)
            {
                // Any evaluation failure, such as a detached element, counts as a real overlay.
                return true;
            }
        }

        /// <summary>
        /// Scrolls the element into the middle of the viewport through ScrollIntoMiddleJs. Any
        /// failure is ignored.
        /// </summary>
        private static async Task ScrollIntoMiddleAsync(ILocator locator)
        {
            try
            {
                await locator.EvaluateAsync(ScrollIntoMiddleJs);
            }
            catch (Exception)
            {
                // Not fatal: the click still gets its chance, and its own error names
                // whatever is in the way.
            }
        }

        /// <summary>
        /// Runs through ActOnAsync, so a hidden first match gives a verdict without typing, and a
        /// timeout gives a refused verdict. Unlike a click, it gets no force or scroll retries.
        /// </summary>
        public Task<ElementSearchVerdict> FillAsync(WebSelector selector, string text,
                                                    IReadOnlyList<PlaywrightFrameChain.FrameStep> frameChain,
                                                    CancellationToken token = default)
            => ActOnAsync(selector, frameChain, locator => locator.FillAsync(text,
                new LocatorFillOptions { Timeout = ActionTimeoutMs, NoWaitAfter = true }));

        /// <summary>
        /// Selects by the given value on the first match, with the same timeout handling as
        /// FillAsync.
        /// </summary>
        public Task<ElementSearchVerdict> SelectOptionAsync(WebSelector selector, string value,
                                                            IReadOnlyList<PlaywrightFrameChain.FrameStep> frameChain,
                                                            CancellationToken token = default)
            => ActOnAsync(selector, frameChain, async locator =>
            {
                await locator.SelectOptionAsync(value, new LocatorSelectOptionOptions
                {
                    Timeout = ActionTimeoutMs,
                    NoWaitAfter = true
                });
            });

        /// <summary>
        /// A null selector presses the key on the current page's keyboard, wherever focus is at the
        /// moment, and always reports Acted; the frame chain is ignored in that case.
        /// </summary>
        public async Task<ElementSearchVerdict> PressKeyAsync(WebSelector selector, string key,
                                                             IReadOnlyList<PlaywrightFrameChain.FrameStep> frameChain,
                                                             CancellationToken token = default)
        {
            if (selector == null)
            {
                await RequireStarted().Keyboard.PressAsync(key);
                return ElementSearchVerdict.Acted;
            }
            return await ActOnAsync(selector, frameChain, locator => locator.PressAsync(key,
                new LocatorPressOptions { Timeout = ActionTimeoutMs, NoWaitAfter = true }));
        }

        /// <summary>
        /// Reads an element's text through the same resolution the action methods use, so
        /// it sees elements inside the frame chain.
        /// </summary>
        public async Task<string> GetTextAsync(WebSelector selector,
                                               IReadOnlyList<PlaywrightFrameChain.FrameStep> frameChain,
                                               CancellationToken token = default)
        {
            // Returns null when nothing matches. Otherwise it returns the first match's text
            // content, which can itself be null.
            var locator = ResolveLocator(selector, frameChain);
            if (await locator.CountAsync() == 0) { return null; }
            return await locator.First.TextContentAsync(new LocatorTextContentOptions
            {
                Timeout = ActionTimeoutMs
            });
        }

        /// <summary>
        /// Resolves the element, checks that the first match is visible, runs the action on
        /// it and lets <see cref="ElementSearchLadder"/> turn the outcome into a verdict.
        /// </summary>
        private async Task<ElementSearchVerdict> ActOnAsync(WebSelector selector,
                                                            IReadOnlyList<PlaywrightFrameChain.FrameStep> frameChain,
                                                            Func<ILocator, Task> action)
        {
            // Throws ArgumentException when the selector does not translate to a locator, before
            // anything is counted.
            var locator = ResolveLocator(selector, frameChain);
            var matchCount = await locator.CountAsync();
            if (matchCount == 0) { return ElementSearchVerdict.NotFound; }

            var first = locator.First;
            // Only the first match is checked and acted on, even when several match; the count
            // still goes to the ladder.
            bool visible = await first.IsVisibleAsync();
            if (!visible)
            {
                // A hidden element is never acted on; the ladder receives actionable false and no
                // attempt.
                return ElementSearchLadder.Decide(matchCount, actionable: false,
                                                  refused: false, ranActionAtHitTest: false);
            }

            try
            {
                // Exceptions other than TimeoutException, for example a detached-element
                // PlaywrightException, are not caught here and reach the caller.
                await action(first);
                return ElementSearchLadder.Decide(matchCount, actionable: true,
                                                  refused: false, ranActionAtHitTest: true);
            }
            catch (TimeoutException ex)
            {
                // Logged before the verdict so the intercepting element is still recorded when the
                // run goes on.
                LogInterceptor(selector, ex);
                return ElementSearchLadder.Decide(matchCount, actionable: true,
                                                  refused: true, ranActionAtHitTest: true);
            }
        }

        /// <summary>
        /// Playwright names the element that took the action instead; keep the
        /// selector alongside so the failure reads the same as the Selenium one.
        /// </summary>
        private static void LogInterceptor(WebSelector selector, TimeoutException ex)
        {
            // Takes the first line of the timeout message that names an intercepting element. It
            // stays null when there is none, and the fallback text below is logged instead.
            var interceptor = ex.Message.Split('\n')
                .FirstOrDefault(line => line.Contains("intercepts pointer events", StringComparison.Ordinal))
                ?.Trim();
            Logger.Warn(LogCyvovelContext.Player, $"[PlaywrightEngine] Element blocked: {selector.MustBeRunWith}={selector.Value}. " +
                $"{interceptor ?? "Playwright did not name the intercepting element."}");
        }
        /// <summary>
        /// Throws the not-started error rather than returning null.
        /// </summary>
        public IPage Page => RequireStarted();
        /// <summary>
        /// The shared context this engine drives.
        /// </summary>
        public IBrowserContext Context => _context ?? throw NotStarted();

        /// <summary>
        /// Only selectors that translate to the Locator kind are handled here; any other kind
        /// throws, so callers must route those kinds elsewhere first. The translated value is then
        /// resolved inside the frame chain.
        /// </summary>
        public ILocator ResolveLocator(WebSelector selector,
                                       IReadOnlyList<PlaywrightFrameChain.FrameStep> frameChain)
        {
            var translation = PlaywrightSelectorTranslator.Translate(selector);
            if (translation.Kind != PlaywrightSelectorKind.Locator)
            {
                throw new ArgumentException(
                    $"{selector.MustBeRunWith} is not a locator selector; it resolves as " +
                    $"{translation.Kind} and must be handled by the caller.");
            }
            return LocatorIn(frameChain, translation.Value);
        }

        /// <summary>
        /// Walks the frame chain outermost-first, narrowing the scope at every step, and
        /// resolves the selector in the innermost scope.
        /// </summary>
        public ILocator LocatorIn(IReadOnlyList<PlaywrightFrameChain.FrameStep> frameChain, string selector)
        {
            // A null chain is treated as empty and gives a locator on the current page itself.
            var scope = ChainScope.Of(RequireStarted());
            foreach (var step in frameChain ?? Array.Empty<PlaywrightFrameChain.FrameStep>())
            {
                // Each step may count matches synchronously in FrameSelectorOf to choose between
                // CSS and XPath.
                scope = scope.Descend(step, FrameSelectorOf(step, scope));
            }
            return scope.Locator(selector);
        }

        /// <summary>
        /// A shadow-root step always speaks CSS. Otherwise a step with only one usable
        /// selector speaks that one; a step with both speaks CSS when it matches exactly one
        /// frame in the current scope and XPath when it does not.
        /// </summary>
        private string FrameSelectorOf(PlaywrightFrameChain.FrameStep step,
                                       ChainScope scope)
        {
            // A shadow-root step never falls back to XPath.
            if (step.IsShadowRoot) { return step.CssSelector; }

            // A non-null choice means the step has only one usable selector.
            var choice = TheOnlyChoice(step);
            if (choice != null) { return choice; }

            // Example: a step whose CSS matches two frames in the current scope, and which also
            // has an XPath, resolves through "xpath=" plus that XPath; a CSS that matches exactly
            // one frame is kept.
            return CountSync(scope, step.CssSelector) == 1 ? step.CssSelector : AsXPath(step);
        }

        /// <summary>
        /// The awaiting twin of FrameSelectorOf, used by ProbeFrameChainAsync. Both must apply the
        /// same rules, or a probe and the action that follows it could choose different selectors.
        /// </summary>
        private async Task<string> FrameSelectorOfAsync(PlaywrightFrameChain.FrameStep step,
                                                        ChainScope scope)
        {
            if (step.IsShadowRoot) { return step.CssSelector; }

            var choice = TheOnlyChoice(step);
            return choice ?? (await CountAsync(scope, step.CssSelector) == 1
                ? step.CssSelector : AsXPath(step));
        }

        /// <summary>
        /// Empty CSS returns the XPath form. CSS with no XPath returns the CSS. When both are
        /// present it returns null, so the caller decides by counting.
        /// </summary>
        private static string TheOnlyChoice(PlaywrightFrameChain.FrameStep step)
        {
            if (string.IsNullOrWhiteSpace(step.CssSelector)) { return AsXPath(step); }
            if (!string.IsNullOrWhiteSpace(step.XPath)) { return null; }
            return step.CssSelector;
        }

        /// <summary>
        /// The "xpath=" prefix makes Playwright read the rest as an XPath expression.
        /// </summary>
        private static string AsXPath(PlaywrightFrameChain.FrameStep step)
            => "xpath=" + step.XPath;

        /// <summary>
        /// Blocks on the count because FrameSelectorOf is called from the synchronous LocatorIn.
        /// Any failure counts as 0, which steers the step to XPath.
        /// </summary>
        private static int CountSync(ChainScope scope, string selector)
        {
            try { return scope.Locator(selector).CountAsync().GetAwaiter().GetResult(); }
            catch { return 0; }
        }

        /// <summary>
        /// Same failure rule as CountSync: any exception counts as no match.
        /// </summary>
        private static async Task<int> CountAsync(ChainScope scope, string selector)
        {
            try { return await scope.Locator(selector).CountAsync(); }
            catch { return 0; }
        }

        /// <summary>
        /// Maps each step's Id to whether it resolved, walking outermost-first in the same scopes
        /// LocatorIn uses. A null or empty chain gives an empty map, and the walk stops at the
        /// first step that matches nothing.
        /// </summary>
        public async Task<IDictionary<Guid, bool>> ProbeFrameChainAsync(
            IReadOnlyList<PlaywrightFrameChain.FrameStep> frameChain,
            CancellationToken token = default)
        {
            var statuses = new Dictionary<Guid, bool>();
            if (frameChain == null || frameChain.Count == 0) { return statuses; }

            var scope = ChainScope.Of(RequireStarted());
            foreach (var step in frameChain)
            {
                var selector = await FrameSelectorOfAsync(step, scope);

                // Counts the very selector that was chosen, so CSS-versus-XPath decisions are
                // reflected in the result.
                var count = await CountAsync(scope, selector);
                statuses[step.Id] = count > 0;
                if (count == 0)
                {
                    // Every step below one that did not resolve is unresolved too.
                    foreach (var unresolved in frameChain.SkipWhile(s => s.Id != step.Id).Skip(1))
                    {
                        // Steps after the failing one are marked false without being counted,
                        // since their scope does not exist.
                        statuses[unresolved.Id] = false;
                    }
                    break;
                }
                // Only a step that resolved is descended into.
                scope = scope.Descend(step, selector);
            }
            return statuses;
        }

        /// <summary>
        /// Clicks at the recorded rectangle's centre, or at its first corner that has elements
        /// under it, after making the viewport match the recorded one. It returns NotFound without
        /// clicking when no tried point has any element under it.
        /// </summary>
        public async Task<CoordinateClickResult> ClickAtRecordedLocationAsync(ElementLocationData locationData,
                                                                              CancellationToken token = default)
        {
            var page = RequireStarted();

            var (currentWidth, currentHeight, currentDpr) = await GetViewportAsync(token);
            // Recorded coordinates only mean something in a viewport of the recorded size, so the
            // size is corrected before any point is computed.
            if (RecordedCoordinates.NeedsViewportAdjustment(
                    locationData, currentWidth, currentHeight, currentDpr))
            {
                Logger.Info(LogCyvovelContext.Player, $"[CoordinateFinder] Viewport {currentWidth}x{currentHeight} differs from " +
                    $"recorded {locationData.ScreenWidth}x{locationData.ScreenHeight}; resizing.");
                // SetViewportAsync logs when the page ends up at a different size; the click still
                // goes ahead.
                await SetViewportAsync(locationData.ScreenWidth, locationData.ScreenHeight, token);
            }

            // The centre of the recorded rectangle, as computed by RecordedCoordinates.
            var (x, y) = RecordedCoordinates.CentreOf(locationData);
            var candidates = await DescribeElementsAtAsync(page, x, y);
            if (candidates.Count == 0)
            {
                // Nothing at the centre: try the corners of the recorded rectangle.
                foreach (var (cornerX, cornerY) in RecordedCoordinates.CornersOf(locationData))
                {
                    // Corners are tried in the order RecordedCoordinates gives them; the first
                    // with candidates replaces the centre.
                    candidates = await DescribeElementsAtAsync(page, cornerX, cornerY);
                    if (candidates.Count > 0)
                    {
                        (x, y) = (cornerX, cornerY);
                        break;
                    }
                }
            }

            // Still empty after all corners; the x and y logged and returned are the last ones
            // assigned, which is the centre.
            if (candidates.Count == 0)
            {
                Logger.Info(LogCyvovelContext.Player, $"[CoordinateFinder] ({x},{y}) -> no candidates.");
                return new CoordinateClickResult(ElementSearchVerdict.NotFound, x, y, null, 0);
            }

            // Describe the deepest element under the pointer, through shadow roots.
            var hitElement = await DescribeHitElementAsync(page, x, y);

            Logger.Info(LogCyvovelContext.Player, $"[CoordinateFinder] ({x},{y}) -> hit {hitElement ?? "<none>"}; {candidates.Count} candidate(s): {string.Join(" | ", candidates)}");
            // Clicks at page coordinates with the mouse, so whatever is topmost at that point
            // receives the click. The hit description is only reported, never checked against the
            // recording.
            await page.Mouse.ClickAsync(x, y);
            return new CoordinateClickResult(ElementSearchVerdict.Acted, x, y, hitElement, candidates.Count);
        }

        /// <summary>
        /// Runs the depth-first hit-test ladder at the given points and returns, as JSON,
        /// what it found at each.
        /// </summary>
        public Task<string> ProbeLadderAsync(IReadOnlyList<(int X, int Y)> points,
                                             CancellationToken token = default)
            => ProbeLadderInFrameAsync(RequireStarted().MainFrame, points, token);

        /// <summary>
        /// Runs the ladder in the given frame's document. Each point is translated from page
        /// coordinates into that frame's own viewport before evaluation, and the result is the JSON
        /// string produced by ProbeLadderJs, with one list per point in input order.
        /// </summary>
        public async Task<string> ProbeLadderInFrameAsync(IFrame frame,
                                                          IReadOnlyList<(int X, int Y)> points,
                                                          CancellationToken token = default)
        {
            // Each point becomes a two-element array because the page script reads p[0] and p[1].
            // Page points are shifted by the frame's position into the frame's own viewport.
            var (dx, dy) = await FrameContentOffsetAsync(frame);
            // Example: page point (300, 200) in a frame whose content starts at (100, 50) becomes
            // [200, 150].
            var coordinates = points.Select(p => new[] { p.X - dx, p.Y - dy }).ToArray();
            return await frame.EvaluateAsync<string>(ProbeLadderJs, coordinates);
        }

        /// <summary>
        /// Where the frame's content area starts in the page viewport; (0, 0) for the main frame.
        /// </summary>
        private static async Task<(int X, int Y)> FrameContentOffsetAsync(IFrame frame)
        {
            // The main frame has no parent, so it gets no element and no box, and the offset stays
            // (0, 0).
            var element = frame.ParentFrame == null ? null : await frame.FrameElementAsync();
            var box = element == null ? null : await element.BoundingBoxAsync();
            if (box == null) return (0, 0);
            // Adds the border width (clientLeft, clientTop) and the padding to the box origin,
            // because the frame's content starts inside both. Example: box at (100.4, 50), a 2px
            // border and 8px padding give (110, 60) after rounding.
            var inset = await element!.EvaluateAsync<double[]>(
                "e => { const s = getComputedStyle(e); return [e.clientLeft + (parseFloat(s.paddingLeft) || 0), e.clientTop + (parseFloat(s.paddingTop) || 0)]; }");
            return ((int)Math.Round(box.X + inset[0]), (int)Math.Round(box.Y + inset[1]));
        }

        /// <summary>
        /// The main frame first, then every other frame of the current page.
        /// </summary>
        public IReadOnlyList<IFrame> FramesInOrder()
        {
            // The main frame comes first, followed by the remaining frames in the order
            // page.Frames lists them.
            var page = RequireStarted();
            var ordered = new List<IFrame> { page.MainFrame };
            ordered.AddRange(page.Frames.Where(frame => frame != page.MainFrame));
            return ordered;
        }

        /// <summary>
        /// Marks a candidate in the main frame, where the frame offset is (0, 0).
        /// </summary>
        public Task<bool> MarkCandidateAsync(int x, int y, int index, string attribute, string token,
                                             CancellationToken cancellation = default)
            => MarkCandidateInFrameAsync(RequireStarted().MainFrame, x, y, index, attribute, token, cancellation);

        /// <summary>
        /// Stamps the token on the index-th candidate of the point's ladder stack, inside the
        /// given frame's document.
        /// </summary>
        public async Task<bool> MarkCandidateInFrameAsync(IFrame frame, int x, int y, int index,
                                                          string attribute, string token,
                                                          CancellationToken cancellation = default)
        {
            // Shifts the page point into the frame's viewport, the same way
            // ProbeLadderInFrameAsync does, so an index read from the probe points at the same
            // element here.
            var (dx, dy) = await FrameContentOffsetAsync(frame);
            return await frame.EvaluateAsync<bool>(MarkCandidateJs, new object[] { x - dx, y - dy, index, attribute, token });
        }

        /// <summary>
        /// Returns element handles in DeepHitTestJs order for a point in the main document; entries
        /// that are not elements are skipped. The handles stay tied to the page's DOM, so they are
        /// valid only while those elements exist.
        /// </summary>
        public async Task<IReadOnlyList<IElementHandle>> ElementHandlesAtAsync(int x, int y)
        {
            var page = RequireStarted();
            var arrayHandle = await page.EvaluateHandleAsync(DeepHitTestJs, new[] { x, y });
            var properties = await arrayHandle.GetPropertiesAsync();
            var handles = new List<IElementHandle>();
            foreach (var (_, handle) in properties)
            {
                var element = handle.AsElement();
                if (element != null) { handles.Add(element); }
            }
            return handles;
        }

        /// <summary>
        /// Describes each element at the point as tag, #id and .classes. Only the count and these
        /// strings are used, for logging and for the NotFound decision.
        /// </summary>
        private static async Task<IReadOnlyList<string>> DescribeElementsAtAsync(IPage page, int x, int y)
        {
            var arrayHandle = await page.EvaluateHandleAsync(DeepHitTestJs, new[] { x, y });
            var properties = await arrayHandle.GetPropertiesAsync();
            var descriptions = new List<string>();
            foreach (var (_, handle) in properties)
            {
                var element = handle.AsElement();
                if (element != null)
                {
                    // Class names are joined with dots only when className is a string; elements
                    // whose className is an object, such as SVG elements, get no class part.
                    descriptions.Add(await element.EvaluateAsync<string>(
                        "e => e.tagName.toLowerCase() + (e.id ? '#' + e.id : '') + (e.className && typeof e.className === 'string' ? '.' + e.className.trim().split(/\\s+/).join('.') : '')"));
                }
            }
            return descriptions;
        }

        /// <summary>
        /// The description of the single deepest element at the point, or null when nothing is
        /// there.
        /// </summary>
        private static Task<string> DescribeHitElementAsync(IPage page, int x, int y)
            => page.EvaluateAsync<string>(HitElementJs, new[] { x, y });

        /// <summary>
        /// Breadth-first walk of elementsFromPoint across the document and every shadow tree,
        /// skipping html and body.
        /// </summary>
        private const string DeepHitTestJs = "([__x, __y]) => {\r\n" +
                                             "  var __seen=new Set(),__out=[],__queue=[document],__visits=0;\r\n" +
                                             "  while(__queue.length&&__visits++<10000){\r\n" +
                                             "    var r=__queue.shift();\r\n" +
                                             "    if(!r||typeof r.elementsFromPoint!=='function')continue;\r\n" +
                                             "    var es;try{es=r.elementsFromPoint(__x,__y);}catch(e){continue;}\r\n" +
                                             "    if(!es)continue;\r\n" +
                                             "    for(var i=0;i<es.length;i++){\r\n" +
                                             "      var el=es[i];\r\n" +
                                             "      if(!el||__seen.has(el))continue;\r\n" +
                                             "      __seen.add(el);\r\n" +
                                             "      var t=(el.tagName||'').toLowerCase();\r\n" +
                                             "      if(t!=='html'&&t!=='body')__out.push(el);\r\n" +
                                             "      if(el.shadowRoot)__queue.push(el.shadowRoot);\r\n" +
                                             "    }\r\n" +
                                             "  }\r\n" +
                                             "  return __out;\r\n" +
                                             "}";

        /// <summary>
        /// The same ladder as a named function, shared by the probe and the marker below.
        /// </summary>
        private const string HitTestFunctionJs = "function __stack(x, y) {\r\n" +
            "  var seen = new Set(), out = [], queue = [document], visits = 0;\r\n" +
            "  while (queue.length && visits++ < 10000) {\r\n" +
            "    var r = queue.shift();\r\n" +
            "    if (!r || typeof r.elementsFromPoint !== 'function') continue;\r\n" +
            "    var es; try { es = r.elementsFromPoint(x, y); } catch (e) { continue; }\r\n" +
            "    if (!es) continue;\r\n" +
            "    for (var i = 0; i < es.length; i++) {\r\n" +
            "      var el = es[i];\r\n" +
            "      if (!el || seen.has(el)) continue;\r\n" +
            "      seen.add(el);\r\n" +
            "      var t = (el.tagName || '').toLowerCase();\r\n" +
            "      if (t !== 'html' && t !== 'body') out.push(el);\r\n" +
            "      if (el.shadowRoot) queue.push(el.shadowRoot);\r\n" +
            "    }\r\n" +
            "  }\r\n" +
            "  return out;\r\n" +
            "}";

        /// <summary>
        /// document.elementFromPoint returns a shadow host whenever something inside its
        /// shadow root overlaps the point, so the walk descends through open shadow roots.
        /// </summary>
        private const string HitElementJs = "([__x, __y]) => {\r\n" +
            "  var el = document.elementFromPoint(__x, __y);\r\n" +
            "  if (!el) { return null; }\r\n" +
            "  var guard = 0;\r\n" +
            "  while (el.shadowRoot && guard++ < 100) {\r\n" +
            "    var inner = el.shadowRoot.elementFromPoint(__x, __y);\r\n" +
            "    if (!inner || inner === el || !el.shadowRoot.contains(inner)) { break; }\r\n" +
            "    el = inner;\r\n" +
            "  }\r\n" +
            "  return el.tagName.toLowerCase()\r\n" +
            "    + (el.id ? '#' + el.id : '')\r\n" +
            "    + (el.className && typeof el.className === 'string'\r\n" +
            "        ? '.' + el.className.trim().split(/\\s+/).filter(Boolean).join('.')\r\n" +
            "        : '');\r\n" +
            "}";

        /// <summary>
        /// Returns a JSON string holding, for each point, the facts about every element of its
        /// ladder stack in stack order. The text falls back through innerText, textContent, value
        /// and placeholder; contentEditable is null when the attribute is absent.
        /// </summary>
        private const string ProbeLadderJs = "(points) => {" + HitTestFunctionJs + "\r\n" +
            "              function __facts(e) {\r\n" +
            "                return {\r\n" +
            "                  tagName: e.tagName ? e.tagName.toLowerCase() : '',\r\n" +
            "                  id: e.getAttribute('id') || '',\r\n" +
            "                  name: e.getAttribute('name') || '',\r\n" +
            "                  type: e.getAttribute('type') || '',\r\n" +
            "                  text: (e.innerText || e.textContent || e.value || e.getAttribute('placeholder') || ''),\r\n" +
            "                  contentEditable: e.getAttribute('contenteditable'),\r\n" +
            "                  role: e.getAttribute('role') || ''\r\n" +
            "                };\r\n" +
            "              }\r\n" +
            "              return JSON.stringify(points.map(function (p) { return __stack(p[0], p[1]).map(__facts); }));\r\n" +
            "            }";

        /// <summary>
        /// Clears the attribute everywhere, then stamps the token on the index-th element of
        /// the ladder stack. Returns false when the index is out of range.
        /// </summary>
        private const string MarkCandidateJs = "([x, y, index, attribute, token]) => {" + HitTestFunctionJs + "\r\n" +
            "              document.querySelectorAll('[' + attribute + ']').forEach(function (e) { e.removeAttribute(attribute); });\r\n" +
            "              var s = __stack(x, y);\r\n" +
            "              if (index < 0 || index >= s.length) { return false; }\r\n" +
            "              s[index].setAttribute(attribute, token);\r\n" +
            "              return true;\r\n" +
            "            }";
        #endregion
        #region Dialogs, downloads, tabs and screenshots

        /// <summary>
        /// Fifteen seconds, used only by the generic screenshot path, not by the CDP capture.
        /// </summary>
        private const int ScreenshotTimeoutMs = 15000;
        /// <summary>
        /// A CDP session cached for the page it was opened on. It is reopened whenever the driven
        /// page changes, and cleared when a capture fails to answer.
        /// </summary>
        private ICDPSession _cdpSession;
        private IPage _cdpSessionPage;

        /// <summary>
        /// Runs for every page the context opens and, by hand, for pages already open at start. It
        /// registers the page in open order and in the tab registry and subscribes to its dialogs,
        /// downloads and close. Closing removes the page from the list, so the positions of later
        /// pages shift down by one.
        /// </summary>
        private void OnPageOpened(object sender, IPage page)
        {
            _pagesInOpenOrder.Add(page);
            Tabs.NoteOpened(page);
            page.Dialog += OnDialog;
            page.Download += OnDownload;
            page.Close += (_, closed) =>
            {
                _pagesInOpenOrder.Remove(closed);
                Tabs.Forget(closed);
            };
        }

        /// <summary>
        /// The start time lets SaveDownloadAsync ignore downloads that began before the step asking
        /// for one.
        /// </summary>
        private sealed record PendingDownload(IDownload Download, DateTime StartedUtc);

        /// <summary>
        /// Only records the dialog. It is not accepted or dismissed here, so it stays open until
        /// CloseAlertDialogAsync handles it; a later dialog replaces the reference.
        /// </summary>
        private void OnDialog(object sender, IDialog dialog)
        {
            Logger.Info(LogCyvovelContext.Player, $"[PlaywrightEngine] Dialog opened ({dialog.Type}): {dialog.Message}");
            _pendingDialog = dialog;
        }

        /// <summary>
        /// A later download replaces an earlier one that has not been saved.
        /// </summary>
        private void OnDownload(object sender, IDownload download)
        {
            Logger.Info(LogCyvovelContext.Player, "[PlaywrightEngine] Download started: " + download.SuggestedFilename);
            _pendingDownload = new PendingDownload(download, DateTime.UtcNow);
        }

        /// <summary>
        /// Written from the Download event and taken atomically by SaveDownloadAsync.
        /// </summary>
        private PendingDownload _pendingDownload;

        /// <summary>
        /// A download counts only when it started no earlier than the step that asks for it.
        /// </summary>
        private static bool IsFresh(PendingDownload pending, DateTime notBeforeUtc)
            => pending != null && pending.StartedUtc >= notBeforeUtc;

        /// <summary>
        /// Polls every 200 ms until a download that started at or after notBeforeUtc is pending, or
        /// until the wait runs out. Example: a 5 s wait with no new download returns false after
        /// about 25 polls. Cancelling the token throws from the delay.
        /// </summary>
        public async Task<bool> SaveDownloadAsync(string path, TimeSpan wait, DateTime notBeforeUtc,
                                                  CancellationToken token = default)
        {
            var deadline = DateTime.UtcNow + wait;
            while (!IsFresh(_pendingDownload, notBeforeUtc) && DateTime.UtcNow < deadline)
            {
                await Task.Delay(200, token);
            }

            // Taken atomically so two saves drawn from one download cannot both read it.
            var pending = Interlocked.Exchange(ref _pendingDownload, null);
            if (!IsFresh(pending, notBeforeUtc)) { return false; }

            // The browser writes the file to the given path; any failure propagates to the caller.
            await pending.Download.SaveAsAsync(path);
            return true;
        }

        /// <summary>
        /// Each TabDescriptor's index is the page's position in _pagesInOpenOrder, which is the
        /// same list SwitchToTabAsync indexes. Closed pages are skipped but keep their position:
        /// with pages [A, closed B, C] the tabs get indices 0 and 2.
        /// </summary>
        public async Task<IReadOnlyList<TabDescriptor>> GetTabsAsync(CancellationToken token = default)
        {
            RequireStarted();

            // An indexed loop, not a foreach: the titles are awaited, and a page closing
            // meanwhile changes the list.
            var tabs = new List<TabDescriptor>();
            var scan = 0;
            while (scan < _pagesInOpenOrder.Count)
            {
                var page = _pagesInOpenOrder[scan];
                // A page can be closed without having been removed from the list yet, so the flag
                // is checked again here.
                if (!page.IsClosed)
                {
                    tabs.Add(new TabDescriptor(scan, page.Url, await TitleOrEmptyAsync(page),
                        ReferenceEquals(page, _page)));
                }
                scan++;
            }
            return tabs;
        }

        /// <summary>
        /// A page can close before its title is read; an unanswered title is not a reason
        /// to lose the whole tab list.
        /// </summary>
        private static async Task<string> TitleOrEmptyAsync(IPage page)
        {
            // Only failures that BrowserProbe counts as the browser not answering are turned into
            // an empty title; other exceptions propagate.
            try
            {
                return await page.TitleAsync();
            }
            catch (Exception ex) when (BrowserProbe.IsFailureToAnswer(ex))
            {
                Logger.Debug(LogCyvovelContext.Player, $"[TABS_WINDOW_HANDLES] No title for {page.Url} right now: {ex.Message}");
                return string.Empty;
            }
        }

        /// <summary>
        /// The page playback is currently driving.
        /// </summary>
        public IPage ActivePage => _page;

        /// <summary>
        /// The most recently opened page that is still open.
        /// </summary>
        public IPage LastOpenedPage => _pagesInOpenOrder.LastOrDefault(page => !page.IsClosed);

        /// <summary>
        /// Moves every action after this one onto the matched tab. A pending dialog stays
        /// pending for <see cref="CloseAlertDialogAsync"/>.
        /// </summary>
        public async Task<bool> SwitchToTabAsync(TabMatch match, CancellationToken token = default)
        {
            // Matches against a fresh tab list, so titles and URLs are current.
            var tabs = await GetTabsAsync(token);
            var resolved = match.Resolve(tabs);
            if (resolved == null)
            {
                Logger.Warn(LogCyvovelContext.Player, $"[TABS_WINDOW_HANDLES] No tab matched {match}. Open tabs: {string.Join(" | ", tabs)}");
                return false;
            }

            // The resolved index is a position in _pagesInOpenOrder, as GetTabsAsync assigned it.
            _page = _pagesInOpenOrder[resolved.Index];
            // Brings the tab to the front so that the visible tab matches the one playback drives.
            await _page.BringToFrontAsync();
            Logger.Info(LogCyvovelContext.Player, $"[TABS_WINDOW_HANDLES] Switched to tab {resolved.Index}: {resolved.Url}");
            return true;
        }

        /// <summary>
        /// Switches to the page bound to the recorded tab. When none is bound, the fallback
        /// match is tried and the page it lands on is bound to the recorded tab; failing that,
        /// the last page the application opened is taken.
        /// </summary>
        public async Task<bool> SwitchToRecordedTabAsync(int recordedTabId, TabMatch fallback,
                                                         CancellationToken token = default)
        {
            // Throws when not started, before the registry is consulted.
            RequireStarted();

            // A page the registry has bound to the recorded tab id, or null when none is bound.
            var bound = Tabs.PageFor(recordedTabId);
            if (bound == null)
            {
                Logger.Info(LogCyvovelContext.Player, $"[TABS_WINDOW_HANDLES] No live page bound to recorded tab {recordedTabId}; falling back to {fallback}.");
                if (!await SwitchToTabAsync(fallback, token))
                {
                    // The last resort can also fail, in which case false is returned and _page is
                    // unchanged.
                    return await SwitchToTheTabTheAutOpenedAsync(recordedTabId);
                }
                // Binding the fallback page lets later steps for the same recorded tab go straight
                // to it. The switch counts as successful even when the binding is refused.
                Tabs.TryBindFallbackMatch(recordedTabId, _page);
                return true;
            }

            // A bound page is taken directly, without consulting the tab list.
            _page = bound;
            await _page.BringToFrontAsync();
            Logger.Info(LogCyvovelContext.Player, $"[TABS_WINDOW_HANDLES] Switched to recorded tab {recordedTabId}: {_page.Url}");
            return true;
        }

        /// <summary>
        /// Takes the last page the application opened when it is not the current page, is not
        /// a browser-owned page and can be bound to the recorded tab.
        /// </summary>
        private async Task<bool> SwitchToTheTabTheAutOpenedAsync(int recordedTabId)
        {
            // Refused when nothing is open, when the last page is the one already driven, or when
            // its URL belongs to the browser itself.
            var opened = LastOpenedPage;
            if (opened == null || ReferenceEquals(opened, _page) || !IsAPageTheAutOpened(opened.Url))
            {
                return false;
            }
            // The page is taken only when the registry accepts the binding; otherwise _page is
            // left as it was.
            if (!Tabs.TryBindFallbackMatch(recordedTabId, opened)) { return false; }

            _page = opened;
            await _page.BringToFrontAsync();
            Logger.Info(LogCyvovelContext.Player, $"[TABS_WINDOW_HANDLES] Recorded tab {recordedTabId} matched nothing; took the tab the " +
                $"application opened instead: {_page.Url}");
            return true;
        }

        /// <summary>
        /// Any page that is not owned by the browser itself.
        /// </summary>
        internal static bool IsAPageTheAutOpened(string url)
            => !BrowserPageUrls.IsBrowserOwnedPage(url);

        /// <summary>
        /// Returns null for an out-of-range index. A page that has closed but is still in the list
        /// is returned as it is.
        /// </summary>
        public IPage PageAt(int index)
            => index >= 0 && index < _pagesInOpenOrder.Count ? _pagesInOpenOrder[index] : null;

        /// <summary>
        /// An out-of-range index is ignored without error. The index is a position in
        /// _pagesInOpenOrder, as GetTabsAsync reports it.
        /// </summary>
        public async Task CloseTabAsync(int tabIndex, CancellationToken token = default)
        {
            RequireStarted();
            if (tabIndex < 0 || tabIndex >= _pagesInOpenOrder.Count) { return; }

            var page = _pagesInOpenOrder[tabIndex];
            var wasActive = ReferenceEquals(page, _page);
            await page.CloseAsync();
            // The page's Close handler removes it as well; removing a page that is no longer in
            // the list does nothing.
            _pagesInOpenOrder.Remove(page);

            // Closing the active tab moves playback to the last page still open.
            if (wasActive) { _page = _pagesInOpenOrder.LastOrDefault(open => !open.IsClosed); }
        }

        /// <summary>
        /// Viewport captures try the CDP path first and fall back to Playwright's screenshot when
        /// it returns null. Full-page captures always use Playwright's screenshot.
        /// </summary>
        public async Task<byte[]> TakeScreenshotAsync(bool fullPage = false,
                                                      CancellationToken token = default)
        {
            var page = RequireStarted();
            if (!fullPage)
            {
                var viaCdp = await CaptureThroughCdpAsync(page);
                if (viaCdp != null) { return viaCdp; }
            }
            return await page.ScreenshotAsync(new PageScreenshotOptions
            {
                FullPage = fullPage,
                Timeout = ScreenshotTimeoutMs
            });
        }

        /// <summary>
        /// Captures the current page through a cached CDP session and returns the decoded bytes. It
        /// returns null when the answer has no data or when the browser fails to answer; other
        /// exceptions propagate.
        /// </summary>
        private async Task<byte[]> CaptureThroughCdpAsync(IPage page)
        {
            try
            {
                // Reopens the session when there is none or when playback has moved to another
                // page since the session was opened.
                if (_cdpSession == null || !ReferenceEquals(_cdpSessionPage, page))
                {
                    _cdpSession = await page.Context.NewCDPSessionAsync(page);
                    _cdpSessionPage = page;
                }
                var result = await _cdpSession.SendAsync("Page.captureScreenshot");
                // Only a non-empty data string is decoded; any other answer falls through to null.
                if (result is { } captured
                    && captured.TryGetProperty("data", out var data)
                    && data.GetString() is { Length: > 0 } encoded)
                {
                    // The protocol answers in base64.
                    return Convert.FromBase64String(encoded);
                }
            }
            catch (Exception ex) when (BrowserProbe.IsFailureToAnswer(ex))
            {
                // The generic capture is the fallback; the session is opened afresh next time.
                Logger.Debug(LogCyvovelContext.Player, $"[PlaywrightEngine] CDP screenshot unavailable, falling back: {ex.Message}");
                _cdpSession = null;
                _cdpSessionPage = null;
            }
            // Null makes TakeScreenshotAsync fall back to the generic capture.
            return null;
        }

        /// <summary>
        /// Returns false when no dialog is pending. The field is cleared before awaiting, so a
        /// second call for the same dialog returns false even when the first is still running.
        /// </summary>
        public async Task<bool> CloseAlertDialogAsync(bool isToAccept,
                                                      CancellationToken token = default)
        {
            var dialog = _pendingDialog;
            if (dialog == null)
            {
                return false;
            }

            _pendingDialog = null;
            if (isToAccept)
            {
                await dialog.AcceptAsync();
            }
            else
            {
                await dialog.DismissAsync();
            }
            return true;
        }

        #endregion Dialogs, downloads, tabs and screenshots

        #region Cookies and scripts

        /// <summary>
        /// Adds a single cookie to the shared context, so every page in it sees the cookie.
        /// </summary>
        public async Task AddCookieAsync(PlaybackCookie cookie, CancellationToken token = default)
        {
            var context = _context ?? throw NotStarted();
            await context.AddCookiesAsync(new[]
            {
                new Microsoft.Playwright.Cookie
                {
                    // Example: Expires 2030-01-01T00:00:00Z becomes 1893456000 Unix seconds; a
                    // null Expires stays null, which makes it a session cookie.
                    Name = cookie.Name,
                    Value = cookie.Value,
                    Domain = cookie.Domain,
                    // A cookie must carry a path.
                    Path = cookie.Path ?? "/",
                    Expires = cookie.Expires?.ToUnixTimeSeconds() is { } expiresAt
                        ? expiresAt : null,
                    HttpOnly = cookie.HttpOnly,
                    Secure = cookie.Secure
                }
            });
        }

        /// <summary>
        /// An empty domain clears every cookie with that name on any domain. Otherwise each domain
        /// containing the given text is cleared one by one: "example.com" matches both
        /// ".example.com" and "shop.example.com".
        /// </summary>
        public async Task DeleteCookieAsync(string name, string domain,
                                            CancellationToken token = default)
        {
            var context = _context ?? throw NotStarted();
            if (string.IsNullOrEmpty(domain))
            {
                await context.ClearCookiesAsync(new BrowserContextClearCookiesOptions { Name = name });
                return;
            }

            // ClearCookies matches the exact domain, so every concrete domain that contains
            // the given one is cleared in turn.
            var cookies = await context.CookiesAsync();
            // Domains are matched as substrings, not by suffix, and duplicates are removed so each
            // domain is cleared once.
            var domains = cookies.Where(cookie => cookie.Name == name && (cookie.Domain?.Contains(domain) ?? false))
                .Select(cookie => cookie.Domain).Distinct().ToList();
            foreach (var matchedDomain in domains)
            {
                await context.ClearCookiesAsync(new BrowserContextClearCookiesOptions
                {
                    Name = name,
                    Domain = matchedDomain
                });
            }
        }

        /// <summary>
        /// Reads every cookie in the shared context, not only those of the current page's URL.
        /// </summary>
        public async Task<IReadOnlyList<PlaybackCookie>> GetCookiesAsync(CancellationToken token = default)
        {
            var context = _context ?? throw NotStarted();
            var result = await context.CookiesAsync();
            return result.Select(cookie => new PlaybackCookie(
                cookie.Name,
                cookie.Value,
                cookie.Domain,
                cookie.Path,
                // No expiry is -1, not an epoch, and must stay null for the caller.
                cookie.Expires > 0 ? DateTimeOffset.FromUnixTimeSeconds((long)cookie.Expires) : null,
                cookie.HttpOnly,
                cookie.Secure)).ToList();
        }

        /// <summary>
        /// Evaluates on the current page's main frame, so the script cannot reach iframe documents.
        /// </summary>
        public Task<T> ExecuteScriptAsync<T>(string script, CancellationToken token = default)
            => RequireStarted().EvaluateAsync<T>(script);

        #endregion

        #region Network idle

        /// <summary>
        /// How long the in-flight set must stay empty before the network counts as idle.
        /// </summary>
        private const int NetworkIdleWindowMs = 1000;

        /// <summary>
        /// Waits until no tracked request has been in flight for
        /// <see cref="NetworkIdleWindowMs"/>. Requests started before this instruction and
        /// requests older than <see cref="MaxRequestAgeSeconds"/> are dropped. On timeout it
        /// throws when <paramref name="failIfNotReady"/> is set and otherwise goes on.
        /// </summary>
        public async Task WaitForNetworkIdleAsync(int maxSecondsToWait, bool failIfNotReady,
                                                  CancellationToken token = default)
        {
            // Example: with the default thresholds, a request started 6 s before this call is
            // dropped at once, one started 2 s before is waited on, and any request is dropped as
            // stuck once it is 30 s old.
            Logger.Info(LogCyvovelContext.Player, $"[NETWORK] Waiting up to {maxSecondsToWait}s for network idle " +
                        $"(failIfNotReady: {failIfNotReady}).");

            // Removes requests that began at least RequestIsFromBeforeThisInstructionMs ago, so
            // earlier long-running traffic does not hold up this wait.
            Drop(TimeSpan.FromMilliseconds(RequestIsFromBeforeThisInstructionMs), "started before this instruction");

            // Local clock, matching the StartedAt stamps written by OnRequestStarted.
            var start = DateTime.Now;
            var deadline = start.AddSeconds(maxSecondsToWait);
            DateTime? quietSince = null;
            // Starts at -1 so that the first pass always logs the current count.
            int previousCount = -1;

            while (DateTime.Now < deadline)
            {
                // Runs on every pass so that requests that never settle cannot block the wait past
                // MaxRequestAgeSeconds.
                Drop(TimeSpan.FromSeconds(MaxRequestAgeSeconds), "stuck");

                var inFlightCount = _inflight.Count;
                // Logs only when the count changes, so a steady wait does not flood the log.
                if (inFlightCount != previousCount)
                {
                    if (inFlightCount == 0)
                    {
                        Logger.Info(LogCyvovelContext.Player, "[NETWORK] Idle (0 relevant requests in flight).");
                    }
                    else
                    {
                        Logger.Info(LogCyvovelContext.Player, $"[NETWORK] Waiting on {inFlightCount} request(s): " +
                                    $"{Describe(_inflight.Values.Take(5))}");
                    }
                    previousCount = inFlightCount;
                }

                if (inFlightCount == 0)
                {
                    // The quiet period begins at the first empty pass and is not restarted while
                    // the set stays empty.
                    quietSince ??= DateTime.Now;
                    if ((DateTime.Now - quietSince.Value).TotalMilliseconds >= NetworkIdleWindowMs)
                    {
                        Logger.Info(LogCyvovelContext.Player, $"[NETWORK] Network is idle ({NetworkIdleWindowMs}ms quiet).");
                        return;
                    }
                }
                else
                {
                    // Any request in flight restarts the quiet period from scratch.
                    quietSince = null;
                }

                // Polls every 200 ms; cancelling the token throws from here.
                await Task.Delay(200, token);
            }

            // The message lists at most ten of the requests still in flight.
            var message = $"Network did not become idle within {maxSecondsToWait} seconds. " +
                          $"{_inflight.Count} relevant request(s) still in flight: " +
                          $"{Describe(_inflight.Values.Take(10))}";
            if (failIfNotReady)
            {
                Logger.Error(LogCyvovelContext.Player, "[NETWORK] " + message);
                throw new TimeoutException(message);
            }
            Logger.Warn(LogCyvovelContext.Player, "[NETWORK] " + message + " Continuing anyway.");
        }

        /// <summary>
        /// Stops tracking every request that started at least <paramref name="age"/> ago.
        /// </summary>
        private void Drop(TimeSpan age, string reason)
        {
            // Enumerating a ConcurrentDictionary tolerates the request handlers adding and
            // removing entries at the same time. TryRemove fails when a request settled meanwhile,
            // in which case nothing is logged for it.
            var cutoff = DateTime.Now - age;
            foreach (var (request, tracked) in _inflight)
            {
                if (tracked.StartedAt > cutoff || !_inflight.TryRemove(request, out _)) { continue; }
                Logger.Info(LogCyvovelContext.Player, $"[NETWORK] Dropped request ({reason}, age: {tracked.AgeInSeconds:F1}s): {tracked.Url}");
            }
        }

        private static string Describe(IEnumerable<TrackedRequest> requests)
            => string.Join(", ", requests.Select(request =>
                $"{request.Url} (age: {request.AgeInSeconds:F1}s)"));
        /// <summary>
        /// Only the URL and the start time are kept; the age is worked out at each read from the
        /// local clock.
        /// </summary>
        private sealed record TrackedRequest(string Url, DateTime StartedAt)
        {
            public double AgeInSeconds => (DateTime.Now - StartedAt).TotalSeconds;
        }

        /// <summary>
        /// Only requests that NetworkIdleRules accepts, by URL and resource type, are tracked; the
        /// rest never count toward idle.
        /// </summary>
        private void OnRequestStarted(object sender, IRequest request)
        {
            if (NetworkIdleRules.ShouldTrack(request.Url, request.ResourceType))
            {
                _inflight[request] = new TrackedRequest(request.Url, DateTime.Now);
            }
        }

        /// <summary>
        /// Used for both finished and failed requests. Removing a request that was never tracked
        /// does nothing.
        /// </summary>
        private void OnRequestSettled(object sender, IRequest request)
        {
            _inflight.TryRemove(request, out _);
        }

        /// <summary>
        /// Requests that began this long before an instruction's wait are not counted
        /// against it; overridable through the NetworkIdleThresholdMs backdoor setting.
        /// </summary>
        const int DefaultRequestIsFromBeforeThisInstructionMs = 5000;
        /// <summary>
        /// Tracked requests this old are dropped as stuck on every poll of the idle wait.
        /// </summary>
        const int MaxRequestAgeSeconds = 30;

        /// <summary>
        /// Read from the backdoor configuration on first use and then cached in a static field, so
        /// the value holds for every engine in the process and a later change to the setting is not
        /// picked up.
        /// </summary>
        private static int RequestIsFromBeforeThisInstructionMs
        {
            get
            {
                if (_requestIsFromBeforeThisInstructionMs.HasValue)
                {
                    return _requestIsFromBeforeThisInstructionMs.Value;
                }

                var configured = BackdoorConfig.GetPropertyIntValue(
                    "NetworkIdleThresholdMs", DefaultRequestIsFromBeforeThisInstructionMs);
                if (configured != DefaultRequestIsFromBeforeThisInstructionMs)
                {
                    Logger.Info(LogCyvovelContext.General, $"[NETWORK] Using custom NetworkIdleThresholdMs from backdoor.txt: {configured}ms");
                }
                _requestIsFromBeforeThisInstructionMs = configured;
                return configured;
            }
        }
        /// <summary>
        /// Null until the first read of RequestIsFromBeforeThisInstructionMs.
        /// </summary>
        private static int? _requestIsFromBeforeThisInstructionMs;

        #endregion

        #region Browser console log

        /// <summary>
        /// The oldest lines are dropped once the buffer holds more than this many.
        /// </summary>
        const int MaxBufferedBrowserLogLines = 5000;
        /// <summary>
        /// Filled from Playwright's event threads and emptied by FlushBrowserLog.
        /// </summary>
        private readonly ConcurrentQueue<string> _browserLog = new();

        /// <summary>
        /// Appends every buffered line to the browser log file. It returns at once when the buffer
        /// is empty, and keeps the lines when no path is set yet. ReleaseContextSubscriptions also
        /// calls it, so lines are written when the engine stops or restarts.
        /// </summary>
        public void FlushBrowserLog()
        {
            if (_browserLog.IsEmpty) { return; }

            var path = CyvovelAutomationDirectories.GetInstance().BrowserLogFilePath;
            if (string.IsNullOrWhiteSpace(path))
            {
                // No log file yet; the lines stay buffered for a later flush.
                Logger.Debug(LogCyvovelContext.Player, "[PlaywrightEngine] Browser log path is not set yet; keeping console output buffered.");
                return;
            }

            try
            {
                // Opened in append mode, so each flush adds to the file rather than replacing it.
                using var writer = new StreamWriter(path, append: true);
                while (_browserLog.TryDequeue(out var line))
                {
                    writer.WriteLine(line);
                }
            }
            catch (Exception ex)
            {
                // Lines not yet written stay queued for the next flush.
                Logger.Warn(ex, LogCyvovelContext.Player, "[PlaywrightEngine] Could not write the browser log.");
            }
        }

        /// <summary>
        /// Console messages from every page of the context, with their type.
        /// </summary>
        private void OnConsoleMessage(object sender, IConsoleMessage message)
        {
            Append($"Browser: {message.Type}: {message.Text}");
        }

        /// <summary>
        /// Uncaught page errors, marked as pageerror.
        /// </summary>
        private void OnWebError(object sender, IWebError error)
        {
            Append($"Browser: pageerror: {error.Error}");
        }

        /// <summary>
        /// Buffered rather than written inline: console events arrive on Playwright's
        /// threads, and the file is written by <see cref="FlushBrowserLog"/>.
        /// </summary>
        private void Append(string line)
        {
            // Each line is stamped with the local time in round-trip format when it arrives, not
            // when it is written.
            _browserLog.Enqueue($"[{DateTime.Now:O}] {line}");
            // Removes the oldest lines until the count is back at the limit. Under concurrent
            // appends the count can briefly go past it.
            while (_browserLog.Count > MaxBufferedBrowserLogLines && _browserLog.TryDequeue(out _)) { }
        }
        #endregion

        #region Lifecycle

        /// <summary>
        /// Resets the page list, the tab registry and the pending dialog, and flushes the console
        /// log, even when no context is held. It then removes exactly the handlers StartAsync
        /// added. The per-page Dialog, Download and Close handlers stay attached to their pages.
        /// </summary>
        private void ReleaseContextSubscriptions()
        {
            _pendingDialog = null;
            _pagesInOpenOrder.Clear();
            Tabs.Clear();
            FlushBrowserLog();

            if (_context == null)
            {
                return;
            }

            _context.Page -= OnPageOpened;
            _context.Console -= OnConsoleMessage;
            _context.WebError -= OnWebError;
            _context.Request -= OnRequestStarted;
            _context.RequestFinished -= OnRequestSettled;
            _context.RequestFailed -= OnRequestSettled;
            // Requests from the old context can no longer settle through these handlers, so they
            // are forgotten.
            _inflight.Clear();
        }

        /// <summary>
        /// The page and context belong to the shared browser; this only lets go of them.
        /// Full teardown goes through <see cref="PlaywrightBrowserProvider"/>.
        /// </summary>
        public async Task StopAsync()
        {
            // Only unsubscribes and forgets; the shared browser and its pages stay open.
            ReleaseContextSubscriptions();
            _context = null;
            _page = null;
        }

        /// <summary>
        /// Checks IsStarted as well as the null, so a driven page that has closed raises the
        /// not-started error instead of a Playwright failure.
        /// </summary>
        private IPage RequireStarted()
            => _page is not null && IsStarted ? _page : throw NotStarted();

        /// <summary>
        /// A new exception on each call, for the caller to throw.
        /// </summary>
        private static InvalidOperationException NotStarted()
            => new("The Playwright browser is not available — it was never started, or it has been closed. Call StartAsync first.");

        /// <summary>
        /// Where in the frame chain an operation's locator is rooted: the page, an element
        /// (inside a shadow root) or a frame.
        /// </summary>
        private readonly struct ChainScope
        {
            /// <summary>
            /// Each instance built by Of or Descend roots at exactly one of the three fields: the
            /// page, an element inside a shadow root, or a frame.
            /// </summary>
            private readonly IPage _page;
            private readonly ILocator _element;
            private readonly IFrameLocator _frame;

            private ChainScope(IPage page, ILocator element, IFrameLocator frame)
            {
                _page = page;
                _element = element;
                _frame = frame;
            }

            public static ChainScope Of(IPage page) => new(page, null, null);

            /// <summary>
            /// Resolves the selector under whichever root this scope holds.
            /// </summary>
            public ILocator Locator(string selector)
            {
                if (_page != null) { return _page.Locator(selector); }
                return _element != null ? InShadowRootOf(_element, selector) : _frame.Locator(selector);
            }

            /// <summary>
            /// A selector that translates to an XPath from the shadow root is resolved through
            /// the root's top-level elements; any other selector is taken whole.
            /// </summary>
            private static ILocator InShadowRootOf(ILocator host, string selector)
            {
                // The frame-chain helper either returns an XPath relative to the shadow root, or
                // null when the selector is not of that form.
                var structural = PlaywrightFrameChain.XPathFromShadowRoot(selector);
                if (structural == null) { return host.Locator(selector); }

                // Steps through the root's top-level elements in turn before applying the relative
                // XPath, because the XPath starts below them.
                ILocator scope = host;
                foreach (var topLevel in PlaywrightFrameChain.ShadowRootTopLevelElements)
                {
                    scope = scope.Locator(topLevel);
                }
                return scope.Locator(structural);
            }

            /// <summary>
            /// A frame step gives a frame-rooted scope. A shadow-root step gives a scope rooted at
            /// the host element found in the current scope.
            /// </summary>
            public ChainScope Descend(PlaywrightFrameChain.FrameStep step, string selector)
            {
                if (!step.IsShadowRoot) { return new ChainScope(null, null, FrameLocator(selector)); }
                return new ChainScope(null, Locator(selector), null);
            }

            /// <summary>
            /// Opens the frame under whichever root this scope holds.
            /// </summary>
            private IFrameLocator FrameLocator(string selector)
            {
                if (_page != null) { return _page.FrameLocator(selector); }
                return _element != null ? _element.FrameLocator(selector) : _frame.FrameLocator(selector);
            }
        }
        #endregion
        /// <summary>
        /// Stops the engine on disposal; any failure is only logged, so disposal never throws.
        /// </summary>
        public void Dispose()
        {
            try
            {
                // StopAsync has no await points, so blocking on it cannot deadlock.
                StopAsync().GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, LogCyvovelContext.Player, "[PlaywrightEngine] Failed to shut down cleanly.");
            }
        }
    }
}
