using System.Threading;
using System.Threading.Tasks;
using TelraVan.Player.PlayableScript;
using PlayerLogic.WebPlayer.Selenium;
using PlayerLogic.WebPlayer.Selenium.Models;

namespace PlayerLogic.Interfaces.WebPlayer;

/// <summary>
/// Central registry of browser integrators for a playback run, tracking tabs and the extension
/// message channel across instructions.
/// </summary>
public interface IWebAutomationIntegratorsRepository
{
    /// <summary>
    /// Write-only sink; the repository pushes indication messages out through it and callers cannot
    /// read it back.
    /// </summary>
    public Action<string> SendIndicationMessage { set; }

    /// <summary>
    /// Gets the integrator depending on the instruction
    /// </summary>
    Task<IWebAutomationIntegrator> GetIntegrator(PlayableScriptWebInstruction currentInstruction, bool chromeExtensionKeepAlive = true, CancellationToken? cancellationToken = null);

    /// <summary>
    /// Returns whether the Selenium Remote Webdriver is started.
    /// Webdriver is considered started when the driver object (the object containing the current tab) exists.
    /// </summary>
    bool IsSeleniumIntegratorStarted();

    /// <summary>
    /// Returns whether the web browser is started, i.e. last command was StartAgent or SeleniumStartWebPlayer
    /// </summary>
    bool IsWebBrowserStarted();

    /// <summary>
    /// Starts the browser when needed, unlike the WithoutStarting variant, which only returns an
    /// already existing integrator.
    /// </summary>
    Task<IWebAutomationIntegrator> GetChromeOrEdgeIntegrator(bool chromeExtensionKeepAlive = true, CancellationToken? token = null);

    /// <summary>
    /// This method should be used by webservice activity (AddNewTab, CloseTab, etc.)
    /// activity's webservice need the integrator for checking if the browser is started and then call the webservice on integrator parameter (without starting it).
    /// </summary>
    IWebAutomationIntegrator GetChromeOrEdgeIntegratorWithoutStarting();

    /// <summary>
    /// The integrator is chosen by a plain browser type string, so the value must match the names
    /// the repository knows.
    /// </summary>
    IWebAutomationIntegrator GetIntegratorByBrowserType(string browserType);

    /// <summary>
    /// Lets callers check for a Chromium browser before trying the Chrome or Edge integrator.
    /// </summary>
    bool HasChromiumBrowserInstalled();

    /// <summary>
    /// The parameter name is spelled as declared; named-argument callers must use this exact
    /// spelling.
    /// </summary>
    void Stop(bool isImmidiate = false);

    /// <summary>
    /// Clean the tabs collection.
    /// To be used when start new script play.
    /// </summary>
    void ClearTabsCollection();

    /// <summary>
    /// Removes a tab from the tabs collection.
    /// To be used when a tab is closed.
    /// </summary>
    void RemoveTabFromCollection(int tabId);

    /// <summary>
    /// This method returns the original recording tab id
    /// It is needed when the recording tab is changed.
    /// e.g. original tab ids: 0, 1, 3. During playback close the tab with id 1. Now the ids are 0, 2. Option 1 ids are 0, 1.
    /// Current tab id after the closing is 2, and the original recording tab id is 3.
    /// This tab is stored and can be queried.
    /// </summary>
    int GetOriginalRecordingTabId(int currentTabId);

    /// <summary>
    /// Before switching to a tab we aim to close a previous open tab (by another set instruction)
    /// After he closing occurs we must reset the current record tab variable value to this tab id (the first argument)
    /// Based on this id values when we want to switch to tab, we first check if opening a tab is needed (by checking current tab id with the first argument)
    /// If the current tab id equals to first argument, we continue to switch to a tab
    /// Other wise we open a tab (by the current logic of first close tab and then if needed reopen a tab).
    /// </summary>
    Task SetCurrentRecordTabId(int openedTabId, bool useCurrentWindowHandle);

    /// <summary>
    /// Reports details of the running browser for the current playback.
    /// </summary>
    BrowserInfo GetBrowserInfo();

    /// <summary>
    /// Maps the recording tab id onto the tab now active in this browser instance, so later
    /// tab-based instructions resolve to it.
    /// </summary>
    Task UpdateCurrentRecordingTabToCurrentInstanceTab(int recordingOpenedTabId, int activeTabId, CancellationToken? token);

    /// <summary>
    /// Records whether the run was started from the agent, which separates agent runs from other
    /// callers.
    /// </summary>
    void SetIsFromAgent(bool isRunFromAgent);

    /// <summary>
    /// These Update methods take raw response strings from the extension and store them for pending
    /// tab and element queries.
    /// </summary>
    void UpdateTabIdResponse(string response);

    void UpdateTabNameResponse(string response);

    void UpdateElementsByTextResponse(string response);

    /// <summary>
    /// Subscribe and unsubscribe should come in pairs with the same handler; a handler left
    /// subscribed keeps getting extension messages.
    /// </summary>
    void SetSendMessageToExtension(EventHandler<string> SendMessage);

    void RemoveSendMessageToExtension(EventHandler<string> SendMessage);

    /// <summary>
    /// Both log methods return nothing; the logs are gathered as a side effect.
    /// </summary>
    void GetBrowserLogsFromExtension();

    void GetDriverLog();
}
