/*
 * Provides browser-side helpers for a Selenium-driven Chromium player. It turns key-name arrays
 * into SendKeys strings, lists and switches tabs by window handle, and reads element attributes
 * and CSS through SeleniumElementWrapper. It also measures and resizes the viewport, waits for the
 * network to go idle, runs user C# scripts against the live driver, and reads the DevTools
 * debugger address. The network-idle wait has two paths. When `_globalCdpSession` exists, it polls
 * `_inflightRequests` under `_requestLockObject` every 500 ms, after resetting page tracking once
 * and pruning stuck requests on each round. When there is no session, or a non-timeout error
 * occurs, it polls the JavaScript Performance API instead. Viewport resizing depends on
 * GetBrowserViewportSize for every measurement and on WindowRestoreSizeTolerance to decide when it
 * is close enough.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis.Scripting;
using OpenQA.Selenium;
using Cyvovel.Infra.Log;
using Cyvovel.Infra.Utils;
using PlayerLogic.Interfaces.WebPlayer;
using PlayerLogic.Utils;


namespace PlayerLogic.WebPlayer.Selenium
{
    public abstract partial class ChromiumSeleniumIntegrator
    {
        /// <summary>
        /// Globals object handed to the script runner in ExecuteCSharpCode; both fields are
        /// `required`, so any object initializer must set them or the code does not compile.
        /// </summary>
        public class DriverObject
        {
            public required OpenQA.Selenium.IWebDriver Driver;
            /// <summary>
            /// Typed as object but holds the dynamic value built by
            /// CyvovelVariablesUtils.ToDynamic; ExecuteCSharpCode reads it back after the script
            /// runs, so changes a script makes to it flow into the returned variables.
            /// </summary>
            public required object CyvovelVars;
        }
        /// <summary>
        /// Static, so every integrator instance and every partial part of the class writes through
        /// this one logger.
        /// </summary>
        protected static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        
        /// <summary>
        /// Converts a string array of keys to a single string suitable for Selenium's SendKeys method.
        /// Handles special keys with proper Selenium Keys mapping.
        /// Only converts keys that are sent WITHOUT text (modifier-only or special keys).
        /// </summary>
        /// <param name="keysArray">Array of key names (e.g., ["ctrl", "a"], ["alt", "shift"], ["a"])</param>
        /// <returns>String containing the key sequence for Selenium (e.g., "\u0002\u0034" for ctrl+a)</returns>
        public string ConvertToSeleniumSendKeys(string[] keysArray)
        {
            // Null and empty input both yield an empty string, so a SendKeys call with it types
            // nothing.
            if (keysArray == null || keysArray.Length == 0)
            {
                return string.Empty;
            }

            // Separate modifiers from the main keys
            List<string> modifiers = new List<string>();
            List<string> mainKeys = new List<string>();

            foreach (string key in keysArray)
            {
                // KeyUtils.GetRawKey normalises each name, and any name it maps to null or empty
                // is dropped silently; the switch compares against lowercase literals, so a result
                // in any other form falls to the default branch.
                string processedKey = KeyUtils.GetRawKey(key);
                if (string.IsNullOrEmpty(processedKey))
                    continue;

                // Check if it's a modifier key
                switch (processedKey)
                {
                    case "alt":
                        modifiers.Add(OpenQA.Selenium.Keys.Alt);
                        break;
                    case "ctrl":
                        modifiers.Add(OpenQA.Selenium.Keys.Control);
                        break;
                    case "shift":
                        modifiers.Add(OpenQA.Selenium.Keys.Shift);
                        break;
                    // Special keys
                    case "enter":
                        mainKeys.Add(OpenQA.Selenium.Keys.Enter);
                        break;
                    case "tab":
                        mainKeys.Add(OpenQA.Selenium.Keys.Tab);
                        break;
                    case "esc":
                    case "escape":
                        mainKeys.Add(OpenQA.Selenium.Keys.Escape);
                        break;
                    case "backspace":
                        mainKeys.Add(OpenQA.Selenium.Keys.Backspace);
                        break;
                    case "delete":
                        mainKeys.Add(OpenQA.Selenium.Keys.Delete);
                        break;
                    case "insert":
                        mainKeys.Add(OpenQA.Selenium.Keys.Insert);
                        break;
                    case "home":
                        mainKeys.Add(OpenQA.Selenium.Keys.Home);
                        break;
                    case "end":
                        mainKeys.Add(OpenQA.Selenium.Keys.End);
                        break;
                    case "pgup":
                    case "pageup":
                        mainKeys.Add(OpenQA.Selenium.Keys.PageUp);
                        break;
                    case "pgdn":
                    case "pagedown":
                        mainKeys.Add(OpenQA.Selenium.Keys.PageDown);
                        break;
                    case "arrowup":
                    case "up":
                        mainKeys.Add(OpenQA.Selenium.Keys.ArrowUp);
                        break;
                    case "down":
                    case "arrowdown":
                        mainKeys.Add(OpenQA.Selenium.Keys.ArrowDown);
                        break;
                    case "left":
                    case "arrowleft":
                        mainKeys.Add(OpenQA.Selenium.Keys.ArrowLeft);
                        break;
                    case "right":
                    case "arrowright":
                        mainKeys.Add(OpenQA.Selenium.Keys.ArrowRight);
                        break;
                    // Function keys
                    case "f1":
                        mainKeys.Add(OpenQA.Selenium.Keys.F1);
                        break;
                    case "f2":
                        mainKeys.Add(OpenQA.Selenium.Keys.F2);
                        break;
                    case "f3":
                        mainKeys.Add(OpenQA.Selenium.Keys.F3);
                        break;
                    case "f4":
                        mainKeys.Add(OpenQA.Selenium.Keys.F4);
                        break;
                    case "f5":
                        mainKeys.Add(OpenQA.Selenium.Keys.F5);
                        break;
                    case "f6":
                        mainKeys.Add(OpenQA.Selenium.Keys.F6);
                        break;
                    case "f7":
                        mainKeys.Add(OpenQA.Selenium.Keys.F7);
                        break;
                    case "f8":
                        mainKeys.Add(OpenQA.Selenium.Keys.F8);
                        break;
                    case "f9":
                        mainKeys.Add(OpenQA.Selenium.Keys.F9);
                        break;
                    case "f10":
                        mainKeys.Add(OpenQA.Selenium.Keys.F10);
                        break;
                    case "f11":
                        mainKeys.Add(OpenQA.Selenium.Keys.F11);
                        break;
                    case "f12":
                        mainKeys.Add(OpenQA.Selenium.Keys.F12);
                        break;
                    // Any name not listed above, including a multi-letter word, is appended
                    // verbatim, so SendKeys types it as literal text character by character.
                    default:
                        // Regular character key
                        mainKeys.Add(processedKey);
                        break;
                }
            }

            // Build the final key sequence according to Selenium best practices
            // Pattern: [Modifiers] + [MainKeys] + [ReleaseModifiers]
            // Example: ctrl+alt+A → [Alt, Control] + ["A"] + [] (releases are handled by Selenium)
            
            StringBuilder result = new StringBuilder();
            
            // Add modifiers in order
            foreach (string modifier in modifiers)
            {
                // Modifiers keep their relative input order; no release key is appended here.
                result.Append(modifier);
            }
            
            // Add main keys
            foreach (string key in mainKeys)
            {
                result.Append(key);
            }

            return result.ToString();
        }

        #region Tabs Management

        /// <summary>
        /// Gets information about all open tabs/windows
        /// </summary>
        /// <returns>Collection of tab information</returns>
        public IEnumerable<Cyvovel.Infra.Model.BrowserTabInfo> GetTabs()
        {
            var result = new List<Cyvovel.Infra.Model.BrowserTabInfo>();
            
            // The active handle is read once, before the loop, and each entry's IsActive is a
            // plain string comparison against it.
            var currentTab = WebDriver.CurrentWindowHandle;
            var windowHandles = WebDriver.WindowHandles;
            
            // Index is the handle's position in WindowHandles, starting at 0, not a
            // browser-assigned tab number.
            var index = 0;
            foreach (var handle in windowHandles)
            {
                var tabInfo = new Cyvovel.Infra.Model.BrowserTabInfo
                {
                    Id = handle,
                    Index = index,
                    IsActive = handle == currentTab
                };
                result.Add(tabInfo);
                index++;
            }
            
            return result;
        }

        /// <summary>
        /// Closes the current tab
        /// </summary>
        public void CloseCurrentTab()
        {
            // Selenium's Close shuts the window that has driver focus and does not move focus to
            // another window, so a later command needs SwitchToTab first.
            WebDriver.Close();
        }

        /// <summary>
        /// Switches to a specific tab by ID
        /// </summary>
        /// <param name="tabId">Tab ID to switch to</param>
        /// <returns>True if successful, false otherwise</returns>
        public bool SwitchToTab(string tabId)
        {
            // Any failure, such as an unknown handle, is logged and reported as false instead of
            // propagating.
            try
            {
                WebDriver.SwitchTo().Window(tabId);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, LogCyvovelContext.WebPlayer, "Could not find tab with id " + tabId);
            }
            return false;
        }

        #endregion

        #region Element Details

        /// <summary>
        /// Works only for SeleniumElementWrapper; null or any other wrapper type returns null
        /// without logging. The result maps the two given key names to nested dictionaries of
        /// attribute name to value and computed CSS property to value.
        /// </summary>
        public Dictionary<string, object> GetElementDetails(IElementWrapper elementWrapper, string htmlAtrtibuteKeyName, string cssPropertyKeyName)
        {
            try
            {
                SeleniumElementWrapper seleniumElementWrapper = elementWrapper as SeleniumElementWrapper;
                if (seleniumElementWrapper != null)
                {
                    string script = GetElementDetailsScript(htmlAtrtibuteKeyName, cssPropertyKeyName);
                    // Selenium's .NET binding returns a JavaScript object as Dictionary<string,
                    // object>; if the cast fails, the catch below logs it and the method returns
                    // null.
                    return (Dictionary<string, object>)JsExecuter.ExecuteScript(script, new object[] { seleniumElementWrapper.SeleniumElement });
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, LogCyvovelContext.WebPlayer, "Error getting the element details");
            }

            return null;
        }

        public string GetElementAttributeValue(IElementWrapper elementWrapper, string attributeName)
        {
            string elementAttributeValue = null;

            try
            {
                SeleniumElementWrapper seleniumElementWrapper = elementWrapper as SeleniumElementWrapper;
                // The null-conditional call returns null for a null or non-Selenium wrapper;
                // driver errors are logged and also give null.
                elementAttributeValue = seleniumElementWrapper?.SeleniumElement.GetAttribute(attributeName);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, LogCyvovelContext.WebPlayer, $"Error getting the value of the element attribute '{attributeName}'");
            }

            return elementAttributeValue;
        }

        public string GetElementCssPropertyValue(IElementWrapper elementWrapper, string cssPropertyName)
        {
            string elementCssValue = null;

            try
            {
                SeleniumElementWrapper seleniumElementWrapper = elementWrapper as SeleniumElementWrapper;
                // Same pattern as GetElementAttributeValue: null wrapper or wrong type gives null,
                // and exceptions are logged and give null.
                elementCssValue = seleniumElementWrapper?.SeleniumElement.GetCssValue(cssPropertyName);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, LogCyvovelContext.WebPlayer, $"Error getting the value of the element CSS property '{cssPropertyName}'");
            }

            return elementCssValue;
        }

        #endregion

        #region Iframe Locations

        public System.Collections.Generic.ICollection<System.Drawing.Point> GetIframeLocations()
        {
            // Hands back WebDriverIframeLocations as it stands, without recomputing or filtering
            // it.
            return WebDriverIframeLocations;
        }

        #endregion

        #region Browser Properties

        /// <summary>
        /// Gets the browser viewport size
        /// </summary>
        /// <returns>Tuple containing width, height, and zoom level</returns>
        public (int width, int height, float zoom) GetBrowserViewportSize()
        {
            try
            {
                // Execute JavaScript to get viewport dimensions and zoom level
                var script = "return { width: window.innerWidth, height: window.innerHeight, zoom: window.devicePixelRatio };";
                // window.devicePixelRatio reflects both operating-system scaling and page zoom, so
                // the zoom value is not the page zoom alone.
                var result = ExecuteAndReturnJS(script);
                
                if (result is Dictionary<string, object> dict)
                {
                    // Convert.ToInt32 rounds a fractional JavaScript number to the nearest
                    // integer, with ties going to the even value, instead of truncating it.
                    int width = Convert.ToInt32(dict["width"]);
                    int height = Convert.ToInt32(dict["height"]);
                    float zoom = Convert.ToSingle(dict["zoom"]);
                    
                    return (width, height, zoom);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[ViewportSize] Error getting browser viewport size");
            }

            // Returned both when the script throws and when its result is not a dictionary, so a
            // caller cannot tell this fixed tuple from a real measurement.
            return (1457, 980, 1.0f); // Default fallback
        }

        /// <summary>
        /// Sets the browser viewport size so that window.innerWidth/innerHeight matches the target values.
        /// Uses an iterative approach: the window inner size = viewport + browser chrome (toolbar, borders).
        /// This compensates for the chrome height so the viewport matches exactly.
        /// </summary>
        /// <param name="targetViewportWidth">Target viewport (inner) width</param>
        /// <param name="targetViewportHeight">Target viewport (inner) height</param>
        /// <returns>True if successful, false otherwise</returns>
        public bool SetBrowserViewportSize(int targetViewportWidth, int targetViewportHeight)
        {
            try
            {
                // Step 1: Get the current viewport (inner) size
                var (currentViewportWidth, currentViewportHeight, _) = GetBrowserViewportSize();

                // Both axes must be within WindowRestoreSizeTolerance to skip resizing; a mismatch
                // on either one starts the loop.
                if (Math.Abs(currentViewportWidth - targetViewportWidth) <= WindowRestoreSizeTolerance &&
                    Math.Abs(currentViewportHeight - targetViewportHeight) <= WindowRestoreSizeTolerance)
                {
                    Logger.Info($"[ViewportSize] Viewport {currentViewportWidth}x{currentViewportHeight} already within tolerance of target {targetViewportWidth}x{targetViewportHeight}");
                    return true;
                }

                Logger.Info($"[ViewportSize] Resizing viewport from {currentViewportWidth}x{currentViewportHeight} to {targetViewportWidth}x{targetViewportHeight}");

                // Step 2: Iterative approach — set window size, measure viewport, compute chrome, adjust
                // Up to 3 attempts to converge to the exact viewport size
                for (int attempt = 1; attempt <= 3; attempt++)
                {
                    int widthDelta = targetViewportWidth - currentViewportWidth;
                    int heightDelta = targetViewportHeight - currentViewportHeight;

                    var currentWindowSize = WebDriver.Manage().Window.Size;
                    // Each new window dimension is clamped to at least 200 px, so a large negative
                    // delta cannot request a tiny or negative size.
                    int newWindowWidth = Math.Max(currentWindowSize.Width + widthDelta, 200);
                    int newWindowHeight = Math.Max(currentWindowSize.Height + heightDelta, 200);

                    Logger.Info($"[ViewportSize] Attempt {attempt}: viewport {currentViewportWidth}x{currentViewportHeight}, " +
                                $"window {currentWindowSize.Width}x{currentWindowSize.Height} -> {newWindowWidth}x{newWindowHeight}");

                    WebDriver.Manage().Window.Size = new System.Drawing.Size(newWindowWidth, newWindowHeight);
                    // Gives the browser time to lay out at the new size before the viewport is
                    // measured again.
                    System.Threading.Thread.Sleep(300);

                    var (measuredWidth, measuredHeight, _) = GetBrowserViewportSize();
                    Logger.Info($"[ViewportSize] After resize: viewport {measuredWidth}x{measuredHeight}");

                    // If viewport didn't change at all, the window can't be resized any further
                    bool viewportDidChange = Math.Abs(measuredWidth - currentViewportWidth) > 10 ||
                                             Math.Abs(measuredHeight - currentViewportHeight) > 10;
                    if (!viewportDidChange)
                    {
                        Logger.Warn($"[ViewportSize] Viewport did not respond to resize " +
                                    $"(stayed at {measuredWidth}x{measuredHeight}), aborting — something else constrains it");
                        WebDriver.Manage().Window.Size = currentWindowSize;
                        return false;
                    }

                    // The measured viewport becomes the baseline, so the next attempt's deltas
                    // correct whatever error the previous resize left.
                    currentViewportWidth = measuredWidth;
                    currentViewportHeight = measuredHeight;

                    if (Math.Abs(currentViewportWidth - targetViewportWidth) <= WindowRestoreSizeTolerance &&
                        Math.Abs(currentViewportHeight - targetViewportHeight) <= WindowRestoreSizeTolerance)
                    {
                        Logger.Info($"[ViewportSize] Viewport {currentViewportWidth}x{currentViewportHeight} within tolerance after attempt {attempt}");
                        return true;
                    }

                    // Loop: use measured values as the new baseline for the next adjustment
                }

                // Reached after three attempts that all moved the viewport but never came within
                // tolerance; the window is left at the last size set.
                Logger.Info($"[ViewportSize] Final: Target={targetViewportWidth}x{targetViewportHeight}, Actual={currentViewportWidth}x{currentViewportHeight}, Success=False");
                return false;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[ViewportSize] Error setting browser viewport size");
                return false;
            }
        }

        /// <summary>
        /// Generates JavaScript code to retrieve element details
        /// </summary>
        /// <param name="htmlAttributesKey">Key for HTML attributes in result</param>
        /// <param name="cssPropertiesKey">Key for CSS properties in result</param>
        /// <returns>JavaScript code as string</returns>
        private static string GetElementDetailsScript(string htmlAttributesKey, string cssPropertiesKey)
        {
            // Interpolated verbatim string: the doubled braces become single JavaScript braces,
            // and the two key names are spliced into the quoted property accesses. arguments[0] is
            // the element passed by GetElementDetails.
            return $@"
            var element = arguments[0];
            var result = {{}};
            
            var attributes = {{}};
            for (var i = 0; i < element.attributes.length; i++) {{
                attributes[element.attributes[i].name] = element.attributes[i].value;
            }}
            result['{htmlAttributesKey}'] = attributes;
            
            var cssProperties = {{}};
            var computedStyle = window.getComputedStyle(element);
            for (var i = 0; i < computedStyle.length; i++) {{
                cssProperties[computedStyle[i]] = computedStyle.getPropertyValue(computedStyle[i]);
            }}
            result['{cssPropertiesKey}'] = cssProperties;

            return result;";
        }

        #endregion Browser Properties
        
        #region Windows API
        
        private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        private static readonly IntPtr HWND_NOTOPMOST = new IntPtr(-2);

        #endregion

        #region CDP Network Monitoring
        
        /// <summary>
        /// Stores information about an inflight network request
        /// </summary>
        private class NetworkRequestInfo
        {
            public string RequestId { get; set; }
            public string Url { get; set; }
            public string ResourceType { get; set; }
            public string Method { get; set; }
            public string DocumentUrl { get; set; } // The page URL that initiated this request
            public DateTime StartTime { get; set; }
            public bool IsIgnored { get; set; } // Whether this may hang detection should be ignored

            /// <summary>
            /// Null url, type and document URL become fixed placeholders and a null method becomes
            /// "GET", so logging never has to handle nulls.
            /// </summary>
            public NetworkRequestInfo(string requestId, string url, string resourceType, string method, string documentUrl)
            {
                RequestId = requestId;
                Url = url ?? "unknown";
                ResourceType = resourceType ?? "unknown";
                Method = method ?? "GET";
                DocumentUrl = documentUrl ?? "";
                StartTime = DateTime.Now;
                IsIgnored = false;
            }

            /// <summary>
            /// Measured against the local clock from construction time, the same clock the wait
            /// loops use.
            /// </summary>
            public double AgeInSeconds => (DateTime.Now - StartTime).TotalSeconds;
        }

        // Default network idle wait time - can be adjusted if consistent timeouts occur
        private static int _networkIdleThresholdMs = 5000; // 5 seconds default

        /// <summary>
        /// Asynchronous wrapper for WaitForNetworkIdle
        /// </summary>
        public Task WaitForNetworkIdleAsync(int maxSecondsToWait, bool failIfNotReady)
        {
            // Returns the same task WaitForNetworkIdle produces, including any TimeoutException it
            // faults with.
            return WaitForNetworkIdle(maxSecondsToWait, failIfNotReady);
        }

        /// <summary>
        /// Waits until network is idle (no relevant inflight requests for a period)
        /// </summary>
        /// <param name="maxSecondsToWait">Maximum time to wait in seconds</param>
        /// <param name="failIfNotReady">If true, fails the instruction when network doesn't become idle; if false, continues anyway</param>
        /// <returns>Task that completes when network is idle or timeout is reached</returns>
        public async Task WaitForNetworkIdle(int maxSecondsToWait, bool failIfNotReady = false)
        {
            // Idle means zero relevant inflight requests held for at least this long. With 500 ms
            // polling, the first zero only starts the timer, and idle is confirmed on a later poll
            // about 1000 ms on, so at least three consecutive zero readings are needed.
            const int idleThresholdMs = 1000;

            Logger.Info(LogCyvovelContext.WebPlayer, "[NETWORK] ========== Waiting for Network Idle ==========");
            Logger.Info(LogCyvovelContext.WebPlayer, $"[NETWORK] Max wait time: {maxSecondsToWait} seconds, Fail if not ready: {failIfNotReady}");

            // Ensure global CDP monitoring is set up - if not available, fall back to JavaScript
            if (_globalCdpSession == null)
            {
                Logger.Warn(LogCyvovelContext.WebPlayer, "[NETWORK] Global CDP monitoring not available. Falling back to JavaScript-based detection.");
                // The fallback gets the same time budget and failure mode as this path.
                await WaitForNetworkIdleUsingJavaScript(maxSecondsToWait, failIfNotReady);
                return;
            }

            try
            {
                // Reset network tracking state at the start of wait (new page)
                ResetNetworkTrackingForCurrentPage();

                DateTime startTime = DateTime.Now;
                TimeSpan maxWaitTime = TimeSpan.FromSeconds(maxSecondsToWait);
                DateTime? idleStartTime = null;
                int previousRelevantInflight = -1; // Track previous count to log changes
                
                while (DateTime.Now - startTime < maxWaitTime)
                {
                    // Cleanup stuck requests first
                    CleanupStuckRequests();

                    // Get current relevant inflight count (use snapshot to avoid concurrent access issues)
                    int currentRelevantInflight;
                    List<NetworkRequestInfo> relevantRequestsSnapshot;
                    
                    // The filtered list is built inside the lock, and logging below iterates that
                    // private copy, so it never enumerates the live collection.
                    lock (_requestLockObject)
                    {
                        var relevantRequests = _inflightRequests.Values
                            .Where(r => !r.IsIgnored)
                            .ToList();
                        relevantRequestsSnapshot = relevantRequests;
                        currentRelevantInflight = relevantRequests.Count;
                    }

                    var elapsed = (DateTime.Now - startTime).TotalSeconds;
                    var remaining = maxSecondsToWait - elapsed;

                    // Log network status changes or periodic updates
                    if (currentRelevantInflight != previousRelevantInflight)
                    {
                        if (currentRelevantInflight == 0)
                        {
                            Logger.Info(LogCyvovelContext.WebPlayer, $"[NETWORK] ⏸ Network appears IDLE (0 relevant inflight) | Elapsed: {elapsed:F1}s | Remaining: {remaining:F1}s");
                        }
                        else
                        {
                            Logger.Info(LogCyvovelContext.WebPlayer, $"[NETWORK] ⏳ WAITING... Relevant inflight: {currentRelevantInflight} | Elapsed: {elapsed:F1}s | Remaining: {remaining:F1}s");
                            foreach (var req in relevantRequestsSnapshot.Take(5)) // Show first 5
                            {
                                Logger.Info(LogCyvovelContext.WebPlayer, $"[NETWORK]    - {req.Url} [{req.ResourceType}] (started: {req.StartTime:HH:mm:ss.fff}, age: {req.AgeInSeconds:F1}s)");
                            }
                            if (relevantRequestsSnapshot.Count > 5)
                            {
                                Logger.Info(LogCyvovelContext.WebPlayer, $"[NETWORK]    ... and {relevantRequestsSnapshot.Count - 5} more");
                            }
                        }
                        previousRelevantInflight = currentRelevantInflight;
                    }

                    // A zero reading starts the idle timer only if none is running; a non-zero
                    // reading clears it, so the 1000 ms must be continuous.
                    if (currentRelevantInflight == 0)
                    {
                        // Network appears idle - check if it stays idle for threshold
                        if (idleStartTime == null)
                        {
                            idleStartTime = DateTime.Now;
                        }
                        else
                        {
                            var idleDuration = (DateTime.Now - idleStartTime.Value).TotalMilliseconds;
                            if (idleDuration >= idleThresholdMs)
                            {
                                Logger.Info(LogCyvovelContext.WebPlayer, $"[NETWORK] ========== Network is IDLE (0 relevant requests for {idleThresholdMs}ms) ==========");
                                return;
                            }
                        }
                    }
                    else
                    {
                        // Network became inflight again, reset idle timer
                        idleStartTime = null;
                    }

                    // Wait a bit before checking again
                    await Task.Delay(500);
                }

                // Timeout reached - build message with pending requests
                List<NetworkRequestInfo> pendingRequests;
                // Recounted under the lock after the deadline, so the report and the exception
                // text reflect the state at timeout, not the last poll.
                lock (_requestLockObject)
                {
                    pendingRequests = _inflightRequests.Values
                        .Where(r => !r.IsIgnored)
                        .ToList();
                }
                
                if (pendingRequests.Count > 0)
                {
                    Logger.Error(LogCyvovelContext.WebPlayer, "[NETWORK] Requests still pending at timeout:");
                    foreach (var req in pendingRequests.Take(10)) // Show first 10
                    {
                        Logger.Error(LogCyvovelContext.WebPlayer, $"[NETWORK]    - {req.Url} [{req.ResourceType}] (started: {req.StartTime:HH:mm:ss.fff}, age: {req.AgeInSeconds:F1}s)");
                    }
                    if (pendingRequests.Count > 10)
                    {
                        Logger.Error(LogCyvovelContext.WebPlayer, $"[NETWORK]    ... and {pendingRequests.Count - 10} more");
                    }
                }

                // Only failIfNotReady turns a timeout into an exception; otherwise the method
                // returns normally after the warnings.
                if (failIfNotReady)
                {
                    string errorMsg = $"[NETWORK] ❌ TIMEOUT - Network did not become idle within {maxSecondsToWait} seconds. {pendingRequests.Count} relevant requests still inflight.";
                    Logger.Error(LogCyvovelContext.WebPlayer, errorMsg);
                    Logger.Error(LogCyvovelContext.WebPlayer, "[NETWORK] ========== Network Wait FAILED - Instruction will fail ==========");
                    throw new System.TimeoutException(errorMsg);
                }
                else
                {
                    Logger.Warn(LogCyvovelContext.WebPlayer, $"[NETWORK] ⚠ TIMEOUT - Network wait timeout reached after {maxSecondsToWait} seconds. {pendingRequests.Count} relevant requests still inflight.");
                    Logger.Warn(LogCyvovelContext.WebPlayer, "[NETWORK] ========== Continuing anyway (continue mode) ==========");
                }
            }
            catch (System.TimeoutException)
            {
                // Re-throw TimeoutException so it can be caught by instruction handlers
                throw;
            }
            catch (Exception ex)
            {
                // If CDP monitoring fails, fall back to JavaScript-based detection
                Logger.Error(ex, LogCyvovelContext.WebPlayer, "[NETWORK] Error in WaitForNetworkIdle. Falling back to JavaScript-based detection.");
                // The fallback gets the full maxSecondsToWait again, so the total wait can exceed
                // the requested maximum when CDP polling fails late.
                await WaitForNetworkIdleUsingJavaScript(maxSecondsToWait, failIfNotReady);
                return;
            }
        }

        /// <summary>
        /// Fallback method: Checks network status using JavaScript Performance API
        /// </summary>
        private async Task WaitForNetworkIdleUsingJavaScript(int maxSecondsToWait, bool failIfNotReady)
        {
            Logger.Info(LogCyvovelContext.WebPlayer, $"Using JavaScript-based network idle detection (max {maxSecondsToWait} seconds)...");
            
            DateTime startTime = DateTime.Now;
            TimeSpan maxWaitTime = TimeSpan.FromSeconds(maxSecondsToWait);
            
            // This cast sits outside the loop's try, so a driver that does not implement
            // IJavaScriptExecutor throws straight to the caller.
            var jsExecutor = (IJavaScriptExecutor)WebDriver;
            int stableChecks = 0;
            int lastResourceCount = -1;
            // Counts readings in a row where the finished-resource count stayed the same and the
            // document was complete.
            const int requiredStableChecks = 3; // Need 3 consecutive checks with the same finished count
            
            while (DateTime.Now - startTime < maxWaitTime)
            {
                try
                {
                    // Check whether the document is still loading and how many resource loads have finished;
                    // a growing count between checks means loads are still in progress
                    var script = @"
                        var resources = performance.getEntriesByType('resource');
                        if (document.readyState !== 'complete') {
                            return -1;
                        }
                        return resources.length;
                    ";
                    
                    var resourceCount = Convert.ToInt32(jsExecutor.ExecuteScript(script));
                    // A reading counts as pending when the document is not complete (-1) or the
                    // count changed since the last poll. Example: readings 42, 45, 45, 45, 45
                    // become pending, pending, stable 1, stable 2, stable 3, so idle is declared
                    // on the fifth poll.
                    var pendingRequests = (resourceCount < 0 || resourceCount != lastResourceCount) ? 1 : 0;
                    // Also stored when -1, so the first complete reading after loading always
                    // differs from the stored value and counts as pending.
                    lastResourceCount = resourceCount;
                    
                    if (pendingRequests == 0)
                    {
                        stableChecks++;
                        if (stableChecks >= requiredStableChecks)
                        {
                            Logger.Info(LogCyvovelContext.WebPlayer, "Network is idle via JavaScript. All requests completed.");
                            return;
                        }
                    }
                    else
                    {
                        stableChecks = 0; // Reset if requests are still pending
                        Logger.Debug(LogCyvovelContext.WebPlayer, $"Still waiting for network requests via JavaScript ({resourceCount} finished so far)...");
                    }
                }
                catch (Exception ex)
                {
                    // A failed check leaves stableChecks and lastResourceCount unchanged, so
                    // errors neither reset nor advance progress toward idle.
                    Logger.Debug(ex, LogCyvovelContext.WebPlayer, "Error checking network status via Performance API");
                }
                
                await Task.Delay(500); // Check every 500ms
            }
            
            // Same timeout contract as the CDP path: throw only in fail mode, otherwise warn and
            // return.
            if (failIfNotReady)
            {
                string errorMsg = $"Network did not become idle within {maxSecondsToWait} seconds. Instruction failed.";
                Logger.Error(LogCyvovelContext.WebPlayer, errorMsg);
                throw new System.TimeoutException(errorMsg);
            }
            else
            {
                Logger.Warn(LogCyvovelContext.WebPlayer, $"Network idle wait timeout reached after {maxSecondsToWait} seconds. Continuing anyway.");
            }
        }

        #endregion

        /// <summary>
        /// Runs user C# against the live driver. The tuple holds a success flag, the runner's
        /// locals, a state or error text, and the script-updated variables as strings. The
        /// variables element is null on both exception paths but is filled whenever the runner
        /// returns, even when it reports failure.
        /// </summary>
        public async Task<(bool success, object returnVariables, string errorMessage, IDictionary<string, string> additionalVariables)> ExecuteCSharpCode(string code, IDictionary<string, string> cyvovelVariables)
        {
            // The token is cancelled 60 seconds after creation and passed to the runner; the using
            // declaration disposes it when the method exits.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60)); // 1 minute timeout for CSharp Code instructions
            try
            {
                dynamic cyvovelVars = CyvovelVariablesUtils.ToDynamic(cyvovelVariables);
                var globals = new DriverObject { Driver = WebDriver, CyvovelVars = cyvovelVars };

                var (isSucceed, localsDictionary, stateToString) = await _cSharpUtils.ExecuteCodeAsync(
                    code,
                    globals,
                    new[] { typeof(OpenQA.Selenium.IWebDriver).Assembly },
                    new[] { "OpenQA.Selenium" },
                    cts.Token);

                // Reads CyvovelVars back from the globals object, not from the input dictionary,
                // so assignments the script made are included.
                IDictionary<string, string> pandasVariables = CyvovelVariablesUtils.ToDictionary((dynamic)globals.CyvovelVars);
                return (isSucceed, localsDictionary, stateToString, pandasVariables);
            }
            catch (CompilationErrorException compileErr)
            {
                // Compiler diagnostics are joined one per line, and the object slot gets a fresh
                // empty object instead of locals.
                return (false, new object(), "Invalid code: " + string.Join(Environment.NewLine, compileErr.Diagnostics), null);
            }
            catch (Exception e)
            {
                // Every other failure, including one caused by the 60-second cancellation, is
                // reduced to its message text here.
                return (false, new object(), "Error executing code: " + e.Message, null);
            }
        }

        private static bool _checkedBackdoorExistance = false;

        public string GetDebuggerAddress()
        {
            // Casting to IHasCapabilities throws if the driver does not implement it; the
            // exception is not caught here.
            ICapabilities capabilities = ((IHasCapabilities)WebDriver).Capabilities;

            // Chrome options are checked before Edge options, and the first dictionary that holds
            // a debuggerAddress key wins.
            foreach (string capabilityKey in new[] { "goog:chromeOptions", "ms:edgeOptions" })
            {
                // `as` yields null when the capability is absent or not a dictionary, so that key
                // is skipped.
                var options = capabilities.GetCapability(capabilityKey) as System.Collections.Generic.IDictionary<string, object>;
                if (options != null && options.TryGetValue("debuggerAddress", out var value))
                {
                    // A present key with a null value gives an empty string, the same result as no
                    // key at all.
                    return value?.ToString() ?? string.Empty;
                }
            }

            // No chrome/edge options defined (e.g. plain Firefox) — no debugger address available
            return string.Empty;
        }
    }
}
