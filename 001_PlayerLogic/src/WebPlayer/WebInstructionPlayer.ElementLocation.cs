/*
 * Finds the elements a web instruction points to through the instruction's automation integrator,
 * then highlights them, clears highlights, or measures their on-screen geometry. Most public
 * methods start by asking the repository for the instruction's integrator, and FinderFor then
 * picks the element finder to use. When an instruction has embedded documents, its searches first
 * switch into those frames or shadow roots and call ResetShadowDomAndFrame afterwards. Geometry is
 * read by one script that stores values on window.__cyvovelLocationData, followed by separate
 * calls that read them back, so the storing call must come first. Private helpers search other
 * tabs, mark an element for enrichment, and add a LOCATION selector built from measured
 * coordinates.
 */
using Cyvovel.Infra.Data;
using Cyvovel.Infra.Data.Enums;
using Cyvovel.Infra.Log;
using TelraVan;
using TelraVan.Player;
using TelraVan.Player.PlayableScript;
using TelraVan.Utils;
using PlayerLogic.WebPlayer.WebSelectors;
using WebRecorder.Common.Context;
using OpenQA.Selenium;
using Newtonsoft.Json;
using CyvovelAI;
using PlayerLogic.Interfaces.WebPlayer;
using PlayerLogic.WebPlayer.Playwright;

namespace PlayerLogic.WebPlayer
{
    public partial class WebInstructionPlayer
    {
        /// <summary>
        /// Falls back to the player's own elementFinder when the integrator is null or has no
        /// finder. Otherwise it returns the integrator's finder after setting the player's rules on
        /// it, so every call sees the current rules.
        /// </summary>
        private IElementFinder FinderFor(IWebAutomationIntegrator webAutomationIntegrator)
        {
            IElementFinder finder = webAutomationIntegrator?.ElementFinder;
            if (finder == null)
                return elementFinder;
            finder.SetRules(rules);
            if (finder is PlaywrightElementFinder playwrightElementFinder)
            {
                // A Playwright finder gets the same InstructionIndicationQueue that this player
                // enqueues to, so indications from both reach one queue.
                playwrightElementFinder.IndicationQueue = InstructionIndicationQueue;
            }
            return finder;
        }

        /// <summary>
        /// Asks the integrator to switch into each entry of EmbeddedDocumentsList and keeps only
        /// the first item of the returned tuple, the per-document run statuses keyed by Guid. The
        /// integrator stays in the switched context, so callers pair this with
        /// ResetShadowDomAndFrame.
        /// </summary>
        public async Task<IDictionary<Guid, bool>> SwitchToShadowDomAndFrame(PlayableScriptWebInstruction webInstruction,
            CancellationToken token)
        {
            IWebAutomationIntegrator webAutomationIntegrator =
                await webAutomationIntegratorsRepository.GetIntegrator(webInstruction, cancellationToken: token);

            var embeddedDocumentsListRunStatuses = new Dictionary<Guid, bool>();

            (var domListRunStatuses, var _, var _, var _ ) = await webAutomationIntegrator.SwitchToShadowDomAndFrameAndCheckElementFound(webInstruction.EmbeddedDocumentsList,
                webInstruction,
                embeddedDocumentsListRunStatuses,
                false,
                token, webAutomationIntegrator, FinderFor(webAutomationIntegrator));

            return domListRunStatuses;
        }


        /// <summary>
        /// Runs one selector and highlights what it finds. The result always holds exactly one
        /// status, keyed by selector.Id, which HighlightElementsByLocators relies on.
        /// </summary>
        public async Task<HighlightElementByLocatorRunResult> HighlightElementsByLocator(PlayableScriptWebInstruction webInstruction,
            WebSelector selector, bool isUiHighlightMode, CancellationToken token)
        {
            IWebAutomationIntegrator webAutomationIntegrator =
              await webAutomationIntegratorsRepository.GetIntegrator(webInstruction, cancellationToken: token);

            LocatorRunResult locatorRunResult = await FinderFor(webAutomationIntegrator).FindByLocator(webInstruction, webAutomationIntegrator, selector, token);

            // A status is a single value, so at most one of the two highlight branches runs. Any
            // other status highlights nothing but is still reported in the result.
            if (locatorRunResult.Status == FindElementResultStatus.ElementFound)
            {
                HighlightElement(locatorRunResult.SeleniumElement, true, webAutomationIntegrator);
            }
            if (locatorRunResult.Status == FindElementResultStatus.ElementsFound)
            {
                locatorRunResult.SeleniumElements.ForEach(element =>
            {
                HighlightElement(element, false, webAutomationIntegrator);
            });
            }

            var playerResult = new HighlightElementByLocatorRunResult()
            {
                ActualXpath = locatorRunResult.ActualXpath,
                LocatorRunStatuses = new Dictionary<Guid, FindElementResultStatus>()
                        {
                            {selector.Id, locatorRunResult.Status }
                        }
            };
            // A coordinate-finder error is recorded under the same selector.Id as the status, so
            // callers can pair message and status.
            if (!string.IsNullOrEmpty(locatorRunResult.CoordinateFinderErrorMessage))
            {
                playerResult.LocatorMessages[selector.Id] = locatorRunResult.CoordinateFinderErrorMessage;
            }
            return playerResult;
        }


        /// <summary>
        /// Tries the selectors in order and stops at the first one that reports ElementFound.
        /// ElementsFound does not stop the loop. Example: with selectors A, B and C, where A finds
        /// nothing and B finds one element, C is never run. The statuses are {A, B}, and
        /// ActualXpath comes from B's result, because the last result object is reused as the
        /// return value.
        /// </summary>
        public async Task<HighlightElementByLocatorRunResult> HighlightElementsByLocators(PlayableScriptWebInstruction webInstruction,

            CancellationToken token)
        {
            var locatorRunStatuses = new Dictionary<Guid, FindElementResultStatus>();
            var locatorMessages = new Dictionary<Guid, string>();
            HighlightElementByLocatorRunResult playerResult = null;
            IDictionary<Guid, bool> domListRunStatuses = new Dictionary<Guid, bool>();
            // The frame switch happens once, before any selector runs, and only when there are
            // embedded documents. The empty dictionary is returned otherwise.
            if (webInstruction.EmbeddedDocumentsList.Count > 0)
                domListRunStatuses = await SwitchToShadowDomAndFrame(webInstruction, token);

            foreach (var selector in webInstruction.Selectors)
            {
                playerResult = await HighlightElementsByLocator(webInstruction, selector, false, token);
                // First() is valid because HighlightElementsByLocator always returns exactly one
                // status entry.
                var status = playerResult.LocatorRunStatuses.First().Value;
                // Two selectors with the same Id would make Add throw.
                locatorRunStatuses.Add(selector.Id, status);
                // Messages are merged across selectors, so a later message for the same key
                // replaces an earlier one.
                foreach (var msg in playerResult.LocatorMessages)
                {
                    locatorMessages[msg.Key] = msg.Value;
                }
                if (status == FindElementResultStatus.ElementFound)
                    break;
            }

            // The reset runs whether or not a switch happened. It also runs before the null check,
            // so the context is restored even when there are no selectors.
            await ResetShadowDomAndFrame(webInstruction, token);

            // playerResult stays null only when Selectors is empty.
            if (playerResult == null)
                return null;

            playerResult.LocatorRunStatuses = locatorRunStatuses;
            playerResult.LocatorMessages = locatorMessages;
            playerResult.EmbeddedDocumentsListRunStatuses = domListRunStatuses;
            return playerResult;
        }

        public async Task ClearHighlights(PlayableScriptWebInstruction webInstruction, CancellationToken token)
        {
            IWebAutomationIntegrator webAutomationIntegrator =
                await webAutomationIntegratorsRepository.GetIntegrator(webInstruction, cancellationToken: token);
            // Highlighted elements carry cyvovelAttribute="highlight", so they are found by that
            // attribute rather than by the instruction's selectors.
            LocatorRunResult locatorRunResult = FinderFor(webAutomationIntegrator).FindByAttribute(webAutomationIntegrator, "cyvovelAttribute", "highlight");
            // The ElementFound and ElementsFound statuses lead to clearing. Any other status
            // leaves the page as it is.
            if (locatorRunResult.Status == FindElementResultStatus.ElementFound)
            {
                // The single element is wrapped in a one-item list, so both found statuses use the
                // same list overload of ClearHighlights.
                ClearHighlights(new[] { locatorRunResult.SeleniumElement }.ToList(), webAutomationIntegrator);
                return;
            }
            if (locatorRunResult.Status != FindElementResultStatus.ElementsFound)
                return;
            ClearHighlights(locatorRunResult.SeleniumElements, webAutomationIntegrator);
        }

        /// <summary>
        /// Captures element location coordinates in the current session.
        /// </summary>
        public async Task<ElementLocationData> CaptureElementLocation(PlayableScriptWebInstruction webInstruction, CancellationToken token)
        {
            // Any exception from lookup, switching or script is logged, and null is returned.
            try
            {
                var webAutomationIntegrator = await webAutomationIntegratorsRepository.GetIntegrator(webInstruction, cancellationToken: token);
                
                // Switch to correct frame/shadow DOM if needed
                if (webInstruction.EmbeddedDocumentsList != null && webInstruction.EmbeddedDocumentsList.Count > 0)
                {
                    await SwitchToShadowDomAndFrame(webInstruction, token);
                }
                
                // Find element using the enabled selectors
                LocatorRunResult locatorRunResult = null;
                // Only enabled selectors are tried, and the last result tried is kept for the
                // check below.
                foreach (var selector in webInstruction.Selectors.Where(s => s.IsEnabled == true))
                {
                    locatorRunResult = await FinderFor(webAutomationIntegrator).FindByLocator(webInstruction, webAutomationIntegrator, selector, token);
                    if (locatorRunResult.Status == FindElementResultStatus.ElementFound)
                        break;
                }
                
                // Reset frame/shadow DOM context
                await ResetShadowDomAndFrame(webInstruction, token);
                
                // locatorRunResult is null when no selector is enabled. ElementsFound (several
                // matches) is treated as not found here, because only a single element can be
                // measured.
                if (locatorRunResult == null || locatorRunResult.Status != FindElementResultStatus.ElementFound || locatorRunResult.SeleniumElement == null)
                {
                    logger.Warn(LogCyvovelContext.PlayerRunner, $"Cannot capture location: element not found");
                    return null!;
                }

                // Collect location data from browser
                webAutomationIntegrator.ExecuteJS(
                    "window.__cyvovelLocationData = { x: arguments[0].getBoundingClientRect().left, y: arguments[0].getBoundingClientRect().top, w: arguments[0].getBoundingClientRect().width, h: arguments[0].getBoundingClientRect().height };",
                    locatorRunResult.SeleniumElement);

                // Store element coordinates
                var elementX = webAutomationIntegrator.ExecuteAndReturnJS("return window.__cyvovelLocationData.x;");
                // Each read is a separate script call. All of them come from the one snapshot
                // stored above, so the values describe the same moment. These coordinates are
                // viewport-relative CSS pixels from getBoundingClientRect, with no frame offset or
                // zoom applied.
                var elementY = webAutomationIntegrator.ExecuteAndReturnJS("return window.__cyvovelLocationData.y;");
                var elementWidth = webAutomationIntegrator.ExecuteAndReturnJS("return window.__cyvovelLocationData.w;");
                var elementHeight = webAutomationIntegrator.ExecuteAndReturnJS("return window.__cyvovelLocationData.h;");
                
                // Screen info - current viewport size
                var screenWidth = webAutomationIntegrator.ExecuteAndReturnJS("return window.innerWidth;");
                // innerWidth and innerHeight give the viewport size in CSS pixels.
                var screenHeight = webAutomationIntegrator.ExecuteAndReturnJS("return window.innerHeight;");
                
                // Device pixel ratio as zoom proxy
                var zoomRatio = webAutomationIntegrator.ExecuteAndReturnJS("return window.devicePixelRatio || 1;");

                // Math.Round uses banker's rounding by default, so 12.5 becomes 12 and 13.5
                // becomes 14. Convert on a null script result yields 0 rather than throwing, so a
                // missing value turns into a zero field instead of an error.
                return new ElementLocationData
                {
                    ElementX = Convert.ToInt32(Math.Round(Convert.ToDouble(elementX))),
                    ElementY = Convert.ToInt32(Math.Round(Convert.ToDouble(elementY))),
                    ElementWidth = Convert.ToInt32(Math.Round(Convert.ToDouble(elementWidth))),
                    ElementHeight = Convert.ToInt32(Math.Round(Convert.ToDouble(elementHeight))),
                    ScreenWidth = Convert.ToInt32(screenWidth),
                    ScreenHeight = Convert.ToInt32(screenHeight),
                    BrowserZoomLevel = Convert.ToSingle(zoomRatio)
                };
            }
            catch (Exception ex)
            {
                logger.Error(ex, LogCyvovelContext.PlayerRunner, "Error capturing element location");
                return null;
            }
        }


        /// <summary>
        /// Searches for the instruction's element in tabs other than the current one. It returns a
        /// FindElementResult on the first hit, or null when there is only one tab or no tab holds
        /// the element. Example: tabs [T1 (current), T2, T3] with T3 focused are searched in the
        /// order T3, T2.
        /// </summary>
        async Task<FindElementResult> TryFindElementInOtherTabsForConvertedInstruction(PlayableScriptWebInstruction webInstruction,
            IWebAutomationIntegrator webAutomationIntegrator,
            CancellationToken token)
        {
            // 1. Get all tab handles to see if multiple tabs exist
            List<string> allTabs = webAutomationIntegrator.GetAllTabHandles().ToList();

            // A count of zero also ends here with null.
            if (allTabs.Count <= 1)
            {
                logger.Info(LogCyvovelContext.PlayerRunner, $"ConvertedFromPlayer2 multi-tab search: only one tab open, skipping");
                return null;
            }

            // The indication is posted only when at least two tabs exist, that is, when a search
            // will actually run.
            InstructionIndicationQueue.Enqueue(new(webInstruction.Uid, "SEARCHING_OTHER_TABS"));

            string originalHandle = webAutomationIntegrator.GetCurrentTabHandle();
            string focusedHandle = null;

            // Find which tab has focus, with one JS call per tab.
            foreach (string handle in allTabs)
            {
                // Finding focus means switching into each tab in turn. The driver is left on the
                // last tab probed, and the search loop below switches again before every search.
                try
                {
                    webAutomationIntegrator.SwitchToTabHandle(handle);
                    object hasFocusResult = webAutomationIntegrator.ExecuteAndReturnJS("return document.hasFocus()");
                    // Only a boolean true counts. Null, false or a non-bool result moves on to the
                    // next tab. A failing tab is logged and skipped, so one broken tab does not
                    // stop the probe.
                    if (hasFocusResult is bool hasFocus && hasFocus)
                    {
                        focusedHandle = handle;
                        break;
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn(LogCyvovelContext.PlayerRunner, $"ConvertedFromPlayer2: hasFocus check failed for tab handle {handle}: {ex.Message}");
                }
            }

            var orderedTabs = new List<string>();
            // The focused tab is tried first unless it is the original tab.
            if (focusedHandle != null && focusedHandle != originalHandle)
                orderedTabs.Add(focusedHandle);

            // Excluding focusedHandle keeps it from being tried twice. The original tab is never
            // searched here.
            orderedTabs.AddRange(allTabs.Where(h => h != originalHandle && h != focusedHandle));

            logger.Info(LogCyvovelContext.PlayerRunner, $"ConvertedFromPlayer2 multi-tab search: {orderedTabs.Count} tab(s) to try. " +
                $"FocusedTab={focusedHandle ?? "none"}, OriginalTab={originalHandle}");

            foreach (var handle in orderedTabs)
            {
                // The switch is not undone on a hit, so the caller ends up on the tab where the
                // element was found.
                webAutomationIntegrator.SwitchToTabHandle(handle);

                // Find by selector
                var (locatorRunResultTemp, _, _, columnMismatches) = await FinderFor(webAutomationIntegrator).Find(webInstruction,
                                        webAutomationIntegrator, token, null, true, false);

                // Success is judged by a non-null SeleniumElement, not by a status value.
                if (locatorRunResultTemp.SeleniumElement != null)
                {
                    logger.Info(LogCyvovelContext.PlayerRunner, $"ConvertedFromPlayer2 multi-tab search: element found in tab {handle}");
                    // The result is Ambiguous if any selector reported Ambiguous, and ElementFound
                    // otherwise.
                    FindElementResultStatus actionStatus = locatorRunResultTemp.LocatorRunStatuses.Values.Any(s => s == FindElementResultStatus.Ambiguous) ? FindElementResultStatus.Ambiguous : FindElementResultStatus.ElementFound;
                    
                    var result = new FindElementResult(actionStatus,
                     locatorRunResultTemp.SeleniumElement,
                     locatorRunResultTemp.LocatorRunStatuses,
                     locatorRunResultTemp.ActualXpath,
                     locatorRunResultTemp.TextConditionStatuses, locatorRunResultTemp.EmbeddedDocumentsListRunStatuses,
                     columnMismatches, false);
                    // LocatorMessages is set after construction, so the returned result carries
                    // the messages from the tab that matched.
                    result.LocatorMessages = locatorRunResultTemp.LocatorMessages;
                    return result;
                }
            }
            logger.Info(LogCyvovelContext.PlayerRunner, $"ConvertedFromPlayer2 multi-tab search: element not found in any tab, returning to original tab {originalHandle}");
            // Else keep original tab focus if nothing was found
            webAutomationIntegrator.SwitchToTabHandle(originalHandle);
            return null;
        }

        /// <summary>
        /// Maps the action type to the value written into the cyvovel-event attribute. The four
        /// keyboard types share "keyboardclick", and every other type, plain clicks included, gets
        /// "mouse:lbuttondown".
        /// </summary>
        private static string GetCyvovelEventValue(PlayableScriptWebActionType actionType)
        {
            return actionType switch
            {
                PlayableScriptWebActionType.RightClick => "mouse:rbuttondown",
                PlayableScriptWebActionType.DoubleClick => "mouse:lbuttondblclk",
                PlayableScriptWebActionType.KeyDown => "keyboardclick",
                PlayableScriptWebActionType.KeyPress => "keyboardclick",
                PlayableScriptWebActionType.KeyUp => "keyboardclick",
                PlayableScriptWebActionType.SendKeys => "keyboardclick",
                _ => "mouse:lbuttondown"
            };
        }

        /// <summary>
        /// Marks the element with a cyvovel-event attribute and then asks the integrator to enrich
        /// the instruction. The attribute is set first so it is already in place when the
        /// enrichment action runs. Failures are logged and never thrown.
        /// </summary>
        private void TryFireEnrichmentTrigger(
            PlayableScriptWebInstruction webInstruction,
            IElementWrapper elementWrapper,
            IWebAutomationIntegrator webAutomationIntegrator)
        {
            try
            {
                // The value is placed inside a single-quoted script literal. Every value in the
                // table above is free of quotes.
                var cyvovelEventValue = GetCyvovelEventValue(webInstruction.ActionType);
                webAutomationIntegrator.ExecuteJS(
                    string.Concat(
                        "arguments[0].setAttribute('cyvovel-event', '",
                        cyvovelEventValue,
                        "');"),
                    elementWrapper);

                // If setting the attribute throws, this call is skipped and the failure is only
                // logged.
                webAutomationIntegrator.TriggerEnrichmentAction(webInstruction.Uid);
            }
            catch (Exception ex)
            {
                logger.Warn(LogCyvovelContext.PlayerRunner,
                    $"EnrichmentTrigger failed for instruction {webInstruction.Uid}: {ex.Message}");
            }
        }

        /// <summary>
        /// Generates a LOCATION selector for the instruction's element.
        /// Collects the element location and coordinates, creates a LOCATION WebSelector
        /// and appends it to webInstruction.Selectors (guarded against duplicates).
        /// Returns true on success, false otherwise. Never throws.
        /// </summary>
        private bool TryGenerateLocationSelector(
            PlayableScriptWebInstruction webInstruction,
            IElementWrapper elementWrapper,
            IWebAutomationIntegrator webAutomationIntegrator)
        {
            // The guards run from cheapest to costliest and return false without touching the
            // instruction. ElementLocationData is set only after validation passes. That makes
            // success happen at most once per instruction, while a rejected measurement can be
            // retried on a later call.
            try
            {
                // Guard: already generated
                if (webInstruction.ElementLocationData != null) return false;

                // Guard: table data instructions skip LOCATION generation
                if (webInstruction.TableData != null) return false;

                // Guard: no element to measure
                if (elementWrapper == null) return false;

                // Guard: a LOCATION selector already exists
                if (webInstruction.Selectors != null &&
                    webInstruction.Selectors.Any(s => s.Type == SelectorType.Location))
                    return false;

                // Collect location data via JS, adding the offsets of enclosing frames
                webAutomationIntegrator.ExecuteJS(
                    @"var rect = arguments[0].getBoundingClientRect();
                    var rawX = rect.left;
                    var rawY = rect.top;
                    var rawWidth = rect.width !== undefined ? rect.width : (rect.right - rect.left);
                    var rawHeight = rect.height !== undefined ? rect.height : (rect.bottom - rect.top);
                    var offsetX = 0;
                    var offsetY = 0;
                    var win = window;
                    while (win !== win.parent) {
                        try {
                            if (win.frameElement) {
                                var frameRect = win.frameElement.getBoundingClientRect();
                                offsetX += frameRect.left;
                                offsetY += frameRect.top;
                            }
                            win = win.parent;
                        } catch (e) { break; }
                    }
                    var zoomRatio = window.devicePixelRatio || 1;
                    var elementX = Math.round(offsetX + rawX);
                    var elementY = Math.round(offsetY + rawY);
                    var elementWidth = Math.round(rawWidth);
                    var elementHeight = Math.round(rawHeight);
                    if (zoomRatio !== 1.0) {
                        elementX = Math.round(elementX * zoomRatio);
                        elementY = Math.round(elementY * zoomRatio);
                        elementWidth = Math.round(elementWidth * zoomRatio);
                        elementHeight = Math.round(elementHeight * zoomRatio);
                    }
                    window.__cyvovelLocationData = {
                        elementX: elementX,
                        elementY: elementY,
                        elementWidth: elementWidth,
                        elementHeight: elementHeight,
                        screenWidth: window.innerWidth,
                        screenHeight: window.innerHeight,
                        browserZoomLevel: zoomRatio
                    };",
                    elementWrapper);

                // The script walks up through parent windows and adds each enclosing frame
                // element's offset, so the coordinates are relative to the top window. The walk
                // stops at the top or when cross-origin access throws. The result is then scaled
                // by devicePixelRatio. Example: left 100.4 inside a frame at x 20 with ratio 1.5
                // gives round(120.4) = 120, then 120 × 1.5 = 180. Screen sizes stay in CSS pixels.
                var elementX      = Convert.ToInt32(webAutomationIntegrator.ExecuteAndReturnJS("return window.__cyvovelLocationData.elementX;"));
                var elementY      = Convert.ToInt32(webAutomationIntegrator.ExecuteAndReturnJS("return window.__cyvovelLocationData.elementY;"));
                var elementWidth  = Convert.ToInt32(webAutomationIntegrator.ExecuteAndReturnJS("return window.__cyvovelLocationData.elementWidth;"));
                var elementHeight = Convert.ToInt32(webAutomationIntegrator.ExecuteAndReturnJS("return window.__cyvovelLocationData.elementHeight;"));
                var screenWidth   = Convert.ToInt32(webAutomationIntegrator.ExecuteAndReturnJS("return window.__cyvovelLocationData.screenWidth;"));
                var screenHeight  = Convert.ToInt32(webAutomationIntegrator.ExecuteAndReturnJS("return window.__cyvovelLocationData.screenHeight;"));
                // A null read converts to 0 here, and the checks below then reject it.
                var zoomRatio     = Convert.ToSingle(webAutomationIntegrator.ExecuteAndReturnJS("return window.__cyvovelLocationData.browserZoomLevel;"));

                // Example: coordinates (180, 122) give the selector Value "(180, 122)" built
                // below.
                var elementLocationData = new ElementLocationData
                {
                    ElementX           = elementX,
                    ElementY           = elementY,
                    ElementWidth       = elementWidth,
                    ElementHeight      = elementHeight,
                    ScreenWidth        = screenWidth,
                    ScreenHeight       = screenHeight,
                    BrowserZoomLevel   = zoomRatio
                };

                // Validate record data
                if (elementLocationData.ElementX == 0 && elementLocationData.ElementY == 0)
                {
                    // This rejects only the case where both X and Y are 0, which covers an element
                    // at the top-left origin and all-zero missing data. (0, 15) passes.
                    return false;
                }

                // Any non-positive size or zoom rejects the result, for example a hidden element
                // whose width is 0.
                if (elementLocationData.ElementWidth <= 0 ||
                    elementLocationData.ElementHeight <= 0 ||
                    elementLocationData.ScreenWidth <= 0 ||
                    elementLocationData.ScreenHeight <= 0 ||
                    elementLocationData.BrowserZoomLevel <= 0f)
                {
                    return false;
                }

                // Attach to instruction
                webInstruction.ElementLocationData = elementLocationData;

                // Create LOCATION selector
                var locationSelector = new WebSelector(SelectorType.Location, MustBeRunWith.NA)
                {
                    Value = $"({elementLocationData.ElementX}, {elementLocationData.ElementY})",
                    LocationData = elementLocationData,
                    IsEnabled = true
                };

                // A null Selectors list is allowed by the guard above, so it is created on demand
                // here.
                webInstruction.Selectors ??= new List<WebSelector>();
                // The selector is appended at the end, so existing selectors keep their order.
                // Loops that try selectors in order reach the LOCATION selector last.
                webInstruction.Selectors.Add(locationSelector);

                logger.Info(LogCyvovelContext.PlayerRunner,
                    $"Generated LOCATION selector for instruction {webInstruction.Uid}: ({elementLocationData.ElementX}, {elementLocationData.ElementY})");
                return true;
            }
            catch (Exception ex)
            {
                // Any script or conversion failure becomes false after logging. Failures that
                // happen before the assignment above leave ElementLocationData unset.
                logger.Error(ex, LogCyvovelContext.PlayerRunner,
                    $"Error generating LOCATION selector for instruction {webInstruction.Uid}");
                return false;
            }
        }

    }
}
