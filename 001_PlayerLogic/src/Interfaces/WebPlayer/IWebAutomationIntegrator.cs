/*
 * Declares the browser operations the web player calls, with Selenium types such as IWebElement,
 * By and Cookie in its signatures next to the player's own IElementWrapper, IElementFinder and
 * PlayableScriptWebInstruction. Recorded instructions enter through Navigate, the frame and tab
 * switches, PressKey, PressEnter and PlayMouseInstruction. The other element actions take an
 * already wrapped element. Async members take either a CancellationToken or a nullable one, and
 * several synchronous members take none, so those cannot be cancelled by the caller. The frame and
 * shadow-DOM switching methods accept another integrator and element finder as arguments.
 */
using System.Collections.ObjectModel;
using OpenQA.Selenium;
using Cyvovel.Infra.Data.Enums;
using TelraVan.Player.PlayableScript;
using TelraVan.WebRecorder.Model;
using PlayerLogic.WebPlayer;
using PlayerLogic.WebPlayer.Selenium;
using PlayerLogic.WebPlayer.WebSelectors;

namespace PlayerLogic.Interfaces.WebPlayer;

/// <summary>
/// Drives one browser for the web player: lifecycle, navigation, frames and tabs, element
/// actions, scripts, cookies, screenshots and the browser window. Implemented by the Selenium
/// integrators (Chrome, Edge) and the Playwright integrator.
/// </summary>
public interface IWebAutomationIntegrator
{
    /// <summary>
    /// The token is nullable, so callers may start without one; enableWebpageNotifications defaults
    /// to off.
    /// </summary>
    Task Start(CancellationToken? token, bool enableWebpageNotifications = false);

    bool IsStarted { get; }

    bool RequiresBrowserExtension { get; }

    BrowserType BrowserType { get; }

    IElementFinder ElementFinder { get; }

    /// <summary>
    /// Write-only: callers supply the callback through which indication messages go out and cannot
    /// read it back.
    /// </summary>
    Action<string> SendIndicationMessage { set; }

    void Stop(bool isImmidiate = false);

    void SetIsRunningAnInstruction(bool isRunningAnInstruction);

    bool IsBrowserClosed();

    bool AllWindowsAreClosed();

    bool DoesWebDriverExist();

    bool DidLastInstructionHadSendKeys();

    void SetIsFromAgent(bool isRunFromAgent);

    Task<string> Navigate(PlayableScriptWebInstruction webInstruction, CancellationToken? token);

    void RefreshPage();

    void WaitForPageToBeReady(string confirmPageLoadByJs, int maxSeconds);

    Task WaitForNetworkIdleAsync(int maxSecondsToWait, bool failIfNotReady);

    /// <summary>
    /// domListRunStatuses maps each Guid to a bool; the same map type comes back in the tuple of
    /// SwitchToShadowDomAndFrameAndCheckElementFound.
    /// </summary>
    Task<bool> SwitchToShadowDomAndFrame(List<DomData> embeddedDocumentsList, IDictionary<Guid, bool> domListRunStatuses,
        IWebAutomationIntegrator integrator);

    /// <summary>
    /// Returns four results in one tuple: the run-status map, whether the element was found, the
    /// locator run result, and table mismatches keyed first by one string and then by another, down
    /// to ColumnMismatchInfo. The integrator and finder arguments are optional.
    /// </summary>
    Task<(IDictionary<Guid, bool> DomListRunStatuses, bool IsFoundElement, LocatorsRunResult SeleniumElement, Dictionary<string, Dictionary<string, ColumnMismatchInfo>> TableMismatches)> SwitchToShadowDomAndFrameAndCheckElementFound(
        List<DomData> embeddedDocumentsList,
        PlayableScriptWebInstruction webInstruction,
        IDictionary<Guid, bool> domListRunStatuses,
        bool ignoreAttributes,
        CancellationToken token,
        IWebAutomationIntegrator integrator = null,
        IElementFinder finder = null);

    Task SwitchToFrame(string[] iframes, PlayableScriptWebInstruction webInstruction, IWebAutomationIntegrator webAutomationIntegrator,
        IElementFinder elementFinder, CancellationToken token);

    void SwitchToFrameByElement(IWebElement frameElement);

    void SwitchToDefaultContent();

    void SwitchToParentFrame();

    void ResetShadowDom();

    ICollection<System.Drawing.Point> GetIframeLocations();

    /// <summary>
    /// sendKeys defaults to null and every flag to false, so the shortest call is a plain single
    /// click.
    /// </summary>
    void ClickElement(IElementWrapper elementWrapper, bool doubleclick = false, string sendKeys = null, bool isClearBeforeSendKeys = false,
        bool runByJs = false);

    void SelectElement(IElementWrapper elementWrapper, string selectedValue, bool ctrlKeyPressed, bool runByJs,
        string selectedCode = "", bool selectedValueIsPattern = false);

    Task PressKey(PlayableScriptWebInstruction webInstruction, IElementWrapper elementWrapper, string textValue,
        CancellationToken token, bool shouldClearValue = true);

    Task PressSpecialKey(IElementWrapper elementWrapper, string key, CancellationToken token);

    Task PressEnter(PlayableScriptWebInstruction webInstruction, IElementWrapper elementWrapper, CancellationToken token);

    void PressKeyWithoutElement(string key, string keyCode);

    void SendKeysToActiveElement(string keys);

    void SendTabToBody();

    Task DoubleClick();

    void ClickByCoordinates(int x, int y);

    string ConvertToSeleniumSendKeys(string[] keysArray);

    Task<string> PlayMouseInstruction(IElementWrapper elementWrapper, PlayableScriptWebInstruction webInstruction, CancellationToken? token);

    string PlayMouseActionOnElement(IElementWrapper seleniumElementWrapper, PlayableScriptWebActionType actionType);

    void ScrollByMouse(IWebElement element);

    Dictionary<string, object> GetElementDetails(IElementWrapper elementWrapper, string htmlAtrtibuteKeyName, string cssPropertyKeyName);

    /// <summary>
    /// The three overloads run a script with no argument, with a wrapped element or with a raw
    /// Selenium element; the ExecuteAndReturnJS pair returns the script's result as an untyped
    /// object.
    /// </summary>
    void ExecuteJS(string strToExecute);

    void ExecuteJS(string strToExecute, IElementWrapper element);

    void ExecuteJS(string strToExecute, IWebElement parameter);

    object ExecuteAndReturnJS(string strToExecute);

    object ExecuteAndReturnJS(string strToExecute, IElementWrapper element);

    IReadOnlyList<IElementWrapper> FindElementsByXPath(string xpath);

    ReadOnlyCollection<IWebElement> FindElements(By by);

    Task<string> FindElementsByVisibleText(string searchText);

    bool GetIframesForWebGui();

    /// <summary>
    /// Synchronous, with a timeout in seconds and a token; cyvovelVariables is optional and the
    /// result is a name-to-object dictionary.
    /// </summary>
    IDictionary<string, object> ExecuteCyvovelScript(string script, int timeoutSeconds, CancellationToken token,
        IDictionary<string, string> cyvovelVariables = null);

    /// <summary>
    /// Returns a success flag, the returned variables, an error message and extra variables
    /// together in one tuple.
    /// </summary>
    Task<(bool success, object returnVariables, string errorMessage, IDictionary<string, string> additionalVariables)> ExecuteCSharpCode(
        string code, IDictionary<string, string> cyvovelVariables);

    Task<string> GetScreenshot(CancellationToken? token = null);

    string GetScreenshotViaWindowCapture();

    IEnumerable<Cyvovel.Infra.Model.BrowserTabInfo> GetTabs();

    IReadOnlyCollection<string> GetAllTabHandles();

    string GetCurrentTabHandle();

    void SwitchToTabHandle(string handle);

    bool SwitchToTab(string tabId);

    Task<bool> SwitchToTab(PlayableScriptWebInstruction webInstruction);

    Task SwitchToInstructionTab(PlayableScriptWebInstruction webInstruction, bool isInNewTab, CancellationToken? token);

    string GetCurrentTabTitle();

    void CloseCurrentTab();

    void ClearWindowHandlesList();

    Task UpdateCurrentRunChromeTabIdToRecordingChromeTabId(int activeTabId, int recordingOpenedTabId, CancellationToken? token);

    int GetOriginalRecordTabId(int currentTabId);

    Task SetCurrentRecordTabId(int chromeTabId, bool useCurrentWindowHandle = false, CancellationToken? token = null);

    Task<bool> RecoverFromClosedTab(PlayableScriptWebInstruction webInstruction, CancellationToken? token);

    void RemoveTabFromCollection(int chromeTabId);

    bool CloseAlertDialog(bool isToAccept = true);

    void CreateCookie(string name, string value, string domain, DateTime expiration);

    void UpdateCookie(string name, string value, string domain);

    bool VerifyCookieExists(string name, string domain);

    void DeleteCookie(string name, string domain);

    Cookie GetCookie(string name, string domain);

    (int width, int height, float zoom) GetBrowserViewportSize();

    bool SetBrowserViewportSize(int targetViewportWidth, int targetViewportHeight);

    /// <summary>
    /// Returns an IntPtr, the same type SetFocusToHwnd takes.
    /// </summary>
    IntPtr FocusOnWebDriverWindowAndSetZoomTo100();

    Task FocusOnWebDriverWindow(CancellationToken? cancellationToken = null);

    void SetFocusToHwnd(IntPtr hwnd);

    /// <summary>
    /// GetWindowState and RestoreWindowState exchange ChromiumSeleniumIntegrator.WindowState, so a
    /// state read before a change can be handed back to restore it.
    /// </summary>
    ChromiumSeleniumIntegrator.WindowState GetWindowState();

    void RestoreWindowState(ChromiumSeleniumIntegrator.WindowState original);

    /// <summary>
    /// The pair takes an EventHandler&lt;string&gt;; pass the same handler to both so that the one
    /// set is the one removed.
    /// </summary>
    void SetSendMessageToExtension(EventHandler<string> SendMessage);

    void RemoveSendMessageToExtension(EventHandler<string> SendMessage);

    void UpdateTabIdResponse(string response);

    void UpdateTabNameResponse(string response);

    void UpdateElementsByTextResponse(string response);

    void TriggerEnrichmentAction(string uid);

    void GetBrowserLogsWithSelenium();

    void GetDriverLogsWithSelenium();

    void HighlightElement(IElementWrapper elementWrapper, bool success);

    void ClearHighlights(List<IElementWrapper> elements);

    Dictionary<string, string> GetCurrentDOM(bool focusOnWindow = true);

    /// <summary>
    /// Returns nothing, so in its signature the only output is the htmls list the caller passes in;
    /// the variant below takes a list of frame-path and document tuples instead.
    /// </summary>
    void GetHtmlsWithMarkWords(string word, bool isInput, List<string> htmls, bool isTypingInsideInput);

    void GetHtmlsWithMarkWordsAndIframePath(string word, bool isInput, List<(string IframePath, List<DomData> Documents)> results,
        bool isTypingInsideInput = false);

    /// <summary>
    /// The host:port of the browser's remote debugging endpoint, for attaching another client to it.
    /// </summary>
    string GetDebuggerAddress();
}
