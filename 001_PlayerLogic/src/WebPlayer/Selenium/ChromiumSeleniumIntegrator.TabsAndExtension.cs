using System.Diagnostics;
using Newtonsoft.Json;
using OpenQA.Selenium;
using TelraVan.Player;
using TelraVan.Player.PlayableScript;
using PlayerLogic.WebPlayer.WebSelectors;
using Cyvovel.Infra.Log;
using Cyvovel.Infra.Utils.Task;
using static Cyvovel.Infra.Utils.win.Win32Api;

namespace PlayerLogic.WebPlayer.Selenium;

public abstract partial class ChromiumSeleniumIntegrator
{
    /// <summary>
    /// Selects the best tab for main navigation (popup navigation to user URL).
    /// Priority:
    /// 1. Main New Tab page (chrome://newtab/) - the original blank tab
    /// 2. Any real http/https tab (not Chrome internal tabs)
    /// 3. Any non-chrome:// tab
    /// 4. First available tab as fallback
    /// </summary>
    private string SelectMainTabForNavigation()
    {
        try
        {
            var currentHandle = WebDriver.CurrentWindowHandle;
            Logger.Info(LogCyvovelContext.Navigation, $"[SELECT_MAIN_TAB] Current window handle: {currentHandle}");

            // Priority 1: Find the main New Tab page (chrome://newtab/)
            foreach (var handle in WebDriver.WindowHandles)
            {
                // Reading Url needs the driver focused on that tab, so each check switches to it;
                // a handle returned here is also the one left focused.
                WebDriver.SwitchTo().Window(handle);
                var url = WebDriver.Url ?? "";
                Logger.Info(LogCyvovelContext.Navigation, $"[SELECT_MAIN_TAB] Checking handle {handle}: URL = {url}");

                // The main New Tab is exactly chrome://newtab/ (no additional path)
                if (url.Equals("chrome://newtab/", StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Info(LogCyvovelContext.Navigation, $"[SELECT_MAIN_TAB] ✓ Selected main New Tab page: {handle}");
                    return handle;
                }
            }

            // Priority 2: Find any real http/https tab (actual websites)
            foreach (var handle in WebDriver.WindowHandles)
            {
                WebDriver.SwitchTo().Window(handle);
                var url = WebDriver.Url ?? "";

                if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                    url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Info(LogCyvovelContext.Navigation, $"[SELECT_MAIN_TAB] ✓ Selected existing http/https tab: {handle}");
                    return handle;
                }
            }

            // Priority 3: Find any tab that's not a chrome://newtab/ variant or chrome-extension://
            // Exclude ALL internal chrome pages that aren't actual user-controlled tabs
            var excludedPrefixes = new[] { "chrome://newtab-footer/", "chrome://omnibox-popup", 
                                          "chrome-untrusted://", "chrome-extension://" };
            foreach (var handle in WebDriver.WindowHandles)
            {
                WebDriver.SwitchTo().Window(handle);
                var url = WebDriver.Url ?? "";

                var isExcluded = excludedPrefixes.Any(prefix => url.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));

                if (!isExcluded)
                {
                    Logger.Info(LogCyvovelContext.Navigation, $"[SELECT_MAIN_TAB] ✓ Selected first non-excluded tab: {handle}");
                    return handle;
                }
            }

            // Priority 4: Fallback to first available tab
            var fallbackHandle = WebDriver.WindowHandles.First();
            WebDriver.SwitchTo().Window(fallbackHandle);
            Logger.Warn(LogCyvovelContext.Navigation, $"[SELECT_MAIN_TAB] ⚠ Using fallback (first window): {fallbackHandle}");
            return fallbackHandle;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, LogCyvovelContext.Navigation, "[SELECT_MAIN_TAB] Error selecting main tab for navigation");
            // After an error the driver may be focused on whichever tab was last checked, and that
            // handle is what gets returned.
            return WebDriver.CurrentWindowHandle;
        }
    }

    /// <summary>
    /// Prints all window handles with their URLs for debugging purposes.
    /// </summary>
    private void PrintAllWindowHandlesAndUrls()
    {
        try
        {
            var allHandles = WebDriver.WindowHandles;
            Logger.Info(LogCyvovelContext.Navigation, $"[WINDOW_HANDLES] Total window handles: {allHandles.Count}");

            var currentHandle = WebDriver.CurrentWindowHandle;
            Logger.Info(LogCyvovelContext.Navigation, $"[WINDOW_HANDLES] Current active handle: {currentHandle}");

            int index = 0;
            foreach (var handle in allHandles)
            {
                try
                {
                    // The saved handle is restored after each read so that listing the tabs leaves
                    // the driver focused where it started.
                    var savedHandle = WebDriver.CurrentWindowHandle;
                    WebDriver.SwitchTo().Window(handle);
                    var url = WebDriver.Url ?? "";
                    var isCurrent = (handle == currentHandle) ? " <-- CURRENT" : "";
                    Logger.Info(LogCyvovelContext.Navigation, $"[WINDOW_HANDLES] [{index}] Handle: {handle}, URL: {url}{isCurrent}");
                    WebDriver.SwitchTo().Window(savedHandle);
                    // The index only goes up for handles whose URL was read, so after a failure
                    // the numbers no longer match positions in the handle list.
                    index++;
                }
                catch (Exception ex)
                {
                    Logger.Warn(ex, LogCyvovelContext.Navigation, $"[WINDOW_HANDLES] Could not get URL for handle {handle}");
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, LogCyvovelContext.Navigation, "[WINDOW_HANDLES] Error printing window handles and URLs");
        }
    }

    private async Task EnsureCorrectWindowContext()
    {
        try
        {
            var activeHandle = WebDriver.CurrentWindowHandle;
            Logger.Info($"[WINDOW_CONTEXT] EnsureCorrectWindowContext: Active window handle = {activeHandle}");
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[WINDOW_CONTEXT] Error in EnsureCorrectWindowContext");
        }
    }

    public bool IsBrowserClosed()
    {
        try
        {
            // Fast path: the driver belongs to a browser we own. A browser we do not own
            // has no PID at all, so fall back to counting the windows it reports rather
            // than assuming a browser that was never started.
            if (this.WebDriverBrowserPID <= 0)
            {
                Logger.Debug(LogCyvovelContext.WebPlayer, "Browser process id is unknown; falling back to the window check");
                return this.AllWindowsAreClosed();
            }

            // GetProcessById throws when no process has this id, so the catch below reports the
            // browser as closed; a live process still needs the window check.
            Process.GetProcessById(this.WebDriverBrowserPID);
            return this.AllWindowsAreClosed();
        }
        catch (Exception exc)
        {
            Logger.Error(exc, LogCyvovelContext.WebPlayer, "Error checking web automation browser status");
            // Any failure while checking is treated as a closed browser.
            return true;
        }
    }

    private static bool IsMouseAction(PlayableScriptWebActionType actionType) =>
        actionType is PlayableScriptWebActionType.Click
                   or PlayableScriptWebActionType.CheckBox
                   or PlayableScriptWebActionType.RadioButton
                   or PlayableScriptWebActionType.Image;

    /// <summary>
    /// Sends mouseover, mousedown, mouseup and then the requested event to arguments[0], each
    /// bubbling and cancelable.
    /// </summary>
    private static string BuildMouseActionTriggerJs(string eventToTrigger) => $@"
                triggerMouseEvent(arguments[0], ""mouseover"");
                triggerMouseEvent(arguments[0], ""mousedown"");
                triggerMouseEvent(arguments[0], ""mouseup"");
                triggerMouseEvent(arguments[0], ""{eventToTrigger}"");

                function triggerMouseEvent(node, eventType) {{
                    var clickEvent = document.createEvent('MouseEvents');
                    clickEvent.initEvent(eventType, true, true);
                    node.dispatchEvent(clickEvent);
                    console.log('***** run click using script, event type:'+eventType+' the affected node: '+ node.outerHTML);
                }}
            ";

    private static string BuildInputValueSetterJs(string newValue) => $@"
                setInputValue(arguments[0], {System.Text.Json.JsonSerializer.Serialize(newValue ?? string.Empty)});

                function setInputValue(inputElement, value) {{
                    if (!inputElement || inputElement.tagName !== 'INPUT') {{
                        console.error('The provided element is not a valid input element.');
                        return;
                    }}

                    inputElement.value = value; // Set the input value
                    console.log('***** Value set for input: ' + value);
                }}
            ";

    public async Task UpdateCurrentRunChromeTabIdToRecordingChromeTabId(int activeTabId,int recordingOpenedTabId, CancellationToken? token)
    {
        var currentRunTabId = this.seleniumTabsManager.GetOriginalRecordingTabId(activeTabId);
        if (currentRunTabId != recordingOpenedTabId)
        {
            await this.seleniumTabsManager.UpdateCurrentRunChromeTabIdToRecordingChromeTabId(activeTabId, recordingOpenedTabId, token);
        }
    }

    public int GetOriginalRecordTabId(int currentTabId)
    {
        return this.seleniumTabsManager.GetOriginalRecordingTabId(currentTabId);
    }

    public async Task SetCurrentRecordTabId(int chromeTabId, bool useCurrentWindowHandle = false, CancellationToken? token = null)
    {
        var allHandles = this.WebDriver.WindowHandles;
        foreach (var handle in allHandles)
        {
            Logger.Info(LogCyvovelContext.WebPlayer, "Window Handle: " + handle);
        }

        Logger.Info(LogCyvovelContext.WebPlayer, "Currrent Window Handle: " + this.WebDriver.CurrentWindowHandle);

        if (!useCurrentWindowHandle)
        {
            // Without useCurrentWindowHandle the newest handle, the last one in the list, is taken
            // as the tab being recorded.
            await this.seleniumTabsManager.SetCurrentRecordTabId(chromeTabId, this.WebDriver.WindowHandles.Last(), token);
        }
        else
        {
            await this.seleniumTabsManager.SetCurrentRecordTabId(chromeTabId, this.WebDriver.CurrentWindowHandle, token);
        }
    }

    public void CheckIfNeedToSetCurrentRecordTabId()
    {
    }

    /// <summary>
    /// Recovers when the tab Selenium is working on was closed. The recorded tab is remapped to the newest remaining
    /// application page, and the run moves on there instead of waiting for one that is never coming back.
    /// </summary>
    /// <returns>True when the run can continue on another tab, false otherwise.</returns>
    public async Task<bool> RecoverFromClosedTab(PlayableScriptWebInstruction webInstruction, CancellationToken? token)
    {
        // Nothing is stale until Selenium actually failed to use a tab.
        try
        {
            // Reading the handle is the probe: it throws NoSuchWindowException only when the
            // window Selenium points at has been closed, and any other result means there is
            // nothing to recover.
            var _ = this.WebDriver.CurrentWindowHandle;
            return false;
        }
        catch (OpenQA.Selenium.NoSuchWindowException)
        {
            // This is what we are here for: the run was pointing at a tab that is gone.
        }
        catch (Exception reason)
        {
            Logger.Warn(LogCyvovelContext.WebPlayer, $"[TAB_FALLBACK] Could not read the current window: {reason.Message}");
            return false;
        }

        try
        {
            var fallbackHandle = this.seleniumTabsManager.FindFallbackApplicationTab();
            if (fallbackHandle == null)
            {
                Logger.Warn(LogCyvovelContext.WebPlayer, "[TAB_FALLBACK] Current window was closed and no application page is left to continue on");
                return false;
            }

            // Critical: the user has to see why the run is about to show a tab that is not the one they recorded.
            SendIndicationMessage?.Invoke("SWITCHING_TAB_AUTO");

            // The next instruction that names that tab resolves to the replacement, not the dead handle.
            if (webInstruction.RecordingTabId != 0)
            {
                await this.seleniumTabsManager.AddOrChangeTabsSeleniumId(webInstruction.RecordingTabId, fallbackHandle, token);
            }

            Logger.Info(LogCyvovelContext.WebPlayer, $"[TAB_FALLBACK] Current window was closed, continuing instruction {webInstruction.Number} on window {fallbackHandle}");
            return true;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception reason)
        {
            Logger.Warn(reason, LogCyvovelContext.WebPlayer, "[TAB_FALLBACK] Failed to move to a remaining application page");
            return false;
        }
    }

    public void RemoveTabFromCollection(int chromeTabId)
    {
        seleniumTabsManager.RemoveMapping(chromeTabId);
    }

    public bool MarkVisibleElementsThatContainTheWord(string word, bool isInput)
    {
        bool returnValue = false;
        try
        {
            // Remove "or dropdown" from the word
            var modifiedWord = word.Replace("or dropdown", "");

            // make sure that the object that we manipulate is not inside a hidden element
            var wordLiteral = XPathLiteral.Of(modifiedWord);
            string wordXpath = $"//*[not(ancestor::*[contains(@style,'display: none;')]) and (" +
                $"contains(translate(normalize-space(text()), 'ABCDEFGHIJKLMNOPQRSTUVWXYZ', 'abcdefghijklmnopqrstuvwxyz'), translate(normalize-space({wordLiteral}), 'ABCDEFGHIJKLMNOPQRSTUVWXYZ', 'abcdefghijklmnopqrstuvwxyz')) or " +
                $"contains(translate(normalize-space(@value), 'ABCDEFGHIJKLMNOPQRSTUVWXYZ', 'abcdefghijklmnopqrstuvwxyz'), translate(normalize-space({wordLiteral}), 'ABCDEFGHIJKLMNOPQRSTUVWXYZ', 'abcdefghijklmnopqrstuvwxyz')) or " +
                $"contains(translate(normalize-space(@placeholder), 'ABCDEFGHIJKLMNOPQRSTUVWXYZ', 'abcdefghijklmnopqrstuvwxyz'), translate(normalize-space({wordLiteral}), 'ABCDEFGHIJKLMNOPQRSTUVWXYZ', 'abcdefghijklmnopqrstuvwxyz')) or " +
                $"contains(translate(normalize-space(@aria-label), 'ABCDEFGHIJKLMNOPQRSTUVWXYZ', 'abcdefghijklmnopqrstuvwxyz'), translate(normalize-space({wordLiteral}), 'ABCDEFGHIJKLMNOPQRSTUVWXYZ', 'abcdefghijklmnopqrstuvwxyz')) or " +
                $"contains(translate(normalize-space(@title), 'ABCDEFGHIJKLMNOPQRSTUVWXYZ', 'abcdefghijklmnopqrstuvwxyz'), translate(normalize-space({wordLiteral}), 'ABCDEFGHIJKLMNOPQRSTUVWXYZ', 'abcdefghijklmnopqrstuvwxyz'))" +
                $")]";

            // The word is passed as an XPath string literal, so quotes inside it keep the
            // expression valid.
            var elements = WebDriver.FindElements(By.XPath(wordXpath));
            var jsLocal = (IJavaScriptExecutor)WebDriver;

            foreach (var element in elements)
            {
                // Matches are tagged with the cyvovel-word attribute so later steps can find
                // them; RemoveTheWordAttribute clears the tag.
                jsLocal.ExecuteScript("arguments[0].setAttribute('cyvovel-word', 'true');", element);
                returnValue = true;
            }

            // Extract the first letter and the rest of the word
            var firstLetter = modifiedWord.Length > 0 ? modifiedWord.Substring(0, 1) : "";
            var secondLetter = modifiedWord.Length > 1 ? modifiedWord.Substring(1) : "";

            // Convert to lowercase
            firstLetter = firstLetter.ToLowerInvariant();
            secondLetter = secondLetter.ToLowerInvariant();

            // Then, add XPath for SAP Fiori style access keys
            if (secondLetter != "")
            {
                var xpath = $"//*[contains(@class, 'lsButton__text') and " +
                            $"contains(translate(normalize-space(.), 'ABCDEFGHIJKLMNOPQRSTUVWXYZ', 'abcdefghijklmnopqrstuvwxyz'), {XPathLiteral.Of(secondLetter)}) and " +
                            $"   .//*[@class='urAccessKey' and translate(., 'ABCDEFGHIJKLMNOPQRSTUVWXYZ', 'abcdefghijklmnopqrstuvwxyz')={XPathLiteral.Of(firstLetter)}]]";

                var foundElements = WebDriver.FindElements(By.XPath(xpath));
                foreach (var element in foundElements)
                {
                    // Unlike the first search, these buttons are marked only when displayed and
                    // enabled.
                    if (element.Displayed && element.Enabled)
                    {
                        jsLocal.ExecuteScript("arguments[0].setAttribute('cyvovel-word', 'true');", element);
                        returnValue = true;
                    }
                }
            }
        }
        catch (Exception exc)
        {
            Logger.Error(exc, LogCyvovelContext.WebPlayer, "Error in MarkVisibleElementsThatContainTheWord");
        }

        // True when at least one element was tagged by either search.
        return returnValue;
    }

    public void RemoveTheWordAttribute()
    {
        //remove the cyvovel-word attribute
        string wordXpath = "//*[@cyvovel-word]";

        var elements = WebDriver.FindElements(By.XPath(wordXpath));
        var jsLocal = (IJavaScriptExecutor)WebDriver;

        foreach (var element in elements)
        {
            jsLocal.ExecuteScript("arguments[0].removeAttribute('cyvovel-word');", element);
        }
    }

    public async Task<string> GetTabNameByIndexFromExtension(int tabIndex, CancellationToken? token)
    {
        var ctsSuccess = new CyvovelCancellationTokenSource();
        var getTabNameRequest = $"{{\"type\": \"getTabNameByIndex\", \"tabIndex\": {tabIndex}}}";

        try
        {
            // The order sets the WaitAny index: success handle first, caller token second.
            var handles = token.HasValue ? [ctsSuccess.Token.WaitHandle, token.Value.WaitHandle] : new[] { ctsSuccess.Token.WaitHandle };

            var resolveTask = Task.Run(async () =>
                {
                    if (SendMessageFromServerToExtension != null)
                    {
                        SendMessageFromServerToExtension.Invoke(this, getTabNameRequest);
                        // The loop ends when UpdateTabNameResponse stores a reply or the token is
                        // cancelled; with no token it runs until a reply arrives, even after the
                        // 4000 ms wait has given up.
                        while (this.currentTabName == null)
                        {
                            await TaskUtils.WaitAndThrowIfCancelledAsync(100, token);
                        }
                    }

                    // The outer method may already have disposed ctsSuccess after a timeout, so
                    // the source is checked before it is cancelled.
                    if (!ctsSuccess.IsDisposed)
                    {
                        await ctsSuccess.CancelAsync();
                    }
                }
            );

            // WaitAny returns the index of the first signalled handle: 0 when the background task
            // cancelled ctsSuccess after a reply arrived, 1 when the caller's token fired, and
            // WaitHandle.WaitTimeout (258) when 4000 ms pass with neither.
            var waitResult = WaitHandle.WaitAny(handles, 4000);
            ctsSuccess.Dispose();

            switch (waitResult)
            {
                case 1:
                    Logger.Error(LogCyvovelContext.WebPlayer, "Token was cancelled when GetTabNameByIndex was called.");
                    return string.Empty;
                // 258 is the value of WaitHandle.WaitTimeout.
                case 258: //Timeout
                    Logger.Info(LogCyvovelContext.WebPlayer, "Timeout: Did not receive response from GetTabNameByIndex");
                    return string.Empty;
                case 0:
                {
                    var result = this.currentTabName ?? string.Empty;
                    // Clearing the stored name keeps the next call's wait loop from returning at
                    // once with this reply.
                    this.currentTabName = null;
                    return result;
                }
                default:
                    return string.Empty;
            }
        }
        catch
        {
            Logger.Info(LogCyvovelContext.WebPlayer, "Error: Did not receive response from GetTabNameByIndex");
            return string.Empty;
        }
    }

    public void UpdateTabNameResponse(string response)
    {
        this.currentTabName = response;
    }

    public async Task UpdateCurrentRunChromeTabIdToRecordingChromeTabId(int recordingTabId, CancellationToken? token)
    {
        var ctsSuccess = new CyvovelCancellationTokenSource();
        var getCurrentTabIdRequest =$"{{\"type\": \"getActiveTabId\", \"isTabId\": \"true\"}}";

        try
        {
            WaitHandle[] handles;
            if (token.HasValue)
            {
                handles = [ctsSuccess.Token.WaitHandle, token.Value.WaitHandle];
            }
            else
            {
                handles = [ctsSuccess.Token.WaitHandle];
            }

            var callSeleniumTask = Task.Run(
                async () =>
                {
                    if (SendMessageFromServerToExtension != null)
                    {
                        SendMessageFromServerToExtension.Invoke(this, getCurrentTabIdRequest);
                        while (string.IsNullOrEmpty(this.currentTabId))
                        {
                            await TaskUtils.WaitAndThrowIfCancelledAsync(100, token);
                        }
                    }

                    if (!ctsSuccess.IsDisposed)
                    {
                        await ctsSuccess.CancelAsync();
                    }
                }
            );

            // Same index rule as the tab-name lookup, with a 20000 ms limit: 0 means a tab id
            // arrived, 1 means the caller cancelled, 258 means timeout.
            var waitResult = WaitHandle.WaitAny(handles, 20000);

            //dispose the cancellation token source
            ctsSuccess.Dispose();
            switch (waitResult)
            {
                case 1:
                    Logger.Error(LogCyvovelContext.WebPlayer, "Token was cancelled when GetActiveTabId was called.");
                    break;
                case 258: //Timeout
                    Logger.Info(LogCyvovelContext.WebPlayer, "Timeout: Did not receive reponse from GetActiveTabId");
                    break;
                case 0:
                    if (!string.IsNullOrEmpty(this.currentTabId))
                    {
                        // Convert.ToInt32 throws on a reply that is not a number; the catch below
                        // logs it as a missing response.
                        var runTabId = Convert.ToInt32(this.currentTabId);

                        if (runTabId > 0)
                        {
                            // A run tab that already has a recording tab mapped is left alone;
                            // only an unmapped tab (lookup returns 0) gets mapped to the recording
                            // tab here.
                            if (seleniumTabsManager.GetOriginalRecordingTabId(runTabId) == 0)
                            {
                                await this.seleniumTabsManager.UpdateCurrentRunChromeTabIdToRecordingChromeTabId(runTabId, recordingTabId, token);
                            }
                        }

                        // The reply field is reset after use so the next request waits for a fresh
                        // answer instead of reusing this one.
                        this.currentTabId = string.Empty;
                    }
                    else
                    {
                        Logger.Info(LogCyvovelContext.WebPlayer, "Did not receive reponse from GetActiveTabId");
                    }

                    break;
            }
        }
        catch
        {
            Logger.Info(LogCyvovelContext.WebPlayer, "Error: Did not receive reponse from GetActiveTabId");
        }
    }

    public void UpdateTabIdResponse(string response)
    {
        // A null reply is ignored so the waiting loop keeps polling instead of treating null as an
        // answer.
        if (response != null)
        {
            this.currentTabId = response;
        }
    }

    public void SetSendMessageToExtension(EventHandler<string> SendMessage)
    {
        this.SendMessageFromServerToExtension += SendMessage;
    }

    public void RemoveSendMessageToExtension(EventHandler<string> SendMessage)
    {
        this.SendMessageFromServerToExtension -= SendMessage;
    }

    /// <summary>
    /// Finds all visible non-hidden elements that match the given text and returns their coordinates.
    /// </summary>
    /// <param name="searchText">The text to search for in element text content and attributes</param>
    /// <returns>JSON string containing a list of element coordinates</returns>
    public async Task<string> FindElementsByVisibleText(string searchText)
    {
        try
        {
            // Clear any previous response
            _elementsByTextResponse = null;

            var message = new { type = "findElementsByVisibleText", searchText = searchText, isInput = false, includeContentEditable = false};
            string jsonMessage = JsonConvert.SerializeObject(message);

            // Send message to extension to find elements
            if (SendMessageFromServerToExtension != null)
            {
                SendMessageFromServerToExtension.Invoke(this, jsonMessage);

                // Wait for response (max 10 seconds)
                const int checkRetries = 100;
                const int msWaitBetweenRetries = 100;

                // 100 checks 100 ms apart give about 10 seconds; on timeout an empty string is
                // returned.
                for (int attempts = 0; string.IsNullOrEmpty(_elementsByTextResponse) && attempts < checkRetries; attempts++)
                {
                    await Task.Delay(msWaitBetweenRetries);
                }
            }

            // An empty string means no reply arrived in time or no extension handler was attached.
            return _elementsByTextResponse ?? "";
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Error finding elements by visible text");
            return "";
        }
    }

    /// <summary>
    /// Called when the extension returns findElementsByVisibleText results
    /// </summary>
    public void UpdateElementsByTextResponse(string response)
    {
        this._elementsByTextResponse = response;
    }

    /// <summary>
    /// Triggers an auto-enrichment by sending uid to the extension
    /// The extension will look up pending info in the map and set it up
    /// </summary>
    /// <param name="uid">Unique identifier in format {tabId}:{runtimeId}</param>
    public void TriggerEnrichmentAction(string uid)
    {
        try
        {
            // With no handler attached the message is dropped silently.
            if (SendMessageFromServerToExtension == null)
            {
                return;
            }

            var message = new { type = "triggerEnrichmentAction", uid = uid};
            string jsonMessage = JsonConvert.SerializeObject(message);

            // Send the current cycle's message - this will trigger the pending info
            SendMessageFromServerToExtension.Invoke(this, jsonMessage);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Error triggering enrichment action");
        }
    }

    /// <summary>
    /// Perform a direct mouse click at specific viewport coordinates using JavaScript.
    /// This uses JavaScript's click method which is more reliable for replaying recorded actions.
    /// The element at the coordinates is determined at click time, not when the function was called.
    /// </summary>
    /// <param name="x">X coordinate in viewport (relative to visible window)</param>
    /// <param name="y">Y coordinate in viewport (relative to visible window)</param>
    public void ClickByCoordinates(int x, int y)
    {
        try
        {
            // Use JavaScript to click at specific coordinates
            // This is more reliable than Selenium's Actions API for recorded script replay
            JsExecuter.ExecuteScript(
                "var el = document.elementFromPoint(arguments[0], arguments[1]); if (el) el.click();",
                x, y);
            Logger.Info(LogCyvovelContext.WebPlayer, $"Clicked by coordinates ({x}, {y})");
        }
        catch (Exception ex)
        {
            Logger.Error(ex, LogCyvovelContext.WebPlayer, $"ClickByCoordinates failed at ({x}, {y})");
            // The failure is logged and then rethrown so the caller still sees it.
            throw;
        }
    }
    
    protected void Init()
    {
        // Init must run before ClickByCoordinates, which uses JsExecuter.
        this.JsExecuter = (IJavaScriptExecutor)WebDriver;
    }

    public static void StartForUnpackedExtension()
    {
        try
        {
            Logger.Debug(LogCyvovelContext.WebPlayer, "getting list");
            // Try to find an existing CyvovelWebRecorderForChrome.exe process
            var processes = Process.GetProcesses().Where(p => p.ProcessName.Equals("CyvovelWebRecorderForChrome")).ToArray();
            if (processes.Length > 0)
            {
                // Only the first matching process is killed; any further copies keep running.
                var process = processes[0];
                process.Kill(); // Not friendly, but it's what we want (:
            }
        }
        catch (Exception exc)
        {
            Logger.Warn(exc, LogCyvovelContext.WebPlayer, "failed to kill host");
        }
    }

    public void LaunchHostForUnpackedExtension()
    {
        // Setting Url already loads the page; the following Navigate call only returns the
        // navigation object.
        WebDriver.Url = "http://startwebhost";
        WebDriver.Navigate();

    }

    public Process? GetMainWindowHandle(IntPtr id)
    {
        uint processId;
        // The window's owning process id is looked up, and the process with that id is returned,
        // or null when none is running.
        GetWindowThreadProcessId(id, out processId);
        return Process.GetProcesses().FirstOrDefault(x => x.Id == processId);
    }

    public void SwitchToDefaultContent()
    {
        try
        {
            this.WebDriver.SwitchTo().DefaultContent();
        }
        catch (NoSuchWindowException exc)
        {
            Logger.Error(exc, LogCyvovelContext.WebPlayer, FailedToFindWindowErrorMessage);
        }
    }

    public void SwitchToFrameByElement(IWebElement frameElement)
    {
        this.WebDriver.SwitchTo().Frame(frameElement);
    }

    public void SwitchToParentFrame()
    {
        this.WebDriver.SwitchTo().ParentFrame();
    }

    private FrameProperties GetFrameProperties(string frameList)
    {
        var framePropertiesForReplay = new FrameProperties();
        if (!string.IsNullOrEmpty(frameList))
        {
            // The frame list is split on ';' into items like "id:main"; for each property the
            // first item containing that key is used, and the value is everything after its first
            // colon.
            var frameListItems = frameList.Split(';');
            // Contains matches anywhere in the item, so an item such as "name:grid" or
            // "class:grid" would also be picked up by a search for a shorter key appearing inside
            // it.
            var idProperty = frameListItems.Where(x => x.Contains("id:")).FirstOrDefault();
            framePropertiesForReplay.id = !string.IsNullOrEmpty(idProperty)
                ? idProperty.Substring(idProperty.IndexOf(":") + 1, idProperty.Length - idProperty.IndexOf(":") - 1)
                : string.Empty;

            var nameProperty = frameListItems.Where(x => x.Contains("name:")).FirstOrDefault();
            framePropertiesForReplay.name = !string.IsNullOrEmpty(nameProperty)
                ? nameProperty.Substring(nameProperty.IndexOf(":") + 1, nameProperty.Length - nameProperty.IndexOf(":") - 1)
                : string.Empty;

            var titleProperty = frameListItems.Where(x => x.Contains("title:")).FirstOrDefault();
            framePropertiesForReplay.title = !string.IsNullOrEmpty(titleProperty)
                ? titleProperty.Substring(titleProperty.IndexOf(":") + 1, titleProperty.Length - titleProperty.IndexOf(":") - 1)
                : string.Empty;

            var classProperty = frameListItems.Where(x => x.Contains("class:")).FirstOrDefault();
            framePropertiesForReplay.className = !string.IsNullOrEmpty(classProperty)
                ? classProperty.Substring(classProperty.IndexOf(":") + 1, classProperty.Length - classProperty.IndexOf(":") - 1)
                : string.Empty;

            var indexProperty = frameListItems.Where(x => x.Contains("index:")).FirstOrDefault();
            framePropertiesForReplay.index = !string.IsNullOrEmpty(indexProperty)
                ? indexProperty.Substring(indexProperty.IndexOf(":") + 1, indexProperty.Length - indexProperty.IndexOf(":") - 1)
                : string.Empty;
        }

        // An empty or null list gives properties with their default values; a key that is not
        // found gives an empty string.
        return framePropertiesForReplay;
    }
}
