/*
 * Launches Microsoft Edge through msedgedriver for playback, choosing from Edge's registry
 * policies and the settings how the recorder extension reaches the browser, and answers policy
 * questions about extensions and sign-in. InitWebDriver refuses to start when DevTools is disabled
 * by policy, clears the driver log, and fixes the force-installed and BiDi flags. It then calls
 * CreateEdgeOptions, which fills the shared options field with a user-data-dir and extension
 * strategy plus common arguments; that call must come after the flags are set. After the driver
 * starts, its major version is checked against configuration. A failed BiDi install resets the
 * flag and the options and starts a second browser.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OpenQA.Selenium;
using OpenQA.Selenium.DevTools;
using OpenQA.Selenium.Edge;
using Cyvovel.Infra.Config;
using Cyvovel.Infra.Data.Enums;
using Cyvovel.Infra.Interfaces;
using Cyvovel.Infra.Log;
using Cyvovel.Infra.Utils;
using Cyvovel.Infra.Utils.Http;
using TelraVan.Interfaces;
using TelraVan.Player.Settings;
using TelraVan.Utils;
using TelraVan.WebRecorder;
using TelraVan.WebRecorder.Context;
using PlayerLogic.DataTypes.Exceptions;
using PlayerLogic.Interfaces;
using PlayerLogic.Interfaces.Utils;
using PlayerLogic.Interfaces.WebPlayer;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using WebDriverTimeoutException = OpenQA.Selenium.WebDriverTimeoutException;

namespace PlayerLogic.WebPlayer.Selenium
{
    public class EdgeSeleniumIntegrator : ChromiumSeleniumIntegrator, IEdgeWebAutomationIntegrator
    {
        private bool isRunFromAgent;
        private readonly IDynamicWebProxy _webProxy;
        /// <summary>
        /// Mutable launch options shared by CreateEdgeOptions and SetupReleasedExtensionUsage,
        /// which only append to it. InitWebDriver replaces it with a fresh instance before
        /// rebuilding, so arguments from the first attempt do not pile up.
        /// </summary>
        private EdgeOptions options = new EdgeOptions();
        /// <summary>
        /// Relative key path. It is opened under both HKEY_LOCAL_MACHINE and HKEY_CURRENT_USER, and
        /// it is passed to the inherited registry helpers as the Edge policy root.
        /// </summary>
        private const string EdgePolicyRootPath = @"SOFTWARE\Policies\Microsoft\Edge";

        /// <summary>
        /// Set in InitWebDriver before CreateEdgeOptions reads it. It is cleared when the BiDi
        /// install fails, so the rebuilt options take a non-BiDi branch.
        /// </summary>
        private bool _useBiDiInstall;
        /// <summary>
        /// Refreshed from the registry on every CreateEdgeOptions call, before the branch that
        /// depends on it is chosen.
        /// </summary>
        private bool _browserSigninForced;

        public EdgeSeleniumIntegrator(IPlayerSettingsProvider playerSettingsProvider, IPlayerAppContext playerAppContext, IRecorderLogic recorderLogic,
            ICyvovelJavascriptHelper cyvovelJavascriptHelper,
            IDynamicWebProxy webProxy, ICSharpUtils cSharpUtils) : base(playerSettingsProvider, playerAppContext, recorderLogic, cyvovelJavascriptHelper, cSharpUtils)
        {
            _webProxy = webProxy;
            // SetBrowserType, when it is called, replaces this value with Edge2.
            browserType = BrowserType.Edge;
        }

        protected override void SetBrowserType()
        {
            browserType = BrowserType.Edge2;
        }

        protected override void KillOldWindows()
        {
            // Ends leftover driver processes by process name, together with their process trees,
            // so a new session does not attach to stale ones.
            ProcessUtilities.KillProcessTree("msedgedriver");
        }

        protected override string GetDriverDirectoryPath()
        {
            return WebContext.CurrentContext.EdgeDriverDirectoryPath;
        }

        protected override bool IsExtensionUnpacked()
        {
            return WebContext.CurrentContext.IsEdgeExtensionUnpacked;
        }

        protected override void InitWebDriver(bool enableWebpageNotifications = false)
        {
            // Checked first, so no log is deleted and no driver process is started when Selenium
            // could not talk to the browser anyway.
            if (IsDevToolsDisabledByPolicy())
            {
                throw new DevToolsDisabledByPolicyException(
                    "DevTools is disabled by policy. Selenium requires DevTools to communicate with the browser.");
            }

            string logFilePath = CyvovelAutomationDirectories.GetInstance().DriverLogFilePath;
            // The service appends to the verbose log, so the old file is removed to keep only this
            // session's output. A failed delete, for example a file still locked, is only logged
            // and the launch continues.
            try
            {
                if (File.Exists(logFilePath))
                {
                    File.Delete(logFilePath);
                }
            }
            catch (Exception)
            {
                Logger.Error(LogCyvovelContext.PlayingExecutionStatusLogContext, "Error deleteing selenium log");
            }

            // BiDi installation is considered only when the force-installed path is not used, so
            // at most one of the two flags is true. Both must be known before CreateEdgeOptions
            // picks a branch.
            _useForceInstalledExtension = ShouldUseForceInstalledExtension();
            _useBiDiInstall = !_useForceInstalledExtension && ShouldUseBiDiExtensionInstall();

            bool driverLogs = WebContext.CurrentContext.EnableDriverLogs;
            // A local function, so the fallback below builds a service identical to the first one.
            // It captures driverLogs and logFilePath.
            EdgeDriverService BuildService()
            {
                var svc = EdgeDriverService.CreateDefaultService(WebContext.CurrentContext.EdgeDriverDirectoryPath);
                if (driverLogs)
                {
                    svc.EnableVerboseLogging = true;
                    svc.LogPath = logFilePath;
                    svc.EnableAppendLog = true;
                    Logger.Info("LogFile is written to:" + logFilePath);
                }

                // Stops the driver from opening its own console window.
                svc.HideCommandPromptWindow = true;
                return svc;
            }

            CreateEdgeOptions(enableWebpageNotifications);
            EdgeDriverService service = BuildService();
            // Starts the driver and the browser. Warnings raised inside the driver wrapper are
            // routed to the player execution log through the callback.
            WebDriver = new NativeDomAwareEdgeDriver(service, options,
                msg => Logger.Warn(LogCyvovelContext.PlayerExecutionLogContext, msg));

            // Runs after the driver has started, because the version is read from the running
            // driver process.
            VerifyDriverVersion(service);

            // Short-circuit: the BiDi install is attempted only when BiDi was chosen. If it fails,
            // the running browser is quit and everything is rebuilt with _useBiDiInstall false.
            // _useForceInstalledExtension is already false here, so the second CreateEdgeOptions
            // takes the managed-dir, sign-in or legacy branch. Under forced sign-in without a
            // forcelist entry or managed dir, that second pass throws
            // ExtensionNotInstalledException.
            if (_useBiDiInstall && !TryInstallExtensionViaBiDi())
            {
                Logger.Warn(LogCyvovelContext.PlayingExecutionStatusLogContext,
                    "BiDi extension install failed; relaunching Edge with the legacy extension path.");
                _useBiDiInstall = false;
                QuitWebDriverSafely();

                // A new instance is needed because CreateEdgeOptions only adds to options. Reusing
                // the old one would keep the BiDi arguments and duplicate every other argument.
                options = new EdgeOptions();
                CreateEdgeOptions(enableWebpageNotifications);
                service = BuildService();
                WebDriver = new NativeDomAwareEdgeDriver(service, options,
                    msg => Logger.Warn(LogCyvovelContext.PlayerExecutionLogContext, msg));

                VerifyDriverVersion(service);
            }

            // Page loads time out after the configured number of seconds. An implicit wait of zero
            // makes element lookups return at once instead of polling.
            int pageLoadTimeoutSeconds = GetPageLoadTimeoutSeconds();
            WebDriver.Manage().Timeouts().PageLoad = TimeSpan.FromSeconds(pageLoadTimeoutSeconds);
            WebDriver.Manage().Timeouts().ImplicitWait = TimeSpan.FromMilliseconds(0);
        }

        /// <summary>
        /// HKEY_LOCAL_MACHINE is checked first, then HKEY_CURRENT_USER. A
        /// DeveloperToolsAvailability value of 2 is Edge's "developer tools not allowed" setting
        /// and yields true. Any other value, or a missing key or value, yields false. An unreadable
        /// key or a non-numeric value throws inside the try, which is logged and also yields false,
        /// so the launch goes ahead.
        /// </summary>
        private bool IsDevToolsDisabledByPolicy()
        {
            try
            {
                using (var localMachineKey = Registry.LocalMachine.OpenSubKey(EdgePolicyRootPath))
                {
                    if (localMachineKey != null)
                    {
                        object? policy = localMachineKey.GetValue("DeveloperToolsAvailability");
                        if (policy != null && Convert.ToInt32(policy) == 2)
                        {
                            Logger.Warn("DevTools disabled by policy in LocalMachine for Edge");
                            return true;
                        }
                    }
                }

                using (var currentUserKey = Registry.CurrentUser.OpenSubKey(EdgePolicyRootPath))
                {
                    if (currentUserKey != null)
                    {
                        object? policy = currentUserKey.GetValue("DeveloperToolsAvailability");
                        if (policy != null && Convert.ToInt32(policy) == 2)
                        {
                            Logger.Warn("DevTools disabled by policy in CurrentUser for Edge");
                            return true;
                        }
                    }
                }

                Logger.Debug("DevTools is enabled for Edge");
                return false;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Error checking DevTools policy for Edge");
                return false;
            }
        }

        /// <summary>
        /// Delegates to the inherited registry check under the Edge policy root. CreateEdgeOptions
        /// uses it to select the sign-in-forced branch.
        /// </summary>
        public bool IsBrowserSigninForced()
        {
            return RegistryHasBrowserSigninForced(EdgePolicyRootPath);
        }

        /// <summary>
        /// Compares only the major part of the running driver's file version with the configured
        /// full version. For example, an expected 120.0.2210.91 and an actual 120.0.2210.77 both
        /// give "120" and pass, while an actual 121.0.2277.83 throws. A null FileVersion becomes
        /// "unknown", which never equals a numeric major, so it throws too. Other errors, such as
        /// being denied access to the process module, are only logged.
        /// </summary>
        private void VerifyDriverVersion(EdgeDriverService service)
        {
            // A non-positive id means the service exposes no process to inspect, so the check is
            // skipped.
            if (service.ProcessId <= 0)
            {
                return;
            }

            try
            {
                var process = System.Diagnostics.Process.GetProcessById(service.ProcessId);
                string? driverPath = process.MainModule?.FileName;
                if (string.IsNullOrEmpty(driverPath))
                {
                    Logger.Warn("Could not get Edge driver path from process");
                    return;
                }

                var fileVersionInfo = FileVersionInfo.GetVersionInfo(driverPath);
                string driverVersion = fileVersionInfo.FileVersion ?? "unknown";

                string? expectedVersion = PlayerConfigurationData.SeleniumEdgeDriverFullVersion;
                // With no expected version configured, any driver is accepted and its version is
                // only logged.
                if (string.IsNullOrEmpty(expectedVersion))
                {
                    Logger.Debug("No expected Edge driver version configured, actual version: " + driverVersion);
                    return;
                }

                string actualMajor = driverVersion.Split('.')[0];
                string expectedMajor = expectedVersion.Split('.')[0];
                if (actualMajor != expectedMajor)
                {
                    Logger.Warn($"Edge driver version mismatch: expected {expectedVersion}, got {driverVersion}, path: {driverPath}");
                    throw new DriverVersionMismatchException(
                        "Edge driver version mismatch: expected " + expectedVersion + ", got " + driverVersion,
                        expectedVersion,
                        driverVersion,
                        driverPath);
                }

                Logger.Debug("Edge driver version verified: " + driverVersion);
            }
            catch (DriverVersionMismatchException)
            {
                // Rethrown here so the general catch below does not turn a real mismatch into a
                // mere warning.
                throw;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Could not verify Edge driver version");
            }
        }

        /// <summary>
        /// Branches are tried in a fixed order: the managed user-data dir found by the base helper,
        /// then forced browser sign-in, then a force-installed extension, then BiDi, then the
        /// legacy unpacked or cloned-profile path. Only the first matching branch configures the
        /// profile and extension. The common arguments, logging and proxy after the branches apply
        /// to every launch that does not throw.
        /// </summary>
        private void CreateEdgeOptions(bool enableWebpageNotifications = false)
        {
            options.PageLoadStrategy = PageLoadStrategy.Eager;
            options.AddArgument("disable-infobars");
            options.AddArgument("high-dpi-support=1");
            options.AddArgument("force-device-scale-factor=1");

            _browserSigninForced = IsBrowserSigninForced();

            // Resolves to %USERPROFILE%\AppData\Local\Microsoft\Edge, the folder that holds both
            // the user's own User Data and the dedicated Cyvovel user-data folder.
            string localAppData = Path.Combine(Environment.ExpandEnvironmentVariables("%USERPROFILE%"),
                @"AppData\Local\Microsoft\Edge");
            if (TryGetManagedCyvovelUserDataDir(localAppData, EdgePolicyRootPath, EdgeCyvovelExtensionId,
                    out string managedDataDir))
            {
                AddManagedCyvovelUserDataDirOptions(options, managedDataDir);
                Logger.Info(LogCyvovelContext.PlayingExecutionStatusLogContext,
                    "Using managed Cyvovel user data dir for Edge; no profile cloning or temp profile needed.");
            }
            else if (_browserSigninForced)
            {
                string cyvovelUserDataDir = Path.Combine(localAppData, ManagedCyvovelUserDataDirName);
                bool cyvovelDirExists = Directory.Exists(cyvovelUserDataDir);
                bool hasForceInstalled = RegistryHasForceInstalledExtension(EdgePolicyRootPath, EdgeCyvovelExtensionId);
                bool hasBlockAll = RegistryHasBlockAllExtensionPolicy(EdgePolicyRootPath);

                // Under forced sign-in, the dedicated folder must exist. A forcelist entry gets
                // the managed launch. Without one, a BiDi install gets the folder plus BiDi
                // options. Every other combination throws, with the message and flags depending on
                // whether the folder is missing or the extension simply cannot be delivered.
                if (cyvovelDirExists && hasForceInstalled)
                {
                    AddManagedCyvovelUserDataDirOptions(options, cyvovelUserDataDir);
                    Logger.Info(LogCyvovelContext.PlayingExecutionStatusLogContext,
                        "BrowserSignin=2: using managed Cyvovel user data dir for Edge (forcelist without block-all).");
                }
                else if (cyvovelDirExists && _useBiDiInstall)
                {
                    options.AddArgument("--user-data-dir=" + cyvovelUserDataDir);
                    AddBiDiExtensionOptions(options);
                    Logger.Info(LogCyvovelContext.PlayingExecutionStatusLogContext,
                        "BrowserSignin=2: using managed Cyvovel user data dir for Edge with BiDi extension install.");
                }
                else
                {
                    if (!cyvovelDirExists)
                    {
                        // Reports that an extension delivery route would exist once the folder is
                        // created, through either the forcelist or BiDi.
                        bool bidiAvailableForError = hasForceInstalled || _useBiDiInstall;
                        throw new ExtensionNotInstalledException(
                            "Your organization enforces browser sign-in (BrowserSignin=2). A dedicated Cyvovel user-data folder is required.\n" +
                            "  ✗ Cyvovel user-data folder — open the main menu and click 'Setup Cyvovel user-data folder' to create it.",
                            true,
                            true,
                            false,
                            false,
                            bidiAvailableForError,
                            hasBlockAll,
                            false,
                            false);
                    }
                    else
                    {
                        throw new ExtensionNotInstalledException(
                            "Your organization enforces browser sign-in (BrowserSignin=2). " +
                            "The Cyvovel user-data folder exists but the extension cannot be delivered.\n" +
                            "  ✓ Cyvovel user-data folder\n" +
                            "  ✗ Extension delivery — either enable BiDi in settings, or ask your IT administrator to add the extension to ExtensionInstallForcelist.",
                            true,
                            true,
                            false,
                            true,
                            false,
                            hasBlockAll,
                            false,
                            false);
                    }
                }
            }
            else if (_useForceInstalledExtension)
            {
                // This branch only works when the extension is on the policy forcelist. Otherwise
                // the launch stops with an exception that carries the folder, allowlist and
                // installed-extension state gathered just above.
                if (!HasForceInstalledExtension())
                {
                    string cyvovelUserDataDir = Path.Combine(localAppData, ManagedCyvovelUserDataDirName);
                    bool cyvovelDirExists = Directory.Exists(cyvovelUserDataDir);
                    bool hasAllowlist = HasAllowlistExtension();
                    bool extensionInstalled = cyvovelDirExists &&
                                              IsExtensionInstalledInUserDataDir(cyvovelUserDataDir, EdgeCyvovelExtensionId);
                    throw new ExtensionNotInstalledException(
                        "All extensions are blocked by policy (ExtensionInstallBlocklist = *) and the Cyvovel extension is not force-installed. " +
                        "Please ask your IT administrator to add the Cyvovel extension to the ExtensionInstallForcelist policy.",
                        true,
                        false,
                        false,
                        cyvovelDirExists,
                        false,
                        true,
                        hasAllowlist,
                        extensionInstalled);
                }

                // With the extension forced in by policy, a fresh profile is enough, as the log
                // line states.
                AddForceInstalledExtensionOptions(options);
                Logger.Info(LogCyvovelContext.PlayingExecutionStatusLogContext,
                    "Extension is force-installed by policy; launching a fresh profile (no clone, no load-extension).");
            }
            else if (_useBiDiInstall)
            {
                AddBiDiExtensionOptions(options);
            }
            else
            {
                // Legacy path. With neither a blocking or allowing policy nor a store-installed
                // extension, the unpacked extension is loaded directly. Otherwise the user's
                // profile holding the released extension is cloned by SetupReleasedExtensionUsage.
                bool userHasReleasedExtensionInstalled = UserHasReleasedExtensionInstalled();

                bool userHasBlocklist = UserHasExtensionInstallBlocklist();

                if (!userHasBlocklist && !userHasReleasedExtensionInstalled)
                {
                    Logger.Warn(LogCyvovelContext.PlayingExecutionStatusLogContext,
                        "BiDi option is turned off for Edge in the settings. An unpacked extension will be used and might be blocked by Edge policies.");
                    // Points load-extension at the unpacked extension path held in the shared web
                    // context.
                    options.AddArgument("load-extension=" + WebContext.CurrentContext.ChromeExtensionPath);
                }
                else
                {
                    Logger.Warn(LogCyvovelContext.PlayingExecutionStatusLogContext,
                        "BiDi option is turned off for Edge in the settings, and the user has the Cyvovel extension installed manually from the store. This profile will be reused — but the extension might be blocked by Edge policies. We recommend removing the extension and defining Cyvovel's extension in the registry ExtensionInstallForcelist instead.");
                    SetupReleasedExtensionUsage(userHasBlocklist);
                }
            }

            // Port 0 lets the browser choose a free debugging port, and the address limits that
            // port to the loopback interface.
            if (IsInControlledMode)
            {
                options.AddArgument("remote-debugging-port=0");
                options.AddArgument("remote-debugging-address=127.0.0.1");
            }

            // Embeds this process's id in a browser argument, for example scriptpid-4812.
            options.AddArgument($"scriptpid-{Environment.ProcessId}");
            options.AddArgument(BrowserWindowLayout.WindowSizeArgument);
            options.AddArgument("--window-position=0,0");

            // Web-page notification prompts are suppressed unless the caller asked to allow them.
            if (!enableWebpageNotifications)
            {
                options.AddArguments("--disable-notifications");
            }

            options.AddArguments("--disable-search-engine-choice-screen");

            options.AddArgument("--enable-logging");
            options.AddArgument("--v=1");
            options.AddArgument("--start-maximized");
            options.AddArgument("--allow-file-access-from-files");
            AddHostOptions(options);

            // Browser and performance logs are collected at every level, so they can be read back
            // through the driver's log API.
            options.SetLoggingPreference(LogType.Browser, OpenQA.Selenium.LogLevel.All);
            options.SetLoggingPreference(LogType.Driver, OpenQA.Selenium.LogLevel.Warning);
            options.SetLoggingPreference(LogType.Driver, OpenQA.Selenium.LogLevel.Severe);
            options.SetLoggingPreference(LogType.Performance, OpenQA.Selenium.LogLevel.All);

            // When the dynamic proxy says to bypass, the browser is told to connect directly
            // instead of using any proxy.
            if (_webProxy.ShouldBypassProxy)
            {
                options.Proxy = new Proxy { Kind = ProxyKind.Direct };
            }
        }

        /// <summary>
        /// Clones into a dedicated user-data folder only what the released extension needs from the
        /// first profile that has it installed. That covers the top-level user data without
        /// profiles, the extension files, Preferences reduced to this extension, Secure
        /// Preferences, its local storage and the Default extension state. Edge is then pointed at
        /// that folder and profile. For example, a match in "Profile 2" produces
        /// profile-directory=Profile 2 and copies into &lt;Edge root&gt;\&lt;current
        /// folder&gt;\Profile 2\Extensions\&lt;id&gt;.
        /// </summary>
        public override void SetupReleasedExtensionUsage(bool userHasBlocklist)
        {
            // Resolve Edge user data paths from the current machine user, not from app settings.
            string localAppData = Environment.ExpandEnvironmentVariables("%USERPROFILE%");
            string sourceDataDir = Path.Combine(localAppData, @"AppData\Local\Microsoft\Edge\User Data");
            string edgeRoot = Path.Combine(localAppData, @"AppData\Local\Microsoft\Edge");
            string currentCyvovelDirName = GetCurrentCyvovelUserDataDirName();
            string targetDataDir = Path.Combine(edgeRoot, currentCyvovelDirName);
            string? sourceProfileDir = null;

            // Older Cyvovel folders under the Edge root are removed first, keeping the current
            // one.
            CleanupOldCyvovelUserDataFolders(edgeRoot, currentCyvovelDirName);

            IEnumerable<string> profileDirsAfterSettingsChange;
            // Only "Default" and "Profile..." folders are treated as profiles. A missing User Data
            // folder raises DirectoryNotFoundException, which is not caught here and reaches the
            // caller.
            try
            {
                // Enumerate all subdirectories in the source data directory
                profileDirsAfterSettingsChange = Directory.GetDirectories(sourceDataDir, "*", SearchOption.TopDirectoryOnly)
                    .Where(dir => Path.GetFileName(dir).StartsWith("Profile") ||
                                  Path.GetFileName(dir).Equals("Default"));
            }
            catch (UnauthorizedAccessException ex)
            {
                // Log the access denied error
                Logger.Error(LogCyvovelContext.PlayingExecutionStatusLogContext,
                    $"Access denied when enumerating Edge profiles in '{sourceDataDir}'. Please verify your permissions. " +
                    ex.Message);

                // Without profile access, nothing can be cloned. The unpacked extension is used
                // when policy does not interfere, and the launch stops when a blocking or allowing
                // policy exists.
                if (!userHasBlocklist)
                {
                    options.AddArgument("load-extension=" + WebContext.CurrentContext.ChromeExtensionPath);
                }
                else
                {
                    throw new CannotEvaluateExtensionInstalledException("Could not evaluate if extension is installed or not and the user has a blocklist.");
                }

                return;
            }

            // Find the first profile directory with the extension installed
            foreach (var dir in profileDirsAfterSettingsChange)
            {
                var extDir = Path.Combine(dir, @"Extensions", EdgeCyvovelExtensionId);
                if (Directory.Exists(extDir))
                {
                    sourceProfileDir = dir;
                    Logger.Debug(LogCyvovelContext.PlayingExecutionStatusLogContext,
                        "Extension found in profile: " + Path.GetFileName(dir));
                    break; // Stop at the first match
                }
            }

            if (sourceProfileDir == null)
            {
                Logger.Error(LogCyvovelContext.PlayingExecutionStatusLogContext, "Released extension not installed on user's browser.");
                throw new ExtensionNotInstalledException("Extension not installed");
            }

            string sourceExtensionDir = Path.Combine(sourceProfileDir, @"Extensions", EdgeCyvovelExtensionId);
            string targetExtensionDir = Path.Combine(edgeRoot, currentCyvovelDirName, Path.GetFileName(sourceProfileDir), @"Extensions", EdgeCyvovelExtensionId);

            string sourcePreferencesFile = Path.Combine(sourceProfileDir, @"Preferences");
            string targetPreferencesFile = Path.Combine(edgeRoot, currentCyvovelDirName, Path.GetFileName(sourceProfileDir), @"Preferences");

            string sourceSecurePreferencesFile = Path.Combine(sourceProfileDir, @"Secure Preferences");

            string sourceLocalExtensionSettings = Path.Combine(sourceProfileDir, @"Local Extension Settings", EdgeCyvovelExtensionId);
            string targetLocalExtensionSettings = Path.Combine(edgeRoot, currentCyvovelDirName, Path.GetFileName(sourceProfileDir), @"Local Extension Settings", EdgeCyvovelExtensionId);

            // Extension State is always taken from the Default profile and placed under the target
            // Default, whichever profile matched.
            string sourceExtensionState = Path.Combine(sourceDataDir, @"Default\Extension State");
            string targetExtensionState = Path.Combine(edgeRoot, currentCyvovelDirName, @"Default\Extension State");

            try
            {
                Logger.Info(LogCyvovelContext.PlayingExecutionStatusLogContext, "Starting CloneUserDataWithoutProfiles");
                CloneUserDataWithoutProfiles(sourceDataDir, targetDataDir);

                Logger.Info(LogCyvovelContext.PlayingExecutionStatusLogContext, "Checking if sourceExtensionDir exists");
                // Clone over extension files
                if (Directory.Exists(sourceExtensionDir))
                {
                    Logger.Info(LogCyvovelContext.PlayingExecutionStatusLogContext, "Creating Directory targetExtensionDir");
                    // The parent folder is created first so the copy has a destination; the
                    // extension folder itself is created by the copy.
                    Directory.CreateDirectory(Path.GetDirectoryName(targetExtensionDir)!);
                    Logger.Info(LogCyvovelContext.PlayingExecutionStatusLogContext, "DirectoryCopier.CopyDirectory(sourceExtensionDir, targetExtensionDir);");
                    DirectoryCopier.CopyDirectory(sourceExtensionDir, targetExtensionDir);
                }
                else
                {
                    Logger.Error(LogCyvovelContext.PlayingExecutionStatusLogContext, "Released extension not installed on user's browser.");
                    throw new ExtensionNotInstalledException("Extension not installed");
                }

                Logger.Info(LogCyvovelContext.PlayingExecutionStatusLogContext, "CopyFileIfExists(sourcePreferencesFile, Path.Combine(targetDataDir, Path.GetFileName(sourceProfileDir), \"Preferences\"));");
                // Clone over preferences and remove extensions that are not the Cyvovel's
                CopyFileIfExists(sourcePreferencesFile, targetPreferencesFile);
                // The copied Preferences keep only the Cyvovel extension, so other extensions
                // from the user's profile are not carried into the automated session.
                ChromeProfileManager.DeleteAllExtensionsExceptPanayas(targetPreferencesFile, EdgeCyvovelExtensionId);

                Logger.Info(LogCyvovelContext.PlayingExecutionStatusLogContext, "CopyFileIfExists(sourceSecurePreferencesFile, Path.Combine(targetDataDir, Path.GetFileName(sourceProfileDir), \"Secure Preferences\"));");
                // Clone over secure preferences
                CopyFileIfExists(sourceSecurePreferencesFile, Path.Combine(edgeRoot, currentCyvovelDirName, Path.GetFileName(sourceProfileDir), @"Secure Preferences"));

                // Clone over local extension settings if they exist
                if (Directory.Exists(sourceLocalExtensionSettings))
                {
                    Logger.Info(LogCyvovelContext.PlayingExecutionStatusLogContext, "Directory.CreateDirectory(Path.GetDirectoryName(targetLocalExtensionSettings)!);");
                    Directory.CreateDirectory(Path.GetDirectoryName(targetLocalExtensionSettings)!);
                    Logger.Info(LogCyvovelContext.PlayingExecutionStatusLogContext, "DirectoryCopier.CopyDirectory(sourceLocalExtensionSettings, targetLocalExtensionSettings);");
                    DirectoryCopier.CopyDirectory(sourceLocalExtensionSettings, targetLocalExtensionSettings);
                }

                if (Directory.Exists(sourceExtensionState))
                {
                    Logger.Info(LogCyvovelContext.PlayingExecutionStatusLogContext, "Directory.CreateDirectory(Path.GetDirectoryName(targetExtensionState)!);");
                    Directory.CreateDirectory(Path.GetDirectoryName(targetExtensionState)!);
                    Logger.Info(LogCyvovelContext.PlayingExecutionStatusLogContext, "DirectoryCopier.CopyDirectory(sourceExtensionState, targetExtensionState);");
                    DirectoryCopier.CopyDirectory(sourceExtensionState, targetExtensionState);
                }
            }
            catch (Exception ex)
            {
                // Every failure in the cloning steps, including the ExtensionNotInstalledException
                // thrown above, leaves as a plain Exception with the original kept as the inner
                // exception.
                throw new Exception("An error occurred while writing directories for Edge extension usage: " + ex.Message, ex);
            }

            Logger.Info(LogCyvovelContext.PlayingExecutionStatusLogContext, "Adding arguments");
            // Edge opens the cloned folder with the same profile folder name as the source
            // profile, so the copied files line up with what Edge expects.
            options.AddArgument($"user-data-dir={targetDataDir}");
            options.AddArgument($"profile-directory={Path.GetFileName(sourceProfileDir)}");
            options.AddArgument("--disable-application-cache");
            options.AddArgument("--disable-plugins-discovery");
            options.AddArgument("--disable-cache");
            options.AddArgument("--disable-infobars");
            options.AddArgument("--disable-popup-blocking");
            options.AddArgument("--disable-save-password-bubble");
            options.AddArgument("--disable-notifications");
            options.AddArgument("--hide-crash-restore-bubble");
            Logger.Info(LogCyvovelContext.PlayingExecutionStatusLogContext, "Finished Adding arguments");
        }

        /// <summary>
        /// Returns true when any policy ties the extension to explicit control. The checks, in
        /// order, are an ExtensionInstallBlocklist entry of "*" or the extension id, an
        /// ExtensionSettings "*" or per-id entry with installation mode blocked, or an
        /// ExtensionInstallAllowlist entry equal to the id. For example, an allowlist containing
        /// only the id returns true. An error while reading returns false, which in
        /// CreateEdgeOptions can lead to loading the unpacked extension.
        /// </summary>
        public override bool UserHasExtensionInstallBlocklist()
        {

            try
            {
                // Check Microsoft Edge policies in the Registry.
                const string blocklistPath = @"SOFTWARE\Policies\Microsoft\Edge\ExtensionInstallBlocklist";
                const string allowlistPath = @"SOFTWARE\Policies\Microsoft\Edge\ExtensionInstallAllowlist";

                Logger.Debug(LogCyvovelContext.PlayingExecutionStatusLogContext, "Checking Edge extension policies in the registry.");

                // The ?? operator reads HKEY_CURRENT_USER only when HKEY_LOCAL_MACHINE has no such
                // key, so a machine-level list hides a user-level one.
                using (RegistryKey? blocklistKey = Registry.LocalMachine.OpenSubKey(blocklistPath) ??
                                            Registry.CurrentUser.OpenSubKey(blocklistPath))
                {
                    if (blocklistKey != null)
                    {
                        var values = blocklistKey.GetValueNames();
                        Logger.Debug(LogCyvovelContext.PlayingExecutionStatusLogContext, $"ExtensionInstallBlocklist contains {values.Length} entries.");
                        foreach (var valueName in values)
                        {
                            object? value = blocklistKey.GetValue(valueName);
                            Logger.Debug(LogCyvovelContext.PlayingExecutionStatusLogContext, $"Blocklist entry: {valueName} = {value}");

                            if (value != null)
                            {
                                // Check for either the wildcard "*" in the ExtensionInstallBlocklist or the specific Edge Cyvovel extension ID in the ExtensionInstallBlocklist.
                                if (value.ToString() == "*" || value.ToString() == EdgeCyvovelExtensionId)
                                {
                                    Logger.Debug(LogCyvovelContext.PlayingExecutionStatusLogContext, "Blocked by wildcard (*) or specific Edge extension ID in ExtensionInstallBlocklist.");
                                    return true;
                                }
                            }
                        }
                    }
                    else
                    {
                        Logger.Debug(LogCyvovelContext.PlayingExecutionStatusLogContext, "No ExtensionInstallBlocklist found.");
                    }
                }

                // ExtensionSettings is read through the inherited helper: the wildcard entry
                // first, then the per-extension entry.
                JObject wildcardSettings = ReadExtensionSettingsEntry(EdgePolicyRootPath, "*");
                if (ExtensionSettingsPolicy.HasInstallationMode(wildcardSettings, "blocked", "*"))
                {
                    Logger.Debug(LogCyvovelContext.PlayingExecutionStatusLogContext, "Blocked by wildcard (*) in ExtensionSettings.");
                    return true;
                }

                JObject cyvovelSettings = ReadExtensionSettingsEntry(EdgePolicyRootPath, EdgeCyvovelExtensionId);
                if (ExtensionSettingsPolicy.HasInstallationMode(cyvovelSettings, "blocked", EdgeCyvovelExtensionId))
                {
                    Logger.Debug(LogCyvovelContext.PlayingExecutionStatusLogContext,
                        $"Extension {EdgeCyvovelExtensionId} is blocked in ExtensionSettings.");
                    return true;
                }

                // The same machine-first lookup applies to the allowlist.
                using (RegistryKey? allowlistKey = Registry.LocalMachine.OpenSubKey(allowlistPath) ??
                                            Registry.CurrentUser.OpenSubKey(allowlistPath))
                {
                    if (allowlistKey != null)
                    {
                        var values = allowlistKey.GetValueNames();
                        Logger.Debug(LogCyvovelContext.PlayingExecutionStatusLogContext, $"ExtensionInstallAllowlist contains {values.Length} entries.");
                        foreach (var valueName in values)
                        {
                            object? value = allowlistKey.GetValue(valueName);
                            Logger.Debug(LogCyvovelContext.PlayingExecutionStatusLogContext, $"Allowlist entry: {valueName} = {value}");

                            // Only an exact match of the id counts; wildcard allowlist entries do
                            // not.
                            if (value != null && value.ToString() == EdgeCyvovelExtensionId)
                            {
                                Logger.Debug(LogCyvovelContext.PlayingExecutionStatusLogContext,
                                    $"Extension {EdgeCyvovelExtensionId} is found in ExtensionInstallAllowlist. Using released extension.");
                                return true;
                            }
                        }
                    }
                    else
                    {
                        Logger.Debug(LogCyvovelContext.PlayingExecutionStatusLogContext, "No ExtensionInstallAllowlist found.");
                    }
                }

                Logger.Debug(LogCyvovelContext.PlayingExecutionStatusLogContext, "No blocking conditions met");
                return false;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, LogCyvovelContext.PlayingExecutionStatusLogContext,
                    "An error occurred while checking Edge extension policies.");
                return false;
            }
        }

        /// <summary>
        /// The following overrides only supply the Edge policy root and the Edge extension id to
        /// the shared registry checks in the base class.
        /// </summary>
        public override bool HasBlockAllExtensionPolicy()
        {
            return RegistryHasBlockAllExtensionPolicy(EdgePolicyRootPath);
        }

        public override bool HasForceInstalledExtension()
        {
            return RegistryHasForceInstalledExtension(EdgePolicyRootPath, EdgeCyvovelExtensionId);
        }

        public override bool HasAllowlistExtension()
        {
            return RegistryHasAllowlistExtension(EdgePolicyRootPath, EdgeCyvovelExtensionId);
        }

        /// <summary>
        /// True only when the dedicated Cyvovel user-data folder under the Edge root exists and
        /// contains the Edge extension.
        /// </summary>
        public override bool IsExtensionInstalledInCyvovelDir()
        {
            string localAppData = Environment.ExpandEnvironmentVariables("%USERPROFILE%");
            string edgeRoot = Path.Combine(localAppData, @"AppData\Local\Microsoft\Edge");
            string cyvovelUserDataDir = Path.Combine(edgeRoot, ManagedCyvovelUserDataDirName);
            return Directory.Exists(cyvovelUserDataDir) &&
                   IsExtensionInstalledInUserDataDir(cyvovelUserDataDir, EdgeCyvovelExtensionId);
        }

        /// <summary>
        /// The BiDi default comes from player configuration, separately from other browsers.
        /// </summary>
        protected override bool GetUseBiDiSetting()
        {
            return PlayerConfigurationData.DefaultUseBiDiEdge;
        }

        protected override string GetActiveExtensionId()
        {
            return EdgeCyvovelExtensionId;
        }

        public override bool UserHasReleasedExtensionInstalled()
        {
            return EdgeWebRecorderExtensionUtils.IsReleasedExtensionInstalledInUserDataDir(EdgeCyvovelExtensionId);
        }

        protected override string? GetReleasedExtensionVersion()
        {
            // Searches the Edge profiles under the given vendor-relative path for the installed
            // version of this extension; null when none is found.
            return ReadInstalledExtensionVersionFromProfiles("Microsoft\\Edge", EdgeCyvovelExtensionId);
        }

        public void SetIsFromAgent(bool isRunFromAgent)
        {
            this.isRunFromAgent = isRunFromAgent;
        }

        /// <summary>
        /// Looks for msedge.exe in order: the App Paths default value under HKEY_LOCAL_MACHINE,
        /// then under HKEY_CURRENT_USER, then the Program Files, Program Files (x86) and per-user
        /// LocalApplicationData install folders. A candidate is returned only if the file exists on
        /// disk, and null is returned when none does.
        /// </summary>
        public static string? GetEdgePath()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\msedge.exe"))
            {
                var path = key?.GetValue("") as string;
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    return path;
                }
            }
            using (var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\msedge.exe"))
            {
                var path = key?.GetValue("") as string;
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    return path;
                }
            }

            string[] possiblePaths = new string[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    @"Microsoft\Edge\Application\msedge.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                    @"Microsoft\Edge\Application\msedge.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    @"Microsoft\Edge\Application\msedge.exe")
            };

            foreach (var path in possiblePaths)
            {
                if (File.Exists(path))
                {
                    return path;
                }
            }

            return null;
        }

        /// <summary>
        /// Reading the window handle makes a round trip to the driver. A null WebDriver gives
        /// false, and a closed window or ended session throws, which also gives false.
        /// </summary>
        public bool IsBrowserOpen()
        {
            try
            {
                return WebDriver?.CurrentWindowHandle != null;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
