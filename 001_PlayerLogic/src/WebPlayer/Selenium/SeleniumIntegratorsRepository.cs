/*
 * Picks and starts the browser automation integrator for each web instruction. It chooses between
 * a lazily created Playwright integrator and the injected Chrome and Edge Selenium integrators.
 * GetIntegrator first asks the resolver whether the run uses Playwright; if not, the browser named
 * in player settings decides. Only when that setting is neither Chrome nor CDPEdge does the
 * instruction's own browser string choose, with Chrome as the last fallback. A Selenium integrator
 * is started when it is not yet started, when keep-alive is off, or when all its windows are
 * closed. The other public methods pass calls to whichever Selenium integrators are registered or
 * started, and Stop shuts down the started ones and the Playwright one.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TelraVan.WebRecorder;
using TelraVan.WebRecorder.Context;
using TelraVan.Player.PlayableScript;
using Cyvovel.Infra.Interfaces;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using static Newtonsoft.Json.JsonConvert;
using Cyvovel.Infra.Log;
using PlayerLogic.DataTypes.Exceptions;
using PlayerLogic.Interfaces.WebPlayer;
using PlayerLogic.WebPlayer.Exceptions;
using PlayerLogic.WebPlayer.Selenium.Models;
using PlayerLogic.WebPlayer.Playwright;

namespace PlayerLogic.WebPlayer.Selenium
{
    public class SeleniumIntegratorsRepository : IWebAutomationIntegratorsRepository
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        private readonly IPlayerSettingsProvider playerSettingsProvider;

        /// <summary>
        /// Either Selenium integrator may be null when it was not registered; each use checks for
        /// null, and the Get...SeleniumIntegrator methods turn a null into
        /// WebDriverFailedToInitializeException.
        /// </summary>
        private IChromeWebAutomationIntegrator chromeSeleniumIntegrator;
        private IEdgeWebAutomationIntegrator edgeSeleniumIntegrator;
        private readonly IPlaybackEngineResolver playbackEngineResolver;
        private readonly Func<PlaywrightPlaybackEngine> playwrightEngineFactory;
        private readonly ICSharpUtils cSharpUtils;
        /// <summary>
        /// Created on the first Playwright request and cached from then on, so later instructions
        /// reuse one browser session. Its presence also changes what GetChromeOrEdgeIntegrator,
        /// IsWebBrowserStarted and Stop do.
        /// </summary>
        private PlaywrightWebAutomationIntegrator playwrightIntegrator;

        /// <summary>
        /// Optional callback that receives "LAUNCHING_BROWSER:" plus the configured browser type
        /// name just before GetChromeOrEdgeIntegrator launches a browser. It is not raised when a
        /// running integrator is reused.
        /// </summary>
        public Action<string> SendIndicationMessage { get; set; }

        /// <summary>
        /// Returns null to send the caller down the Selenium path, either because Playwright was
        /// not wired in through the constructor or because the resolver chose another engine.
        /// Otherwise it builds the integrator once with the configured browser type, starts it only
        /// if IsStarted is false, and returns it.
        /// </summary>
        private async Task<IWebAutomationIntegrator> TryGetPlaywrightIntegrator(CancellationToken? token)
        {
            // When the Playwright engine is selected, the run is driven through one Playwright
            // session for the configured browser. Otherwise the selenium path is used.
            if (playbackEngineResolver == null || playwrightEngineFactory == null)
            {
                return null;
            }

            if (playbackEngineResolver.Resolve() != PlaybackEngineKind.Playwright)
            {
                return null;
            }

            if (playwrightIntegrator == null)
            {
                var browserType = GetConfigurationWebPlayerBrowserType();
                Logger.Info(LogCyvovelContext.Player, $"[PlaybackEngine] Creating the Playwright integrator for {browserType}.");
                // The browser type is read only here at creation, so a later change to the setting
                // does not affect the cached integrator.
                playwrightIntegrator = new PlaywrightWebAutomationIntegrator(playwrightEngineFactory(), browserType, cSharpUtils);
            }

            // This check runs on every call, so an integrator whose IsStarted is false is started
            // again here on the next Playwright request.
            if (!playwrightIntegrator.IsStarted)
            {
                await playwrightIntegrator.Start(token);
            }

            return playwrightIntegrator;
        }

        /// <summary>
        /// Reads the WebPlayerBrowser setting on every call, so a changed setting takes effect at
        /// once. Parsing ignores case, so "chrome" yields Chrome; a null, empty or unparsable value
        /// yields the enum's default value instead of throwing.
        /// </summary>
        private WebRecorderBrowserType GetConfigurationWebPlayerBrowserType()
        {
            var currentWebPlayerBrowser = playerSettingsProvider.GetSettings().WebPlayerBrowser;
            if (string.IsNullOrEmpty(currentWebPlayerBrowser))
            {
                return default(WebRecorderBrowserType);
            }

            try
            {
                return (WebRecorderBrowserType)Enum.Parse(typeof(WebRecorderBrowserType), currentWebPlayerBrowser, true);
            }
            catch
            {
                return default(WebRecorderBrowserType);
            }
        }

        /// <summary>
        /// The last three parameters are optional. Leaving the resolver or the engine factory null
        /// turns the Playwright path off, since TryGetPlaywrightIntegrator then returns null on
        /// every call. cSharpUtils is handed to the Playwright integrator as is, possibly null.
        /// </summary>
        public SeleniumIntegratorsRepository(IPlayerSettingsProvider playerSettingsProvider,
            IChromeWebAutomationIntegrator chromeSeleniumIntegrator,
            IEdgeWebAutomationIntegrator edgeSeleniumIntegrator,
            IPlaybackEngineResolver playbackEngineResolver = null,
            Func<PlaywrightPlaybackEngine> playwrightEngineFactory = null,
            ICSharpUtils cSharpUtils = null
            )
        {
            this.playerSettingsProvider = playerSettingsProvider;
            this.chromeSeleniumIntegrator = chromeSeleniumIntegrator;
            this.edgeSeleniumIntegrator = edgeSeleniumIntegrator;
            this.playbackEngineResolver = playbackEngineResolver;
            this.playwrightEngineFactory = playwrightEngineFactory;
            this.cSharpUtils = cSharpUtils;
        }

        /// <summary>
        /// Resolution order: a running or newly started Playwright integrator first. Then
        /// GetChromeOrEdgeIntegrator when settings name Chrome or CDPEdge. Otherwise the
        /// instruction's BrowserType string, then previous activity, then Chrome as the default.
        /// Exceptions from starting a Selenium integrator propagate to the caller.
        /// </summary>
        public async Task<IWebAutomationIntegrator> GetIntegrator(PlayableScriptWebInstruction currentInstruction, bool chromeExtensionKeepAlive, CancellationToken? token)
        {
            // A run on the Playwright engine uses that engine; otherwise we go to the selenium path.
            var playwright = await TryGetPlaywrightIntegrator(token);
            if (playwright != null)
            {
                return playwright;
            }

            string instructionBrowserTypeAndVersion = currentInstruction.BrowserType;
            var configurationWebPlayerBrowserType = GetConfigurationWebPlayerBrowserType();
            IWebAutomationIntegrator webAutomationIntegrator;
            if (configurationWebPlayerBrowserType == WebRecorderBrowserType.Chrome || configurationWebPlayerBrowserType == WebRecorderBrowserType.CDPEdge)
            {
                webAutomationIntegrator = await GetChromeOrEdgeIntegrator(chromeExtensionKeepAlive, token);
            }
            else
            {
                // Reached only for a configured type other than Chrome or CDPEdge, including the
                // default value produced by an empty or bad setting. Here the instruction's
                // recorded browser picks the integrator.
                webAutomationIntegrator = await GetIntegrator(instructionBrowserTypeAndVersion, chromeExtensionKeepAlive, token);
                if (webAutomationIntegrator == null)
                {
                    webAutomationIntegrator = TryToConcludeBrowserTypeFromPreviousActivity(currentInstruction);
                    if (webAutomationIntegrator == null)
                    {
                        // Chrome is the last resort, so when the Chrome integrator is not
                        // registered this throws WebDriverFailedToInitializeException even if Edge
                        // is available.
                        webAutomationIntegrator = await GetDefaultSeleniumIntegrator(chromeExtensionKeepAlive, token);
                    }
                }
            }

            return webAutomationIntegrator;
        }

        /// <summary>
        /// Fills the result only for Chrome and CDPEdge; any other configured type returns a
        /// BrowserInfo with every property left at its default.
        /// </summary>
        public BrowserInfo GetBrowserInfo()
        {
            var browserInfo = new BrowserInfo();
            // False when no resolver was injected, because the null-conditional yields null and
            // null does not equal Playwright.
            var playwrightRun = playbackEngineResolver?.Resolve() == PlaybackEngineKind.Playwright;
            switch (GetConfigurationWebPlayerBrowserType())
            {
                case WebRecorderBrowserType.Chrome:
                    browserInfo.Version = WebContext.CurrentContext.ChromeVersion;
                    browserInfo.Type = WebRecorderBrowserType.Chrome.ToString();
                    // A Playwright run carries no recorder extension, so these
                    // describe the run as empty rather than as recorder-extension facts.
                    browserInfo.ExtensionUnpacked = !playwrightRun && WebContext.CurrentContext.IsChromeExtensionUnpacked;
                    browserInfo.ExtensionVersion = playwrightRun ? String.Empty : GetChromeExtensionVersion();
                    break;
                case WebRecorderBrowserType.CDPEdge:
                    browserInfo.Version = WebContext.CurrentContext.EdgeVersion;
                    browserInfo.Type = WebRecorderBrowserType.CDPEdge.ToString();
                    // The && short-circuits, so in a Playwright run the Edge unpacked-extension
                    // check is not performed at all.
                    browserInfo.ExtensionUnpacked = !playwrightRun && EdgeWebRecorderExtensionUtils.IsUnpackedExtensionInstalled();
                    browserInfo.ExtensionVersion = playwrightRun ? String.Empty : GetEdgeExtensionVersion();
                    break;
            }

            return browserInfo;
        }

        /// <summary>
        /// When the installed version cannot be read, the manifest lookup answers instead, and that
        /// lookup gives "Unknown" when it cannot read a version.
        /// </summary>
        private string GetChromeExtensionVersion()
        {
            // The installed extension's version is preferred; fall back to the extension's
            // manifest only when the installed version cannot be read.
            var runtimeVersion = GetInstalledExtensionVersion("Google\\Chrome", "bhbpajbdlmemfiimcpbemelcoijoiikb", "User does not have released chrome extension");
            if (!String.IsNullOrEmpty(runtimeVersion))
            {
                return runtimeVersion;
            }

            return GetExtensionVersionFromManifest(WebContext.CurrentContext.ChromeExtensionPath);
        }

        /// <summary>
        /// Same two-step lookup as the Chrome version, using the Edge user-data folder and the Edge
        /// extension path.
        /// </summary>
        private string GetEdgeExtensionVersion()
        {
            var runtimeVersion = GetInstalledExtensionVersion("Microsoft\\Edge", "bbejbghccebkkldiblfnmaoojikndnib", "User does not have released edge extension");
            if (!String.IsNullOrEmpty(runtimeVersion))
            {
                return runtimeVersion;
            }

            return GetExtensionVersionFromManifest(WebContext.CurrentContext.EdgeExtensionPath);
        }

        // Reads the installed extension version from the extension folders of the browser profiles.
        private string GetInstalledExtensionVersion(string browserFolder, string extensionId, string notFoundMessage)
        {
            try
            {
                // Expanding %USERPROFILE% makes the search root
                // <profile>\AppData\Local\<browserFolder>\User Data for the current user.
                var userProfile = Environment.ExpandEnvironmentVariables("%USERPROFILE%");
                var userDataPath = Path.Combine(userProfile, "AppData", "Local", browserFolder, "User Data");
                if (!Directory.Exists(userDataPath))
                {
                    Logger.Info(LogCyvovelContext.Player, browserFolder + " User Data directory not found at " + userDataPath + ".");
                    return String.Empty;
                }

                // Only the "Default" profile and folders whose names begin with "Profile" are
                // searched. Directory order is whatever the file system returns, and the first
                // profile holding any version folder wins.
                var profileDirectories = Directory.GetDirectories(userDataPath, "*", SearchOption.TopDirectoryOnly)
                    .Where(d => Path.GetFileName(d).StartsWith("Profile") || Path.GetFileName(d).Equals("Default"));

                foreach (var profileDirectory in profileDirectories)
                {
                    var extensionPath = Path.Combine(profileDirectory, "Extensions", extensionId);

                    if (Directory.Exists(extensionPath))
                    {
                        var versionDirectories = Directory.GetDirectories(extensionPath);

                        if (versionDirectories.Length > 0)
                        {
                            // Folder names are sorted descending as plain strings and the first is
                            // taken. The part before the first underscore is returned, so a folder
                            // named "2.3.1_0" gives "2.3.1".
                            var latestVersionDirectory = versionDirectories.OrderByDescending(f => f).First();
                            var manifestDirectoryName = Path.GetFileName(latestVersionDirectory);
                            var manifestVersion = manifestDirectoryName.Split('_')[0];

                            Logger.Info(LogCyvovelContext.Player, $"User has released extension with ID '{extensionId}' installed in profile: {Path.GetFileName(profileDirectory)}, version: {manifestVersion}");
                            return manifestVersion;
                        }
                    }
                }

                // Reached when no searched profile holds a version folder for the ID; the empty
                // result makes the caller fall back to the manifest.
                Logger.Info(LogCyvovelContext.Player, notFoundMessage);
            }
            catch (Exception ex)
            {
                // Any IO or access error is logged and swallowed, and yields the same empty string
                // as "not found".
                Logger.Error(ex, LogCyvovelContext.Player, "Error checking for installed extension version: " + ex.Message);
            }

            return String.Empty;
        }

        /// <summary>
        /// Returns "Unknown" when manifest.json is absent, has no version key, or cannot be read or
        /// parsed. A null extensionPath makes Path.Combine throw, which is caught and also yields
        /// "Unknown".
        /// </summary>
        private string GetExtensionVersionFromManifest(string extensionPath)
        {
            try
            {
                var manifestPath = Path.Combine(extensionPath, "manifest.json");
                if (File.Exists(manifestPath))
                {
                    var manifestContent = File.ReadAllText(manifestPath);
                    JObject manifest = JObject.Parse(manifestContent);
                    return manifest["version"]?.ToString() ?? "Unknown";
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, LogCyvovelContext.General, "Failed to read extension version from manifest.json");
            }

            return "Unknown";
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this is true when either integrator is started and
        /// still has at least one open window. A started integrator whose windows are all closed
        /// counts as not started.
        /// </summary>
        public bool IsSeleniumIntegratorStarted()
        {
            return this.chromeSeleniumIntegrator?.IsStarted == true && this.chromeSeleniumIntegrator.AllWindowsAreClosed() == false
                || this.edgeSeleniumIntegrator?.IsStarted == true && this.edgeSeleniumIntegrator.AllWindowsAreClosed() == false;
        }

        /// <summary>
        /// Unlike the Selenium check, the Playwright integrator counts as running from IsStarted
        /// alone, with no window check.
        /// </summary>
        public bool IsWebBrowserStarted()
        {
            return IsSeleniumIntegratorStarted() || playwrightIntegrator?.IsStarted == true;
        }

        /// <summary>
        /// Lookup order: a started Playwright integrator first. Then, with keep-alive on, whichever
        /// Selenium integrator is already started, Chrome checked first. Last, a launch driven by
        /// the configured browser type.
        /// </summary>
        public async Task<IWebAutomationIntegrator> GetChromeOrEdgeIntegrator(bool chromeExtensionKeepAlive, CancellationToken? token)
        {
            // A Playwright run already has its browser running; return that same browser
            // and do not launch Chrome/Edge.
            if (playwrightIntegrator != null && playwrightIntegrator.IsStarted)
            {
                Logger.Info(LogCyvovelContext.Player, "[PlaybackEngine] Returning the running Playwright browser rather than launching Chrome.");
                return playwrightIntegrator;
            }
            Logger.Info(LogCyvovelContext.Player, "calling GetAlreadyStartedChromeOrEdgeIntegrator");
            Logger.Info(LogCyvovelContext.Player, "chromeExtensionKeepAlive is" + chromeExtensionKeepAlive.ToString());
            // With keep-alive off the reuse branch is skipped, and the Get...SeleniumIntegrator
            // call below also restarts a running browser.
            if (chromeExtensionKeepAlive && GetAlreadyStartedChromeOrEdgeIntegrator(out var currentSeleniumIntegrator))
            {
                Logger.Info(LogCyvovelContext.Player, "returning from GetAlreadyStartedChromeOrEdgeIntegrator");
                return currentSeleniumIntegrator;
            }

            // A browser launch is starting: announce the target browser.
            var targetBrowserType = GetConfigurationWebPlayerBrowserType();
            this.SendIndicationMessage?.Invoke($"LAUNCHING_BROWSER:{targetBrowserType}");

            Logger.Info(LogCyvovelContext.Player, "calling GetChromeSeleniumIntegrator");
            // Any configured type other than Chrome takes the Edge branch, including CDPEdge and
            // the enum's default value.
            if (targetBrowserType == WebRecorderBrowserType.Chrome)
            {
                return await GetChromeSeleniumIntegrator(chromeExtensionKeepAlive, token);
            }

            Logger.Info(LogCyvovelContext.Player, "calling GetEdgeSeleniumIntegrator");
            return await GetEdgeSeleniumIntegrator(chromeExtensionKeepAlive, token);
        }

        /// <summary>
        /// Returns the stored integrator without starting it, or null for any configured type other
        /// than Chrome and CDPEdge. The result may also be null when that integrator was not
        /// registered.
        /// </summary>
        public IWebAutomationIntegrator GetChromeOrEdgeIntegratorWithoutStarting()
        {
            if (GetConfigurationWebPlayerBrowserType() == WebRecorderBrowserType.Chrome)
            {
                return this.chromeSeleniumIntegrator;
            }

            if (GetConfigurationWebPlayerBrowserType() == WebRecorderBrowserType.CDPEdge)
            {
                return this.edgeSeleniumIntegrator;
            }

            return null;
        }

        /// <summary>
        /// Matches "chrome" and "edge" ignoring case; any other string falls back to the configured
        /// browser. browserType must not be null, because Equals is called on it.
        /// </summary>
        public IWebAutomationIntegrator GetIntegratorByBrowserType(string browserType)
        {
            if (browserType.Equals("chrome", StringComparison.OrdinalIgnoreCase))
            {
                return this.chromeSeleniumIntegrator;
            }

            if (browserType.Equals("edge", StringComparison.OrdinalIgnoreCase))
            {
                return this.edgeSeleniumIntegrator;
            }

            return GetChromeOrEdgeIntegratorWithoutStarting();
        }

        /// <summary>
        /// Decided from the WebPlayerBrowser setting alone; nothing on disk is checked.
        /// </summary>
        public bool HasChromiumBrowserInstalled()
        {
            return GetConfigurationWebPlayerBrowserType() == WebRecorderBrowserType.Chrome || GetConfigurationWebPlayerBrowserType() == WebRecorderBrowserType.CDPEdge;
        }

        /// <summary>
        /// Chrome is checked before Edge, so when both are started the Chrome integrator is
        /// returned. Only start state counts here; open windows are not checked.
        /// </summary>
        private bool GetAlreadyStartedChromeOrEdgeIntegrator(out IWebAutomationIntegrator seleniumIntegrator)
        {
            if (this.chromeSeleniumIntegrator?.IsStarted == true)
            {
                seleniumIntegrator = this.chromeSeleniumIntegrator;
                return true;
            }

            if (this.edgeSeleniumIntegrator?.IsStarted == true)
            {
                seleniumIntegrator = this.edgeSeleniumIntegrator;
                return true;
            }

            seleniumIntegrator = null;
            return false;
        }

        private IWebAutomationIntegrator TryToConcludeBrowserTypeFromPreviousActivity(PlayableScriptWebInstruction currentInstruction)
        {
            IWebAutomationIntegrator integrator = null;

            return integrator;
        }

        /// <summary>
        /// Chrome is the fixed default, so this throws when the Chrome integrator was not
        /// registered.
        /// </summary>
        private async Task<IWebAutomationIntegrator> GetDefaultSeleniumIntegrator(bool chromeExtensionKeepAlive, CancellationToken? token)
        {
            return await GetChromeSeleniumIntegrator(chromeExtensionKeepAlive, token);
        }

        /// <summary>
        /// Returns null when the instruction carries no browser string. It also returns null when
        /// that string starts with neither the Chrome nor the CDPEdge name and no started
        /// integrator was reused. The caller then moves on to its fallbacks.
        /// </summary>
        private async Task<IWebAutomationIntegrator> GetIntegrator(string instructionBrowserTypeAndVersion, bool chromeExtensionKeepAlive, CancellationToken? token)
        {
            IWebAutomationIntegrator webAutomationIntegrator = null;
            var actualBrowserType = GetConfigurationWebPlayerBrowserType();
            Logger.Info(LogCyvovelContext.Player, "getIntegrator, browserType:" + actualBrowserType.ToString());
            if (instructionBrowserTypeAndVersion != null)
            {
                // Reuse comes before the type check, so with keep-alive on a started Edge
                // integrator can serve an instruction recorded in Chrome, and the reverse.
                if (chromeExtensionKeepAlive && GetAlreadyStartedChromeOrEdgeIntegrator(out webAutomationIntegrator))
                {
                    return webAutomationIntegrator;
                }

                if (IsInstructionBrowserTypeChrome(instructionBrowserTypeAndVersion))
                {
                    return await GetChromeSeleniumIntegrator(chromeExtensionKeepAlive, token);
                }
                if (IsInstructionBrowserTypeEdge(instructionBrowserTypeAndVersion))
                {
                    return await GetEdgeSeleniumIntegrator(chromeExtensionKeepAlive, token);
                }
            }

            // The value is null in every case that reaches here: either it was never set, or the
            // failed reuse check set the out parameter to null.
            return webAutomationIntegrator;
        }

        /// <summary>
        /// Case-sensitive prefix test against the enum member name, so a value beginning "Chrome"
        /// matches while one beginning "chrome" does not.
        /// </summary>
        private bool IsInstructionBrowserTypeChrome(string instructionBrowserTypeAndVersion)
        {
            return instructionBrowserTypeAndVersion.StartsWith(WebRecorderBrowserType.Chrome.ToString());
        }
        /// <summary>
        /// The prefix is the member name "CDPEdge", so a string beginning with plain "Edge" matches
        /// neither check.
        /// </summary>
        private bool IsInstructionBrowserTypeEdge(string instructionBrowserTypeAndVersion)
        {
            return instructionBrowserTypeAndVersion.StartsWith(WebRecorderBrowserType.CDPEdge.ToString());
        }

        /// <summary>
        /// Each started Selenium integrator is stopped and both window-handle lists are then
        /// cleared, twice when both were started. isImmidiate is passed through unchanged to every
        /// stop.
        /// </summary>
        public void Stop(bool isImmidiate = false)
        {
            if (this.chromeSeleniumIntegrator?.IsStarted == true)
            {
                ((IWebAutomationIntegrator)this.chromeSeleniumIntegrator).Stop(isImmidiate);
                this.ClearTabsCollection();
            }
            if (this.edgeSeleniumIntegrator?.IsStarted == true)
            {
                ((IWebAutomationIntegrator)this.edgeSeleniumIntegrator).Stop(isImmidiate);
                this.ClearTabsCollection();
            }
            // A Playwright run rides alongside the selenium path; stop its browser too.
            this.playwrightIntegrator?.Stop(isImmidiate);
        }

        /// <summary>
        /// Clears both integrators' window-handle lists whether or not they are started.
        /// </summary>
        public void ClearTabsCollection()
        {
            this.chromeSeleniumIntegrator?.ClearWindowHandlesList();
            this.edgeSeleniumIntegrator?.ClearWindowHandlesList();
        }

        /// <summary>
        /// Only started integrators are asked for browser logs; null or unstarted ones are skipped.
        /// </summary>
        public void GetBrowserLogsFromExtension()
        {
            if (this.chromeSeleniumIntegrator?.IsStarted == true)
            {
                this.chromeSeleniumIntegrator.GetBrowserLogsWithSelenium();
            }
            if (this.edgeSeleniumIntegrator?.IsStarted == true)
            {
                this.edgeSeleniumIntegrator.GetBrowserLogsWithSelenium();
            }
        }

        /// <summary>
        /// Same gating as the browser logs: only started integrators are asked for driver logs.
        /// </summary>
        public void GetDriverLog()
        {
            if (this.chromeSeleniumIntegrator?.IsStarted == true)
            {
                this.chromeSeleniumIntegrator.GetDriverLogsWithSelenium();
            }
            if (this.edgeSeleniumIntegrator?.IsStarted == true)
            {
                this.edgeSeleniumIntegrator.GetDriverLogsWithSelenium();
            }
        }

        /// <summary>
        /// The handler is attached to every registered integrator, started or not, so it is in
        /// place whichever browser runs. RemoveSendMessageToExtension detaches it the same way.
        /// </summary>
        public void SetSendMessageToExtension(EventHandler<string> sendMessage)
        {
            if (this.chromeSeleniumIntegrator != null)
            {
                this.chromeSeleniumIntegrator.SetSendMessageToExtension(sendMessage);
            }

            if (this.edgeSeleniumIntegrator != null)
            {
                this.edgeSeleniumIntegrator.SetSendMessageToExtension(sendMessage);
            }
        }

        public void RemoveSendMessageToExtension(EventHandler<string> sendMessage)
        {
            if (this.chromeSeleniumIntegrator != null)
            {
                this.chromeSeleniumIntegrator.RemoveSendMessageToExtension(sendMessage);
            }

            if (this.edgeSeleniumIntegrator != null)
            {
                this.edgeSeleniumIntegrator.RemoveSendMessageToExtension(sendMessage);
            }
        }

        /// <summary>
        /// Each response is forwarded to every registered integrator, without checking which one
        /// made the request; both receive the same string.
        /// </summary>
        public void UpdateTabIdResponse(string response)
        {
            if (this.chromeSeleniumIntegrator != null)
            {
                this.chromeSeleniumIntegrator.UpdateTabIdResponse(response);
            }

            if (this.edgeSeleniumIntegrator != null)
            {
                this.edgeSeleniumIntegrator.UpdateTabIdResponse(response);
            }
        }

        public void UpdateTabNameResponse(string response)
        {
            if (this.chromeSeleniumIntegrator != null)
            {
                this.chromeSeleniumIntegrator.UpdateTabNameResponse(response);
            }

            if (this.edgeSeleniumIntegrator != null)
            {
                this.edgeSeleniumIntegrator.UpdateTabNameResponse(response);
            }
        }

        public void UpdateElementsByTextResponse(string response)
        {
            if (this.chromeSeleniumIntegrator != null)
            {
                this.chromeSeleniumIntegrator.UpdateElementsByTextResponse(response);
            }

            if (this.edgeSeleniumIntegrator != null)
            {
                this.edgeSeleniumIntegrator.UpdateElementsByTextResponse(response);
            }
        }

        /// <summary>
        /// Throws WebDriverFailedToInitializeException, wrapping a new NullReferenceException, when
        /// no Chrome integrator was registered. Otherwise the integrator is restarted unless it is
        /// started, keep-alive is on and a window is still open. For example, a started integrator
        /// with keep-alive off is started again on every call.
        /// </summary>
        private async Task<IWebAutomationIntegrator> GetChromeSeleniumIntegrator(bool chromeExtensionKeepAlive, CancellationToken? token)
        {
            if (this.chromeSeleniumIntegrator == null)
            {
                Logger.Info(LogCyvovelContext.Player, "Throwing WebDriverFailedToInitializeException - Chrome integrator not registered");
                throw new WebDriverFailedToInitializeException("Failed to initialize Chrome Selenium web driver: Chrome integrator is not registered. Default browser may be Edge.", new System.NullReferenceException());
            }
            if (this.chromeSeleniumIntegrator.IsStarted == false || (chromeExtensionKeepAlive == false || chromeSeleniumIntegrator.AllWindowsAreClosed()))
            {
                Logger.Info(LogCyvovelContext.Player, "calling StartChromeSeleniumIntegrator");
                await StartChromeSeleniumIntegrator(token);
            }
            Logger.Info(LogCyvovelContext.Player, "returning chromeSeleniumIntegrator 3");
            return this.chromeSeleniumIntegrator;
        }

        /// <summary>
        /// Known start failures are logged and rethrown unchanged so callers can tell them apart: a
        /// missing extension, an extension state that cannot be checked, DevTools disabled by
        /// policy, a driver version mismatch and cancellation. Any other exception is wrapped in
        /// WebDriverFailedToInitializeException with the original as its inner exception.
        /// </summary>
        private async Task StartChromeSeleniumIntegrator(CancellationToken? token)
        {
            try
            {
                Logger.Info(LogCyvovelContext.Player, "calling await chromeSeleniumIntegrator.Start(token);");
                await this.chromeSeleniumIntegrator.Start(token);
            }
            catch (ExtensionNotInstalledException)
            {
                Logger.Info(LogCyvovelContext.Player, "ExtensionNotInstalledException");
                throw;
            }
            catch (CannotEvaluateExtensionInstalledException)
            {
                Logger.Info(LogCyvovelContext.Player, "CannotEvaluateExtensionInstalledException");
                throw;
            }
            catch (DevToolsDisabledByPolicyException)
            {
                Logger.Info("DevToolsDisabledByPolicyException");
                throw;
            }
            catch (DriverVersionMismatchException)
            {
                Logger.Info("DriverVersionMismatchException");
                throw;
            }
            catch (OperationCanceledException)
            {
                Logger.Info(LogCyvovelContext.Player, "OperationCanceledException");
                throw;
            }
            catch (Exception ex)
            {
                // C# requires this general catch to follow the specific ones; anything reaching it
                // becomes WebDriverFailedToInitializeException.
                Logger.Error(ex, LogCyvovelContext.Player, "Error init driver");
                throw new WebDriverFailedToInitializeException("Failed to initialize chrome selenium web driver", ex);
            }
        }

        /// <summary>
        /// Mirrors the Chrome method: a missing Edge integrator throws, and the same restart rule
        /// applies.
        /// </summary>
        private async Task<IWebAutomationIntegrator> GetEdgeSeleniumIntegrator(bool chromeExtensionKeepAlive, CancellationToken? token)
        {
            if (this.edgeSeleniumIntegrator == null)
            {
                Logger.Info(LogCyvovelContext.Player, "Throwing WebDriverFailedToInitializeException - Edge integrator not registered");
                throw new WebDriverFailedToInitializeException("Failed to initialize Edge Selenium web driver: Edge integrator is not registered. Default browser may be Chrome.", new System.NullReferenceException());
            }
            if (this.edgeSeleniumIntegrator.IsStarted == false || (chromeExtensionKeepAlive == false || this.edgeSeleniumIntegrator.AllWindowsAreClosed()))
            {

                await StartEdgeSeleniumIntegrator(token);
            }
            return this.edgeSeleniumIntegrator;
        }

        /// <summary>
        /// Same exception handling as the Chrome start, with Edge-specific log text.
        /// </summary>
        private async Task StartEdgeSeleniumIntegrator(CancellationToken? token)
        {
            try
            {
                await this.edgeSeleniumIntegrator.Start(token);
            }
            catch (ExtensionNotInstalledException)
            {
                Logger.Info("ExtensionNotInstalledException for Edge");
                throw;
            }
            catch (CannotEvaluateExtensionInstalledException)
            {
                Logger.Info("CannotEvaluateExtensionInstalledException for Edge");
                throw;
            }
            catch (DevToolsDisabledByPolicyException)
            {
                Logger.Info("DevToolsDisabledByPolicyException for Edge");
                throw;
            }
            catch (DriverVersionMismatchException)
            {
                Logger.Info("DriverVersionMismatchException for Edge");
                throw;
            }
            catch (OperationCanceledException)
            {
                Logger.Info(LogCyvovelContext.Player, "OperationCanceledException for Edge");
                throw;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, LogCyvovelContext.Player, "Error init driver");
                throw new WebDriverFailedToInitializeException("Failed to initialize edge selenium web driver", ex);
            }
        }

        /// <summary>
        /// Updated on each started integrator. The arguments are passed as active tab then
        /// recording tab, the reverse of this method's parameter order.
        /// </summary>
        public async Task UpdateCurrentRecordingTabToCurrentInstanceTab(int recordingOpenedTabId, int activeTabId, CancellationToken? token)
        {
            if (this.chromeSeleniumIntegrator?.IsStarted == true)
            {
                await this.chromeSeleniumIntegrator.UpdateCurrentRunChromeTabIdToRecordingChromeTabId(activeTabId, recordingOpenedTabId, token);
            }
            if (this.edgeSeleniumIntegrator?.IsStarted == true)
            {
                await this.edgeSeleniumIntegrator.UpdateCurrentRunChromeTabIdToRecordingChromeTabId(activeTabId, recordingOpenedTabId, token);
            }
        }

        /// <summary>
        /// Unlike the broadcast methods, this asks only one integrator, Chrome first, and returns 0
        /// when neither is started.
        /// </summary>
        public int GetOriginalRecordingTabId(int currentTabId)
        {
            if (this.chromeSeleniumIntegrator?.IsStarted == true)
            {
                return this.chromeSeleniumIntegrator.GetOriginalRecordTabId(currentTabId);
            }
            else if (this.edgeSeleniumIntegrator?.IsStarted == true)
            {
                return this.edgeSeleniumIntegrator.GetOriginalRecordTabId(currentTabId);
            }
            return 0;
        }

        /// <summary>
        /// Awaited in sequence, Chrome then Edge, for each started integrator;
        /// useCurrentWindowHandle passes through unchanged.
        /// </summary>
        public async Task SetCurrentRecordTabId(int openedTabId, bool useCurrentWindowHandle = false)
        {
            if (this.chromeSeleniumIntegrator?.IsStarted == true)
            {
                await this.chromeSeleniumIntegrator.SetCurrentRecordTabId(openedTabId, useCurrentWindowHandle);
            }

            if (this.edgeSeleniumIntegrator?.IsStarted == true)
            {
                await this.edgeSeleniumIntegrator.SetCurrentRecordTabId(openedTabId, useCurrentWindowHandle);
            }
        }

        /// <summary>
        /// Set on every registered integrator, whether or not it is started.
        /// </summary>
        public void SetIsFromAgent(bool isRunFromAgent)
        {
            this.chromeSeleniumIntegrator?.SetIsFromAgent(isRunFromAgent);
            this.edgeSeleniumIntegrator?.SetIsFromAgent(isRunFromAgent);
        }

        /// <summary>
        /// Only started integrators are told to drop the tab; null or unstarted ones are skipped.
        /// </summary>
        public void RemoveTabFromCollection(int tabId)
        {
            if (this.chromeSeleniumIntegrator?.IsStarted == true)
            {
                this.chromeSeleniumIntegrator.RemoveTabFromCollection(tabId);
            }
            if (this.edgeSeleniumIntegrator?.IsStarted == true)
            {
                this.edgeSeleniumIntegrator.RemoveTabFromCollection(tabId);
            }
        }
    }
}
