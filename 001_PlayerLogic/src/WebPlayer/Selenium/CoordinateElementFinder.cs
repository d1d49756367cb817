using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Cyvovel.Infra.Data.Enums;
using PlayerLogic.Interfaces.WebPlayer;
using PlayerLogic.WebPlayer.WebSelectors;
using OpenQA.Selenium;
using TelraVan.Player.PlayableScript;
using NLog;


namespace PlayerLogic.WebPlayer.Selenium
{
    /// <summary>
    /// Coordinate-based element finder.
    /// 
    /// APPROACH:
    /// 1. Use the recorded coordinates directly (center of the recorded element bounds)
    /// 2. Only validate element matches your recorded instruction
    /// 3. NO fallback coordinate calculation from element bounds
    /// 4. Scan the corners within element bounds if the center doesn't match
    /// 
    /// This ensures we don't land on wrong elements due to bad fallback coords.
    /// </summary>
    public class CoordinateElementFinder
    {
        private readonly IWebAutomationIntegrator _webAutomationIntegrator;
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        // Tolerance for coordinate/size comparisons
        private const float ZoomTolerance = 0.1f;
        private const int SizeTolerance = 50;
        private const int MaxIframeDepth = 10;

        public CoordinateElementFinder(IWebAutomationIntegrator webAutomationIntegrator)
        {
            _webAutomationIntegrator = webAutomationIntegrator;
        }

        /// <summary>
        /// Find element using LOCATION selector which has the recorded coordinate data.
        /// This is the PRIMARY method for coordinate finding.
        /// </summary>
        public LocatorRunResult FindByLocationSelector(WebSelector selector, PlayableScriptWebInstruction instruction, CancellationToken token = default)
        {
            logger.Info("[CoordinateFinder] Starting coordinate-based element search using LOCATION selector");
            
            if (selector.LocationData == null)
            {
                string errorMsg = "LOCATION selector has no LocationData";
                logger.Warn($"[CoordinateFinder] {errorMsg}");
                return new LocatorRunResult
                {
                    Status = FindElementResultStatus.Failed,
                    CoordinateFinderErrorMessage = errorMsg
                };
            }
            
            return FindByLocationData(selector.LocationData, instruction, token);
        }

        /// <summary>
        /// Find element using coordinates stored directly in instruction.
        /// </summary>
        public LocatorRunResult FindByCoordinates(PlayableScriptWebInstruction instruction, CancellationToken token = default)
        {
            logger.Info("[CoordinateFinder] Starting coordinate-based element search using instruction ElementLocationData");
            
            if (instruction.ElementLocationData == null)
            {
                string errorMsg = "ElementLocationData is null - this instruction was recorded without location data";
                logger.Warn($"[CoordinateFinder] {errorMsg}");
                return new LocatorRunResult
                {
                    Status = FindElementResultStatus.Failed,
                    CoordinateFinderErrorMessage = errorMsg
                };
            }
            
            return FindByLocationData(instruction.ElementLocationData, instruction, token);
        }

        /// <summary>
        /// Core method: find element using ElementLocationData.
        /// </summary>
        private LocatorRunResult FindByLocationData(ElementLocationData locationData, PlayableScriptWebInstruction instruction, CancellationToken token = default)
        {
            // Validate data
            if (locationData.ElementWidth <= 0 || locationData.ElementHeight <= 0)
            {
                string errorMsg = $"Invalid element dimensions: Width={locationData.ElementWidth}, Height={locationData.ElementHeight}";
                logger.Warn($"[CoordinateFinder] {errorMsg}");
                return new LocatorRunResult
                {
                    Status = FindElementResultStatus.Failed,
                    CoordinateFinderErrorMessage = errorMsg
                };
            }
            
            // Screen width and height must be positive, because they are used as divisors when
            // computing the viewport scale factors.
            if (locationData.ScreenWidth <= 0 || locationData.ScreenHeight <= 0)
            {
                string errorMsg = $"Invalid screen dimensions: Width={locationData.ScreenWidth}, Height={locationData.ScreenHeight}";
                logger.Warn($"[CoordinateFinder] {errorMsg}");
                return new LocatorRunResult
                {
                    Status = FindElementResultStatus.Failed,
                    CoordinateFinderErrorMessage = errorMsg
                };
            }
            
            // A zoom of zero or less is treated as 100%, so the divisions in
            // ConvertToLogicalCoordinates and in the viewport-adjusted search never divide by
            // zero.
            float recordedZoom = locationData.BrowserZoomLevel > 0 ? locationData.BrowserZoomLevel : 1.0f;
            
            logger.Info($"[CoordinateFinder] Location data - ElementX: {locationData.ElementX}, ElementY: {locationData.ElementY}, " +
                       $"ClickX: {locationData.ClickX}, ClickY: {locationData.ClickY}, " +
                       $"Width: {locationData.ElementWidth}, Height: {locationData.ElementHeight}, " +
                       $"Screen: {locationData.ScreenWidth}x{locationData.ScreenHeight}, Zoom: {recordedZoom}");
            
            try
            {
                // === STEP 1: Adjust browser to match recorded state (skip for Navigate/Refresh/ExecuteJavaScript) ===
                // None of these benefit from viewport/zoom adjustment.
                bool skipAdjustment = (instruction.ActionType == PlayableScriptWebActionType.Navigate ||
                                      instruction.ActionType == PlayableScriptWebActionType.Refresh ||
                                      instruction.ActionType == PlayableScriptWebActionType.ExecuteJavaScript);
                                      
                if (!skipAdjustment)
                {
                    AdjustBrowserIfNeeded(locationData, recordedZoom);
                }
                
                // === STEP 2: Switch to default content ===
                _webAutomationIntegrator.SwitchToDefaultContent();
                
                // === STEP 3: Convert recorded coordinates to logical (unzoomed) coordinates ===
                var (pageX, pageY, pageWidth, pageHeight) = ConvertToLogicalCoordinates(locationData, recordedZoom);
                // The centre is computed in logical pixels. For example, pageX 200 and width 60
                // give centerX 230.
                int centerX = pageX + pageWidth / 2;
                int centerY = pageY + pageHeight / 2;
                
                // === STEP 4: Search for matching element at center ===
                logger.Info($"[CoordinateFinder] Searching at center ({centerX}, {centerY})");
                // Track what search visits.
                string firstFoundDescription = null;
                token.ThrowIfCancellationRequested();
                
                // The depth starts at 0 for each probe point, because each probe starts again from
                // default content.
                int iframeDepth = 0;
                var matchedElement = FindMatchingElementAtPoint(centerX, centerY, instruction, ref iframeDepth, ref firstFoundDescription, token);
                if (matchedElement != null)
                {
                    logger.Info($"[CoordinateFinder] Found matching element at center - SUCCESS");
                    return new LocatorRunResult
                    {
                        SeleniumElement = new SeleniumElementWrapper(matchedElement),
                        Status = FindElementResultStatus.Success
                    };
                }
                
                // === STEP 5: Try corners of element bounds ===
                token.ThrowIfCancellationRequested();
                logger.Info($"[CoordinateFinder] No match at center, trying corners");
                // If the centre probe matched nothing, it may have left the driver inside a frame,
                // so coordinates for the corners would be wrong without this reset.
                _webAutomationIntegrator.SwitchToDefaultContent();
                
                var cornerMatch = TryFindMatchingElementAtCorners(pageX, pageY, pageWidth, pageHeight, instruction, ref firstFoundDescription, token);
                if (cornerMatch != null)
                {
                    logger.Info($"[CoordinateFinder] Found matching element at corner - SUCCESS");
                    return new LocatorRunResult
                    {
                        SeleniumElement = new SeleniumElementWrapper(cornerMatch),
                        Status = FindElementResultStatus.Success
                    };
                }
                
                // === STEP 6: Try viewport-adjusted coordinates ===
                token.ThrowIfCancellationRequested();
                // This runs even though step 1 may already have resized the window. It returns
                // null when the current viewport already matches the recording, so it only adds
                // probes on a remaining mismatch.
                var viewportAdjustedResult = TryFindWithViewportAdjustedCoordinates(locationData, recordedZoom, instruction, token);
                if (viewportAdjustedResult != null)
                {
                    return viewportAdjustedResult;
                }
                
                // === NOTHING FOUND ===
                _webAutomationIntegrator.SwitchToDefaultContent();
                string msg = BuildNotFoundMessage(firstFoundDescription, instruction);
                logger.Info($"[CoordinateFinder] {msg}");
                
                return new LocatorRunResult
                {
                    Status = FindElementResultStatus.Failed,
                    CoordinateFinderErrorMessage = msg
                };
            }
            catch (Exception ex)
            {
                // The reset also happens on failure, because an exception may be thrown while the
                // driver is switched into a frame.
                _webAutomationIntegrator.SwitchToDefaultContent();
                string errorMsg = $"Exception: {ex.Message}";
                logger.Error(ex, $"[CoordinateFinder] {errorMsg}");
                return new LocatorRunResult
                {
                    Status = FindElementResultStatus.Failed,
                    CoordinateFinderErrorMessage = errorMsg
                };
            }
        }
        
        /// <summary>
        /// Try finding element with viewport-adjusted coordinates.
        /// When browser window size is different from recorded, scale coordinates accordingly.
        /// </summary>
        private LocatorRunResult TryFindWithViewportAdjustedCoordinates(
            ElementLocationData locationData, 
            float recordedZoom, 
            PlayableScriptWebInstruction instruction,
            CancellationToken token = default)
        {
            try
            {
                // Check if viewport size differs from recorded screen size
                if (locationData.ScreenWidth <= 0 || locationData.ScreenHeight <= 0)
                    return null;
                    
                var currentViewport = _webAutomationIntegrator.GetBrowserViewportSize();
                int currentWidth = currentViewport.width;
                int currentHeight = currentViewport.height;
                float currentZoom = currentViewport.zoom;
                
                // Only try adjustment if viewport is different
                bool widthDiffers = currentWidth != locationData.ScreenWidth;
                bool heightDiffers = currentHeight != locationData.ScreenHeight;
                bool zoomDiffers = Math.Abs(currentZoom - recordedZoom) > ZoomTolerance;
                
                // When width, height and zoom all match, this pass would repeat the centre and
                // corner probes already done, so it is skipped.
                if (!widthDiffers && !heightDiffers && !zoomDiffers)
                    return null; // No adjustment needed
                
                logger.Info($"[CoordinateFinder] Viewport mismatch detected - Actual: {currentWidth}x{currentHeight} zoom={currentZoom:F2}, " +
                           $"Recorded: {locationData.ScreenWidth}x{locationData.ScreenHeight} zoom={recordedZoom:F2}. Trying adjusted coordinates.");
                
                // Calculate adjustment factors
                // First adjust for zoom, then for viewport size
                int adjustedElementX = (int)(locationData.ElementX / recordedZoom);
                int adjustedElementY = (int)(locationData.ElementY / recordedZoom);
                int adjustedWidth = (int)(locationData.ElementWidth / recordedZoom);
                int adjustedHeight = (int)(locationData.ElementHeight / recordedZoom);
                
                // Then scale for viewport differences
                float viewportScaleX = (float)currentWidth / locationData.ScreenWidth;
                float viewportScaleY = (float)currentHeight / locationData.ScreenHeight;
                
                // Apply viewport scaling to position
                int finalX = (int)(adjustedElementX * viewportScaleX);
                int finalY = (int)(adjustedElementY * viewportScaleY);
                int finalWidth = (int)(adjustedWidth * viewportScaleX);
                int finalHeight = (int)(adjustedHeight * viewportScaleY);
                
                int viewportCenterX = finalX + finalWidth / 2;
                int viewportCenterY = finalY + finalHeight / 2;
                
                logger.Info($"[CoordinateFinder] Trying viewport-adjusted center ({viewportCenterX}, {viewportCenterY}) " +
                           $"[scale: {viewportScaleX:F2}x{viewportScaleY:F2}]");
                
                // Switch to default content for coordinate search
                _webAutomationIntegrator.SwitchToDefaultContent();
                
                // Try the adjusted coordinates
                token.ThrowIfCancellationRequested();
                int iframeDepth = 0;
                // This uses its own description tracker, so what this pass visits does not replace
                // the first-found element reported by the caller.
                string firstFoundDescription = null;
                var viewportMatch = FindMatchingElementAtPoint(
                    viewportCenterX, viewportCenterY, instruction, ref iframeDepth, ref firstFoundDescription, token);
                    
                if (viewportMatch != null)
                {
                    logger.Info($"[CoordinateFinder] Found matching element with viewport-adjusted coordinates - SUCCESS");
                    return new LocatorRunResult
                    {
                        SeleniumElement = new SeleniumElementWrapper(viewportMatch),
                        Status = FindElementResultStatus.Success
                    };
                }
                
                // Try corners with adjusted coordinates
                token.ThrowIfCancellationRequested();
                _webAutomationIntegrator.SwitchToDefaultContent();
                var cornerMatch = TryFindMatchingElementAtCorners(finalX, finalY, finalWidth, finalHeight, instruction, ref firstFoundDescription, token);
                if (cornerMatch != null)
                {
                    logger.Info($"[CoordinateFinder] Found matching element at viewport-adjusted corner - SUCCESS");
                    return new LocatorRunResult
                    {
                        SeleniumElement = new SeleniumElementWrapper(cornerMatch),
                        Status = FindElementResultStatus.Success
                    };
                }
                
                logger.Info($"[CoordinateFinder] Viewport-adjusted coordinates also did not find a match");
                return null;
            }
            catch (Exception ex)
            {
                // Any failure here, including cancellation, is logged and treated as "no match",
                // so the caller falls through to its not-found result.
                logger.Warn(ex, "[CoordinateFinder] Error during viewport-adjusted coordinate search");
                return null;
            }
        }
        
        /// <summary>
        /// Helper method to format an element's identifying info for error messages.
        /// </summary>
        private string DescribeElement(IWebElement element)
        {
            try
            {
                string tag = element.TagName?.ToLower() ?? "unknown";
                string id = GetAttributeSafe(element, "id");
                string text = TruncateText(GetElementText(element), 50);
                
                var parts = new List<string> { $"<{tag}>" };
                if (!string.IsNullOrEmpty(id))
                    parts.Add($"id='{TruncateText(id, 40)}'");
                if (!string.IsNullOrEmpty(text))
                    parts.Add($"text='{text}'");
                
                return string.Join(" ", parts);
            }
            catch
            {
                return "<unknown element>";
            }
        }
        
        /// <summary>
        /// Build a descriptive error message showing what was expected vs what was found.
        /// </summary>
        private string BuildNotFoundMessage(string firstFoundDescription, PlayableScriptWebInstruction instruction)
        {
            var expectedParts = new List<string>();
            // The expected-attributes list is built before the null check below, but it is only
            // used when some element was found at the coordinates.
            if (!string.IsNullOrEmpty(instruction.DomElementTagName))
                expectedParts.Add($"tag='{instruction.DomElementTagName}'");
            if (!string.IsNullOrEmpty(instruction.DomElementText))
                expectedParts.Add($"text='{TruncateText(instruction.DomElementText, 50)}'");
            if (!string.IsNullOrEmpty(instruction.DomElementId))
                expectedParts.Add($"id='{TruncateText(instruction.DomElementId, 40)}'");
            if (!string.IsNullOrEmpty(instruction.DomElementName))
                expectedParts.Add($"name='{instruction.DomElementName}'");
            
            // A null description means every probe point was empty, as opposed to elements being
            // present but rejected.
            if (firstFoundDescription == null)
            {
                return "No element found at the stored coordinates. The page layout may have changed.";
            }
            
            string expectedDesc = expectedParts.Count > 0 
                ? string.Join(", ", expectedParts) 
                : "template instruction (no recorded attributes)";
            
            return $"Found {firstFoundDescription} at coordinates, but expected: {expectedDesc}";
        }

        /// <summary>
        /// Get all elements at a point in the current document, in the order returned by
        /// the browser's elementsFromPoint (topmost first), piercing open shadow roots.
        /// html and body are skipped.
        /// </summary>
        private IList<IWebElement> GetElementsAtPointDeep(int x, int y)
        {
            try
            {
                // The coordinates are put into the script as integers with ToString. Starting from
                // the document, each open shadow root found at the point is searched
                // breadth-first. Each element is added only once, and the visit limit stops
                // runaway loops. html and body are left out because they cover every point.
                string jsScript = @"
                    var __x=" + x.ToString() + @",__y=" + y.ToString() + @";
                    var __seen=new Set(),__out=[],__queue=[document],__visits=0;
                    while(__queue.length&&__visits++<10000){
                        var r=__queue.shift();
                        if(!r||typeof r.elementsFromPoint!=='function')continue;
                        var es;
                        try{es=r.elementsFromPoint(__x,__y);}catch(e){continue;}
                        if(!es)continue;
                        for(var i=0;i<es.length;i++){
                            var el=es[i];
                            if(!el||__seen.has(el))continue;
                            __seen.add(el);
                            var t=(el.tagName||'').toLowerCase();
                            if(t!=='html'&&t!=='body')__out.push(el);
                            if(el.shadowRoot)__queue.push(el.shadowRoot);
                        }
                    }
                    return __out;";
                var result = _webAutomationIntegrator.ExecuteAndReturnJS(jsScript);
                var elements = new List<IWebElement>();
                // A non-list result or non-element entries give an empty or shorter list instead
                // of an exception.
                if (result is System.Collections.IEnumerable enumerable)
                {
                    foreach (var item in enumerable)
                    {
                        if (item is IWebElement el)
                        {
                            elements.Add(el);
                        }
                    }
                }
                return elements;
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"[CoordinateFinder] Error in GetElementsAtPointDeep({x}, {y})");
                return new List<IWebElement>();
            }
        }
        
        /// <summary>
        /// Find matching element at point. Handles iframe recursion.
        /// SPECIAL: if element at point is an iframe, drill into it (don't check the iframe itself).
        /// Otherwise check current element.
        /// </summary>
        private IWebElement FindMatchingElementAtPoint(
            int x, int y,
            PlayableScriptWebInstruction instruction,
            ref int iframeDepth,
            ref string firstFoundDescription,
            CancellationToken token = default)
        {
            token.ThrowIfCancellationRequested();
            
            var elementsAtPoint = GetElementsAtPointDeep(x, y);
            
            if (elementsAtPoint.Count == 0)
            {
                logger.Info($"[CoordinateFinder] No elements at point ({x}, {y})");
                return null;
            }
            
            logger.Info($"[CoordinateFinder] {elementsAtPoint.Count} candidate(s) at ({x}, {y}) (deepest first, shadow-pierced)");
            
            foreach (var element in elementsAtPoint)
            {
                token.ThrowIfCancellationRequested();
                
                string tag;
                try
                {
                    // An element whose tag cannot be read, for example a stale one, is skipped
                    // instead of ending the search.
                    tag = element.TagName?.ToLower();
                }
                catch { continue; }
                
                // Track what's found for error messages
                if (firstFoundDescription == null)
                {
                    firstFoundDescription = DescribeElement(element);
                }
                
                // Frames are never matched themselves. The driver switches into the frame and the
                // point, shifted by the frame's position, is probed inside it, because the JS lookup
                // cannot see across a frame boundary.
                if (tag == "iframe" || tag == "frame")
                {
                    // This caps nested frame recursion. Deeper frames are skipped and the
                    // remaining candidates at this level are still checked.
                    if (iframeDepth >= MaxIframeDepth)
                    {
                        logger.Warn($"[CoordinateFinder] Reached max iframe depth ({MaxIframeDepth})");
                        continue;
                    }

                    var frameOffset = GetFrameContentOffset(element);
                    logger.Info($"[CoordinateFinder] Hit iframe at depth {iframeDepth}, drilling in at ({x - frameOffset.x},{y - frameOffset.y})");
                    try
                    {
                        _webAutomationIntegrator.SwitchToFrameByElement(element);
                        // The depth is raised only after the switch succeeds, so the count matches
                        // the number of frames the driver is actually inside.
                        iframeDepth++;
                    }
                    catch (Exception ex)
                    {
                        logger.Warn(ex, "[CoordinateFinder] Failed to switch to iframe");
                        continue;
                    }

                    // The point is made relative to the frame's content area by subtracting the
                    // frame's position, so it lines up with the frame's own viewport.
                    var result = FindMatchingElementAtPoint(
                        x - frameOffset.x, y - frameOffset.y, instruction, ref iframeDepth, ref firstFoundDescription, token);
                    // On success the driver is left inside the frame that holds the element, so
                    // the caller can act on it without switching again.
                    if (result != null) return result;

                    try
                    {
                        _webAutomationIntegrator.SwitchToParentFrame();
                        // The depth is lowered only when the switch back succeeds. If it fails,
                        // later candidates are checked in whatever frame the driver is in.
                        iframeDepth--;
                    }
                    catch (Exception ex)
                    {
                        logger.Warn(ex, "[CoordinateFinder] Failed to switch back to parent frame");
                    }
                }
                else
                {
                    string recordedTag = instruction.DomElementTagName?.ToLower();
                    // This first filter is on tag. A recorded tag rules out other tags before the
                    // more costly similarity check. With no recorded tag, every candidate goes
                    // through.
                    if (string.IsNullOrEmpty(recordedTag) || tag == recordedTag)
                    {
                        if (IsElementSimilar(element, instruction))
                        {
                            return element;
                        }
                    }
                }
            }
            
            return null;
        }
        
        /// <summary>
        /// Position of a frame's content area in the current viewport, or (0, 0) if unknown.
        /// </summary>
        private (int x, int y) GetFrameContentOffset(IWebElement frame)
        {
            try
            {
                var executor = (frame as IWrapsDriver)?.WrappedDriver as IJavaScriptExecutor;
                if (executor == null) return (0, 0);
                var r = executor.ExecuteScript(
                    "var e=arguments[0],b=e.getBoundingClientRect(),s=window.getComputedStyle(e);" +
                    "return [b.left+e.clientLeft+(parseFloat(s.paddingLeft)||0),b.top+e.clientTop+(parseFloat(s.paddingTop)||0)];",
                    frame) as System.Collections.IList;
                if (r == null || r.Count < 2) return (0, 0);
                return ((int)Math.Round(Convert.ToDouble(r[0])), (int)Math.Round(Convert.ToDouble(r[1])));
            }
            catch
            {
                return (0, 0);
            }
        }
        
        /// <summary>
        /// This tries to bring the browser's zoom and size close to the recording before probing.
        /// Differences are corrected where possible and never fail the search.
        /// </summary>
        private void AdjustBrowserIfNeeded(ElementLocationData locationData, float recordedZoom)
        {
            var viewport = _webAutomationIntegrator.GetBrowserViewportSize();
            int currentWidth = viewport.width;
            int currentHeight = viewport.height;
            float currentZoom = viewport.zoom;
            
            if (!IsWithinTolerance(currentZoom, recordedZoom, ZoomTolerance))
            {
                TryAdjustBrowserZoom(recordedZoom);
                // The viewport is re-read after a zoom change, because zoom can change the
                // reported width and height, and the size check below must use the new values.
                var newViewport = _webAutomationIntegrator.GetBrowserViewportSize();
                currentWidth = newViewport.width;
                currentHeight = newViewport.height;
                currentZoom = newViewport.zoom;
            }
            
            // Just resize on size difference, don't fail - we'll try anyway
            bool sizeMismatch = !IsWithinTolerance(currentWidth, locationData.ScreenWidth, SizeTolerance) ||
                               !IsWithinTolerance(currentHeight, locationData.ScreenHeight, SizeTolerance);
                               
            if (sizeMismatch)
            {
                // The browser is resized to the recorded screen size rather than failed. If the
                // resize does not take, the viewport-adjusted search in step 6 still scales the
                // coordinates.
                _webAutomationIntegrator.SetBrowserViewportSize(locationData.ScreenWidth, locationData.ScreenHeight);
            }
        }
        
        // Convert recorded coordinates to logical (unzoomed) coordinates.
        // When ElementX/ElementY is 0, fall back to ClickX/ClickY if available.
        private (int pageX, int pageY, int pageWidth, int pageHeight) ConvertToLogicalCoordinates(
            ElementLocationData locationData, float recordedZoom)
        {
            int screenX = locationData.ElementX;
            int screenY = locationData.ElementY;

            // A zero ElementX is treated as missing and replaced by ClickX when ClickX is
            // positive. A real element at x=0 therefore becomes the click point when one was
            // recorded.
            if (screenX == 0 && locationData.ClickX.HasValue && locationData.ClickX.Value > 0)
            {
                screenX = locationData.ClickX.Value;
                logger.Info($"[CoordinateFinder] ElementX is 0, using ClickX fallback: {screenX}");
            }
            if (screenY == 0 && locationData.ClickY.HasValue && locationData.ClickY.Value > 0)
            {
                screenY = locationData.ClickY.Value;
                logger.Info($"[CoordinateFinder] ElementY is 0, using ClickY fallback: {screenY}");
            }

            // Recorded values are in zoomed pixels, and dividing by zoom gives CSS pixels for
            // elementsFromPoint. For example, ElementX 300 at zoom 1.5 becomes 200, and width 90
            // becomes 60. Fractions are truncated toward zero.
            return (
                (int)(screenX / recordedZoom),
                (int)(screenY / recordedZoom),
                (int)(locationData.ElementWidth / recordedZoom),
                (int)(locationData.ElementHeight / recordedZoom)
            );
        }
        
        /// <summary>
        /// Try to find matching element by sampling coordinates near corners/edges of the element.
        /// This helps when the element spans a large area with wrapper divs.
        /// </summary>
        private IWebElement TryFindMatchingElementAtCorners(
            int x, int y, int width, int height,
            PlayableScriptWebInstruction instruction,
            ref string firstFoundDescription,
            CancellationToken token = default)
        {
            // Corners to try (slightly inset from edges to avoid border issues)
            var cornerPoints = new[]
            {
                (x + 5, y + 5),                    // Top-left
                (x + width - 5, y + 5),            // Top-right
                (x + 5, y + height - 5),           // Bottom-left
                (x + width - 5, y + height - 5),   // Bottom-right
            };
            
            foreach (var point in cornerPoints)
            {
                token.ThrowIfCancellationRequested();
                int iframeDepth = 0;
                var result = FindMatchingElementAtPoint(point.Item1, point.Item2, instruction, ref iframeDepth, ref firstFoundDescription, token);
                if (result != null)
                {
                    logger.Info($"[CoordinateFinder] Match at corner ({point.Item1}, {point.Item2})");
                    return result;
                }
                // A failed probe may leave the driver inside a frame, so it is reset before the
                // next corner.
                _webAutomationIntegrator.SwitchToDefaultContent(); // Reset for next point
            }
            
            return null;
        }

        /// <summary>
        /// True when no tag was recorded, or the found element's tag equals the recorded one.
        /// </summary>
        private bool TagMatchesIfRecorded(IWebElement foundElement, PlayableScriptWebInstruction instruction)
        {
            string recordedTag = instruction.DomElementTagName?.ToLower();
            if (string.IsNullOrEmpty(recordedTag))
                return true;

            try
            {
                return foundElement.TagName?.ToLower() == recordedTag;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Match the found text against the instruction's edited wildcard pattern.
        /// </summary>
        private bool MatchesPatternText(IWebElement foundElement, string foundText, PlayableScriptWebInstruction instruction)
        {
            bool matches = FoundElementRules.TextMatchesRecorded(instruction, foundText, foundText, string.Empty) &&
                           TagMatchesIfRecorded(foundElement, instruction);
            logger.Info(matches
                ? "[CoordinateFinder] MATCH: Text matches the edited wildcard pattern"
                : "[CoordinateFinder] Text does not match the edited wildcard pattern - rejecting");
            return matches;
        }
        
        /// <summary>
        /// Check if found element matches recorded instruction's SPECIFIC identifiers.
        /// STRICT: Only validate the most distinctive attributes, not generic UI attributes.
        /// </summary>
        private bool IsElementSimilar(
            IWebElement foundElement,
            PlayableScriptWebInstruction instruction)
        {
            logger.Info("[CoordinateFinder] === Starting element similarity check ===");
            logger.Info($"[CoordinateFinder] Recorded instruction: tag={instruction.DomElementTagName}, id={instruction.DomElementId}, name={instruction.DomElementName}, type={instruction.DomElementType}");
            
            // Get the found element's properties first
            string foundText = GetElementText(foundElement);
            string recordedText = instruction.DomElementText ?? "";
            
            logger.Info($"[CoordinateFinder] Comparing texts:");
            logger.Info($"[CoordinateFinder]   Found text: '{TruncateText(foundText, 150)}'");
            logger.Info($"[CoordinateFinder]   Recorded text: '{TruncateText(recordedText, 150)}'");
            
            // FIRST: If both texts are empty, this is critical
            // Compare by other attributes STRICTLY
            if (string.IsNullOrEmpty(recordedText) && string.IsNullOrEmpty(foundText))
            {
                logger.Info("[CoordinateFinder] Both texts empty, comparing by other attributes");
                return CompareByOtherAttributes(foundElement, instruction);
            }

            // An edited wildcard pattern takes precedence, and its result is final: there is no
            // fallback to similarity or attributes.
            if (FoundElementRules.HasPatternText(instruction))
            {
                return MatchesPatternText(foundElement, foundText, instruction);
            }

            string normalizedFound = NormalizeText(foundText);
            string normalizedRecorded = NormalizeText(recordedText);
            
            // Exact text match. Exact text + a different tag is a wrapper around the recorded element.
            if (normalizedFound == normalizedRecorded)
            {
                if (TagMatchesIfRecorded(foundElement, instruction))
                {
                    logger.Info("[CoordinateFinder] MATCH: Exact text match");
                    return true;
                }
                logger.Info($"[CoordinateFinder] Exact text match but tag mismatch: found='{foundElement.TagName?.ToLower()}' vs recorded='{instruction.DomElementTagName?.ToLower()}' - rejecting (likely wrapper element)");
            }

            // Partial / similar text
            if (!string.IsNullOrEmpty(normalizedRecorded) && !string.IsNullOrEmpty(normalizedFound))
            {
                double similarity = CalculateTextSimilarity(normalizedFound, normalizedRecorded);
                logger.Info($"[CoordinateFinder] Text similarity: {similarity:F1}%");
                // 60% similarity means the edit distance is at most 40% of the longer text. For
                // example, "submit" against "submit now" has distance 4 over length 10, which
                // gives 60% and passes.
                if (similarity >= 60)
                {
                    if (TagMatchesIfRecorded(foundElement, instruction))
                    {
                        logger.Info($"[CoordinateFinder] MATCH: Partial text match (similarity: {similarity:F1}% >= 60%)");
                        return true;
                    }
                    logger.Info($"[CoordinateFinder] Partial text match but tag mismatch: found='{foundElement.TagName?.ToLower()}' vs recorded='{instruction.DomElementTagName?.ToLower()}' - rejecting");
                }
                else
                {
                    logger.Info($"[CoordinateFinder] Text similarity too low ({similarity:F1}% < 60%)");
                }
            }
            
            // Template-instruction fallback: recorded text is empty but SelectedValue or a
            // Variable holds the actual target text. Try the alternative texts so the
            // coordinate path doesn't reject elements that would match.
            if (string.IsNullOrEmpty(recordedText) && !string.IsNullOrEmpty(normalizedFound) &&
                TryMatchByAlternativeText(normalizedFound, instruction))
            {
                if (TagMatchesIfRecorded(foundElement, instruction))
                {
                    return true;
                }
                logger.Info($"[CoordinateFinder] Alternative text matched but tag mismatch: found='{foundElement.TagName?.ToLower()}' vs recorded='{instruction.DomElementTagName?.ToLower()}'");
            }
            
            // Try matching by other attributes (without text)
            logger.Info("[CoordinateFinder] Text comparison failed, trying other attributes");
            return CompareByOtherAttributes(foundElement, instruction);
        }
        
        /// <summary>
        /// Compare element by other attributes when text is not available.
        /// CRITICAL: For element recovery, require STRICT attribute matching.
        /// Generic attributes like class are NOT sufficient to prove identity.
        /// </summary>
        private bool CompareByOtherAttributes(IWebElement foundElement, PlayableScriptWebInstruction instruction)
        {
            try
            {
                // === TAG COMPARISON ===
                string foundTag = foundElement.TagName?.ToLower();
                string recordedTag = instruction.DomElementTagName?.ToLower();
                
                // === ATTRIBUTE COMPARISON ===
                string foundId = GetAttributeSafe(foundElement, "id");
                string recordedId = instruction.DomElementId;
                
                string foundName = GetAttributeSafe(foundElement, "name");
                string recordedName = instruction.DomElementName;
                
                string foundType = GetAttributeSafe(foundElement, "type");
                string recordedType = instruction.DomElementType;
                
                logger.Info($"[CoordinateFinder] Comparing attributes:");
                logger.Info($"[CoordinateFinder]   Tag: found='{foundTag}' vs recorded='{recordedTag}'");
                logger.Info($"[CoordinateFinder]   ID: found='{foundId}' vs recorded='{recordedId}'");
                logger.Info($"[CoordinateFinder]   Name: found='{foundName}' vs recorded='{recordedName}'");
                logger.Info($"[CoordinateFinder]   Type: found='{foundType}' vs recorded='{recordedType}'");
                
                // === CRITICAL: TAG NAME MUST MATCH IF RECORDED ===
                // Div != Button. Period.
                if (!string.IsNullOrEmpty(recordedTag) && foundTag != recordedTag)
                {
                    logger.Info($"[CoordinateFinder] FAIL: Tag name mismatch");
                    return false; // Can't recover - different element type
                }
                
                // === PREFER STRONG ATTRIBUTE MATCHES ===
                // If ID matches AND exists in both, that's VERY strong evidence
                if (!string.IsNullOrEmpty(recordedId) && !string.IsNullOrEmpty(foundId))
                {
                    if (foundId == recordedId)
                    {
                        logger.Info($"[CoordinateFinder] MATCH: ID match (exact ID match)");
                        return true;
                    }
                    else if (ContainsDigits(recordedId))
                    {
                        // Recorded ID looks like a dynamic framework-generated ID;
                        // comparing it to the found id would reject legitimate re-renders.
                        // Fall through to attribute checks.
                        logger.Info($"[CoordinateFinder] Skipping ID comparison - recorded ID contains numbers (likely dynamic) and IDs differ: '{TruncateText(recordedId, 80)}'");
                    }
                    else
                    {
                        // ID is recorded but doesn't match
                        // Not failing here, just continuing to other checks
                        logger.Info($"[CoordinateFinder] ID mismatch (not failing, checking other attributes)");
                    }
                }
                
                // === CHECK NAME ===
                if (!string.IsNullOrEmpty(recordedName) && !string.IsNullOrEmpty(foundName))
                {
                    if (foundName == recordedName)
                    {
                        logger.Info($"[CoordinateFinder] MATCH: Name attribute match");
                        return true;
                    }
                    else
                    {
                        // Name mismatch - not failing
                        logger.Info($"[CoordinateFinder] Name mismatch (not failing, checking other attributes)");
                    }
                }
                
                // === CHECK TYPE + TAG COMBINATION ===
                // For specific types like button, checkbox, radio - moderately strict
                if (!string.IsNullOrEmpty(recordedType) && !string.IsNullOrEmpty(foundType))
                {
                    // Type + tag together
                    if (foundType == recordedType && foundTag == recordedTag)
                    {
                        logger.Info($"[CoordinateFinder] MATCH: Type attribute match with same tag");
                        return true;
                    }
                }
                
                // === FOR TEMPLATE INSTRUCTIONS (all attributes empty) ===
                // Template instructions have no recorded attributes - match by alternative text
                // or by the found element being input-like
                if (string.IsNullOrEmpty(recordedTag) && string.IsNullOrEmpty(recordedId) && 
                    string.IsNullOrEmpty(recordedName) && string.IsNullOrEmpty(recordedType))
                {
                    var foundText = NormalizeText(GetElementText(foundElement));
                    if (!string.IsNullOrEmpty(foundText) && TryMatchByAlternativeText(foundText, instruction))
                    {
                        return true;
                    }
                    
                    // Template instruction (no recorded data) at specific coordinates
                    // For typing instructions, accept if element is input-like
                    if (instruction.ActionType == PlayableScriptWebActionType.Type &&
                        IsInputLikeElement(foundElement))
                    {
                        logger.Info($"[CoordinateFinder] MATCH: Input template instruction - found input-like element '{foundTag}' at coordinates");
                        return true;
                    }
                    logger.Info($"[CoordinateFinder] FAIL: Template instruction - no text match and element is not an accepted input type (ActionType={instruction.ActionType})");
                }
                
                // NO MATCH - don't guess/infer/maybe
                logger.Info($"[CoordinateFinder] FAIL: No matching attributes found");
                return false;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "[CoordinateFinder] Error comparing attributes");
                return false;
            }
        }
        
        /// <summary>
        /// For template instructions (empty DomElementText), fall back to the
        /// instruction's SelectedValue or Variables to decide whether the found text is the
        /// intended target.
        /// </summary>
        private bool TryMatchByAlternativeText(string normalizedFoundText, PlayableScriptWebInstruction instruction)
        {
            // Check SelectedValue first
            if (!string.IsNullOrEmpty(instruction.SelectedValue))
            {
                string normalizedSelectedValue = NormalizeText(instruction.SelectedValue);
                if (!string.IsNullOrEmpty(normalizedSelectedValue))
                {
                    double similarity = CalculateTextSimilarity(normalizedFoundText, normalizedSelectedValue);
                    if (similarity >= 60)
                    {
                        logger.Info($"[CoordinateFinder] MATCH: Template instruction match using SelectedValue (similarity: {similarity:F1}%)");
                        return true;
                    }
                }
            }
            
            // Check each Variable value as a potential target text
            if (instruction.Variables != null)
            {
                foreach (var variable in instruction.Variables)
                {
                    string varValue = variable.Value;
                    if (string.IsNullOrEmpty(varValue)) continue;
                    
                    string normalizedVarValue = NormalizeText(varValue);
                    if (string.IsNullOrEmpty(normalizedVarValue)) continue;
                    
                    double similarity = CalculateTextSimilarity(normalizedFoundText, normalizedVarValue);
                    if (similarity >= 60)
                    {
                        logger.Info($"[CoordinateFinder] MATCH: Template instruction match using variable '{variable.Name}' (similarity: {similarity:F1}%)");
                        return true;
                    }
                }
            }
            
            return false;
        }
        
        /// <summary>
        /// Check if element is input-like (input, textarea, select, contenteditable, or ARIA textbox/combobox/searchbox).
        /// Used for template instructions - input-like elements are valid matches even without text.
        /// </summary>
        private bool IsInputLikeElement(IWebElement element)
        {
            try
            {
                string tag = element.TagName?.ToLower() ?? "";
                if (tag == "input" || tag == "textarea" || tag == "select")
                    return true;
                
                string contentEditable = element.GetAttribute("contenteditable");
                // Any contenteditable value other than a missing attribute, "false" or "inherit"
                // counts as editable, including the empty string.
                if (contentEditable != null && contentEditable != "false" && contentEditable != "inherit")
                    return true;
                
                string role = (GetAttributeSafe(element, "role"))?.ToLower() ?? "";
                if (role == "textbox" || role == "combobox" || role == "searchbox" ||
                    role == "spinbutton" || role == "listbox")
                    return true;
                
                return false;
            }
            catch { return false; }
        }
        
        /// <summary>
        /// Get element text from text, textContent, or value attributes.
        /// </summary>
        private string GetElementText(IWebElement element)
        {
            try
            {
                // First try Selenium's Text property
                string text = element.Text;
                if (!string.IsNullOrEmpty(text))
                    return text;
                
                // Try textContent attribute
                text = element.GetAttribute("textContent");
                if (!string.IsNullOrEmpty(text))
                    return text;
                
                // Try value attribute (for inputs)
                text = element.GetAttribute("value");
                if (!string.IsNullOrEmpty(text))
                    return text;
                
                // Try placeholder
                text = element.GetAttribute("placeholder");
                if (!string.IsNullOrEmpty(text))
                    return text;
                
                return "";
            }
            catch
            {
                return "";
            }
        }
        
        /// <summary>
        /// Safe attribute getter - returns empty string if not found.
        /// </summary>
        private string GetAttributeSafe(IWebElement element, string attributeName)
        {
            try
            {
                return element.GetAttribute(attributeName) ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Check if values are within tolerance.
        /// </summary>
        private bool IsWithinTolerance(float value1, float value2, float tolerance)
        {
            // The allowed gap scales with the second (recorded) value. For example, with a
            // recorded zoom of 1.25 and a tolerance of 0.1, current zooms from 1.125 to 1.375
            // pass. Math.Abs keeps the bound non-negative if the recorded value is negative.
            return Math.Abs(value1 - value2) <= Math.Abs(value2 * tolerance);
        }
        
        private bool IsWithinTolerance(int value1, int value2, int tolerance)
        {
            // This is an absolute gap in pixels. For example, with SizeTolerance 50, a current
            // width of 1870 against a recorded 1920 counts as a match.
            return Math.Abs(value1 - value2) <= tolerance;
        }
        
        /// <summary>
        /// Try to adjust browser zoom.
        /// </summary>
        private void TryAdjustBrowserZoom(float targetZoom)
        {
            try
            {
                // Only a target near 100% (within 0.05) is acted on, because the integrator only
                // exposes a reset to 100%. Any other recorded zoom leaves the browser zoom
                // unchanged.
                if (Math.Abs(targetZoom - 1.0f) < 0.05f)
                {
                    _webAutomationIntegrator.FocusOnWebDriverWindowAndSetZoomTo100();
                    // This pause gives the browser time to apply the zoom before the viewport is
                    // re-read in AdjustBrowserIfNeeded.
                    Thread.Sleep(200);
                }
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "[CoordinateFinder] Failed to adjust zoom");
            }
        }
        
        /// <summary>
        /// Normalize text for comparison.
        /// </summary>
        private string NormalizeText(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            // The literal entity text "&nbsp;" is replaced along with whitespace, so text captured
            // as markup compares equal to rendered text.
            text = text.Replace("&nbsp;", " ");
            text = Regex.Replace(text, @"\s+", " ");
            text = text.Trim().ToLower();
            return text;
        }
        
        /// <summary>
        /// Calculate text similarity.
        /// </summary>
        private double CalculateTextSimilarity(string text1, string text2)
        {
            if (string.IsNullOrEmpty(text1) && string.IsNullOrEmpty(text2))
                return 100;
            if (string.IsNullOrEmpty(text1) || string.IsNullOrEmpty(text2))
                return 0;
            
            int distance = LevenshteinDistance(text1, text2);
            int maxLength = Math.Max(text1.Length, text2.Length);
            // Similarity is 100 × (1 − distance / longer length). For example, "login" and "log
            // in" have distance 1 over length 6, which gives about 83.3%.
            double similarity = (1 - (double)distance / maxLength) * 100;
            return Math.Max(0, Math.Min(100, similarity));
        }
        
        /// <summary>
        /// Levenshtein distance.
        /// </summary>
        private int LevenshteinDistance(string s1, string s2)
        {
            // This is the full-matrix form, so it takes O(n·m) time and memory. Long text nodes
            // make each comparison more expensive.
            int[,] d = new int[s1.Length + 1, s2.Length + 1];
            for (int i = 0; i <= s1.Length; i++) d[i, 0] = i;
            for (int j = 0; j <= s2.Length; j++) d[0, j] = j;

            for (int i = 1; i <= s1.Length; i++)
            {
                for (int j = 1; j <= s2.Length; j++)
                {
                    int cost = (s1[i - 1] == s2[j - 1]) ? 0 : 1;
                    d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + cost);
                }
            }
            return d[s1.Length, s2.Length];
        }
        
        private string TruncateText(string text, int maxLength)
        {
            if (string.IsNullOrEmpty(text)) return "";
            // The result can be up to maxLength plus 3 characters, because of the "..." suffix.
            return text.Length > maxLength ? text.Substring(0, maxLength) + "..." : text;
        }
        
        /// <summary>
        /// Whether an id looks dynamically generated: it holds a run of 2+ digits,
        /// or 3+ digit-bearing segments separated by ':', '-', '_' or '.'.
        /// </summary>
        private bool ContainsDigits(string value)
        {
            if (string.IsNullOrEmpty(value)) return false;

            int k = 0;
            // Returns true as soon as two digits appear back to back. For example, "item12"
            // matches here, but "a1b2" does not, because the run counter resets on every
            // non-digit.
            foreach (char ch in value) if (char.IsDigit(ch)) { k++; if (k >= 2) return true; } else k = 0;

            // Second test: count the separator-delimited segments that contain at least one digit.
            // For example, "r:1:b2:c3" has three such segments and matches, while "a1-b2" has only
            // two and does not.
            int digitSegments = 0;
            bool segmentHasDigit = false;
            foreach (char ch in value)
            {
                if (ch == ':' || ch == '-' || ch == '_' || ch == '.')
                {
                    if (segmentHasDigit) digitSegments++;
                    segmentHasDigit = false;
                }
                else if (char.IsDigit(ch))
                {
                    segmentHasDigit = true;
                }
            }
            // The last segment has no trailing separator, so it is counted here.
            if (segmentHasDigit) digitSegments++;

            return digitSegments >= 3;
        }
    }
}
