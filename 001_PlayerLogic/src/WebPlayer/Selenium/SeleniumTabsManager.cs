using Newtonsoft.Json;
using NLog;
using OpenQA.Selenium;
using OpenQA.Selenium.Chromium;
using OpenQA.Selenium.Support.UI;
using Cyvovel.Infra.Log;
using Cyvovel.Infra.Utils.Task;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PlayerLogic.WebPlayer.Selenium;

/// <summary>
/// Manages the mapping and lifecycle of browser tabs across two ID systems:
///
///   1. Chrome recording id    →  ID that the recording uses to reference tabs
///   2. Selenium window handle →  ephemeral ID that WebDriver uses to switch windows
///
/// A third mapping links tabs opened mid-run back to their original recording-stage ID.
/// </summary>
public class SeleniumTabsManager
{
    // -------------------------------------------------------------------------
    // Static fields
    // -------------------------------------------------------------------------

    protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Upper bound on how long CheckForNewTabs polls for a window opened since the last tab check
    /// before giving up and returning to the original window.
    /// </summary>
    private static readonly TimeSpan DefaultNewTabTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// A new window still on a blank page is adopted only after it stays blank this long, since
    /// fresh windows usually navigate away from about:blank right after opening.
    /// </summary>
    private static readonly TimeSpan DefaultBlankPageGrace = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Delay between polls of the window list; with the 10 second default timeout this gives about
    /// 40 polls before the wait gives up.
    /// </summary>
    private static readonly TimeSpan NewTabPollInterval = TimeSpan.FromMilliseconds(250);

    // -------------------------------------------------------------------------
    // Instance fields
    // -------------------------------------------------------------------------

    private readonly Dictionary<int, string> _tabsRecordingChromeIdToSeleniumId;

    /// <summary>
    /// Keyed by the tab id seen during this run, valued by the recording-stage id it stands in for;
    /// GetOriginalRecordingTabId returns 0 for keys not present.
    /// </summary>
    private readonly Dictionary<int, int> _tabsCurrentRecordingChromeIdToOriginalRecordingChromeId;

    private readonly Collection<int> _tabsOpenedManuallyByTheUser;

    private readonly IWebDriver WebDriver;

    /// <summary>
    /// Baseline of window handles known as of the last tab check; WaitForNewApplicationTab treats
    /// only handles outside this set as new.
    /// </summary>
    protected ReadOnlyCollection<string> webDriverWindowHandles;

    private readonly TimeSpan _newTabTimeout;

    private readonly TimeSpan _blankPageGrace;

    // -------------------------------------------------------------------------
    // Constructor
    // -------------------------------------------------------------------------

    public SeleniumTabsManager(IWebDriver inWebDriver)
        : this(inWebDriver, DefaultNewTabTimeout, DefaultBlankPageGrace)
    {
    }

    public SeleniumTabsManager(IWebDriver inWebDriver, TimeSpan newTabTimeout, TimeSpan blankPageGrace)
    {
        _newTabTimeout = newTabTimeout;
        _blankPageGrace = blankPageGrace;
        _tabsRecordingChromeIdToSeleniumId = new Dictionary<int, string>();
        _tabsCurrentRecordingChromeIdToOriginalRecordingChromeId = new Dictionary<int, int>();
        _tabsOpenedManuallyByTheUser = new Collection<int>();
        WebDriver = inWebDriver;
        // Snapshot taken at construction so the first CheckForNewTabs only treats windows opened
        // after this point as new.
        webDriverWindowHandles = WebDriver.WindowHandles;
    }

    // -------------------------------------------------------------------------
    // Reset
    // -------------------------------------------------------------------------

    public void ClearAllTabs()
    {
        // Clears all three tab collections; the window handle baseline is left as it is.
        _tabsRecordingChromeIdToSeleniumId.Clear();
        _tabsCurrentRecordingChromeIdToOriginalRecordingChromeId.Clear();
        _tabsOpenedManuallyByTheUser.Clear();
    }

    public void ClearTabsOpenedManuallyByTheUser()
    {
        _tabsOpenedManuallyByTheUser.Clear();
    }

    public void RemoveFromTabsOpenedManuallyByTheUser(int chromeTabId)
    {
        _tabsOpenedManuallyByTheUser.Remove(chromeTabId);
    }

    // =========================================================================
    // Dictionary 1 — _tabsRecordingChromeIdToSeleniumId
    //   TryGetSeleniumTabIdFromChromeId
    //   AddOrUpdateMapping
    //   RemoveMapping
    // =========================================================================

    public bool TryGetSeleniumTabIdFromChromeId(int chromeTabId, out string seleniumTabId)
    {
        return _tabsRecordingChromeIdToSeleniumId.TryGetValue(chromeTabId, out seleniumTabId);
    }

    /// <summary>
    /// Returns a snapshot of all Selenium tab handles currently mapped to recording tabs.
    /// </summary>
    public IReadOnlyCollection<string> GetKnownSeleniumTabHandles()
    {
        // Copied into a list so callers get a snapshot that later map changes do not alter.
        return _tabsRecordingChromeIdToSeleniumId.Values.ToList().AsReadOnly();
    }

    public void AddOrUpdateMapping(int chromeTabId, string seleniumTabId)
    {
        _tabsRecordingChromeIdToSeleniumId[chromeTabId] = seleniumTabId;
    }

    public void RemoveMapping(int chromeTabId)
    {
        // Drops the id from all three collections so no stale routing or manual-open flag remains
        // for a closed tab.
        _tabsRecordingChromeIdToSeleniumId.Remove(chromeTabId);
        _tabsCurrentRecordingChromeIdToOriginalRecordingChromeId.Remove(chromeTabId);
        _tabsOpenedManuallyByTheUser.Remove(chromeTabId);
    }

    // =========================================================================
    // MAIN OPERATIONS
    // =========================================================================

    public async Task SetNewSeleniumTabIdToExistingChromeId(int key, string newValue, CancellationToken? token)
    {
        // Copy taken before the change so the map is logged only when the assignment actually
        // altered it.
        Dictionary<int, string> oldTabsRecordingChromeIdToSeleniumId = new Dictionary<int, string>(_tabsRecordingChromeIdToSeleniumId);
        var updatedNameBlacklist = new Dictionary<int, string>(_tabsRecordingChromeIdToSeleniumId) { [key] = newValue };
        // The map is cleared and refilled from the copy with the new value, rather than assigned
        // in place; the resulting contents are the same as an indexer assignment.
        _tabsRecordingChromeIdToSeleniumId.Clear();
        foreach (var pair in updatedNameBlacklist)
        {
            _tabsRecordingChromeIdToSeleniumId.Add(pair.Key, pair.Value);
        }

        // Logging failures, including cancellation of the log delay, are swallowed so they never
        // fail the mapping update, which has already been applied.
        try
        {
            if (!AreDictionariesIdentical(oldTabsRecordingChromeIdToSeleniumId, _tabsRecordingChromeIdToSeleniumId))
            {
                await PrintTabsMapToLog(token);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Order-insensitive comparison: equal counts plus every key of dict1 present in dict2 with an
    /// ordinal-equal value; two nulls count as identical through the reference check.
    /// </summary>
    public static bool AreDictionariesIdentical(Dictionary<int, string> dict1, Dictionary<int, string> dict2)
    {
        if (ReferenceEquals(dict1, dict2)) return true;
        if (dict1 == null || dict2 == null) return false;
        if (dict1.Count != dict2.Count) return false;

        foreach (var kvp in dict1)
        {
            if (!dict2.TryGetValue(kvp.Key, out var value) || !string.Equals(value, kvp.Value))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Every entry holding targetValue is re-keyed to newKey; if two entries hold it, or newKey
    /// already exists under another value, Add throws before the live map is touched.
    /// </summary>
    private void SetNewChromeTabIdToExistingSeleniumId(int newKey, string targetValue)
    {
        Dictionary<int, string> updatedNameBlacklist = new Dictionary<int, string>();
        // Iterate through the dictionary and replace the key where it has the target value.
        foreach (var keyValue in _tabsRecordingChromeIdToSeleniumId)
        {
            if (keyValue.Value == targetValue) //update the key
            {
                updatedNameBlacklist.Add(newKey, keyValue.Value);
            }
            else
            {
                updatedNameBlacklist.Add(keyValue.Key, keyValue.Value);
            }
        }

        _tabsRecordingChromeIdToSeleniumId.Clear();
        foreach (var pair in updatedNameBlacklist)
        {
            _tabsRecordingChromeIdToSeleniumId.Add(pair.Key, pair.Value);
        }
    }

    public bool SeleniumTabIdExistsForChromeTabId(int chromeId)
    {
        // Entries whose window handle is no longer open are pruned first, so a closed tab reports
        // false instead of a stale handle.
        var idsToRemove = new List<int>();
        foreach (var keyValue in _tabsRecordingChromeIdToSeleniumId)
        {
            var value = keyValue.Value;
            // WindowHandles is queried once per entry, each a round trip to the driver.
            if (!WebDriver.WindowHandles.Contains(value))
            {
                idsToRemove.Add(keyValue.Key);
            }
        }

        foreach (var idToRemove in idsToRemove)
        {
            _tabsRecordingChromeIdToSeleniumId.Remove(idToRemove);
        }

        bool result = _tabsRecordingChromeIdToSeleniumId.TryGetValue(chromeId, out string outValue);

        // A mapping to a null or empty handle counts as absent.
        return result && !string.IsNullOrEmpty(outValue);
    }

    public bool ChromeTabIdExistsForSeleniumTabId(string seleniumId)
    {
        return _tabsRecordingChromeIdToSeleniumId.ContainsValue(seleniumId);
    }

    public async Task AddOrChangeTabsSeleniumId(int chromeId, string seleniumId, CancellationToken? token)
    {
        bool result = _tabsRecordingChromeIdToSeleniumId.ContainsKey(chromeId);
        if (result)
        {
            await SetNewSeleniumTabIdToExistingChromeId(chromeId, seleniumId, token);
        }
        else
        {
            // Add is safe here because the key was just checked as absent.
            _tabsRecordingChromeIdToSeleniumId.Add(chromeId, seleniumId);

            await PrintTabsMapToLog(token);
        }
    }

    public async Task SetCurrentRecordTabId(int chromeId, string seleniumId, CancellationToken? token)
    {
        bool result = _tabsRecordingChromeIdToSeleniumId.ContainsKey(chromeId);
        // Unlike AddOrChangeTabsSeleniumId, an existing mapping is kept unchanged and nothing is
        // logged.
        if (!result)
        {
            _tabsRecordingChromeIdToSeleniumId.Add(chromeId, seleniumId);

            await PrintTabsMapToLog(token);
        }
    }

    public int GetOriginalRecordingTabId(int currentTabId)
    {
        if (_tabsCurrentRecordingChromeIdToOriginalRecordingChromeId.ContainsKey(currentTabId))
        {
            _tabsCurrentRecordingChromeIdToOriginalRecordingChromeId.TryGetValue(currentTabId, out var originalTabId);
            return originalTabId;
        }

        // 0 means no mapping; callers cannot tell this apart from a real tab id of 0.
        return 0;
    }

    /// <summary>
    /// Wires the currently active tab back to a recording-stage tab so subsequent
    /// actions are routed correctly.
    ///
    /// Steps:
    ///   1. Proceed only when the recording tab has a Selenium mapping and no active tab routes to it yet.
    ///   2. Remove any existing entry for activeTabId.
    ///   3. Map activeTabId → recordingOpenedTabId.
    /// </summary>
    public async Task UpdateCurrentRunChromeTabIdToRecordingChromeTabId(
        int activeTabId,
        int recordingOpenedTabId,
        CancellationToken? token)
    {
        // Only update if we truly need to route it
        if (!_tabsCurrentRecordingChromeIdToOriginalRecordingChromeId.ContainsValue(recordingOpenedTabId) &&
            _tabsRecordingChromeIdToSeleniumId.ContainsKey(recordingOpenedTabId))
        {
            // The remove lets Add below succeed when activeTabId was already routed elsewhere.
            if (_tabsCurrentRecordingChromeIdToOriginalRecordingChromeId.ContainsKey(activeTabId))
            {
                _tabsCurrentRecordingChromeIdToOriginalRecordingChromeId.Remove(activeTabId);
            }

            _tabsCurrentRecordingChromeIdToOriginalRecordingChromeId.Add(activeTabId, recordingOpenedTabId);
            await PrintTabsMapToLog(token);
        }
    }

    public async Task CheckForNewTabs(int recordingOpenedTabId, CancellationToken? token)
    {
        // Filled by the wait with handles found to be browser-owned, then used to keep them out of
        // the new baseline.
        var browserInternalHandles = new HashSet<string>();

        // Ids of zero or below mean the recording opened no tab, so only the baseline is
        // refreshed.
        if (recordingOpenedTabId > 0)
        {
            var newTab = await WaitForNewApplicationTab(browserInternalHandles, token);
            if (newTab != null)
            {
                Logger.Info(LogCyvovelContext.PlayerLogic, $"switch to new tab: {newTab}");
                WebDriver.SwitchTo().Window(newTab);
                await AddOrChangeTabsSeleniumId(recordingOpenedTabId, newTab, token);

                try
                {
                    // Wait DOM
                    var wait = new WebDriverWait(WebDriver, TimeSpan.FromSeconds(25));
                    // Failure or the 25 second timeout is only logged; the new tab stays mapped
                    // and selected either way.
                    wait.Until(driver => ((IJavaScriptExecutor)driver).ExecuteScript("return document.readyState").Equals("complete"));
                }
                catch
                {
                    Logger.Info(LogCyvovelContext.PlayerLogic, "CheckForNewTabs: switch tab: document not ready");
                }
            }
        }

        // A window counts as "known" only when it is an application page; handles
        // that turned out to be browser-owned stay outside of it so they can never
        // shadow a genuine application window opened later.
        this.webDriverWindowHandles = WebDriver.WindowHandles
            .Where(handle => !browserInternalHandles.Contains(handle))
            .ToList().AsReadOnly();
    }

    /// <summary>
    /// Waits for a window that was not open when the last tab check ran to appear
    /// and hands that window back. Browser-owned windows (new-tab pages, DevTools, ...)
    /// are remembered in <paramref name="browserInternalHandles"/> and are never
    /// taken; a blank window is taken only once it stays blank past the grace period
    /// or the timeout elapses. Returns null once the timeout elapses without any
    /// window showing up.
    /// </summary>
    private async Task<string> WaitForNewApplicationTab(
        HashSet<string> browserInternalHandles,
        CancellationToken? token)
    {
        // Remember the active window so a timed-out wait can hand control back to it.
        string originalHandle = null;
        // Captured so a wait that finds nothing can switch back, since probing candidate windows
        // changes the driver's current window.
        try
        {
            originalHandle = WebDriver.CurrentWindowHandle;
        }
        catch
        {
            // the driver may not be bound to any window at all
        }

        var started = DateTime.UtcNow;
        DateTime? firstBlankSeen = null;
        string blankWindow = null;

        while (true)
        {
            // Reset each pass so a blank window that has since closed or navigated is not adopted;
            // firstBlankSeen is not reset and keeps counting from the first blank sighting.
            blankWindow = null;
            // Only handles absent from the baseline are candidates.
            foreach (var handle in WebDriver.WindowHandles.Except(this.webDriverWindowHandles))
            {
                if (browserInternalHandles.Contains(handle))
                {
                    continue;
                }

                string url;
                try
                {
                    // Reading a window's URL requires switching to it, so each probe moves the
                    // driver's current window.
                    WebDriver.SwitchTo().Window(handle);
                    url = WebDriver.Url;
                }
                catch (Exception ex)
                {
                    Logger.Info(LogCyvovelContext.PlayerLogic, $"CheckForNewTabs: could not read window {handle}: {ex.Message}");
                    // A window that cannot be read is skipped this pass and retried on the next
                    // one.
                    continue;
                }

                if (BrowserPageUrls.IsBrowserInternalPage(url))
                {
                    Logger.Info(LogCyvovelContext.PlayerLogic, $"CheckForNewTabs: ignoring browser-owned window {handle} ({url})");
                    // Remembered so later passes skip it without switching to it again.
                    browserInternalHandles.Add(handle);
                }
                else if (BrowserPageUrls.IsBlankPage(url))
                {
                    // Fresh windows often begin on about:blank and usually navigate
                    // right away; this one could also be user-opened and idle, so use
                    // it only after the grace period expires.
                    blankWindow ??= handle;
                }
                else
                {
                    // The first non-blank application page wins immediately; the driver is already
                    // switched to it.
                    return handle;
                }
            }

            var now = DateTime.UtcNow;
            if (blankWindow != null)
            {
                firstBlankSeen ??= now;
                // Example with defaults: a window blank since 2 s into the wait is taken at 5 s;
                // one first seen blank at 9 s is taken at 10 s by the overall timeout.
                if (now - firstBlankSeen >= _blankPageGrace || now - started >= _newTabTimeout)
                {
                    Logger.Info(LogCyvovelContext.PlayerLogic, $"CheckForNewTabs: new window {blankWindow} is still blank, taking it");
                    // Switch again because later probes in the pass may have moved the driver to
                    // another window.
                    WebDriver.SwitchTo().Window(blankWindow);
                    return blankWindow;
                }
            }
            else if (now - started >= _newTabTimeout)
            {
                // Stops only when no blank candidate is waiting; a blank one always ends the wait
                // by being returned.
                break;
            }

            // Throws on cancellation, leaving the driver on whichever window was probed last.
            await TaskUtils.WaitAndThrowIfCancelledAsync((int)NewTabPollInterval.TotalMilliseconds, token);
        }

        Logger.Info(LogCyvovelContext.PlayerLogic, "new tab not found");

        // Nothing usable showed up: return WebDriver to the active window so the
        // switch made while waiting for a new tab cannot leak out.
        if (originalHandle != null)
        {
            try
            {
                WebDriver.SwitchTo().Window(originalHandle);
            }
            catch (Exception ex)
            {
                Logger.Info(LogCyvovelContext.PlayerLogic, $"CheckForNewTabs: could not return to window {originalHandle}: {ex.Message}");
            }
        }

        return null;
    }

    /// <summary>
    /// Picks an application window to continue on when the recording-stage tab
    /// cannot be resolved anywhere: the most recently opened application window,
    /// falling back to earlier ones. Returns null when only browser-owned
    /// windows are open.
    /// </summary>
    public string FindFallbackApplicationTab()
    {
        // Newest handles are tried first, assuming WindowHandles lists windows in opening order.
        return FindFirstApplicationPage(WebDriver.WindowHandles.Reverse().ToList());
    }

    /// <summary>
    /// Returns the first handle showing a genuine application page, switching WebDriver to
    /// it. Browser-owned windows (new-tab pages, chrome:// UI, DevTools) are skipped and
    /// WebDriver is returned to its current window when none of the candidates qualify.
    /// </summary>
    private string FindFirstApplicationPage(IReadOnlyList<string> candidateHandles)
    {
        // Returns null without touching the driver's current window.
        if (candidateHandles.Count == 0)
        {
            return null;
        }

        string originalHandle = null;
        try
        {
            originalHandle = WebDriver.CurrentWindowHandle;
        }
        catch
        {
            // the driver may not be bound to any window at all
        }

        foreach (var handle in candidateHandles)
        {
            try
            {
                WebDriver.SwitchTo().Window(handle);
                var url = WebDriver.Url;
                // Uses IsBrowserOwnedPage, a separate check from the internal-page and blank-page
                // tests used when waiting for new tabs.
                if (!BrowserPageUrls.IsBrowserOwnedPage(url))
                {
                    return handle;
                }

                Logger.Info(LogCyvovelContext.PlayerLogic, $"FindApplicationPage: ignoring browser-owned window {handle} ({url})");
            }
            catch (Exception ex)
            {
                Logger.Info(LogCyvovelContext.PlayerLogic, $"FindApplicationPage: could not read window {handle}: {ex.Message}");
            }
        }

        // Reached only when no candidate qualified; on success the driver stays on the returned
        // handle.
        if (originalHandle != null)
        {
            try
            {
                WebDriver.SwitchTo().Window(originalHandle);
            }
            catch (Exception ex)
            {
                Logger.Info(LogCyvovelContext.PlayerLogic, $"FindApplicationPage: could not return to window {originalHandle}: {ex.Message}");
            }
        }

        Logger.Info(LogCyvovelContext.PlayerLogic, "FindApplicationPage: no application page among the candidate windows");
        return null;
    }

    // =========================================================================
    // WebDriver Window Handle Management
    // =========================================================================

    public ReadOnlyCollection<string> GetWebDriverWindowHandles()
    {
        return webDriverWindowHandles;
    }

    public void SetWebDriverWindowHandles(ReadOnlyCollection<string> inHandles)
    {
        webDriverWindowHandles = inHandles;
    }

    public void RefreshWebDriverWindowsList()
    {
        webDriverWindowHandles = WebDriver.WindowHandles;
    }

    // =========================================================================
    // DEBUGGING
    // =========================================================================

    internal async Task PrintTabsMapToLog(CancellationToken? token)
    {
        var strTabsRecordingChromeIdToSeleniumId = JsonConvert.SerializeObject(_tabsRecordingChromeIdToSeleniumId);
        var strTabsCurrentRecordingChromeIdToOriginalRecordingChromeId =
            JsonConvert.SerializeObject(_tabsCurrentRecordingChromeIdToOriginalRecordingChromeId);
        // Pauses 200 ms before logging; cancellation here throws to the caller because it sits
        // outside the try.
        await TaskUtils.WaitAndThrowIfCancelledAsync(200, token);

        try
        {
            Logger.Info(LogCyvovelContext.TabsManagement, "***Tabs Map Updated***");
            Logger.Info(LogCyvovelContext.TabsManagement, $"_tabsRecordingChromeIdToSeleniumId: ");
            Logger.Info(LogCyvovelContext.TabsManagement, strTabsRecordingChromeIdToSeleniumId);
            Logger.Info(LogCyvovelContext.TabsManagement, $"_tabsCurrentRecordingChromeIdToOriginalRecordingChromeId: ");
            Logger.Info(LogCyvovelContext.TabsManagement, strTabsCurrentRecordingChromeIdToOriginalRecordingChromeId);
            PrintAllWindowHandlesAndUrls();
        }
        catch
        {
        }
    }

    private void PrintAllWindowHandlesAndUrls()
    {
        try
        {
            ReadOnlyCollection<string> allHandles = WebDriver.WindowHandles;
            Logger.Info(LogCyvovelContext.TabsManagement, $"[TABS_WINDOW_HANDLES] Total window handles: {allHandles.Count}");

            var currentHandle = WebDriver.CurrentWindowHandle;
            Logger.Info(LogCyvovelContext.TabsManagement, $"[TABS_WINDOW_HANDLES] Current active handle: {currentHandle}");

            // Get all URLs by window handle using Chrome DevTools Protocol
            var urlsByHandle = GetUrlsByWindowHandle();

            int index = 0;
            foreach (var handle in allHandles)
            {
                // Handles missing from the CDP result are logged with an empty URL.
                urlsByHandle.TryGetValue(handle, out string url);
                var isCurrent = handle == currentHandle ? " <-- CURRENT" : "";
                Logger.Info(LogCyvovelContext.TabsManagement, $"[TABS_WINDOW_HANDLES] [{index}] Handle: {handle}, URL: {url ?? ""}{isCurrent}");
                index++;
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, LogCyvovelContext.TabsManagement, "[TABS_WINDOW_HANDLES] Error printing window handles and URLs");
        }
    }

    private Dictionary<string, string> GetUrlsByWindowHandle()
    {
        // Empty for non-Chromium drivers or when the CDP call fails, so URLs are then logged
        // blank.
        var urlsByHandle = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Chrome and Edge share the CDP executor command surface.
        if (WebDriver is not ChromiumDriver chromiumDriver)
        {
            return urlsByHandle;
        }

        try
        {
            var targetsResult = chromiumDriver.ExecuteCdpCommand("Target.getTargets", new Dictionary<string, object>());
            if (targetsResult is Dictionary<string, object> resultDict &&
                resultDict.TryGetValue("targetInfos", out var targetInfos) &&
                targetInfos is IEnumerable<object> targetInfoList)
            {
                foreach (var targetInfoObj in targetInfoList.OfType<Dictionary<string, object>>())
                {
                    if (targetInfoObj.TryGetValue("targetId", out var targetId) &&
                        targetId != null)
                    {
                        // Keys by CDP targetId, which are matched here to Selenium window handles;
                        // case-insensitive comparison is used.
                        urlsByHandle[targetId.ToString()] =
                            targetInfoObj.TryGetValue("url", out var url) ? url?.ToString() : "";
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, LogCyvovelContext.TabsManagement, "[TABS_WINDOW_HANDLES] Could not read tab URLs");
        }

        return urlsByHandle;
    }
}
