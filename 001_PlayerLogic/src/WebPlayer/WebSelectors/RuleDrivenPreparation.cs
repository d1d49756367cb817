/*
 * Scrolls and filters web pages so that a recorded target element can be found before a player
 * step acts on it. FilterListAsync types the step's text into one search box. The rule-driven
 * ScrollToValueAsync clicks a recorded scroll control until an XPath for the wanted text matches.
 * The parameterised ScrollToValueAsync scrolls a container in one direction and then in reverse,
 * checking visibility after each step and nudging a found match into full view. ScrollToEdgeAsync
 * and ScrollByPixelsAsync run generated JavaScript step scripts. Those scripts share a state
 * object on window that persists between calls, so a sequence must reset it first; temporary data
 * attributes let injected scripts find an element and are removed afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Logger = NLog.Logger;
using LogManager = NLog.LogManager;
using System.Threading.Tasks;
using TelraVan.Player.PlayableScript;
using WebRecorder.Common.Context;
using Cyvovel.Infra.Log;
using Cyvovel.Infra.Utils.Task;
using PlayerLogic.Interfaces.WebPlayer;

namespace PlayerLogic.WebPlayer.WebSelectors
{
    /// <summary>
    /// Runs rule-driven preparation the recorder captured for a step (filter list, scroll to value).
    /// </summary>
    public static class RuleDrivenPreparation
    {
        /// <summary>
        /// One NLog logger for the class; every message carries the web-player log context and a
        /// bracketed tag naming the operation, such as [Scroll] or [FilterList].
        /// </summary>
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Caps the scroll-control clicks in the rule-driven ScrollToValueAsync. The parameterised
        /// overload also uses it to cap track clicks whose effect cannot be seen.
        /// </summary>
        private const int ScrollToValueMaxScrolls = 20;
        /// <summary>
        /// Pause after each scroll-control click, so the list has re-rendered before the wanted
        /// text is looked for again. At 20 clicks, a search that never matches waits about 24
        /// seconds in total.
        /// </summary>
        private const int ScrollToValueScrollSleepMs = 1200;
        /// <summary>
        /// Pause after each scroll step, nudge or undo in the direction search. It is also the
        /// pause between edge-search steps and the wait before the area signature is compared after
        /// a pixel scroll.
        /// </summary>
        private const int AiScrollSleepMs = 400;
        /// <summary>
        /// One extra wait in ScrollToEdgeAsync after an end is reported following movement, so
        /// content that loads on reaching the end can extend the area before the end is accepted.
        /// </summary>
        private const int LazyLoadSettleMs = 1000;
        /// <summary>
        /// Default per-direction step budget of the parameterised ScrollToValueAsync. A caller's
        /// value is clamped to between 1 and EdgeSearchSafetyMaxScrolls.
        /// </summary>
        public const int AiScrollMaxScrolls = 20;
        public const int ScrollStepDefaultMaxScrolls = 30;
        /// <summary>
        /// In ScrollToEdgeAsync, caps both native jumps and blind track clicks. A native jump
        /// scrolls by the whole scroll range, so a page that still moves after this many jumps
        /// keeps adding content.
        /// </summary>
        private const int UnknownEdgeMaxScrolls = 20;
        /// <summary>
        /// Hard bound on ScrollToEdgeAsync's loop, and the upper clamp for maxScrollsPerDirection
        /// in the direction search.
        /// </summary>
        private const int EdgeSearchSafetyMaxScrolls = 1000;
        private const string AiScrollPageFraction = "0.9";
        /// <summary>
        /// CSS selector list for custom scrollbar handles, matched by ARIA role or by id and class
        /// substrings. FindScrollAncestorJs splices it into a single-quoted JavaScript string, so
        /// it must use only double quotes. CapturedScrollbarHandleSelector extends it for the
        /// handle-candidate scripts.
        /// </summary>
        private const string ScrollbarHandleSelector =
            "[role=\"scrollbar\"]," +
            "[id*=\"scroll\"][id*=\"hdl\"]," +
            "[id*=\"scroll\"][id*=\"thumb\"]," +
            "[id*=\"scroll\"][id*=\"handle\"]," +
            "[class*=\"scrollbar\"][class*=\"handle\"]," +
            "[class*=\"scrollbar\"][class*=\"thumb\"]," +
            "[class*=\"scroll-thumb\"]," +
            "[class*=\"scroll-handle\"]";
        // Same as ScrollbarHandleSelector, plus case-insensitive class variants.
        private const string CapturedScrollbarHandleSelector =
            ScrollbarHandleSelector +
            ",[class*=\"scrollbar\" i][class*=\"handle\" i],[class*=\"scrollbar\" i][class*=\"thumb\" i]";
        // Settle time after a filter is applied, so the filtered list replaces the old one before
        // the captured target is searched for.
        private const int FilterListSettleMs = 1000;

        /// <summary>
        /// JavaScript that, given the target element <c>el</c>, finds its nearest scrolling ancestor
        /// (or the nearest ancestor holding a scrollbar handle) and reports that container's XPath,
        /// its handle and track XPaths, and the direction towards the element.
        /// </summary>
        internal const string FindScrollAncestorJs = @"
            function gx(n) {
                if (!n || n === document.documentElement) return '/html[1]';
                var p = [];
                while (n && n.nodeType === 1) {
                    var i = 1, s = n.previousSibling;
                    while (s) { if (s.nodeType === 1 && s.tagName === n.tagName) i++; s = s.previousSibling; }
                    p.unshift(n.tagName.toLowerCase() + '[' + i + ']');
                    n = n.parentNode;
                }
                return '/' + p.join('/');
            }
            var handleSel = '" + ScrollbarHandleSelector + @"';

            var scrollContainer = null;
            var customHandle = null;
            var anc = el.parentElement;
            while (anc && anc !== document.documentElement && anc !== document.body) {
                var h = anc.querySelector(handleSel);
                if (h) { scrollContainer = anc; customHandle = h; break; }
                if (anc.parentElement && anc.parentElement !== document.body) {
                    h = anc.parentElement.querySelector(handleSel);
                    if (h) { scrollContainer = anc.parentElement; customHandle = h; break; }
                }
                var cs = window.getComputedStyle(anc);
                var ovY = cs.overflowY; var ovX = cs.overflowX;
                if (((ovY === 'auto' || ovY === 'scroll' || ovY === 'overlay') && anc.scrollHeight > anc.clientHeight)
                    || ((ovX === 'auto' || ovX === 'scroll' || ovX === 'overlay') && anc.scrollWidth > anc.clientWidth)) {
                    scrollContainer = anc; break;
                }
                anc = anc.parentElement;
            }
            if (!scrollContainer) return null;

            var direction = 'down';
            var eRect = el.getBoundingClientRect();
            if (eRect.width === 0 && eRect.height === 0) {
                var siblings = el.closest('tbody,ul,ol,div')?.children;
                if (siblings) {
                    var foundEl = false, foundVisible = false;
                    for (var si = 0; si < siblings.length; si++) {
                        var sib = siblings[si];
                        if (sib === el || sib.contains(el)) { foundEl = true; }
                        var sr = sib.getBoundingClientRect();
                        if (!foundVisible && sr.height > 0 && sr.width > 0) { foundVisible = true; }
                        if (foundEl && foundVisible) break;
                    }
                    direction = (foundEl && !foundVisible) ? 'up' : 'down';
                }
            } else {
                var cRect = scrollContainer.getBoundingClientRect();
                if (eRect.top < cRect.top) direction = 'up';
            }

            var containerTag = scrollContainer.cloneNode(false).outerHTML;
            return JSON.stringify({
                containerXpath: gx(scrollContainer),
                containerTag: containerTag.length > 300 ? containerTag.substring(0, 300) : containerTag,
                handleXpath: customHandle ? gx(customHandle) : null,
                trackXpath: customHandle && customHandle.parentElement ? gx(customHandle.parentElement) : null,
                direction: direction
            });";

        /// <summary>
        /// Filters the list before the step's selectors run. It does so only when the rule has a
        /// filter list and no table data, and the instruction carries filter-list settings. It
        /// types the step's recorded element text into the one search box the recorded XPath
        /// matches, optionally presses Enter, then waits FilterListSettleMs. Cancellation surfaces
        /// as OperationCanceledException from the wait or the key presses.
        /// </summary>
        public static async Task FilterListAsync(
            PlayableScriptWebInstruction instruction,
            RuleObject rule,
            IWebAutomationIntegrator integrator,
            CancellationToken token)
        {
            // A null rule or instruction, a rule without a filter list, or a rule carrying table
            // data all return without touching the page.
            if (rule?.FilterList == null || rule.TableData != null || instruction?.FilterList == null)
            {
                return;
            }

            // Replaces {name} placeholders with the instruction's variables and writes the result
            // back onto the instruction, so later code sees the substituted XPath. A null XPath
            // becomes empty, and a placeholder with no matching variable stays in the text.
            var xpath = ResolveVariables(instruction.FilterList.SearchBoxXpath ?? string.Empty, instruction);
            instruction.FilterList.SearchBoxXpath = xpath;

            // An empty XPath after substitution means no search box was recorded, so nothing is
            // filtered.
            if (string.IsNullOrEmpty(xpath))
            {
                return;
            }

            // The integrator is called directly here rather than through MatchesOrEmpty, so an
            // exception from the lookup propagates to the caller instead of being logged and
            // swallowed.
            var searchBoxes = integrator.FindElementsByXPath(xpath);

            // Zero or many matches means the recorded xpath does not resolve the same way now:
            // leave the list unfiltered and let the step's own selectors carry on, rather than
            // guessing by index.
            if (searchBoxes.Count != 1)
            {
                Logger.Info(LogCyvovelContext.WebPlayer, $"[FilterList] {searchBoxes.Count} search boxes matched {xpath}; not filtering.");
                return;
            }

            Logger.Info(LogCyvovelContext.WebPlayer, "[FilterList] Filtering the list through " + xpath);

            // The typed text is DomElementText, the same recorded text the step later looks for.
            // Typing it narrows the list down to the target.
            await integrator.PressKey(instruction, searchBoxes[0], instruction.DomElementText, token, true);

            // Enter is sent only when the recording said the search box needed it to apply the
            // filter.
            if (instruction.FilterList.IsPressEnterAfter)
            {
                await integrator.PressSpecialKey(searchBoxes[0], "Enter", token);
            }

            // Gives the filtered list time to replace the old one. The wait throws if the token is
            // cancelled.
            await TaskUtils.WaitAndThrowIfCancelledAsync(FilterListSettleMs, token);
        }

        /// <summary>
        /// Returns the first element whose string value equals the wanted text, or null. It checks
        /// once with no scroll; if nothing matches, it clicks the first element of the rule's
        /// scrolling XPath up to ScrollToValueMaxScrolls times, waiting and re-querying after each
        /// click. Any match counts, whether or not it has a size or is in view. Failures other than
        /// cancellation are logged and give null.
        /// </summary>
        public static async Task<IElementWrapper> ScrollToValueAsync(
            PlayableScriptWebInstruction instruction,
            RuleObject rule,
            IWebAutomationIntegrator integrator,
            CancellationToken token)
        {
            try
            {
                // Comparing with true covers a null rule, a null flag and a false flag in one
                // test.
                if (rule?.ScrollToValue != true)
                {
                    return null;
                }

                // In this overload the rule's scrolling XPath names a control that is clicked, not
                // a container whose scroll position is changed.
                if (string.IsNullOrEmpty(rule.ScrollingContainerXpath))
                {
                    Logger.Info(LogCyvovelContext.WebPlayer, "[ScrollToValue] The rule asks for a scroll but names no scrolling control; skipping.");
                    return null;
                }

                // The wanted text comes from a string()= selector test or the recorded element
                // text. Null means neither gave usable text.
                var wanted = TextToScrollTo(instruction);
                if (wanted == null)
                {
                    return null;
                }

                // When the rule's id scoping pattern matches the recorded element id, the search
                // is limited to elements whose id starts with the captured prefix.
                var findXPath = ScopedTextXPath(instruction, rule, wanted);
                // Matches come back in document order. Because string() is an element's whole
                // text, an ancestor whose entire text equals the wanted text matches too, and it
                // comes before its descendant.
                var matches = MatchesOrEmpty(integrator, findXPath);
                if (matches.Count > 0)
                {
                    Logger.Info(LogCyvovelContext.WebPlayer, "[ScrollToValue] Target already visible, no scroll needed");
                    return matches[0];
                }

                // The scroll control is looked up once, and every click reuses that element. With
                // no match the loop ends at once without clicking.
                var scrollButtons = MatchesOrEmpty(integrator, rule.ScrollingContainerXpath);
                var attempt = 1;
                while (attempt <= ScrollToValueMaxScrolls)
                {
                    if (scrollButtons.Count == 0)
                    {
                        break;
                    }

                    // A script click dispatches the click event directly, so the control does not
                    // need to be in view or clickable at its position on screen.
                    integrator.ExecuteJS("arguments[0].click();", scrollButtons[0]);
                    Logger.Info(LogCyvovelContext.WebPlayer, $"[ScrollToValue] Scroll #{attempt}");
                    // The list needs time to load or shift before it is re-queried. A cancelled
                    // token throws here, and the catch below rethrows it.
                    await TaskUtils.WaitAndThrowIfCancelledAsync(ScrollToValueScrollSleepMs, token);

                    var found = MatchesOrEmpty(integrator, findXPath);
                    Logger.Info(LogCyvovelContext.WebPlayer, $"[ScrollToValue] After scroll #{attempt}: found={found.Count}");
                    if (found.Count > 0)
                    {
                        return found[0];
                    }

                    attempt++;
                }

                Logger.Info(LogCyvovelContext.WebPlayer, $"[ScrollToValue] Target not found after {ScrollToValueMaxScrolls} scrolls");
                return null;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is passed on, so the caller stops instead of treating it as "not
                // found".
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure, such as a script or driver error, is logged and gives null,
                // just as a target that was never found does.
                Logger.Error(ex, LogCyvovelContext.WebPlayer, "[ScrollToValue] failed");
                return null;
            }
        }

        /// <summary>
        /// Searches for a target by scrolling. The target XPath comes from a template holding
        /// {theWord}. Each step scrolls natively, drags a custom scrollbar handle, or clicks its
        /// track; the container is scrolled as the page when it is the document root. The recorded
        /// direction is tried for up to the clamped budget, and then the reverse. After each moving
        /// step, the first visible match is revealed, nudged into full view when it can fit, and
        /// returned. Null means not found, no scroll mechanism, or a failure.
        /// </summary>
        public static async Task<IElementWrapper> ScrollToValueAsync(
            string scrollContainerXpath,
            string targetWordXpathTemplate,
            string targetWord,
            string direction,
            IWebAutomationIntegrator integrator,
            CancellationToken token,
            string scrollbarHandleXpath = null,
            string scrollbarTrackXpath = null,
            bool resolveCapturedScrollbar = false,
            int maxScrollsPerDirection = AiScrollMaxScrolls,
            bool skipInitialVisibilityCheck = false)
        {
            try
            {
                // Both XPaths are required. The target word may be null and is treated as empty.
                if (string.IsNullOrEmpty(scrollContainerXpath) || string.IsNullOrEmpty(targetWordXpathTemplate))
                {
                    Logger.Info(LogCyvovelContext.WebPlayer, "[Scroll] Missing container or template XPath; skipping.");
                    return null;
                }

                // For example, the template //li[.='{theWord}'] and the word Bob give
                // //li[.='Bob']. Words holding quotes are handled in BuildTargetXPath.
                var findXPath = BuildTargetXPath(targetWordXpathTemplate, targetWord ?? string.Empty);
                // When the container XPath is the scrollbar handle's own XPath, it is no real
                // container, so matches are not required to sit inside it.
                var containerIsHandleAnchored = !string.IsNullOrEmpty(scrollbarHandleXpath)
                    && scrollContainerXpath == scrollbarHandleXpath;

                // A null container XPath makes FindVisibleMatch skip its inside-container test.
                var containerCheckXpath = containerIsHandleAnchored ? null : scrollContainerXpath;

                // Setting skipInitialVisibilityCheck forces at least one scroll step, even when
                // the target is already on screen.
                if (!skipInitialVisibilityCheck)
                {
                    var visible = FindVisibleMatch(integrator, findXPath, containerCheckXpath);
                    if (visible != null)
                    {
                        Logger.Info(LogCyvovelContext.WebPlayer, "[Scroll] Target already visible, no scroll needed");
                        // A match that is visible but clipped or covered by an overlay is still
                        // adjusted before it is returned.
                        RevealFully(integrator, visible);
                        return visible;
                    }
                }

                // A missing container is tolerated here; the search can still run on a custom
                // scrollbar's handle and track.
                var containerMatches = MatchesOrEmpty(integrator, scrollContainerXpath);
                var container = containerMatches.Count > 0 ? containerMatches[0] : null;

                // Horizontal when the direction is left or right, vertical otherwise.
                var isHorizontal = IsHorizontalDirection(direction);

                // Optional scrollbar handle the recorder captured separately from the container.
                IElementWrapper handle = null;
                // The handle and track are resolved once, and every step reuses them.
                IElementWrapper track = null;
                // Without a handle XPath, only the native scroll of the container (or the page) is
                // used.
                if (!string.IsNullOrEmpty(scrollbarHandleXpath))
                {
                    // The captured element may hold several scrollbars. Resolving picks the one on
                    // the wanted axis whose track lies nearest the target.
                    if (resolveCapturedScrollbar)
                    {
                        var resolved = ResolveScrollbarHandle(
                            integrator, scrollbarHandleXpath, scrollbarTrackXpath, isHorizontal,
                            findXPath);
                        handle = resolved.handle;
                        track = resolved.track;
                    }
                    else
                    {
                        // Without resolving, the first match of the handle XPath is taken as it
                        // is.
                        var handleMatches = MatchesOrEmpty(integrator, scrollbarHandleXpath);
                        handle = handleMatches.Count > 0 ? handleMatches[0] : null;

                        // Use the recorded track when there is one; otherwise the handle's parent.
                        if (handle != null && !string.IsNullOrEmpty(scrollbarTrackXpath))
                        {
                            var trackMatches = MatchesOrEmpty(integrator, scrollbarTrackXpath);
                            track = trackMatches.Count > 0 ? trackMatches[0] : null;
                        }
                        // The ".." XPath gives the handle's parent. This runs when no track XPath
                        // was recorded or when it matched nothing, and it leaves the track null
                        // when the handle is null.
                        track ??= handle?.FindElements("..").FirstOrDefault();
                    }
                }

                // A drag or a track click needs both the handle and its track; a handle alone
                // cannot be used.
                var haveCustomScrollbar = handle != null && track != null;
                // With nothing that can scroll, the search ends before any step.
                if (container == null && !haveCustomScrollbar)
                {
                    Logger.Info(LogCyvovelContext.WebPlayer, "[Scroll] Container not found and no scrollbar handle available");
                    return null;
                }

                // For example, 0 becomes 1, 5000 becomes 1000, and 20 stays 20.
                var maxPerDirection = Math.Clamp(maxScrollsPerDirection, 1, EdgeSearchSafetyMaxScrolls);
                // A container that is the document root is scrolled as the page.
                var isWindow = !haveCustomScrollbar && IsDocumentRoot(integrator, container);
                // Page mode clears the shared state on window once per search. The step script
                // picks the main scroll area and remembers it there; without the reset, a pick
                // left over from an earlier page could be reused.
                if (isWindow)
                {
                    integrator.ExecuteAndReturnJS("window.__cyvovelScroll={};return 0;");
                }
                Logger.Info(LogCyvovelContext.WebPlayer,
                    $"[Scroll] container={container != null}, handle={haveCustomScrollbar}, window={isWindow}, direction={direction}, maxScrollsPerDirection={maxPerDirection}");

                // The property NativeScroll reads before and after each element-mode step to see
                // whether the container moved.
                var scrollProp = isHorizontal ? "scrollLeft" : "scrollTop";

                // The recorded direction is tried first; the reverse one only once it has come up empty.
                var directions = new[] { direction, ReverseDirection(direction) };
                // Declared outside the direction loop, so blind track clicks are counted across
                // both directions. After the cap is reached, the reverse direction stops at its
                // first blind click.
                var blindScrolls = 0;
                // The reverse direction is reached only by break, after an end or the blind cap.
                // Every other way out returns.
                foreach (var currentDir in directions)
                {
                    if (currentDir != direction)
                    {
                        Logger.Info(LogCyvovelContext.WebPlayer, "[Scroll] Not found scrolling " + direction + ", trying " + currentDir);
                    }
                    // Up and left (ignoring case) give -1, and anything else, including null or an
                    // axis name, gives +1. With a null direction the pair is (null, "up"), so the
                    // first pass scrolls forward.
                    var sign = "up".Equals(currentDir, StringComparison.OrdinalIgnoreCase) || "left".Equals(currentDir, StringComparison.OrdinalIgnoreCase) ? -1 : +1;
                    // Reset per direction. A step that has no effect after earlier movement means
                    // the end was reached, but before any movement it means there is no working
                    // mechanism.
                    var hasScrolled = false;
                    // Tracks the handle position across scroll steps so we can detect when it stops moving.
                    var lastHandlePos = double.NaN;
                    // Per direction and changed through ref. Once a drag leaves the handle where
                    // it was, every later step in this direction clicks the track instead.
                    var useTrackClick = false;

                    // A local function, so the nudge and undo steps share the drag and track-click
                    // state held in lastHandlePos and useTrackClick with the main loop. In page
                    // mode that state lives on window instead.
                    ScrollStepResult Step(int stepSign, string stepDirection)
                    {
                        // Page mode runs the generated step script, which takes a direction
                        // string. Element mode drives the elements from C# and takes a sign.
                        return isWindow
                            ? TryWindowScrollStep(integrator, scrollContainerXpath, stepDirection)
                            : TryScrollStep(integrator, container, handle, track, scrollProp, stepSign, isHorizontal, ref lastHandlePos, ref useTrackClick);
                    }

                    // Each attempt is one step, followed by a pause and a visibility check for
                    // moving results.
                    for (var attempt = 1; attempt <= maxPerDirection; attempt++)
                    {
                        var result = Step(sign, currentDir);
                        Logger.Info(LogCyvovelContext.WebPlayer, $"[Scroll] {currentDir} #{attempt}, result={result}");

                        // Given only when the container, handle and track are all missing, or when
                        // the page-mode script cannot find the container. The reverse direction
                        // cannot help either, so the search stops.
                        if (result == ScrollStepResult.NothingFound)
                        {
                            Logger.Info(LogCyvovelContext.WebPlayer, "[Scroll] Container and handle both missing");
                            return null;
                        }

                        // An end moves the search on to the reverse direction, or ends it when
                        // both directions are done.
                        if (result == ScrollStepResult.AtEnd)
                        {
                            Logger.Info(LogCyvovelContext.WebPlayer, "[Scroll] Reached end scrolling " + currentDir);
                            break;
                        }

                        // No effect before any movement returns null at once, without trying the
                        // reverse direction.
                        if (result == ScrollStepResult.NoEffect)
                        {
                            // After earlier movement, no movement means the end of this direction.
                            if (hasScrolled)
                            {
                                Logger.Info(LogCyvovelContext.WebPlayer, "[Scroll] Scrolling " + currentDir + " stopped moving; treating as end");
                                break;
                            }
                            Logger.Info(LogCyvovelContext.WebPlayer, "[Scroll] No scroll mechanism had any effect");
                            return null;
                        }

                        // Every result past the checks above counts as movement: native scroll,
                        // handle drag, or a seen or blind track click.
                        hasScrolled = true;

                        // Track clicks whose effect cannot be seen are capped.
                        if (result == ScrollStepResult.TrackClickBlind)
                        {
                            // A blind click may have scrolled, but its end cannot be detected from
                            // the handle, so only the cap stops it.
                            blindScrolls++;
                            if (blindScrolls >= ScrollToValueMaxScrolls)
                            {
                                Logger.Info(LogCyvovelContext.WebPlayer,
                                    $"[Scroll] Scrollbar end unknown; stopping after {ScrollToValueMaxScrolls} blind scrolls");
                                break;
                            }
                        }

                        // Lets the page render the new position before visibility is tested. A
                        // cancelled token throws here.
                        await TaskUtils.WaitAndThrowIfCancelledAsync(AiScrollSleepMs, token);
                        // Finds the first match that has a size, has its centre inside the visible
                        // clip box and, unless the container is anchored on the handle, sits
                        // inside the container.
                        var match = FindVisibleMatch(integrator, findXPath, containerCheckXpath);
                        if (match != null)
                        {
                            // A visible match may still be partly clipped: nudge it further while it fits.
                            if (FitsInView(integrator, match))
                            {
                                // Runs only when the match can fit entirely. Matches larger than
                                // their clip box are returned partly clipped, since no scroll
                                // position could show them whole.
                                RevealFully(integrator, match);
                                // Up to three extra steps in the same direction while any edge of
                                // the match stays clipped.
                                for (var nudge = 1; nudge <= 3 && !IsFullyVisible(integrator, match); nudge++)
                                {
                                    var nudged = Step(sign, currentDir);
                                    // A step that reached the end or did nothing ends the nudging,
                                    // and the current match is kept.
                                    if (!IsMovingStep(nudged))
                                    {
                                        break;
                                    }
                                    await TaskUtils.WaitAndThrowIfCancelledAsync(AiScrollSleepMs, token);
                                    // The nudge may have moved the match past the other edge, so
                                    // it is looked up again.
                                    var rechecked = FindVisibleMatch(integrator, findXPath, containerCheckXpath);
                                    if (rechecked != null)
                                    {
                                        // The loop condition then re-tests full visibility on the
                                        // fresh element.
                                        match = rechecked;
                                        continue;
                                    }
                                    // The nudge took the target out of view: undo it and look again.
                                    Step(-sign, ReverseDirection(currentDir));
                                    // Pause after undoing the nudge with a reverse step, before
                                    // the last lookup. A null result here resumes the outer
                                    // search.
                                    await TaskUtils.WaitAndThrowIfCancelledAsync(AiScrollSleepMs, token);
                                    // May be null when the undo step did not bring the target
                                    // back.
                                    match = FindVisibleMatch(integrator, findXPath, containerCheckXpath);
                                    break;
                                }
                            }

                            // Continues the attempt loop from the current position, in the same
                            // direction, rather than returning a match that has gone.
                            if (match == null)
                            {
                                Logger.Info(LogCyvovelContext.WebPlayer,
                                    "[Scroll] The target went out of view while showing it in full; searching on");
                                continue;
                            }

                            Logger.Info(LogCyvovelContext.WebPlayer,
                                $"[Scroll] Target shown in full: {IsFullyVisible(integrator, match)}");
                            return match;
                        }
                    }
                }

                // Reached after both directions ended by reaching an end or by the blind-click
                // cap.
                Logger.Info(LogCyvovelContext.WebPlayer, "[Scroll] Target not found after scrolling both directions");
                return null;
            }
            catch (OperationCanceledException ex)
            {
                // The stack trace is logged to show where the cancellation came from, and the
                // exception is rethrown unchanged.
                Logger.Warn(LogCyvovelContext.WebPlayer, $"[Scroll] Cancelled. IsCancellationRequested={token.IsCancellationRequested}, Stack:\n{ex.StackTrace}");
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure gives null, just as a target that was never found does.
                Logger.Error(ex, LogCyvovelContext.WebPlayer, "[Scroll] failed");
                return null;
            }
        }

        // Result values that mean the step changed what's on screen and the target should be
        // searched for again.
        private static bool IsMovingStep(ScrollStepResult result)
        {
            // The blind track click counts as moving although its effect was not seen, so nudging
            // continues after one. AtEnd, NoEffect and NothingFound stop a nudge.
            return result == ScrollStepResult.NativeScrolled
                || result == ScrollStepResult.HandleDragged
                || result == ScrollStepResult.TrackClicked
                || result == ScrollStepResult.TrackClickBlind;
        }

        /// <summary>
        /// Whether the whole element is inside the visible clipping boxes.
        /// </summary>
        private static bool IsFullyVisible(IWebAutomationIntegrator integrator, IElementWrapper element)
        {
            // Measures the clip box (the viewport narrowed on each axis by every clipping
            // ancestor, skipping ancestors that are not the containing block of fixed or absolute
            // elements) and checks all four edges with 1px of slack. An element whose top is 99.5
            // against a clip top of 100 counts as fully shown.
            try
            {
                var value = integrator.ExecuteAndReturnJS(@"function holdsFixed(cs){return cs.transform!=='none'||cs.perspective!=='none'||cs.filter!=='none'||(!!cs.backdropFilter&&cs.backdropFilter!=='none')||/paint|layout|strict|content/.test(cs.contain||'')||/transform|perspective|filter/.test(cs.willChange||'');}function clippers(el){var out=[],pos=getComputedStyle(el).position;for(var a=el.parentElement;a&&a!==document.body&&a!==document.documentElement;a=a.parentElement){var cs=getComputedStyle(a);if(pos==='fixed'&&!holdsFixed(cs))continue;if(pos==='absolute'&&cs.position==='static'&&!holdsFixed(cs))continue;if(cs.overflowX!=='visible'||cs.overflowY!=='visible')out.push({a:a,cs:cs});pos=cs.position;}return out;}function clipBox(el){var l=0,t=0,r=window.innerWidth||document.documentElement.clientWidth,b=window.innerHeight||document.documentElement.clientHeight;var c=clippers(el);for(var i=0;i<c.length;i++){var cs=c[i].cs,ar=c[i].a.getBoundingClientRect();if(cs.overflowX!=='visible'){l=Math.max(l,ar.left);r=Math.min(r,ar.right);}if(cs.overflowY!=='visible'){t=Math.max(t,ar.top);b=Math.min(b,ar.bottom);}}return {l:l,t:t,r:r,b:b};}var r=arguments[0].getBoundingClientRect(),k=clipBox(arguments[0]);return r.left>=k.l-1&&r.right<=k.r+1&&r.top>=k.t-1&&r.bottom<=k.b+1;", element);
                // Anything but a boolean true from the script counts as not fully visible.
                return value is bool b && b;
            }
            catch (Exception ex)
            {
                // On failure the element counts as fully shown, so the nudge loop stops instead of
                // scrolling blindly.
                Logger.Debug(ex, LogCyvovelContext.WebPlayer, "[Scroll] Could not check whether the whole target is in view; treating it as shown");
                return true;
            }
        }

        private static bool FitsInView(IWebAutomationIntegrator integrator, IElementWrapper element)
        {
            // False when the element is wider or taller than the viewport, or than any clipping
            // ancestor on an axis that ancestor clips, with 1px of slack. A 600px-tall item in a
            // list that clips at 500px gives false.
            try
            {
                var value = integrator.ExecuteAndReturnJS(@"function holdsFixed(cs){return cs.transform!=='none'||cs.perspective!=='none'||cs.filter!=='none'||(!!cs.backdropFilter&&cs.backdropFilter!=='none')||/paint|layout|strict|content/.test(cs.contain||'')||/transform|perspective|filter/.test(cs.willChange||'');}function clippers(el){var out=[],pos=getComputedStyle(el).position;for(var a=el.parentElement;a&&a!==document.body&&a!==document.documentElement;a=a.parentElement){var cs=getComputedStyle(a);if(pos==='fixed'&&!holdsFixed(cs))continue;if(pos==='absolute'&&cs.position==='static'&&!holdsFixed(cs))continue;if(cs.overflowX!=='visible'||cs.overflowY!=='visible')out.push({a:a,cs:cs});pos=cs.position;}return out;}var el=arguments[0],r=el.getBoundingClientRect();if(r.width>window.innerWidth+1||r.height>window.innerHeight+1)return false;var c=clippers(el);for(var i=0;i<c.length;i++){var cs=c[i].cs,ar=c[i].a.getBoundingClientRect();if(cs.overflowX!=='visible'&&r.width>ar.width+1)return false;if(cs.overflowY!=='visible'&&r.height>ar.height+1)return false;}return true;", element);
                return value is bool b && b;
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, LogCyvovelContext.WebPlayer, "[Scroll] Could not measure the target; not scrolling further to show it");
                // On failure the element counts as not fitting, which skips RevealFully and the
                // nudges.
                return false;
            }
        }

        /// <summary>
        /// Whether the scroll container is the document's own root — i.e. scrolling it scrolls the page.
        /// </summary>
        private static bool IsDocumentRoot(IWebAutomationIntegrator integrator, IElementWrapper container)
        {
            // A missing container cannot be the page, so element mode (or the custom scrollbar) is
            // used.
            if (container == null)
            {
                return false;
            }

            try
            {
                // The script compares the element with the html and body elements. Either one
                // makes the search scroll the page's main scroll area instead.
                var value = integrator.ExecuteAndReturnJS(
                    "var c=arguments[0];return c===document.documentElement||c===document.body;", container);
                return value is bool b && b;
            }
            catch (Exception ex)
            {
                // If the check fails, the container is scrolled as an element.
                Logger.Debug(ex, LogCyvovelContext.WebPlayer, "[Scroll] Could not tell whether the container is the page; scrolling it as an element");
                return false;
            }
        }

        private static ScrollStepResult TryWindowScrollStep(IWebAutomationIntegrator integrator, string windowXpath, string direction)
        {
            // Passes no handle XPath, so the script never drags or clicks a track. It returns 1,
            // 4, 0 or -1 (including from the enclosing-area fallback), and the other codes are
            // mapped only for completeness.
            var stepJs = BuildScrollStepJs(windowXpath, direction, null, null, true, null);
            var result = integrator.ExecuteAndReturnJS(stepJs)?.ToString();
            // Unknown strings and null map to NoEffect, which ends the search when nothing has
            // moved yet in this direction.
            return result switch
            {
                "1" => ScrollStepResult.NativeScrolled,
                "2" => ScrollStepResult.HandleDragged,
                "3" => ScrollStepResult.TrackClicked,
                "5" => ScrollStepResult.TrackClickBlind,
                "4" => ScrollStepResult.AtEnd,
                "-1" => ScrollStepResult.NothingFound,
                _ => ScrollStepResult.NoEffect
            };
        }

        // One scroll step on an element container: native scroll first, then a drag of the
        // custom scrollbar handle, falling back to clicks on its track once dragging stops moving it.
        private static ScrollStepResult TryScrollStep(IWebAutomationIntegrator integrator, IElementWrapper container, IElementWrapper handle, IElementWrapper track, string scrollProp, int sign, bool isHorizontal, ref double lastHandlePos, ref bool useTrackClick)
        {
            // Native scrolling always comes first. The custom scrollbar is used only when the
            // container is missing or did not move.
            if (container != null)
            {
                if (NativeScroll(integrator, container, scrollProp, sign))
                {
                    return ScrollStepResult.NativeScrolled;
                }

                // True when the container natively scrolls on this axis. Coming after a native
                // scroll that did not move, that means the end was reached.
                var nativeEnd = DetectNativeEnd(integrator, container, scrollProp, sign, isHorizontal);
                // With a handle present, a native end is not final, because the custom scrollbar
                // may still move content the native scroll cannot.
                if (nativeEnd && handle == null)
                {
                    return ScrollStepResult.AtEnd;
                }
            }

            // Without both a handle and a track, the step either finds nothing at all or did
            // nothing.
            if (handle == null || track == null)
            {
                return container == null ? ScrollStepResult.NothingFound : ScrollStepResult.NoEffect;
            }

            // Read before the click so the click's own effect can be measured. NaN if the position
            // cannot be read.
            var positionBefore = GetHandlePosition(integrator, handle, isHorizontal);
            if (useTrackClick)
            {
                // Returns false when there is less than 2px of track beyond the handle in this
                // direction, which means the end.
                if (!ClickTrack(integrator, handle, track, sign, isHorizontal))
                {
                    return ScrollStepResult.AtEnd;
                }

                var positionAfter = GetHandlePosition(integrator, handle, isHorizontal);
                // For example, 120 before and 180 after is a move. A NaN before counts as no move,
                // giving a blind result.
                var clickMoved = !double.IsNaN(positionBefore) && Math.Abs(positionAfter - positionBefore) >= 1d;
                lastHandlePos = positionAfter;
                return clickMoved ? ScrollStepResult.TrackClicked : ScrollStepResult.TrackClickBlind;
            }

            // Drag mode measures against the position left by the previous step, not one read just
            // before this drag.
            DragScrollbarHandle(integrator, handle, track, sign, isHorizontal);
            var position = GetHandlePosition(integrator, handle, isHorizontal);
            // The first drag in a direction (NaN last position) always counts as moved. For
            // example, NaN then 50 gives HandleDragged; a later drag that leaves it at 50 switches
            // to track clicks.
            var moved = double.IsNaN(lastHandlePos) || Math.Abs(position - lastHandlePos) >= 1d;
            lastHandlePos = position;
            if (moved)
            {
                return ScrollStepResult.HandleDragged;
            }

            // The switch lasts for the rest of this direction, and the track is clicked in this
            // same step, so no attempt is lost.
            useTrackClick = true;
            if (!ClickTrack(integrator, handle, track, sign, isHorizontal))
            {
                return ScrollStepResult.AtEnd;
            }

            position = GetHandlePosition(integrator, handle, isHorizontal);
            // A NaN position makes the difference NaN, which fails the test, so the click is
            // reported as blind.
            moved = Math.Abs(position - lastHandlePos) >= 1d;
            lastHandlePos = position;
            return moved ? ScrollStepResult.TrackClicked : ScrollStepResult.TrackClickBlind;
        }

        // Whether the container scrolls natively on this axis (so a scroll that did not move it is at its end).
        private static bool DetectNativeEnd(IWebAutomationIntegrator integrator, IElementWrapper container, string scrollProp, int sign, bool isHorizontal)
        {
            // Does not depend on the direction: it tells whether the container is natively
            // scrollable on this axis, with overflow auto, scroll or overlay and more than 1px of
            // hidden range.
            try
            {
                var overflowProp = isHorizontal ? "overflowX" : "overflowY";
                var scrollRangeProp = isHorizontal ? "scrollWidth" : "scrollHeight";
                var clientProp = isHorizontal ? "clientWidth" : "clientHeight";
                var value = integrator.ExecuteAndReturnJS(
                    "var c=arguments[0]; var cs=getComputedStyle(c);" +
                    $"if(!/(auto|scroll|overlay)/.test(cs.{overflowProp})) return false;" +
                    $"return c.{scrollRangeProp} > c.{clientProp} + 1;",
                    container);
                return value is bool b && b;
            }
            catch
            {
                // Any failure counts as not scrollable, so the custom scrollbar, when there is
                // one, still gets its chance.
                return false;
            }
        }

        private static double GetHandlePosition(IWebAutomationIntegrator integrator, IElementWrapper handle, bool isHorizontal)
        {
            try
            {
                // The position is relative to the viewport, so it also changes if the page itself
                // scrolls under the handle.
                var edge = isHorizontal ? "left" : "top";
                var value = integrator.ExecuteAndReturnJS("return arguments[0].getBoundingClientRect()." + edge + ";", handle);
                // A null script result becomes NaN, which the comparisons in TryScrollStep treat
                // as unknown.
                return Convert.ToDouble(value ?? double.NaN);
            }
            catch
            {
                return double.NaN;
            }
        }

        // Clicks the track between the handle and the track's end in the scroll direction.
        // Returns false when there is no room left to click.
        private static bool ClickTrack(IWebAutomationIntegrator integrator, IElementWrapper handle, IElementWrapper track, int sign, bool isHorizontal)
        {
            // The script receives only the handle, so a temporary attribute marks the track for it
            // to find. A failure while setting it is not caught here.
            integrator.ExecuteJS("arguments[0].setAttribute('data-cyvovel-scroll-track','1');", track);
            try
            {
                // Clicks midway between the handle and the track's end in the scroll direction.
                // For a vertical step forward with handle bottom 150 and track bottom 350, there
                // is 200px of room and the click lands at y 250, level with the handle's centre.
                var js = @"
                    var hdl = arguments[0];
                    var track = document.querySelector('[data-cyvovel-scroll-track=""1""]');
                    if (!track) track = hdl.parentElement;
                    var sign = " + sign + @";
                    var horiz = " + (isHorizontal ? "true" : "false") + @";
                    var rect = hdl.getBoundingClientRect();
                    var tRect = track.getBoundingClientRect();
                    var room, px, py;
                    if (horiz) {
                        room = sign > 0 ? tRect.right - rect.right : rect.left - tRect.left;
                        px = sign > 0 ? (rect.right + tRect.right) / 2 : (tRect.left + rect.left) / 2;
                        py = rect.top + rect.height / 2;
                    } else {
                        room = sign > 0 ? tRect.bottom - rect.bottom : rect.top - tRect.top;
                        py = sign > 0 ? (rect.bottom + tRect.bottom) / 2 : (tRect.top + rect.top) / 2;
                        px = rect.left + rect.width / 2;
                    }
                    if (room < 2) return false;
                    var target = document.elementFromPoint(px, py);
                    if (!target || !track.contains(target)) target = track;
                    ['mousedown', 'mouseup', 'click'].forEach(function(t) {
                        target.dispatchEvent(new MouseEvent(t, {
                            bubbles: true, cancelable: true, view: window,
                            clientX: px, clientY: py, button: 0
                        }));
                    });
                    return true;";
                // The element at that point receives the mouse events when it lies inside the
                // track; otherwise the track itself does.
                var value = integrator.ExecuteAndReturnJS(js, handle);
                return value is bool b && b;
            }
            finally
            {
                // The marker is always removed, and errors while removing it are ignored, so a
                // failed clean-up cannot hide the click's result.
                try { integrator.ExecuteJS("arguments[0].removeAttribute('data-cyvovel-scroll-track');", track); } catch { }
            }
        }

        // First match that has a size, is in the visible area and, when a container is given, sits inside it.
        private static IElementWrapper FindVisibleMatch(IWebAutomationIntegrator integrator, string findXPath, string containerXpath)
        {
            // Checks matches in document order and returns the first that passes. An element that
            // throws, for example because it went stale, is skipped.
            var matches = MatchesOrEmpty(integrator, findXPath);
            foreach (var match in matches)
            {
                try
                {
                    var mSize = match.GetSize();
                    if (mSize.Width > 0 && mSize.Height > 0 && IsInsideVisibleArea(integrator, match)
                        && (string.IsNullOrEmpty(containerXpath) || IsElementInsideContainer(integrator, match, containerXpath)))
                    {
                        return match;
                    }
                }
                catch (Exception) { /* ignore */ }
            }
            return null;
        }

        // A captured handle may hold several scrollbars; picks the one on the wanted axis that is
        // closest to the target, and its track (recorded, or the handle's parent).
        private static (IElementWrapper handle, IElementWrapper track) ResolveScrollbarHandle(IWebAutomationIntegrator integrator, string capturedXpath, string trackXpath, bool isHorizontal, string targetXpath)
        {
            // Only the first match of the captured XPath is used. With none, both parts are null
            // and the caller has no custom scrollbar.
            var capturedMatches = MatchesOrEmpty(integrator, capturedXpath);
            if (capturedMatches.Count == 0)
            {
                return (null, null);
            }

            var captured = capturedMatches[0];
            var axis = isHorizontal ? "horizontal" : "vertical";
            IElementWrapper target = null;
            // The first match of the target with a positive size is the point the distance is
            // measured from. Without one, the first handle on the axis wins.
            if (!string.IsNullOrEmpty(targetXpath))
            {
                foreach (var candidate in MatchesOrEmpty(integrator, targetXpath))
                {
                    try
                    {
                        var size = candidate.GetSize();
                        if (size.Width > 0 && size.Height > 0)
                        {
                            target = candidate;
                            break;
                        }
                    }
                    catch (Exception) { /* ignore */ }
                }
            }

            if (target != null)
            {
                // The script can take only one argument, so the target is found through this
                // temporary attribute; the script removes it again.
                integrator.ExecuteJS("arguments[0].setAttribute('data-cyvovel-scroll-target','1');", target);
            }

            // The selector goes into a single-quoted string in the script, so single quotes are
            // escaped.
            var selector = CapturedScrollbarHandleSelector.Replace("'", "\\'");
            // Candidates are the captured element when it is a handle itself, otherwise its
            // innermost sized handles, its nearest handle ancestor, or the handles of up to four
            // ancestors. The axis comes from the parent's shape. The nearest track wins by squared
            // distance from the target's centre to its box: a centre at (300,200) and a track
            // spanning x 500–520 and y 0–400 give 40000.
            var js = @"
                var el = arguments[0];
                var sel = '" + selector + @"';
                var axis = '" + axis + @"';
                var tg = document.querySelector('[data-cyvovel-scroll-target=""1""]');
                function hinner(root) {
                    return Array.prototype.filter.call(root.querySelectorAll(sel), function(e) {
                        if (e.querySelector(sel)) return false;
                        var r = e.getBoundingClientRect(); return r.width > 0 && r.height > 0;
                    });
                }
                function hcands(el) {
                    if (!el) return [];
                    if (el.matches && el.matches(sel)) return [el];
                    var c = hinner(el); if (c.length) return c;
                    var up = el.closest && el.closest(sel); if (up) return [up];
                    for (var a = el.parentElement, n = 0; a && n < 4; a = a.parentElement, n++) {
                        c = hinner(a); if (c.length) return c;
                    }
                    return [];
                }
                function haxis(h) {
                    var r = h.getBoundingClientRect();
                    var t = (h.parentElement || h).getBoundingClientRect();
                    return t.height > t.width ? 'vertical' : t.width > t.height ? 'horizontal'
                        : (r.height >= r.width ? 'vertical' : 'horizontal');
                }
                var hc = hcands(el), pick = null, best = Infinity;
                var tb = tg ? tg.getBoundingClientRect() : null;
                for (var i = 0; i < hc.length; i++) {
                    if (haxis(hc[i]) !== axis) continue;
                    if (!tb) { pick = hc[i]; break; }
                    var kb = (hc[i].parentElement || hc[i]).getBoundingClientRect();
                    var px = (tb.left + tb.right) / 2, py = (tb.top + tb.bottom) / 2;
                    var dx = Math.max(kb.left - px, 0, px - kb.right);
                    var dy = Math.max(kb.top - py, 0, py - kb.bottom);
                    var d = dx * dx + dy * dy;
                    if (d < best) { best = d; pick = hc[i]; }
                }
                var resolved = pick || hc[0] || el;
                var prev = document.querySelector('[data-cyvovel-resolved-handle]');
                if (prev) prev.removeAttribute('data-cyvovel-resolved-handle');
                resolved.setAttribute('data-cyvovel-resolved-handle', 'true');
                if (tg) tg.removeAttribute('data-cyvovel-scroll-target');
                return resolved === el ? 'same' : 'resolved';";

            try
            {
                // The chosen element is left marked with an attribute. The result string only says
                // whether it differs from the captured element.
                var outcome = integrator.ExecuteAndReturnJS(js, captured);
                Logger.Info(LogCyvovelContext.WebPlayer, $"[Scroll] Handle resolution: {outcome}");
            }
            catch (Exception ex)
            {
                // Falls back to the captured element and removes the target marker the failed
                // script did not clear.
                Logger.Info(LogCyvovelContext.WebPlayer, "[Scroll] Handle resolution failed, using captured element: " + ex.Message);
                if (target != null)
                {
                    try { integrator.ExecuteJS("arguments[0].removeAttribute('data-cyvovel-scroll-target');", target); } catch { }
                }
            }

            // The marked handle is read back by XPath. When nothing is marked, the captured
            // element is used.
            var resolvedMatches = MatchesOrEmpty(integrator, "//*[@data-cyvovel-resolved-handle='true']");
            var handle = resolvedMatches.Count > 0 ? resolvedMatches[0] : captured;
            // The marker is removed at once, so a later resolution never finds a stale mark.
            try { integrator.ExecuteJS("arguments[0].removeAttribute('data-cyvovel-resolved-handle');", handle); } catch { }

            IElementWrapper track = null;
            if (!string.IsNullOrEmpty(trackXpath))
            {
                var trackMatches = MatchesOrEmpty(integrator, trackXpath);
                track = trackMatches.Count > 0 ? trackMatches[0] : null;
            }
            // The handle is never null at this point, since the captured match exists. When the
            // recorded track matched nothing, or none was recorded, the handle's parent is used.
            track ??= handle.FindElements("..").FirstOrDefault();

            Logger.Info(LogCyvovelContext.WebPlayer, $"[Scroll] Resolved scrollbar: handle={handle != null}, track={track != null}");
            return (handle, track);
        }

        /// <summary>
        /// Outcome of one scroll step in the direction search. The first four mean the view changed
        /// or may have changed.
        /// </summary>
        private enum ScrollStepResult
        {
            NativeScrolled,
            HandleDragged,
            TrackClicked,
            /// <summary>
            /// The track was clicked, but the handle position showed no change or could not be
            /// read, so the end cannot be detected from it.
            /// </summary>
            TrackClickBlind,
            /// <summary>
            /// The step found no room left in this direction.
            /// </summary>
            AtEnd,
            /// <summary>
            /// A container exists, but nothing moved it and no custom scrollbar could be used.
            /// </summary>
            NoEffect,
            /// <summary>
            /// The container, the handle and the track are all missing.
            /// </summary>
            NothingFound
        }

        // Scrolls the container (or its scrollbar) towards its edge in the given direction until it
        // stops moving. Returns false when the container is missing or nothing scrolled.
        public static async Task<bool> ScrollToEdgeAsync(
            string scrollContainerXpath,
            string direction,
            IWebAutomationIntegrator integrator,
            CancellationToken token,
            string scrollbarHandleXpath = null,
            string scrollbarTrackXpath = null)
        {
            // Built once with jump-to-edge enabled, with captured-handle resolution and no target.
            // The same script runs on every iteration, and the shared state on window carries the
            // drag and track-click mode from one run to the next.
            var scrollJs = BuildScrollStepJs(
                scrollContainerXpath,
                direction,
                scrollbarHandleXpath,
                scrollbarTrackXpath,
                resolveCapturedScrollbar: true,
                targetXpath: null,
                jumpToEdge: true);

            // Reset the per-page scroll state so a stale value from a prior widget is not reused.
            integrator.ExecuteAndReturnJS("window.__cyvovelScroll={};return 0;");

            // Without prior movement, a "nothing scrolled" result means failure rather than
            // "already at the edge".
            var hasScrolled = false;
            // Reset after any movement, so each new arrival at an end gets one lazy-load recheck.
            var hasRecheckedEnd = false;
            var blindScrolls = 0;
            var edgeJumps = 0;

            // Each iteration runs the script once and reacts to its result code.
            for (var attempt = 1; attempt <= EdgeSearchSafetyMaxScrolls; attempt++)
            {
                var result = integrator.ExecuteAndReturnJS(scrollJs)?.ToString();
                Logger.Info(LogCyvovelContext.WebPlayer, $"[ScrollToEdge] Scroll {direction} #{attempt}, result={result} ({DescribeScrollResult(result)})");

                switch (result)
                {
                    // Container missing: nothing could be scrolled.
                    case "-1":
                        return false;
                    // At the end. After movement, one wait for lazy loading is allowed before the
                    // end is accepted.
                    case "4":
                        // At the end: after scrolling, wait once for lazily loaded content before giving up.
                        if (hasScrolled && !hasRecheckedEnd)
                        {
                            hasRecheckedEnd = true;
                            await TaskUtils.WaitAndThrowIfCancelledAsync(LazyLoadSettleMs, token);
                            continue;
                        }
                        // An end reported before any movement also returns true, since the area is
                        // already at that edge.
                        return true;
                    // No mechanism: success only when earlier iterations moved something.
                    case "0":
                        return hasScrolled;
                    // Native scroll, handle drag and track clicks, and any other value including a
                    // null result, count as movement.
                    default:
                        hasScrolled = true;
                        hasRecheckedEnd = false;
                        // A native jump scrolls by the whole scroll range, so it normally reaches
                        // the end at once. On the 21st native result the page is taken to be
                        // growing without end, and the method returns true.
                        if (result == "1" && ++edgeJumps > UnknownEdgeMaxScrolls)
                        {
                            Logger.Info(LogCyvovelContext.WebPlayer, $"[ScrollToEdge] The page kept adding content; stopping after it grew {UnknownEdgeMaxScrolls} times");
                            return true;
                        }
                        // Track clicks whose effect cannot be seen are capped.
                        if (result == "5" && ++blindScrolls >= UnknownEdgeMaxScrolls)
                        {
                            Logger.Info(LogCyvovelContext.WebPlayer, $"[ScrollToEdge] The scrollbar's end cannot be identified; stopping after {UnknownEdgeMaxScrolls} such scrolls");
                            return true;
                        }
                        // Lets the page settle, or load more content, before the next step.
                        await TaskUtils.WaitAndThrowIfCancelledAsync(AiScrollSleepMs, token);
                        break;
                }
            }

            // Reaching the safety bound counts as success, since the area was being scrolled the
            // whole time.
            return true;
        }

        /// <summary>
        /// Scrolls the captured area by a recorded pixel amount: natively when it scrolls, else by
        /// dragging its scrollbar handle, else through a scrolling ancestor, and finally with a
        /// mouse-wheel event. Returns null on success, or the reason nothing scrolled.
        /// </summary>
        public static async Task<string> ScrollByPixelsAsync(
            string scrollContainerXpath,
            bool isHorizontal,
            int pixels,
            IWebAutomationIntegrator integrator,
            CancellationToken token)
        {
            // Zero pixels is reported as a reason rather than run as a no-op. A negative value
            // scrolls up or left.
            if (pixels == 0)
            {
                return "No number of pixels was set";
            }

            // Runs one step script: 1 native scroll, 3 already at the edge, 4 handle dragged, 2
            // nothing scrolled natively, -1 container missing.
            var result = integrator.ExecuteAndReturnJS(BuildPixelsStepJs(scrollContainerXpath, isHorizontal, pixels))?.ToString();

            // A dispatched drag may be ignored by the page, so the saved area signature is
            // compared with the current one. An unchanged area is treated as not scrolled and goes
            // on to the wheel event.
            if (result == "4")
            {
                var movedAfterDrag = await AreaChangedAsync(scrollContainerXpath, integrator, token);
                result = movedAfterDrag ? "4" : "2";
            }

            // Nothing moved the area yet: send a mouse-wheel event to it.
            if (result == "2")
            {
                // Saves the area signature, then sends one wheel event with the pixel amount on
                // the chosen axis. Pages that scroll only through their own wheel handlers can
                // react to it.
                integrator.ExecuteAndReturnJS("var c=" + EvaluateXpathJs(scrollContainerXpath) + ";if(!c)return 0;" + HandleCandidatesJs +
                    "window.__cyvovelPixels=" + AreaSignatureJs + ";c.dispatchEvent(new WheelEvent('wheel',{bubbles:true,cancelable:true,deltaMode:0," +
                    (isHorizontal ? $"deltaX:{pixels},deltaY:0" : $"deltaX:0,deltaY:{pixels}") + "}));return 1;");
                var movedAfterWheel = await AreaChangedAsync(scrollContainerXpath, integrator, token);
                // After this, "2" means only that the wheel moved the area, and "0" that nothing
                // did.
                result = movedAfterWheel ? "2" : "0";
            }

            Logger.Info(LogCyvovelContext.WebPlayer, $"[ScrollByPixels] {pixels}px {(isHorizontal ? "horizontally" : "vertically")}, result={result} " +
                $"({DescribePixelsResult(result)})");

            // Native scroll, wheel, drag and already-at-edge all count as success and give null.
            // "-1" and anything unexpected become "Scrollbar not found".
            return result switch
            {
                "1" or "2" or "3" or "4" => null,
                "0" => "Nothing scrolled: the captured area does not scroll natively, and neither its scrollbar handle nor the mouse wheel moved it",
                _ => "Scrollbar not found"
            };
        }

        private static string DescribePixelsResult(string result)
        {
            // Log labels only. By the time it is called, "2" has been rewritten to mean the wheel
            // moved the area.
            return result switch
            {
                "1" => "native scroll",
                "2" => "wheel event moved the area",
                "3" => "already at its edge",
                "4" => "handle drag",
                "0" => "nothing moved",
                _ => "container missing"
            };
        }

        // JS for one pixel scroll. Returns 1 (native scroll), 3 (at its edge), 4 (handle dragged),
        // 2 (nothing scrolled natively) or -1 (container missing).
        private static string BuildPixelsStepJs(string scrollContainerXpath, bool isHorizontal, int pixels)
        {
            // Script order: container, then the page's main area when the container is html or
            // body, then the container's own native scroll, then a scrollbar handle on the axis,
            // then the innermost natively scrolling ancestor. It clears the shared state on window
            // each time, so the main scroll area is always looked up afresh.
            var scrollProp = isHorizontal ? "scrollLeft" : "scrollTop";
            var clientProp = isHorizontal ? "clientWidth" : "clientHeight";
            var scrollRangeProp = isHorizontal ? "scrollWidth" : "scrollHeight";
            var overflowProp = isHorizontal ? "overflowX" : "overflowY";
            var startEdge = isHorizontal ? "left" : "top";
            var endEdge = isHorizontal ? "right" : "bottom";
            var sizeProp = isHorizontal ? "width" : "height";

            // Returns 1 when the area moved, or 3 when it is scrollable but did not move, which
            // means it is at the edge. When the area is not scrollable the snippet returns nothing
            // and the script goes on to the next stage.
            var scrollAreaJs = "var before=a." + scrollProp + ";" + InstantScrollByJs("a", isHorizontal, pixels.ToString()) +
                               "if(a." + scrollProp + "!==before)return 1;if(a." + scrollRangeProp + ">a." + clientProp + "+1)return 3;";

            // The handle drag scales pixels by handle size over track size: 300px with a 50px
            // handle on a 500px track is a 30px drag. It is raised to at least 1px and cut to the
            // room left, so 30 with 20px of room drags 20. The signature is saved before the drag
            // for AreaChangedAsync.
            return "var c=" + EvaluateXpathJs(scrollContainerXpath) + ";if(!c)return -1;window.__cyvovelScroll={};" +
                   "var se=document.scrollingElement||document.documentElement;var a;" +
                   "if(c===document.documentElement||c===document.body){a=" + MainScrollAreaJs(isHorizontal) + ";if(a){" + scrollAreaJs + "}return 2;}" +
                   "if(/(auto|scroll|overlay)/.test(getComputedStyle(c)." + overflowProp + ")&&c." + scrollRangeProp + ">c." + clientProp + "+1){a=c;" + scrollAreaJs + "}" +
                   HandleCandidatesJs +
                   "var hs=hcands(c).filter(function(h){return haxis(h)==='" + (isHorizontal ? "horizontal" : "vertical") + "';});" +
                   "if(hs.length){var h=hs[0],t=h.parentElement||h,r=h.getBoundingClientRect(),tr=t.getBoundingClientRect();" +
                   "var room=" + pixels + "<0?r." + startEdge + "-tr." + startEdge + ":tr." + endEdge + "-r." + endEdge + ";if(room<2)return 3;" +
                   "var d=" + pixels + "*r." + sizeProp + "/Math.max(tr." + sizeProp + ",1);if(Math.abs(d)<1)d=d<0?-1:1;if(Math.abs(d)>room)d=d<0?-room:room;" +
                   "window.__cyvovelPixels=" + AreaSignatureJs + ";" +
                   "var cx=r.left+r.width/2,cy=r.top+r.height/2,dx=" + (isHorizontal ? "d" : "0") + ",dy=" + (isHorizontal ? "0" : "d") + ";" +
                   "var ev=function(n,x,y){h.dispatchEvent(new MouseEvent(n,{bubbles:true,clientX:x,clientY:y}));};" +
                   "ev('mousedown',cx,cy);ev('mousemove',cx+dx,cy+dy);ev('mouseup',cx+dx,cy+dy);return 4;}" +
                   NativeScrollAncestorJs("c", "a", isHorizontal) + "if(a){" + scrollAreaJs + "}return 2;";
        }

        // Whether the scroll area's signature differs from the one captured before the scroll, or
        // the area is gone.
        private static async Task<bool> AreaChangedAsync(string scrollContainerXpath, IWebAutomationIntegrator integrator, CancellationToken token)
        {
            // Waits first so the page can react. It relies on a signature that the preceding
            // script saved on window.
            await TaskUtils.WaitAndThrowIfCancelledAsync(AiScrollSleepMs, token);
            // A container that has gone counts as changed, so the scroll is reported as having
            // worked.
            var result = integrator.ExecuteAndReturnJS("var c=" + EvaluateXpathJs(scrollContainerXpath) + ";if(!c)return 1;" + HandleCandidatesJs +
                "return " + AreaSignatureJs + "!==window.__cyvovelPixels?1:0;")?.ToString();
            return result == "1";
        }

        // Innermost native-scrollable ancestor of `fromVar` (starting with itself). Leaves
        // `resultVar` null when nothing below the document root is natively scrollable.
        private static string NativeScrollAncestorJs(string fromVar, string resultVar, bool isHorizontal)
        {
            // Generates statements, not an expression. For ("c", "a", false) the script walks a=c,
            // then a.parentElement, and so on, stopping at the first element that has vertical
            // overflow of auto, scroll or overlay and more than 1px of hidden range. It sets a to
            // null on reaching html or body.
            var clientProp = isHorizontal ? "clientWidth" : "clientHeight";
            var scrollProp = isHorizontal ? "scrollWidth" : "scrollHeight";
            var overflowProp = isHorizontal ? "overflowX" : "overflowY";
            return
                $"var {resultVar}={fromVar};" +
                $"for(;{resultVar};{resultVar}={resultVar}.parentElement){{" +
                    $"if({resultVar}===document.documentElement||{resultVar}===document.body){{{resultVar}=null;break;}}" +
                    $"if(/(auto|scroll|overlay)/.test(getComputedStyle({resultVar}).{overflowProp})&&" +
                        $"{resultVar}.{scrollProp}>{resultVar}.{clientProp}+1)break;" +
                "}";
        }

        // The page's main scroll area: the scrolling element when it scrolls, else the largest
        // natively scrollable element (including same-origin frames), remembered per axis.
        private static string MainScrollAreaJs(bool isHorizontal)
        {
            // The generated text is a function expression applied to the variable se, for splicing
            // after an assignment. The memo keys keep the vertical and horizontal picks apart, and
            // a remembered null does not stop a fresh scan.
            var scrollRangeProp = isHorizontal ? "scrollWidth" : "scrollHeight";
            var clientProp = isHorizontal ? "clientWidth" : "clientHeight";
            var overflowProp = isHorizontal ? "overflowX" : "overflowY";
            var memoKey = isHorizontal ? "mainH" : "mainV";
            // The result is remembered per axis in window.__cyvovelScroll and reused while it is
            // still attached and still scrollable. Otherwise every element is scanned, including
            // those in same-origin frames, and the one with the largest on-screen area wins.
            // Frames whose document cannot be read are skipped. When nothing qualifies, the
            // scrolling element is returned.
            return "(function(se){if(se." + scrollRangeProp + ">se." + clientProp + "+1)return se;" +
                   "var st=window.__cyvovelScroll||(window.__cyvovelScroll={}),m=st." + memoKey + ";" +
                   "if(m&&m.isConnected&&m." + scrollRangeProp + ">m." + clientProp + "+1)return m;" +
                   "var ov=/(auto|scroll|overlay)/,best=null,bestArea=0,docs=[document];" +
                   "for(var i=0;i<docs.length;i++){var d=docs[i],els=d.querySelectorAll('*');" +
                   "for(var j=0;j<els.length;j++){var e=els[j];" +
                   "if(e.tagName==='IFRAME'||e.tagName==='FRAME'){try{if(e.contentDocument)docs.push(e.contentDocument);}catch(x){}continue;}" +
                   "if(!(e." + scrollRangeProp + ">e." + clientProp + "+1))continue;" +
                   "if(!ov.test(d.defaultView.getComputedStyle(e)." + overflowProp + "))continue;" +
                   "var r=e.getBoundingClientRect(),area=Math.max(0,r.width)*Math.max(0,r.height);" +
                   "if(area>bestArea){bestArea=area;best=e;}}}" +
                   "st." + memoKey + "=best;return best||se;})(se)";
        }

        // Signature of a scroll area: the positions of its scrollbar handles and a hash of the
        // text around it. Expects `c` and the functions of HandleCandidatesJs.
        private const string AreaSignatureJs =
            "(function(){" +
                "var s=hcands(c).map(function(h){var r=h.getBoundingClientRect();return Math.round(r.left)+','+Math.round(r.top);}).join(';');" +
                "var r=c;for(var n=0;n<4&&r.parentElement&&r.parentElement!==document.body;n++)r=r.parentElement;" +
                "var t=r.textContent||'',x=0;for(var i=0;i<t.length;i++)x=(x*31+t.charCodeAt(i))|0;" +
                "return s+'|'+t.length+':'+x;})()";

        private const int RevealMaxScrolls = 3;
        private const int WheelSettleMs = 400;

        /// <summary>
        /// Defines hsel, hinner, hcands and haxis for AreaSignatureJs and the pixel step. hinner
        /// keeps only sized matches with no matching descendant. haxis reads the parent's shape: a
        /// 10×400 track is vertical, and a square track falls back to the handle, so a 20×60 handle
        /// is vertical.
        /// </summary>
        private const string HandleCandidatesJs =
            "var hsel='" + CapturedScrollbarHandleSelector + "';" +
            "function hinner(root){return Array.prototype.filter.call(root.querySelectorAll(hsel),function(e){" +
                "if(e.querySelector(hsel))return false;var r=e.getBoundingClientRect();return r.width>0&&r.height>0;});}" +
            "function hcands(el){" +
                "if(!el)return [];" +
                // The element itself may be the handle.
                "if(el.matches&&el.matches(hsel))return [el];" +
                "var c=hinner(el);if(c.length)return c;" +
                "var up=el.closest&&el.closest(hsel);if(up)return [up];" +
                "for(var a=el.parentElement,n=0;a&&n<4;a=a.parentElement,n++){c=hinner(a);if(c.length)return c;}" +
                "return [];}" +
            "function haxis(h){" +
                "var r=h.getBoundingClientRect();var t=(h.parentElement||h).getBoundingClientRect();" +
                "return t.height>t.width?'vertical':t.width>t.height?'horizontal':(r.height>=r.width?'vertical':'horizontal');" +
            "}";

        // Scrolls an overlay (such as a pinned header) off the element's centre, up to three times.
        // uncover() returns 'clear', 'uncovered' or 'covered'.
        private const string UncoverJs =
            "function overlayOver(el){" +
                "var r=el.getBoundingClientRect(),x=(r.left+r.right)/2,y=(r.top+r.bottom)/2;" +
                "var hit=document.elementFromPoint(x,y);" +
                "if(!hit||hit===el||el.contains(hit)||hit.contains(el))return null;" +
                "var o=hit;" +
                "while(o.parentElement&&!o.parentElement.contains(el))o=o.parentElement;" +
                "return o;" +
            "}" +
            "function scrollerOf(el){" +
                "for(var a=el.parentElement;a;a=a.parentElement){" +
                    "var cs=getComputedStyle(a);" +
                    "if(/(auto|scroll|overlay)/.test(cs.overflowY)&&a.scrollHeight>a.clientHeight+1)return a;" +
                "}" +
                "return document.scrollingElement;" +
            "}" +
            "function coversArea(c,s){" +
                "var t=0,b=window.innerHeight;" +
                "if(s!==document.scrollingElement){var a=s.getBoundingClientRect();" +
                "t=Math.max(t,a.top);b=Math.min(b,a.bottom);}" +
                "return c.top<=t+1&&c.bottom>=b-1;" +
            "}" +
            "function uncover(el){" +
                "for(var i=0;i<3;i++){" +
                    "var o=overlayOver(el);if(!o)return i?'uncovered':'clear';" +
                    "var r=el.getBoundingClientRect(),c=o.getBoundingClientRect(),s=scrollerOf(el),d=0;" +
                    "if(s&&coversArea(c,s))return 'covered';" +
                    "if(c.top<=r.top&&c.bottom>r.top)d=-(c.bottom-r.top+8);" +
                    "else if(c.bottom>=r.bottom&&c.top<r.bottom)d=r.bottom-c.top+8;" +
                    "if(!d||!s)return 'covered';" +
                    "var before=s.scrollTop;" +
                    "s.scrollTop=before+d;" +
                    "if(Math.abs(s.scrollTop-before)<1)return 'covered';" +
                "}" +
                "return overlayOver(el)?'covered':'uncovered';" +
            "}";

        // The ancestors that clip the element: those with overflow other than visible, skipping
        // the ones that are not its containing block for fixed and absolute positioning.
        private const string ClippingAncestorsJs =
            "function holdsFixed(cs){return cs.transform!=='none'||cs.perspective!=='none'" +
                "||cs.filter!=='none'||(!!cs.backdropFilter&&cs.backdropFilter!=='none')" +
                "||/paint|layout|strict|content/.test(cs.contain||'')" +
                "||/transform|perspective|filter/.test(cs.willChange||'');}" +
            "function clippers(el){var out=[],pos=getComputedStyle(el).position;" +
                "for(var a=el.parentElement;a&&a!==document.body&&a!==document.documentElement;a=a.parentElement){" +
                    "var cs=getComputedStyle(a);" +
                    "if(pos==='fixed'&&!holdsFixed(cs))continue;" +
                    "if(pos==='absolute'&&cs.position==='static'&&!holdsFixed(cs))continue;" +
                    "if(cs.overflowX!=='visible'||cs.overflowY!=='visible')out.push({a:a,cs:cs});" +
                    "pos=cs.position;}" +
                "return out;}";

        // The visible part of the page as the element sees it: the viewport shrunk per axis by
        // every ancestor that clips it.
        private const string ClipBoxJs =
            "function holdsFixed(cs){return cs.transform!=='none'||cs.perspective!=='none'" +
                "||cs.filter!=='none'||(!!cs.backdropFilter&&cs.backdropFilter!=='none')" +
                "||/paint|layout|strict|content/.test(cs.contain||'')" +
                "||/transform|perspective|filter/.test(cs.willChange||'');}" +
            "function clippers(el){var out=[],pos=getComputedStyle(el).position;" +
                "for(var a=el.parentElement;a&&a!==document.body&&a!==document.documentElement;a=a.parentElement){" +
                    "var cs=getComputedStyle(a);" +
                    "if(pos==='fixed'&&!holdsFixed(cs))continue;" +
                    "if(pos==='absolute'&&cs.position==='static'&&!holdsFixed(cs))continue;" +
                    "if(cs.overflowX!=='visible'||cs.overflowY!=='visible')out.push({a:a,cs:cs});" +
                    "pos=cs.position;}" +
                "return out;}" +
            "function clipBox(el){" +
                "var l=0,t=0,r=window.innerWidth||document.documentElement.clientWidth,b=window.innerHeight||document.documentElement.clientHeight;" +
                "var c=clippers(el);" +
                "for(var i=0;i<c.length;i++){var cs=c[i].cs,ar=c[i].a.getBoundingClientRect();" +
                    "if(cs.overflowX!=='visible'){l=Math.max(l,ar.left);r=Math.min(r,ar.right);}" +
                    "if(cs.overflowY!=='visible'){t=Math.max(t,ar.top);b=Math.min(b,ar.bottom);}" +
                "}" +
                "return {l:l,t:t,r:r,b:b};" +
            "}";

        // First match of the XPath, in document order, that has a size.
        private const string FirstSizedMatchJs =
            "function firstSized(x){" +
                "var s=document.evaluate(x,document,null,XPathResult.ORDERED_NODE_SNAPSHOT_TYPE,null);" +
                "for(var i=0;i<s.snapshotLength;i++){var e=s.snapshotItem(i);if(!e.getBoundingClientRect)continue;" +
                    "var q=e.getBoundingClientRect();if(q.width>0&&q.height>0)return e;}" +
                "return null;" +
            "}";
        /// <summary>
        /// Ignores case. up gives down, left gives right, right gives left, and anything else
        /// (down, null, an axis name, unknown text) gives up. "Auto" therefore reverses to up.
        /// </summary>
        public static string ReverseDirection(string direction)
        {
            return direction?.ToLowerInvariant() switch
            {
                "up" => "down",
                "left" => "right",
                "right" => "left",
                _ => "up",
            };
        }

        /// <summary>
        /// Only left and right, ignoring case, are horizontal. Null, axis names and anything else
        /// mean vertical.
        /// </summary>
        public static bool IsHorizontalDirection(string direction)
        {
            return "left".Equals(direction, StringComparison.OrdinalIgnoreCase)
                || "right".Equals(direction, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Waits first, then finds the first match with a size and its centre in the visible clip
        /// box, with no container test. It logs both the raw match count and whether a visible one
        /// was found.
        /// </summary>
        private static async Task<IElementWrapper> FindVisibleMatchAsync(IWebAutomationIntegrator integrator, string findXPath, CancellationToken token)
        {
            await TaskUtils.WaitAndThrowIfCancelledAsync(AiScrollSleepMs, token);
            var matches = MatchesOrEmpty(integrator, findXPath);
            IElementWrapper found = null;
            foreach (var match in matches)
            {
                try
                {
                    var mSize = match.GetSize();
                    if (mSize.Width > 0 && mSize.Height > 0 && IsInsideVisibleArea(integrator, match))
                    {
                        found = match;
                        break;
                    }
                }
                catch (Exception) { /* ignore */ }
            }
            Logger.Info(LogCyvovelContext.WebPlayer, $"[AiScroll] After scroll: found={matches.Count}, visible={found != null}");
            return found;
        }

        // JS for one scroll step. Returns 1 (native scroll), 2 (handle drag), 3 (track click),
        // 5 (track click, end cannot be identified), 4 (at end), 0 (no mechanism) or -1 (container missing).
        private static string BuildScrollStepJs(string scrollContainerXpath, string direction, string scrollbarHandleXpath, string scrollbarTrackXpath, bool resolveCapturedScrollbar, string targetXpath, bool jumpToEdge = false)
        {
            // The axis and the direction sign both come from the direction string, so "right"
            // scrolls forward horizontally and null scrolls forward vertically.
            var isHorizontal = IsHorizontalDirection(direction);
            var forward = !"up".Equals(direction, StringComparison.OrdinalIgnoreCase)
                       && !"left".Equals(direction, StringComparison.OrdinalIgnoreCase);
            // Spliced into the script as a literal, so the script's sign variable is 1 or -1.
            var sign = forward ? "1" : "-1";
            // Native part of the script: html or body is replaced by the main scroll area. A
            // normal step scrolls by 90% of the page, at least 20px, and a zero client size counts
            // as 200, giving 180px. A jump scrolls by the full scroll range. The script returns 1
            // if the position changed.
            var scrollProp = isHorizontal ? "scrollLeft" : "scrollTop";
            var clientProp = isHorizontal ? "clientWidth" : "clientHeight";
            var scrollRangeProp = isHorizontal ? "scrollWidth" : "scrollHeight";
            // Drag part: the step is the smaller of the free track (at least 10) and 90% of the
            // handle length (at least 10). A 40px handle on a 400px track drags 36px per step, or
            // the full 360px when jumping to the edge.
            var overflowProp = isHorizontal ? "overflowX" : "overflowY";

            // Declares rawHdl, hdl and track for the rest of the script. Track clicks start once
            // the handle has stayed within 1px of its last recorded position; a second still step
            // marks them blind, giving 5 instead of 3.
            var handleFinderJs = BuildScrollbarHandleFinderJs(scrollbarHandleXpath, scrollbarTrackXpath, isHorizontal, resolveCapturedScrollbar, targetXpath);

            // The state in window.__cyvovelScroll (lastPos, mode, blind) lasts beyond this
            // script, so each step builds on the one before it. A caller must reset it before
            // starting a new scroll sequence. The mode only moves forward. The first step that
            // leaves the handle where it was switches to track clicks. A second one marks the
            // clicks blind, and every later click in the sequence returns 5.
            return $"var c=" + EvaluateXpathJs(scrollContainerXpath) + $";var se=document.scrollingElement||document.documentElement;if(c&&(c===document.documentElement||c===document.body))c=se;if(c===se)c={MainScrollAreaJs(isHorizontal)};var sign={sign};var nativeEnd=false;if(c){{var before=c.{scrollProp};var page=(c===se?window.{(isHorizontal ? "innerWidth" : "innerHeight")}:c.{clientProp})||200;" + InstantScrollByJs("c", isHorizontal, jumpToEdge ? "sign*c." + scrollRangeProp : "sign*Math.max(20,page*0.9)") + $"if(c.{scrollProp}!==before)return 1;nativeEnd=(c===se||/(auto|scroll|overlay)/.test(getComputedStyle(c).{overflowProp}))&&c.{scrollRangeProp}>c.{clientProp}+1;}}" +
                   handleFinderJs +
                   // When the captured container does not scroll, scroll its enclosing native-scroll ancestor.
                   (resolveCapturedScrollbar ? EnclosingScrollAreaStepJs(isHorizontal, jumpToEdge) : "") +
                   "if(!hdl)return nativeEnd?4:(c?0:-1);" +
                   "if(!track)return nativeEnd?4:0;" +
                   $"var rect=hdl.getBoundingClientRect();var tRect=track.getBoundingClientRect();" +
                   // A handle that did not move since the last step switches to track clicks.
                   "var st=window.__cyvovelScroll||(window.__cyvovelScroll={});" +
                   $"var pos={(isHorizontal ? "rect.left" : "rect.top")};var still=st.lastPos!==undefined&&Math.abs(pos-st.lastPos)<1;if(still&&st.mode==='track')st.blind=true;if(still)st.mode='track';st.lastPos=pos;" +
                   // Track-click mode: mouse events at the point between the handle and the track's end
                   "if(st.mode==='track'){" +
                       (isHorizontal ? $"var room=sign>0?tRect.right-rect.right:rect.left-tRect.left;var px=sign>0?(rect.right+tRect.right)/2:(tRect.left+rect.left)/2,py=rect.top+rect.height/2;" : $"var room=sign>0?tRect.bottom-rect.bottom:rect.top-tRect.top;var py=sign>0?(rect.bottom+tRect.bottom)/2:(tRect.top+rect.top)/2,px=rect.left+rect.width/2;") +
                       "if(room<2)return 4;" +
                       "var target=document.elementFromPoint(px,py);if(!target||!track.contains(target))target=track;" +
                       "['mousedown','mouseup','click'].forEach(function(t){target.dispatchEvent(new MouseEvent(t,{bubbles:true,cancelable:true,view:window,clientX:px,clientY:py,button:0}));});" +
                       "return st.blind?5:3;" +
                   "}" +
                   // Drag mode: mousedown + mousemove + mouseup on the handle. jumpToEdge drags by
                   // the whole free range; otherwise by at most 90% of the handle length.
                   $"var free={(isHorizontal ? "tRect.width-rect.width" : "tRect.height-rect.height")};var handleLength={(isHorizontal ? "rect.width" : "rect.height")};" +
                   (jumpToEdge ? "var step=sign*Math.max(free,10);" :
                   "var step=sign*Math.min(Math.max(free,10),Math.max(10,handleLength*0.9));") +
                   $"var dx={(isHorizontal ? "step" : "0")},dy={(isHorizontal ? "0" : "step")};" +
                   "var cx=rect.left+rect.width/2,cy=rect.top+rect.height/2;" +
                   "var ev=function(n,x,y){hdl.dispatchEvent(new MouseEvent(n,{bubbles:true,clientX:x,clientY:y}));};" +
                   "ev('mousedown',cx,cy);ev('mousemove',cx+dx,cy+dy);ev('mouseup',cx+dx,cy+dy);return 2;";
        }

        /// <summary>
        /// JS that scrolls the native-scroll ancestor of a captured container that does not scroll
        /// itself (and has no scrollbar handle candidates). Returns 1 when it moved, 4 when it did not.
        /// </summary>
        private static string EnclosingScrollAreaStepJs(bool isHorizontal, bool jumpToEdge)
        {
            // Runs only when the container exists, is not the scrolling element, has a parent, is
            // not at a native end, and has no handle candidates in hc. hc is defined only when a
            // captured handle was resolved.
            var scrollProp = isHorizontal ? "scrollLeft" : "scrollTop";
            var clientProp = isHorizontal ? "clientWidth" : "clientHeight";
            var scrollRangeProp = isHorizontal ? "scrollWidth" : "scrollHeight";

            // Returns 1 if the ancestor moved and 4 if it did not, which ends the script. Without
            // such an ancestor the script goes on to the handle checks.
            return "if(c&&c!==se&&c.parentElement&&!nativeEnd&&!(typeof hc!=='undefined'&&hc.length)){" +
                       NativeScrollAncestorJs("c.parentElement", "ea", isHorizontal) +
                       "if(ea){var eb=ea." + scrollProp + ";" + InstantScrollByJs("ea", isHorizontal, jumpToEdge ? "sign*ea." + scrollRangeProp : "sign*Math.max(20,ea." + clientProp + "*0.9)") + "return ea." + scrollProp + "!==eb?1:4;}" +
                   "}";
        }

        /// <summary>
        /// A single instant scroll, so the position read right after it is already the new one.
        /// </summary>
        private static string InstantScrollByJs(string element, bool isHorizontal, string delta)
        {
            // Instant behaviour makes the position readable straight after the call. For example,
            // ("c", false, "sign*200") gives c.scrollBy({top:sign*200,behavior:'instant'});.
            return $"{element}.scrollBy({{{(isHorizontal ? "left" : "top")}:{delta},behavior:'instant'}});";
        }

        private static string BuildScrollbarHandleFinderJs(string handleXpath, string trackXpath, bool isHorizontal, bool resolveCapturedScrollbar, string targetXpath = null)
        {
            // Without a handle XPath, all three variables are null, and the script later returns
            // 4, 0 or -1 from its native result.
            if (string.IsNullOrEmpty(handleXpath))
            {
                return "var rawHdl=null,hdl=null,track=null;";
            }
            // The captured handle is used as it is; the track is the recorded track or, without
            // one, the handle's parent.
            if (!resolveCapturedScrollbar)
            {
                return $"var rawHdl={EvaluateXpathJs(handleXpath)};var hdl=rawHdl;var track={(!string.IsNullOrEmpty(trackXpath) ? EvaluateXpathJs(trackXpath) : "hdl?hdl.parentElement:null")};";
            }

            // Same choice as ResolveScrollbarHandle, done inside the step script. The recorded
            // track is used only when the handle was not replaced; a replaced handle takes its own
            // parent. The target XPath is escaped for a double-quoted string.
            var axis = isHorizontal ? "horizontal" : "vertical";
            var trackJs = !string.IsNullOrEmpty(trackXpath) ? EvaluateXpathJs(trackXpath) : "null";
            return "var hsel='" + CapturedScrollbarHandleSelector + "';" +
                   "function hinner(root){return Array.prototype.filter.call(root.querySelectorAll(hsel),function(e){" +
                       "if(e.querySelector(hsel))return false;var r=e.getBoundingClientRect();return r.width>0&&r.height>0;});}" +
                   "function hcands(el){" +
                       "if(!el)return [];" +
                       // The element itself may be the handle.
                       "if(el.matches&&el.matches(hsel))return [el];" +
                       "var c=hinner(el);if(c.length)return c;" +
                       "var up=el.closest&&el.closest(hsel);if(up)return [up];" +
                       "for(var a=el.parentElement,n=0;a&&n<4;a=a.parentElement,n++){c=hinner(a);if(c.length)return c;}" +
                       "return [];}" +
                   "function haxis(h){" +
                       "var r=h.getBoundingClientRect();var t=(h.parentElement||h).getBoundingClientRect();" +
                       "return t.height>t.width?'vertical':t.width>t.height?'horizontal':(r.height>=r.width?'vertical':'horizontal');" +
                   "}" +
                   "function firstSized(x){var s=document.evaluate(x,document,null,XPathResult.ORDERED_NODE_SNAPSHOT_TYPE,null);for(var i=0;i<s.snapshotLength;i++){var e=s.snapshotItem(i);if(!e.getBoundingClientRect)continue;var q=e.getBoundingClientRect();if(q.width>0&&q.height>0)return e;}return null;}" +
                   "var rawHdl=" + EvaluateXpathJs(handleXpath) + ";var hdl=rawHdl;" +
                   // A captured handle may hold several scrollbars, so resolve to the one on the
                   // wanted axis that is closest to the target.
                   "if(rawHdl){var hc=hcands(rawHdl),pick=null,best=Infinity;" +
                   "var tg=" + (string.IsNullOrEmpty(targetXpath) ? "null" : "firstSized(\"" + EscapeJsString(targetXpath) + "\")") + ";" +
                   "var tb=tg?tg.getBoundingClientRect():null;" +
                   "for(var hi=0;hi<hc.length;hi++){if(haxis(hc[hi])!=='" + axis + "')continue;if(!tb){pick=hc[hi];break;}" +
                       "var kb=(hc[hi].parentElement||hc[hi]).getBoundingClientRect(),px=(tb.left+tb.right)/2,py=(tb.top+tb.bottom)/2;" +
                       "var dx=Math.max(kb.left-px,0,px-kb.right),dy=Math.max(kb.top-py,0,py-kb.bottom),d=dx*dx+dy*dy;" +
                       "if(d<best){best=d;pick=hc[hi];}}" +
                   "hdl=pick||hc[0]||rawHdl;}" +
                   "var storedTrack=" + trackJs + ";var track=(hdl===rawHdl&&storedTrack)?storedTrack:(hdl?hdl.parentElement:null);";
        }

        // Whether the element's centre lies inside the area the page shows: the viewport shrunk
        // by every ancestor that clips it. Hidden and zero-size elements are never inside it.
        private static bool IsInsideVisibleArea(IWebAutomationIntegrator integrator, IElementWrapper element)
        {
            // Only the element's centre has to be inside the clip box, so a half-visible item
            // counts. Hidden visibility and a zero width or height count as not visible.
            try
            {
                var value = integrator.ExecuteAndReturnJS(
                    @"function holdsFixed(cs){return cs.transform!=='none'||cs.perspective!=='none'" +
                        "||cs.filter!=='none'||(!!cs.backdropFilter&&cs.backdropFilter!=='none')" +
                        "||/paint|layout|strict|content/.test(cs.contain||'')" +
                        "||/transform|perspective|filter/.test(cs.willChange||'');}" +
                    "function clippers(el){var out=[],pos=getComputedStyle(el).position;" +
                        "for(var a=el.parentElement;a&&a!==document.body&&a!==document.documentElement;a=a.parentElement){" +
                            "var cs=getComputedStyle(a);" +
                            "if(pos==='fixed'&&!holdsFixed(cs))continue;" +
                            "if(pos==='absolute'&&cs.position==='static'&&!holdsFixed(cs))continue;" +
                            "if(cs.overflowX!=='visible'||cs.overflowY!=='visible')out.push({a:a,cs:cs});" +
                            "pos=cs.position;}" +
                        "return out;}" +
                    "function clipBox(el){" +
                        "var l=0,t=0,r=window.innerWidth||document.documentElement.clientWidth,b=window.innerHeight||document.documentElement.clientHeight;" +
                        "var c=clippers(el);" +
                        "for(var i=0;i<c.length;i++){var cs=c[i].cs,ar=c[i].a.getBoundingClientRect();" +
                            "if(cs.overflowX!=='visible'){l=Math.max(l,ar.left);r=Math.min(r,ar.right);}" +
                            "if(cs.overflowY!=='visible'){t=Math.max(t,ar.top);b=Math.min(b,ar.bottom);}" +
                        "}" +
                        "return {l:l,t:t,r:r,b:b};" +
                    "}" +
                    "var el=arguments[0];" +
                    "if(getComputedStyle(el).visibility==='hidden')return false;" +
                    "var r=el.getBoundingClientRect();" +
                    "if(!r.width||!r.height)return false;" +
                    "var k=clipBox(el);var cx=(r.left+r.right)/2,cy=(r.top+r.bottom)/2;" +
                    "return cx>=k.l&&cx<=k.r&&cy>=k.t&&cy<=k.b;",
                    element);
                return value is bool b && b;
            }
            catch (Exception ex)
            {
                Logger.Info(LogCyvovelContext.WebPlayer, "[AiScroll] Could not check whether the target is in view, treating it as visible: " + ex.Message);
                // On failure the element counts as visible, so the search can return it rather
                // than scroll past it.
                return true;
            }
        }

        /// <summary>
        /// Scrolls the target into view when it is clipped, then scrolls away an overlay covering it.
        /// </summary>
        private static void RevealFully(IWebAutomationIntegrator integrator, IElementWrapper element)
        {
            // Two stages, logged as one "state, overlay" string. When clipped, the element is
            // scrolled to the nearest edge at once. Then up to three times the nearest vertical
            // scroller is moved by the overlap plus 8px. A header whose bottom is at 80 over an
            // element whose top is at 60 scrolls up by 28px.
            try
            {
                var value = integrator.ExecuteAndReturnJS(
                    ClipBoxJs +
                    UncoverJs +
                    "var el=arguments[0];var full=function(){var r=el.getBoundingClientRect(),k=clipBox(el);return r.left>=k.l-1&&r.right<=k.r+1&&r.top>=k.t-1&&r.bottom<=k.b+1;};var state='full';" +
                    "if(!full()){el.scrollIntoView({block:'nearest',inline:'nearest',behavior:'instant'});state=full()?'revealed':'clipped';}" +
                    "return state+', '+uncover(el);",
                    element)?.ToString();
                Logger.Info(LogCyvovelContext.WebPlayer, "[Scroll] Nudging the target into view: " + value);
            }
            catch (Exception ex)
            {
                // The result is only logged; failures here never affect what the search returns.
                Logger.Info(LogCyvovelContext.WebPlayer, "[Scroll] Could not show the whole target: " + ex.Message);
            }
        }

        // A word carrying a quote cannot be spliced into a quoted {theWord} hole, so the whole
        // quoted hole is replaced by an XPath literal of the word.
        private static string BuildTargetXpath(string targetWordXpathTemplate, string targetWord)
        {
            // A word with a quote would break a quoted hole, so the quotes around {theWord} are
            // replaced together with it by the literal XPathLiteral.Of gives. An unquoted hole is
            // left as it is in this branch.
            if (targetWord.Contains('\'') || targetWord.Contains('"'))
            {
                var literal = XPathLiteral.Of(targetWord);
                return targetWordXpathTemplate.Replace("'{theWord}'", literal).Replace("\"{theWord}\"", literal);
            }
            // Without quotes, plain text replacement, so //li[.='{theWord}'] with Bob gives
            // //li[.='Bob'].
            return targetWordXpathTemplate.Replace("{theWord}", targetWord);
        }

        /// <summary>
        /// Escapes for a double-quoted JavaScript string. Backslashes go first so the ones added
        /// for quotes are not doubled: a"b becomes a\"b.
        /// </summary>
        private static string EscapeJsString(string value) => value.Replace("\\", "\\\\").Replace("\"", "\\\"");

        // Where the centre of the target's first sized match sits relative to the visible area:
        // "left"/"right"/"up"/"down" when it is out of view along one axis only; null when it is in
        // view, out of view along both axes, or cannot be located.
        private static string DirectionTowardsTarget(string targetWordXpathTemplate, string targetWord, IWebAutomationIntegrator integrator)
        {
            // Null when there is no template, or when the template needs a word and none was
            // given.
            if (string.IsNullOrEmpty(targetWordXpathTemplate) || (targetWordXpathTemplate.Contains("{theWord}") && string.IsNullOrEmpty(targetWord)))
            {
                return null;
            }

            try
            {
                // Uses the first sized match. A centre inside the clip box horizontally but below
                // its bottom gives "down"; a centre outside on both axes gives the empty string.
                var js =
                    ClipBoxJs + FirstSizedMatchJs +
                    "var el=firstSized(\"" + EscapeJsString(BuildTargetXpath(targetWordXpathTemplate, targetWord ?? string.Empty)) + "\");" +
                    "if(!el)return '';" +
                    "var q=el.getBoundingClientRect(),k=clipBox(el);" +
                    "var cx=(q.left+q.right)/2,cy=(q.top+q.bottom)/2;" +
                    "var h=cx<k.l?'left':cx>k.r?'right':'',v=cy<k.t?'up':cy>k.b?'down':'';" +
                    "return (h&&!v)?h:(v&&!h)?v:'';";
                var value = integrator.ExecuteAndReturnJS(js)?.ToString();
                // The empty string from the script, meaning unknown or no single direction, is
                // turned into null.
                return string.IsNullOrEmpty(value) ? null : value;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, LogCyvovelContext.WebPlayer, "[ScrollToValue] Could not locate the target relative to the visible area");
                return null;
            }
        }

        private static string DescribeScrollResult(object scrollResult)
        {
            // Log labels for the step script's result codes. Unknown values and null are labelled
            // "unknown".
            return scrollResult?.ToString() switch
            {
                "1" => "native scroll",
                "2" => "handle drag",
                "3" => "track click",
                "4" => "at end",
                "5" => "track click, end cannot be identified",
                "0" => "no mechanism",
                "-1" => "container missing",
                _ => "unknown"
            };
        }

        /// <summary>
        /// Places the XPath in a double-quoted JavaScript string, escaping double quotes only. The
        /// expression gives the first match in document order, or null when there is none.
        /// </summary>
        private static string EvaluateXpathJs(string xpath) =>
            "document.evaluate(\"" + xpath.Replace("\"", "\\\"") + "\",document,null,XPathResult.FIRST_ORDERED_NODE_TYPE,null).singleNodeValue";

        private static void LogResolvedScrollbarHandle(IWebAutomationIntegrator integrator, string handleFinderJs)
        {
            try
            {
                // Runs the finder script on its own and reports whether the captured handle was
                // used as it is or replaced, with the start of each element's opening tag, cut to
                // 200 characters.
                var js = handleFinderJs +
                         "if(!hdl)return 'none';var d=function(e){var h=e.cloneNode(false).outerHTML;return h.length>200?h.substring(0,200):h;};return (hdl===rawHdl?'as captured':'resolved inside captured element')+' handle='+d(hdl)+' track='+(track?d(track):'none');";
                Logger.Info(LogCyvovelContext.WebPlayer, $"[AiScroll] Scrollbar handle: {integrator.ExecuteAndReturnJS(js)}");
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, LogCyvovelContext.WebPlayer, "[AiScroll] Could not describe the scrollbar handle");
            }
        }

        /// <summary>
        /// Resolves the scroll direction for a step. "vertical" or "horizontal" keeps that axis and
        /// takes the direction towards the target when it lies along it. Any other value uses the
        /// direction towards the target when known, else the detected scrollbar axis, else "down".
        /// </summary>
        public static string AlignDirectionToScrollbar(string chosenDirection, string containerXpath, string handleXpath, string targetWordXpathTemplate, string targetWord, IWebAutomationIntegrator integrator)
        {
            // Worked cases: "horizontal" with the target below gives "right". "up" with the target
            // to the left gives "left". "auto" with no target direction and a container that
            // scrolls only sideways gives "right". A chosen up or left is never returned as it is,
            // only as the target's direction.
            var chosen = string.IsNullOrEmpty(chosenDirection) ? "auto" : chosenDirection.ToLowerInvariant();

            var towardsTarget = DirectionTowardsTarget(targetWordXpathTemplate, targetWord, integrator);

            if (chosen == "vertical" || chosen == "horizontal")
            {
                // Keeps the step's axis: the target's direction when it lies along that axis,
                // otherwise the forward direction of the axis.
                var axisDirection = (chosen == "horizontal" ? towardsTarget == "left" || towardsTarget == "right" : towardsTarget == "up" || towardsTarget == "down") ? towardsTarget : chosen == "horizontal" ? "right" : "down";
                Logger.Info(LogCyvovelContext.WebPlayer, $"[ScrollToValue] Using the step's {chosen} axis without detection -> '{axisDirection}'");
                return axisDirection;
            }

            if (towardsTarget != null)
            {
                Logger.Info(LogCyvovelContext.WebPlayer, $"[ScrollToValue] The target is on the page but out of view to the {towardsTarget}; step direction '{chosen}' -> '{towardsTarget}'");
                return towardsTarget;
            }

            // Used only when the target's direction is unknown. Detection failure defaults to
            // vertical, scrolling down.
            var axis = DetectScrollAxis(containerXpath, handleXpath, integrator);
            if (axis == null)
            {
                Logger.Info(LogCyvovelContext.WebPlayer, $"[ScrollToValue] Could not detect the scrollbar orientation (step direction '{chosen}'); assuming vertical -> 'down'");
                return "down";
            }

            var (orientation, source) = axis.Value;
            var aligned = orientation == "horizontal" ? "right" : "down";
            Logger.Info(LogCyvovelContext.WebPlayer, $"[ScrollToValue] Detected a {orientation} scrollbar ({source}); step direction '{chosen}' -> '{aligned}'");
            return aligned;
        }

        // Detects which axis a scrollbar moves on: native overflow on the captured container when
        // it scrolls on one axis only, else the orientation of the scrollbar handles found from
        // the captured handle when they all share one axis.
        private static (string orientation, string source)? DetectScrollAxis(string containerXpath, string handleXpath, IWebAutomationIntegrator integrator)
        {
            try
            {
                // Either XPath may be missing, and the script then gets null for it.
                var containerXpathJs = string.IsNullOrEmpty(containerXpath) ? "null" : EvaluateXpathJs(containerXpath);
                var handleXpathJs = string.IsNullOrEmpty(handleXpath) ? "null" : EvaluateXpathJs(handleXpath);

                // Native overflow on the container decides first when it scrolls on exactly one
                // axis. When it scrolls on both axes, or on neither, the axes of the handle
                // candidates decide, and only when they all agree.
                var js =
                    $"var hsel='{CapturedScrollbarHandleSelector}';" +
                    "function hinner(root){return Array.prototype.filter.call(root.querySelectorAll(hsel),function(e){" +
                        "if(e.querySelector(hsel))return false;var r=e.getBoundingClientRect();return r.width>0&&r.height>0;});}" +
                    "function hcands(el){" +
                        "if(!el)return [];" +
                        // The element itself may be the handle.
                        "if(el.matches&&el.matches(hsel))return [el];" +
                        "var c=hinner(el);if(c.length)return c;" +
                        "var up=el.closest&&el.closest(hsel);if(up)return [up];" +
                        "for(var a=el.parentElement,n=0;a&&n<4;a=a.parentElement,n++){c=hinner(a);if(c.length)return c;}" +
                        "return [];}" +
                    "function haxis(h){" +
                        "var r=h.getBoundingClientRect();var t=(h.parentElement||h).getBoundingClientRect();" +
                        "return t.height>t.width?'vertical':t.width>t.height?'horizontal':(r.height>=r.width?'vertical':'horizontal');}" +
                    "var ov=/(auto|scroll|overlay)/;" +
                    $"var c={containerXpathJs};" +
                    "if(c){var cs=getComputedStyle(c);var v=ov.test(cs.overflowY)&&c.scrollHeight>c.clientHeight+1;var h=ov.test(cs.overflowX)&&c.scrollWidth>c.clientWidth+1;" +
                        "if(v&&!h)return 'vertical|native scroll';if(h&&!v)return 'horizontal|native scroll';}" +
                    $"var raw={handleXpathJs};if(!raw)return '';" +
                    "var axes={};hcands(raw).forEach(function(h){axes[haxis(h)]=1;});var found=Object.keys(axes);" +
                    "return found.length===1?found[0]+'|custom scrollbar track':'';";
                var value = integrator.ExecuteAndReturnJS(js)?.ToString();
                // The empty string means undecided. The value has the form "orientation|source".
                if (string.IsNullOrEmpty(value)) return null;
                var parts = value.Split('|');
                return (parts[0], parts.Length > 1 ? parts[1] : "unknown");
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, LogCyvovelContext.WebPlayer, "[ScrollToValue] Scrollbar orientation detection failed");
                return null;
            }
        }

        private static string BuildTargetXPath(string template, string targetWord)
        {
            // For example, the template //td[.='{theWord}'] and the word 12 give //td[.='12']. A
            // quoted word replaces the quoted hole, quotes included, with an XPath literal.
            if (targetWord.Contains('\'') || targetWord.Contains('"'))
            {
                var literal = XPathLiteral.Of(targetWord);
                return template.Replace("'{theWord}'", literal).Replace("\"{theWord}\"", literal);
            }
            return template.Replace("{theWord}", targetWord);
        }

        private static IElementWrapper FindVisibleMatchInContainer(IWebAutomationIntegrator integrator, string findXPath, string containerXpath)
        {
            // Unlike FindVisibleMatch, the match only has to have a size and lie in the container;
            // it need not be in the visible area.
            var matches = MatchesOrEmpty(integrator, findXPath);
            foreach (var match in matches)
            {
                try
                {
                    var mSize = match.GetSize();
                    if (mSize.Width > 0 && mSize.Height > 0 && IsElementInsideContainer(integrator, match, containerXpath))
                    {
                        return match;
                    }
                }
                catch (Exception) { /* ignore */ }
            }
            return null;
        }

        private static bool NativeScroll(IWebAutomationIntegrator integrator, IElementWrapper container, string scrollProp, int sign)
        {
            // A null read counts as 0 and the scroll is instant. The distance is the first nonzero
            // of clientHeight, clientWidth and 200 on either axis, so a 300×120 box moves 120px.
            var before = integrator.ExecuteAndReturnJS($"return arguments[0].{scrollProp};", container);
            var beforeValue = Convert.ToDouble(before ?? 0);
            integrator.ExecuteJS(
                "var c=arguments[0];" + InstantScrollByJs("c", scrollProp == "scrollLeft",
                    $"{sign}*(c.clientHeight||c.clientWidth||200)"),
                container);
            var after = integrator.ExecuteAndReturnJS($"return arguments[0].{scrollProp};", container);
            var afterValue = Convert.ToDouble(after ?? 0);
            // More than half a pixel counts as a move, so sub-pixel rounding alone is not taken as
            // scrolling.
            return Math.Abs(afterValue - beforeValue) > 0.5;
        }

        private static bool DragScrollbarHandle(IWebAutomationIntegrator integrator, string handleXpath, string trackXpath, int sign, bool isHorizontal)
        {
            // Resolves the handle and its track from XPaths. False when either is missing,
            // otherwise one drag is made.
            var handleMatches = MatchesOrEmpty(integrator, handleXpath);
            if (handleMatches.Count == 0)
            {
                return false;
            }

            var handle = handleMatches[0];
            IElementWrapper track = null;
            if (!string.IsNullOrEmpty(trackXpath))
            {
                var trackMatches = MatchesOrEmpty(integrator, trackXpath);
                track = trackMatches.Count > 0 ? trackMatches[0] : null;
            }
            track ??= handle.FindElements("..").FirstOrDefault();
            if (track == null)
            {
                return false;
            }

            DragScrollbarHandle(integrator, handle, track, sign, isHorizontal);
            return true;
        }

        private static void DragScrollbarHandle(IWebAutomationIntegrator integrator, IElementWrapper handle, IElementWrapper track, int sign, bool isHorizontal)
        {
            // The track is marked for the script, which receives only the handle. The drag is an
            // eighth of the free track, at least 10px: an 80px handle on a 400px track drags 40px.
            integrator.ExecuteJS("arguments[0].setAttribute('data-cyvovel-scroll-track','1');", track);
            try
            {
                var trackSizeProp = isHorizontal ? "width" : "height";
                var dragDx = isHorizontal ? "step" : "0";
                var dragDy = isHorizontal ? "0" : "step";
                var js = @"
                    var hdl = arguments[0];
                    var track = document.querySelector('[data-cyvovel-scroll-track=""1""]');
                    if (!track) track = hdl.parentElement;
                    var sign = " + sign + @";
                    var rect  = hdl.getBoundingClientRect();
                    var tRect = track.getBoundingClientRect();
                    var step  = sign * Math.max(10, (tRect." + trackSizeProp + @" - rect." + trackSizeProp + @") / 8);
                    var cx = rect.left + rect.width / 2;
                    var cy = rect.top  + rect.height / 2;
                    function fire(type, x, y) {
                        hdl.dispatchEvent(new MouseEvent(type, { bubbles: true, clientX: x, clientY: y }));
                    }
                    fire('mousedown', cx, cy);
                    fire('mousemove', cx + " + dragDx + @", cy + " + dragDy + @");
                    fire('mouseup',   cx + " + dragDx + @", cy + " + dragDy + @");";
                integrator.ExecuteAndReturnJS(js, handle);
            }
            finally
            {
                // Remove the temporary marker from the page.
                try { integrator.ExecuteJS("arguments[0].removeAttribute('data-cyvovel-scroll-track');", track); } catch { }
            }
        }

        // The text to scroll to: taken from the first selector with a string()='...' test, else
        // the step's recorded element text.
        private static string TextToScrollTo(PlayableScriptWebInstruction instruction)
        {
            // Only the first selector with a string()= test is used, and selectors containing "!%"
            // are passed over. The text is HTML-decoded, so "&amp;" becomes "&".
            var selector = ((instruction.Selectors ?? new List<WebSelector>())
                .FirstOrDefault(s => s?.Value != null && !s.Value.Contains("!%") && s.Value.Contains("string()=")));
            // Without a usable selector, the recorded element text is used, HTML-decoded.
            if (selector == null)
            {
                var text = instruction.DomElementText;
                if (string.IsNullOrEmpty(text))
                {
                    Logger.Info(LogCyvovelContext.WebPlayer, "[ScrollToValue] No selector and no domElementText, skipping");
                    return null;
                }
                return System.Net.WebUtility.HtmlDecode(text);
            }
            // Takes the text up to the next single quote, so a double-quoted test does not match.
            // For example, string()='A &amp; B' gives "A & B".
            var match = Regex.Match(selector.Value, "string\\(\\)='([^']*)'");
            if (!match.Success)
            {
                Logger.Info(LogCyvovelContext.WebPlayer, "[ScrollToValue] Could not extract text from selector, skipping");
                return null;
            }
            return System.Net.WebUtility.HtmlDecode(match.Groups[1].Value);
        }

        // XPath for the wanted text, scoped to ids starting with the prefix the rule's id scoping
        // pattern captures from the recorded element id; unscoped when the pattern does not match.
        private static string ScopedTextXPath(PlayableScriptWebInstruction instruction, RuleObject rule, string wanted)
        {
            // The first capture group of the pattern is the id prefix. An id of grid-12_row-3 with
            // the pattern ^(grid-\d+)_ scopes the search to ids starting with grid-12. The prefix
            // goes into the XPath unescaped.
            var recordedId = instruction.DomElementId ?? string.Empty;
            var pattern = rule.ElementIdScopingPattern ?? string.Empty;
            var m = string.IsNullOrEmpty(pattern) ? Match.Empty : Regex.Match(recordedId, pattern);
            var literal = XPathLiteral.Of(wanted);
            return m.Success && m.Groups.Count > 1
                ? $"//*[starts-with(@id,'{m.Groups[1].Value}') and string()={literal}]"
                : $"//*[string()={literal}]";
        }

        private static IReadOnlyList<IElementWrapper> MatchesOrEmpty(IWebAutomationIntegrator integrator, string xpath)
        {
            // Null results and exceptions both become an empty list, so callers only ever test the
            // count. Exceptions are logged as warnings.
            try
            {
                return integrator.FindElementsByXPath(xpath) ?? (IReadOnlyList<IElementWrapper>)Array.Empty<IElementWrapper>();
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, LogCyvovelContext.WebPlayer, "[ScrollToValue] Transient error while looking for the target");
                return Array.Empty<IElementWrapper>();
            }
        }

        // Confirms the element belongs to the recorded scroll container before it's accepted
        // as visible.
        private static bool IsElementInsideContainer(IWebAutomationIntegrator integrator, IElementWrapper element, string containerXpath)
        {
            try
            {
                // Only the first container match is checked. With no container found, the element
                // is accepted.
                var containerMatches = MatchesOrEmpty(integrator, containerXpath);
                if (containerMatches.Count == 0) return true;

                // Mark the element so the container check can find it.
                integrator.ExecuteJS("arguments[0].setAttribute('data-cyvovel-contains-check','1');", element);
                try
                {
                    var result = integrator.ExecuteAndReturnJS(
                        "var t=document.querySelector('[data-cyvovel-contains-check=\"1\"]');return t ? arguments[0].contains(t) : true;",
                        containerMatches[0]);
                    // The driver may return a boolean or a string, so both forms are accepted.
                    return result is bool b ? b : result?.ToString() is "true" or "True";
                }
                finally
                {
                    try { integrator.ExecuteJS("arguments[0].removeAttribute('data-cyvovel-contains-check');", element); } catch { }
                }
            }
            catch
            {
                return true; // best-effort: don't block on inconclusive JS
            }
        }

        private static string ResolveVariables(string xpath, PlayableScriptWebInstruction instruction)
        {
            // Placeholders are braces with no nested braces, compared with "{Name}" exactly. The
            // first variable with that name wins and replaces every occurrence:
            // //input[@name='{field}'] with field=q gives //input[@name='q'].
            foreach (Match placeholder in Regex.Matches(xpath, "{[^{}]*}"))
            {
                var variable = (instruction.Variables ?? new List<PlayableScriptVariable>()).FirstOrDefault(v => $"{{{v.Name}}}" == placeholder.Value);
                if (variable != null)
                {
                    xpath = xpath.Replace(placeholder.Value, variable.Value);
                }
            }
            return xpath;
        }
    }
}
