/*
 * Launches and configures a Selenium-driven Chrome session for the player so that the player's
 * browser extension is present and the browser is reachable over DevTools. The constructor fixes
 * the active extension ID first, because every later profile and registry check uses it.
 * InitWebDriver then checks the DevTools policy, chooses a browser binary and an
 * extension-delivery mode, and has CreateChromeOptions fill the shared options object.
 * CreateChromeOptions reads Chrome policy registry values to pick a managed user-data folder, a
 * force-install profile, a BiDi install or a cloned profile, and throws
 * ExtensionNotInstalledException when none can work. After launch, a failed BiDi install causes
 * one relaunch with freshly built options.
 */
using Microsoft.Win32;
using OpenQA.Selenium;
using OpenQA.Selenium.Chrome;
using Cyvovel.Infra.Config;
using Cyvovel.Infra.Interfaces;
using Cyvovel.Infra.Data.Enums;
using Cyvovel.Infra.Log;
using Cyvovel.Infra.Utils;
using Cyvovel.Infra.Utils.Http;
using PlayerLogic.DataTypes.Exceptions;
using PlayerLogic.Interfaces;
using PlayerLogic.Interfaces.WebPlayer;
using PlayerLogic.Interfaces.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using TelraVan.Interfaces;
using TelraVan.Player.Settings;
using TelraVan.Utils;
using TelraVan.WebRecorder.Context;

namespace PlayerLogic.WebPlayer.Selenium;

/// <summary>
/// Chrome flavour of the Chromium integrator: it supplies Chrome's policy registry root, profile
/// locations, driver folder and extension ID to the shared base logic, and builds Chrome launch
/// options itself.
/// </summary>
public class ChromeSeleniumIntegrator : ChromiumSeleniumIntegrator, IChromeWebAutomationIntegrator
{
    /// <summary>
    /// Launch options shared by CreateChromeOptions, SetupReleasedExtensionUsage and the base
    /// helpers that add arguments to it; each call only appends, so InitWebDriver replaces the
    /// object before building options a second time.
    /// </summary>
    private ChromeOptions options = new();
    // Production ID: extension loaded from Chrome Web Store
    private const string DEFAULT_PRODUCTION_EXTENSION_ID = "bhbpajbdlmemfiimcpbemelcoijoiikb";
    /// <summary>
    /// Registry root under both HKLM and HKCU for every Chrome policy lookup here: DevTools
    /// availability, forced sign-in, block-all, forcelist, allowlist and ExtensionSettings.
    /// </summary>
    private const string ChromePolicyRootPath = @"SOFTWARE\Policies\Google\Chrome"; //Chrome Specific    
    /// <summary>
    /// Written by SetIsFromAgent.
    /// </summary>
    private bool isRunFromAgent;
    /// <summary>
    /// Consulted while building options: when it reports ShouldBypassProxy the browser is given a
    /// direct, proxy-less connection.
    /// </summary>
    private readonly IDynamicWebProxy _webProxy;
    // Active Chrome extension ID for this run, resolved in the constructor.
    private string _activeChromeExtensionId = DEFAULT_PRODUCTION_EXTENSION_ID;
    /// <summary>
    /// Chosen in InitWebDriver before options are built and read by CreateChromeOptions;
    /// InitWebDriver clears it when the BiDi install fails so the rebuilt options take a non-BiDi
    /// path.
    /// </summary>
    private bool _useBiDiInstall;
    /// <summary>
    /// Refreshed on every CreateChromeOptions call from the BrowserSignin policy; it selects the
    /// managed-folder branch that may throw instead of launching.
    /// </summary>
    private bool _browserSigninForced;

    public ChromeSeleniumIntegrator(IPlayerSettingsProvider playerSettingsProvider, IPlayerAppContext playerAppContext, IRecorderLogic recorderLogic,
        ICyvovelJavascriptHelper cyvovelJavascriptHelper, IDynamicWebProxy webProxy, ICSharpUtils cSharpUtils) : base(playerSettingsProvider, playerAppContext, recorderLogic, cyvovelJavascriptHelper, cSharpUtils)
    {
        // Stored before anything else so that CreateChromeOptions can read the proxy bypass flag
        // on every launch, including the BiDi fallback relaunch.
        _webProxy = webProxy;
        // Resolved here, once per instance, so the policy checks, profile scans and folder copies
        // all use the same ID for the whole run.
        _activeChromeExtensionId = GetConfiguredExtensionId();
        // Set in the constructor as well as in SetBrowserType, so the type is already Chrome
        // before any base-class code runs.
        browserType = BrowserType.Chrome; // Set browser type early
        Logger.Info(LogCyvovelContext.Player, "Using Chrome Extension ID: " + _activeChromeExtensionId);
    }

    /// <summary>
    /// Returns the extension ID from an optional key=value file on the Desktop, falling back to the
    /// default ID. The first line whose key matches EXTENSION_CONFIG_KEY case-insensitively and has
    /// a non-blank value wins. A matching key with a blank value only logs a warning and scanning
    /// continues, so a later line can still supply an ID. A missing file, an unreadable file or no
    /// usable line all give the default.
    /// </summary>
    private string GetConfiguredExtensionId()
    {
        string desktopFolder = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        var configFilePath = Path.Combine(desktopFolder, SB_INTERNAL_MODE_FILENAME);
        string idToUse = DEFAULT_PRODUCTION_EXTENSION_ID; // Start with default
        Logger.Debug(LogCyvovelContext.Player, "Checking for internal configuration file at: " + configFilePath);

        if (File.Exists(configFilePath))
        {
            Logger.Info(LogCyvovelContext.Player, "Found internal configuration file: " + configFilePath);
            try
            {
                // The whole file is read at once; any IO error lands in the catch below and resets
                // the ID to the default.
                string[] lines = File.ReadAllLines(configFilePath);
                foreach (var line in lines)
                {
                    // Splitting into at most two parts keeps '=' inside the value: "key = ab=cd"
                    // yields key "key" and value "ab=cd" after trimming. Lines without '=' give
                    // one part and are ignored.
                    var parts = line.Split(new[] { '=' }, 2); // Split only on the first '='
                    if (parts.Length == 2)
                    {
                        var key = parts[0].Trim();
                        var value = parts[1].Trim();

                        // The key comparison ignores case, so "Key" and "KEY" both match.
                        if (key.Equals(EXTENSION_CONFIG_KEY, StringComparison.OrdinalIgnoreCase))
                        {
                            if (!string.IsNullOrWhiteSpace(value))
                            {
                                idToUse = value; // Override with file setting
                                Logger.Info(LogCyvovelContext.Player, $"Found '{EXTENSION_CONFIG_KEY}' in config file. Using Extension ID: {idToUse}");
                                // Stops at the first usable value, so a later duplicate key never
                                // overrides an earlier one.
                                break; // Found the specific key, no need to check further lines for this key
                            }
                            else
                            {
                                Logger.Warn(LogCyvovelContext.Player, $"'{EXTENSION_CONFIG_KEY}' found in config file but has an empty value. Using default ID.");
                                // Keep the default 'idToUse' which was set before the loop
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, LogCyvovelContext.Player, $"Error reading internal configuration file '{configFilePath}'. Using default extension ID.");
                // Restores the default even if an earlier line had already set an ID before the
                // failure.
                idToUse = DEFAULT_PRODUCTION_EXTENSION_ID; // Ensure default on error
            }
        }
        else
        {
            Logger.Debug(LogCyvovelContext.Player, "Internal configuration file not found. Using default extension ID: " + DEFAULT_PRODUCTION_EXTENSION_ID);
        }

        // Final validation just in case config file has weird empty values
        if (string.IsNullOrWhiteSpace(idToUse))
        {
            // Guarantees the method never returns a blank ID to the constructor.
            Logger.Warn(LogCyvovelContext.Player, "Configured Extension ID was empty after processing. Reverting to default.");
            idToUse = DEFAULT_PRODUCTION_EXTENSION_ID;
        }

        return idToUse;
    }
    /// <summary>
    /// Re-asserts the Chrome browser type whenever the base class asks; the constructor has already
    /// set the same value.
    /// </summary>
    protected override void SetBrowserType()
    {
        browserType = BrowserType.Chrome;
    }

    protected override void KillOldWindows()
    {
        // Passes the driver's process name to ProcessUtilities so leftover chromedriver processes
        // and their children are ended before a new session starts.
        ProcessUtilities.KillProcessTree("chromedriver");        
    }

    protected override string GetDriverDirectoryPath()
    {
        // Default driver folder from the current web context; BuildService in InitWebDriver uses
        // the same value when no custom driver folder was found.
        return WebContext.CurrentContext.ChromeDriverDirectoryPath;
    }

    protected override bool IsExtensionUnpacked()
    {
        // Reports whether the current web context holds the extension in unpacked form.
        return WebContext.CurrentContext.IsChromeExtensionUnpacked;
    }


    /// <summary>
    /// Creates the Chrome WebDriver in a fixed order: DevTools policy check, driver log reset,
    /// choice of browser binary, choice of extension-delivery mode, options, launch, driver version
    /// check, optional BiDi fallback relaunch, and finally timeouts. The delivery mode must be
    /// settled before CreateChromeOptions runs, because that method branches on the flags set here.
    /// </summary>
    protected override void InitWebDriver(bool enableWebpageNotifications = false)
    {
        // Check for DevTools policy BEFORE trying to launch Chrome
        // Selenium requires DevTools protocol, so fail fast with helpful message
        if (IsDevToolsDisabledByPolicy())
        {
            // Thrown before any process starts, so a DevTools policy block surfaces as this
            // specific exception rather than as a driver connection failure.
            throw new DevToolsDisabledByPolicyException("DevTools is disabled by policy. Selenium requires DevTools to communicate with the browser.");
        }
        // The same log path is handed to the driver service below, which appends to it.
        var logFilePath = CyvovelAutomationDirectories.GetInstance().DriverLogFilePath;
        
        // --- Log Deletion ---
        try {
            if (File.Exists(logFilePath)) {
                // Deleting the previous log first keeps the appended verbose log limited to this
                // launch, including the fallback relaunch, which appends to the same file.
                File.Delete(logFilePath);
            }
        } catch (Exception ex) {
            Logger.Error(ex, LogCyvovelContext.Player, "Error deleting selenium log");
        }
        // --- End Log Deletion ---

        bool isExtensionInstalled = UserHasReleasedExtensionInstalled();
        // Empty strings mean "use the system browser" and "use the context's driver folder"; both
        // later checks compare against "".
        string useOtherVersionChromeExe = "";
        string customChromeDriverFolderLocation = "";
        bool useChromeForTesting = PlayerSettingsProvider.GetSettings().UseChromeForTesting;
        bool usingChromeForTesting = false; // Track if we're actually using CfT binary

        // The custom location file is honoured only when no profile has the extension installed
        // and the file names both a browser path and a driver folder; otherwise Chrome for Testing
        // is tried if enabled in settings.
        if (!isExtensionInstalled && doesBackdoorExistAndSetOtherChromeAndDriverLocation())
        {
            SetCustomChromeExePathAndDriverFolder(ref useOtherVersionChromeExe, ref customChromeDriverFolderLocation);
        }
        else if (useChromeForTesting)
        {
            SetChromeForTestingPaths(ref useOtherVersionChromeExe, ref customChromeDriverFolderLocation);
            // Counts as Chrome for Testing only when both an executable and a driver folder were
            // found; either one alone leaves this false.
            usingChromeForTesting = !string.IsNullOrEmpty(useOtherVersionChromeExe) && !string.IsNullOrEmpty(customChromeDriverFolderLocation);
        }
        // Force-install mode is decided first; BiDi install is considered only when force-install
        // mode is off, so the two flags are never both true.
        _useForceInstalledExtension = ShouldUseForceInstalledExtension(usingChromeForTesting);
        _useBiDiInstall = !_useForceInstalledExtension && ShouldUseBiDiExtensionInstall(usingChromeForTesting);        

        // Captured once so both service builds use the same logging choice.
        bool enableDriverLogs = WebContext.CurrentContext.EnableDriverLogs;

        // Local factory so the first launch and the fallback relaunch get identically configured
        // services; each launch needs its own service instance.
        ChromeDriverService BuildService()
        {
            // A custom or Chrome for Testing driver folder takes precedence over the context's
            // default driver folder.
            ChromeDriverService s = customChromeDriverFolderLocation != "" ?
                ChromeDriverService.CreateDefaultService(customChromeDriverFolderLocation) :
                ChromeDriverService.CreateDefaultService(WebContext.CurrentContext.ChromeDriverDirectoryPath);
            if (enableDriverLogs)
            {
                // Verbose driver logging goes to the file cleared at the start of this method, in
                // append mode.
                s.EnableVerboseLogging = true;
                s.LogPath = logFilePath;
                s.EnableAppendLog = true;
                Logger.Info("LogFile is written to:" + logFilePath);
            }
            // Keeps the driver's console window from appearing.
            s.HideCommandPromptWindow = true;
            return s;
        }

        // Fills the shared options field; it reads the extension-mode flags set above and may
        // throw ExtensionNotInstalledException before any browser is launched.
        CreateChromeOptions(enableWebpageNotifications, useOtherVersionChromeExe, usingChromeForTesting);

        Logger.Info(LogCyvovelContext.Player, "Initializing ChromeDriver...");
        ChromeDriverService service1 = BuildService();
        // Each driver message passed to the callback is written as a warning under the driver log
        // context.
        WebDriver = new NativeDomAwareChromeDriver(service1, options, msg => Logger.Warn(LogCyvovelContext.Driver, msg));
        // May throw DriverVersionMismatchException when the running driver's major version differs
        // from the configured one.
        VerifyDriverVersion(service1, usingChromeForTesting);

        // Fallback: BiDi install didn't deliver the extension — relaunch with the legacy --load-extension path
        if (_useBiDiInstall && !TryInstallExtensionViaBiDi())
        {
            Logger.Warn(LogCyvovelContext.Player, "BiDi extension install failed; relaunching Chrome with the legacy extension path.");
            // Cleared before rebuilding so CreateChromeOptions no longer adds BiDi arguments and
            // falls through to another delivery path.
            _useBiDiInstall = false;
            // The first session is closed before the second driver is created so two browser
            // instances do not run together.
            QuitWebDriverSafely();
            // A fresh options object is required because CreateChromeOptions and its helpers only
            // append arguments; reusing the old one would carry the BiDi arguments into the
            // relaunch.
            options = new ChromeOptions();
            CreateChromeOptions(enableWebpageNotifications, useOtherVersionChromeExe, usingChromeForTesting);
            ChromeDriverService service2 = BuildService();
            WebDriver = new NativeDomAwareChromeDriver(service2, options, msg => Logger.Warn(LogCyvovelContext.Driver, msg));
            VerifyDriverVersion(service2, usingChromeForTesting);
        }

        // Page loads wait for the configured number of seconds; the eager load strategy set in the
        // options means they return once the DOM is ready.
        int pageLoadTimeout = GetPageLoadTimeoutSeconds();
        WebDriver.Manage().Timeouts().PageLoad = TimeSpan.FromSeconds(pageLoadTimeout);
        // An implicit wait of zero makes element lookups return or fail at once instead of
        // polling.
        WebDriver.Manage().Timeouts().ImplicitWait = TimeSpan.FromMilliseconds(0);
        Logger.Info(LogCyvovelContext.Player, "ChromeDriver initialized successfully.");
    }

    /// <summary>
    /// Returns true only when DeveloperToolsAvailability equals 2 under the machine policy key or,
    /// failing that, the user policy key. Other values, a missing key or a missing value count as
    /// enabled. A registry or conversion error, such as a non-numeric value, is logged and also
    /// treated as enabled so the launch still proceeds.
    /// </summary>
    private bool IsDevToolsDisabledByPolicy()
    {
        try
        {
            // Check HKLM policy (registered defaults)
            using (var key = Registry.LocalMachine.OpenSubKey(ChromePolicyRootPath))
            {
                if (key != null)
                {
                    // The policy value may be stored as a number or a string; Convert.ToInt32
                    // accepts both, so "2" and 2 are treated alike.
                    var value = key.GetValue("DeveloperToolsAvailability");
                    if (value != null && Convert.ToInt32(value) == 2)
                    {
                        Logger.Warn("DevTools disabled by policy in LocalMachine for Chrome");
                        return true;
                    }
                }
            }
            // Check HKCU policy (current user override)
            using (var key = Registry.CurrentUser.OpenSubKey(ChromePolicyRootPath))
            {
                if (key != null)
                {
                    var value = key.GetValue("DeveloperToolsAvailability");
                    if (value != null && Convert.ToInt32(value) == 2)
                    {
                        Logger.Warn("DevTools disabled by policy in CurrentUser for Chrome");
                        return true;
                    }
                }
            }
            Logger.Debug("DevTools is enabled for Chrome");
            return false;
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, "Error checking DevTools policy for Chrome");
            return false;
        }
    }

    public bool IsBrowserSigninForced()
    {
        // Delegates to the base registry helper with Chrome's policy root; CreateChromeOptions
        // stores the result in _browserSigninForced.
        return RegistryHasBrowserSigninForced(ChromePolicyRootPath);
    }

    private void VerifyDriverVersion(ChromeDriverService service, bool usingChromeForTesting = false)
    {
        // A process ID of zero or below means no driver process is known, so there is nothing to
        // inspect.
        if (service.ProcessId <= 0)
        {
            return;
        }

        if (usingChromeForTesting)
        {
            Logger.Info(LogCyvovelContext.Player, "Using Chrome for Testing - skipping driver version check (CfT downloader ensures browser and driver versions match)");
            return;
        }

        try
        {
            // The driver executable's path comes from the live driver process, so the check
            // reflects the binary actually started, not the configured folder.
            var proc = System.Diagnostics.Process.GetProcessById(service.ProcessId);
            var path = proc.MainModule?.FileName;
            if (string.IsNullOrEmpty(path))
            {
                Logger.Warn("Could not get Chrome driver path from process");
                return;
            }

            var info = FileVersionInfo.GetVersionInfo(path);
            // A missing file version becomes "unknown", whose major part never equals a numeric
            // expected major, so the check then throws.
            var actualVersion = info.FileVersion ?? "unknown";
            var expectedVersion = PlayerConfigurationData.SeleniumChromeDriverFullVersion;

            if (string.IsNullOrEmpty(expectedVersion))
            {
                Logger.Debug($"No expected Chrome driver version configured, actual version: {actualVersion}");
                return;
            }

            // Only the text before the first dot is compared; "124" and "124.0" both give "124".
            var actualMajorVersion = actualVersion.Split('.')[0];
            var expectedMajorVersion = expectedVersion.Split('.')[0];

            if (actualMajorVersion != expectedMajorVersion)
            {
                Logger.Warn($"Chrome driver version mismatch: expected {expectedVersion}, got {actualVersion}, path: {path}");
                throw new DriverVersionMismatchException($"Chrome driver version mismatch: expected {expectedVersion}, got {actualVersion}", expectedVersion, actualVersion, path);
            }

            Logger.Debug($"Chrome driver version verified: {actualVersion}");
        }
        catch (DriverVersionMismatchException)
        {
            // Rethrown here so the general catch below does not swallow the mismatch.
            throw;
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, "Could not verify Chrome driver version");
        }
    }

    /// <summary>
    /// Appends all launch arguments to the shared options. The extension-delivery branch is chosen
    /// in this order: Chrome for Testing with an unpacked extension; an already managed user-data
    /// folder; forced sign-in, which either uses the managed folder or throws; force-install by
    /// policy; BiDi install; and otherwise a cloned copy of the user's own profile. Common
    /// arguments, debugging ports, logging, proxy, certificate handling and an optional binary path
    /// follow for every branch.
    /// </summary>
    private void CreateChromeOptions(bool enableWebpageNotifications = false, string useOtherVersionChromeExe = "", bool usingChromeForTesting = false)
    {
        // Eager loading lets navigation return once the DOM is ready, without waiting for every
        // subresource.
        options.PageLoadStrategy = PageLoadStrategy.Eager;
        options.AddArgument("disable-infobars");
        // Fixing the device scale factor at 1 keeps page coordinates independent of the screen's
        // DPI setting.
        options.AddArgument("high-dpi-support=1");
        options.AddArgument("force-device-scale-factor=1");

        // Detect forced browser sign-in early — affects extension loading strategy below
        _browserSigninForced = IsBrowserSigninForced();

        // Chrome for Testing extension is embedded via --load-extension, so no profile needed
        if (usingChromeForTesting)
        {
            // Chrome for Testing - extension is loaded via --load-extension flag in WebContext
            // No profile cloning needed since CyvovelPlayer is bundled with CfT
            options.AddArgument("load-extension=" + WebContext.CurrentContext.ChromeExtensionPath);
            // Disabling this feature keeps the load-extension switch on the previous line
            // effective.
            options.AddArgument("--disable-features=DisableLoadExtensionCommandLineSwitch");
        }
        else
        {
            // Chrome's local application data folder under the user profile; the managed user-data
            // folders are created beside the regular User Data folder.
            var localAppData = Path.Combine(
                Environment.ExpandEnvironmentVariables("%USERPROFILE%"),
                "AppData", "Local", "Google", "Chrome");

            // BrowserSignin=2 forced path: if a dedicated Cyvovel user-data dir from a prior successful run already
            // has the CyvovelPlayer extension force-installed, reuse it. BrowserSignin=2 skips the
            // profile-picker (it only shows when multiple switchable local profiles exist), so pointing
            // --user-data-dir at the dedicated dir guarantees no user action is required.
            // If the managed dir does not exist yet, we can only try the directory mode plus BiDi install.
            if (TryGetManagedCyvovelUserDataDir(localAppData, ChromePolicyRootPath, _activeChromeExtensionId, out string managedDir))
            {
                AddManagedCyvovelUserDataDirOptions(options, managedDir);
                Logger.Info(LogCyvovelContext.Player, "Using managed Cyvovel user data dir for Chrome; no fresh profile or clone needed.");
            }
            else if (_browserSigninForced)
            {
                // The sign-in branch relies on three separate facts: whether the managed folder
                // exists, whether the active ID is force-listed, and whether all extensions are
                // blocked; the last only feeds the exception details.
                string managedCyvovelUserDataDir = Path.Combine(localAppData, ManagedCyvovelUserDataDirName);
                bool managedDirExists = Directory.Exists(managedCyvovelUserDataDir);
                bool forcelistConfigured = RegistryHasForceInstalledExtension(ChromePolicyRootPath, _activeChromeExtensionId);
                bool blockAllConfigured = RegistryHasBlockAllExtensionPolicy(ChromePolicyRootPath);

                // A managed folder plus a forcelist entry is enough to launch: the policy installs
                // the extension into that folder.
                if (managedDirExists && forcelistConfigured)
                {
                    AddManagedCyvovelUserDataDirOptions(options, managedCyvovelUserDataDir);
                    Logger.Info(LogCyvovelContext.Player, "BrowserSignin=2: using managed Cyvovel user data dir for Chrome (forcelist without block-all).");
                }
                // BiDi install into a managed Cyvovel user data dir — used when no force-install policy is present.
                else if (managedDirExists && _useBiDiInstall)
                {
                    // Without a forcelist entry, the managed folder is still used when BiDi
                    // install is enabled, and the extension is installed after launch.
                    options.AddArgument("--user-data-dir=" + managedCyvovelUserDataDir);
                    AddBiDiExtensionOptions(options);
                    Logger.Info(LogCyvovelContext.Player, "BrowserSignin=2: using managed Cyvovel user data dir for Chrome with BiDi extension install.");
                }
                else
                {
                    if (!managedDirExists)
                    {
                        // The hint reports that either delivery route would be available once the
                        // folder exists.
                        bool hintBiDiAvailable = forcelistConfigured || _useBiDiInstall;
                        // Thrown before any process starts; the message tells the user how to
                        // create the missing folder.
                        throw new ExtensionNotInstalledException(
                            "Your organization enforces browser sign-in (BrowserSignin=2). " +
                            "A dedicated Cyvovel user-data folder is required." +
                            "\n  ✗ Cyvovel user-data folder — open the main menu and click 'Setup Cyvovel user-data folder' to create it.",
                            chromePolicyPresent: true,
                            browserSignInForced: true,
                            userDataFolderExists: true,
                            hasExtensionForceinstall: false,
                            hintBiDiInstall: hintBiDiAvailable,
                            hasBlockAllPolicy: blockAllConfigured);
                    }

                    // Reached when the folder exists but neither a forcelist entry nor BiDi
                    // install can deliver the extension.
                    throw new ExtensionNotInstalledException(
                        "Your organization enforces browser sign-in (BrowserSignin=2). " +
                        "The Cyvovel user-data folder exists but the extension cannot be delivered." +
                        "\n  ✓ Cyvovel user-data folder" +
                        "\n  ✗ Extension delivery — either enable BiDi in settings, or ask your IT " +
                        "administrator to add the extension to ExtensionInstallForcelist.",
                        chromePolicyPresent: true,
                        browserSignInForced: true,
                        userDataFolderExists: true,
                        hasExtensionForceinstall: true,
                        hintBiDiInstall: false,
                        hasBlockAllPolicy: blockAllConfigured);
                }
            }
            // Critical: ONLY launch with fresh profile when user HAS force install policy
            // This ensures extension loads properly on managed machines
            // Other machines continue using the normal cloned profile flow
            else if (_useForceInstalledExtension)
            {
                // If the active ID is not in the forcelist, the launch stops here with the
                // allowlist and managed-folder findings attached to the exception.
                if (!HasForceInstalledExtension())
                {
                    string managedCyvovelUserDataDir = Path.Combine(localAppData, ManagedCyvovelUserDataDirName);
                    bool managedDirExists = Directory.Exists(managedCyvovelUserDataDir);
                    bool hasAllowlist = HasAllowlistExtension();
                    // Only examined when the managed folder exists; a missing folder yields false
                    // without touching the disk further.
                    bool extensionInstalledInCyvovelDir = managedDirExists &&
                        IsExtensionInstalledInUserDataDir(managedCyvovelUserDataDir, _activeChromeExtensionId);

                    throw new ExtensionNotInstalledException(
                        "All extensions are blocked by policy (ExtensionInstallBlocklist = *) and the Cyvovel extension is not force-installed. Please ask your IT administrator to add the Cyvovel extension to the ExtensionInstallForcelist policy.",
                        chromePolicyPresent: true,
                        browserSignInForced: false,
                        userDataFolderExists: false,
                        hasExtensionForceinstall: managedDirExists,
                        hintBiDiInstall: false,
                        hasBlockAllPolicy: true,
                        hasAllowlist: hasAllowlist,
                        hasExtensionInstalled: extensionInstalledInCyvovelDir);
                }
                // Force-installed: build a fresh multi-process profile and let AddForceInstalledExtensionOptions decide
                // between dir mode (Mode 1, default) and BiDi install (Mode 2, if _useBiDiInstall was set).
                AddForceInstalledExtensionOptions(options);
                Logger.Info(LogCyvovelContext.Player, "Extension is force-installed by policy; launching a fresh profile (no clone, no load-extension).");
            }
            else if (_useBiDiInstall)
            {
                // BiDi mode without force-install or forced sign-in: the base helper adds the
                // arguments and the extension is installed after the driver starts.
                AddBiDiExtensionOptions(options);
            }
            else
            {
                Logger.Warn(LogCyvovelContext.Player, "BiDi option is turned off for Chrome in the settings, and the user has the Cyvovel extension installed manually from the store. This profile will be reused — but the extension might be blocked by Chrome policies. We recommend removing the extension and defining Cyvovel's extension in the registry ExtensionInstallForcelist instead.");
                // The blocklist result decides what SetupReleasedExtensionUsage does if it cannot
                // list the user's profiles: load the unpacked extension or throw.
                SetupReleasedExtensionUsage(UserHasExtensionInstallBlocklist());
            }
        }

        //this param makes processID to be unique and identifiable via Process Command Line
        options.AddArgument($"scriptpid-{Environment.ProcessId}");
        // Automation mode uses a fixed debugging port, 9222; controlled mode passes port 0 so the
        // browser picks a free one. Both listen on loopback only, and neither argument is added in
        // other modes.
        if (IsInAutomationMode)
        {
            Logger.Debug(LogCyvovelContext.Player, "In Automation Mode, remote-debugging-port=9222");
            options.AddArgument("remote-debugging-port=9222");
            options.AddArgument("remote-debugging-address=127.0.0.1");
        }
        else if (IsInControlledMode)
        {
            options.AddArgument("remote-debugging-port=0");
            options.AddArgument("remote-debugging-address=127.0.0.1");
        }
        
        // The window size comes from BrowserWindowLayout and is combined with a top-left position.
        options.AddArgument(BrowserWindowLayout.WindowSizeArgument);
        options.AddArgument("--window-position=0,0");

        // Site notifications are disabled unless the caller asked for them; the cloned-profile
        // branch adds the same flag again regardless.
        if (!enableWebpageNotifications)
        {
            options.AddArguments("--disable-notifications");
        }
        // Disable search engine choice dialog on first launch using native Chrome flag
        options.AddArguments("--disable-search-engine-choice-screen");
        // Enables the browser's own internal logging at verbosity level 1.
        options.AddArgument("--enable-logging");
        options.AddArgument("--v=1");
        options.AddArgument("--start-maximized");
        options.AddArgument("--allow-file-access-from-files");    
        // Base-class hook for further arguments shared by Chromium browsers.
        AddHostOptions(options);

        // Chrome debug mode
        options.SetLoggingPreference(LogType.Browser, OpenQA.Selenium.LogLevel.All); // Enables console logs
        options.SetLoggingPreference(LogType.Driver, OpenQA.Selenium.LogLevel.Warning);            
        options.SetLoggingPreference(LogType.Driver, OpenQA.Selenium.LogLevel.Severe); // Enables driver logs           
        options.SetLoggingPreference(LogType.Performance, OpenQA.Selenium.LogLevel.All); // Enables network logs

        // When the proxy component says to bypass, the browser is told to connect directly,
        // overriding any system proxy.
        if (_webProxy.ShouldBypassProxy)
        {
            options.Proxy = new Proxy { Kind = ProxyKind.Direct };
        }
        // Certificate errors do not stop navigation during automation.
        options.AcceptInsecureCertificates = true;

        // A custom or Chrome for Testing executable replaces the system browser only when a path
        // was found; an empty string leaves the default lookup.
        if (useOtherVersionChromeExe != "")
        {
            options.BinaryLocation = useOtherVersionChromeExe;
        }

    }

    /// <summary>
    /// Prepares a private copy of the user's own Chrome profile that already has the extension
    /// installed, then points the launch at it. It picks the first Default or Profile* folder
    /// holding the extension, clears old versioned Cyvovel folders, clones the user-data root
    /// without profiles, and copies the extension files, Preferences, Secure Preferences, extension
    /// local storage and the Default profile's Extension State. The copied profile keeps its
    /// original folder name so the profile-directory argument selects it.
    /// </summary>
    public override void SetupReleasedExtensionUsage(bool userHasBlocklist)
    {
        var userHomeDirectory = Environment.ExpandEnvironmentVariables("%USERPROFILE%");
        string localAppDataDirectory = Path.Combine(userHomeDirectory, @"AppData\Local\Google\Chrome\User Data");

        string localAppData = Path.Combine(userHomeDirectory, @"AppData\Local\Google\Chrome");
        // The target folder name comes from the base class and is versioned; older versions are
        // removed by the cleanup call before this run's folder is filled.
        string managedCyvovelUserDataDirName = GetCurrentCyvovelUserDataDirName();
        string managedUserDataDir = Path.Combine(localAppData, managedCyvovelUserDataDirName);

        string sourceProfileDir = null;

        // Aggressive Cleanup: Remove old versioned folders before creating new ones
        CleanupOldCyvovelUserDataFolders(localAppData, managedCyvovelUserDataDirName);

        IEnumerable<string> sourceProfileDirs;
        try
        {
            // Only top-level folders named Default or starting with Profile are treated as
            // profiles, so System Profile, Guest Profile and other folders are skipped.
            sourceProfileDirs = Directory.GetDirectories(localAppDataDirectory, "*", SearchOption.TopDirectoryOnly)
                .Where(d => Path.GetFileName(d).StartsWith("Profile") || Path.GetFileName(d).Equals("Default"));
        }
        catch (UnauthorizedAccessException ex)
        {
            Logger.Error(LogCyvovelContext.Player, $"Access denied when enumerating Chrome profiles in '{localAppDataDirectory}'. Please verify your permissions. {ex.Message}");
            if (!userHasBlocklist)
            {
                // Without a blocklist, the unpacked extension can be loaded from the command line
                // instead of cloning, so the method stops after adding that argument.
                options.AddArgument("load-extension=" + WebContext.CurrentContext.ChromeExtensionPath);
                return;
            }
            else
            {
                // With a blocklist the load-extension route is assumed to be blocked, and without
                // profile access the installed copy cannot be found, so no launch option is left.
                throw new CannotEvaluateExtensionInstalledException("Could not evaluate if extension is installed or not and the user has a blocklist.");
            }
        }

        // The first profile in enumeration order that contains the extension folder is used; later
        // profiles are not examined.
        foreach (var profileDir in sourceProfileDirs)
        {
            string extensionPath = Path.Combine(profileDir, "Extensions", _activeChromeExtensionId);
            if (Directory.Exists(extensionPath))
            {
                sourceProfileDir = profileDir;
                Logger.Debug(LogCyvovelContext.Player, $"Extension found in profile: {Path.GetFileName(profileDir)}");
                break;
            }
        }

        // Stops before any copying when no profile has the extension.
        if (sourceProfileDir == null)
        {
            Logger.Error(LogCyvovelContext.Player, "Released extension not installed on user's browser.");
            throw new ExtensionNotInstalledException("Extension not installed");
        }

        // Paths for copying
        string sourceExtensionDir = Path.Combine(sourceProfileDir, "Extensions", _activeChromeExtensionId);
        // The target keeps the source profile's folder name, for example Profile 2, so the
        // profile-directory argument added later finds the copied profile.
        string targetExtensionDir = Path.Combine(managedUserDataDir, Path.GetFileName(sourceProfileDir),
            "Extensions", _activeChromeExtensionId);

        string sourcePreferencesFile = Path.Combine(sourceProfileDir, "Preferences");
        string targetPreferencesFile = Path.Combine(managedUserDataDir, Path.GetFileName(sourceProfileDir), "Preferences");

        string sourceSecurePreferencesFile = Path.Combine(sourceProfileDir, "Secure Preferences");

        string sourceLocalExtensionSettings = Path.Combine(sourceProfileDir,
            "Local Extension Settings", _activeChromeExtensionId);
        string targetLocalExtensionSettings = Path.Combine(managedUserDataDir,
            Path.GetFileName(sourceProfileDir), "Local Extension Settings", _activeChromeExtensionId);

        // Extension State is always taken from the Default profile, whichever profile held the
        // extension.
        string sourceExtensionState = Path.Combine(localAppDataDirectory, @"Default\Extension State");
        string targetExtensionState = Path.Combine(managedUserDataDir, @"Default\Extension State");

        try
        {
            Logger.Info(LogCyvovelContext.Player, "Starting CloneUserDataWithoutProfiles");
            // The profile-less clone creates the target user-data folder that the copies below
            // write into.
            CloneUserDataWithoutProfiles(localAppDataDirectory, managedUserDataDir);
            Logger.Info(LogCyvovelContext.Player, "Checking if sourceExtensionDir exists");
            // Checked again because the folder could have disappeared after the profile scan.
            if (Directory.Exists(sourceExtensionDir))
            {
                Logger.Info(LogCyvovelContext.Player, "Creating Directory targetExtensionDir");
                Directory.CreateDirectory(Path.GetDirectoryName(targetExtensionDir));
                Logger.Info(LogCyvovelContext.Player, "DirectoryCopier.CopyDirectory(sourceExtensionDir, targetExtensionDir);");
                DirectoryCopier.CopyDirectory(sourceExtensionDir, targetExtensionDir);
            }
            else
            {
                Logger.Error(LogCyvovelContext.Player, "Released extension not installed on user's browser.");
                throw new ExtensionNotInstalledException("Extension not installed");
            }

            Logger.Info(LogCyvovelContext.Player,
                "CopyFileIfExists(sourcePreferencesFile, Path.Combine(targetDataDir, Path.GetFileName(sourceProfileDir), \"Preferences\"));");
            // A missing Preferences file is tolerated; the cleanup call below then works on
            // whatever exists at the target path.
            CopyFileIfExists(sourcePreferencesFile, targetPreferencesFile);
            // Remove old versions of the extension in case this extension is themed
            ChromeProfileManager.DeleteAllExtensionsExceptPanayas(targetPreferencesFile, _activeChromeExtensionId);

            Logger.Info(LogCyvovelContext.Player,
                "CopyFileIfExists(sourceSecurePreferencesFile, Path.Combine(targetDataDir, Path.GetFileName(sourceProfileDir), \"Secure Preferences\"));");
            string targetSecureFile = Path.Combine(managedUserDataDir, Path.GetFileName(sourceProfileDir), "Secure Preferences");
            // Secure Preferences is copied alongside Preferences into the same target profile
            // folder.
            CopyFileIfExists(sourceSecurePreferencesFile, targetSecureFile);

            // Copy extension local storage
            if (Directory.Exists(sourceLocalExtensionSettings))
            {
                Logger.Info(LogCyvovelContext.Player, "Directory.CreateDirectory(Path.GetDirectoryName(targetLocalExtensionSettings)!);");
                // Only the parent is created here; CopyDirectory then fills the extension-specific
                // folder itself.
                Directory.CreateDirectory(Path.GetDirectoryName(targetLocalExtensionSettings));
                Logger.Info(LogCyvovelContext.Player, "DirectoryCopier.CopyDirectory(sourceExtensionState, targetExtensionState);");
                DirectoryCopier.CopyDirectory(sourceLocalExtensionSettings, targetLocalExtensionSettings);
            }

            // Copy Default/Extension State
            if (Directory.Exists(sourceExtensionState))
            {
                Logger.Info(LogCyvovelContext.Player, "Directory.CreateDirectory(Path.GetDirectoryName(targetExtensionState)!);");
                Directory.CreateDirectory(Path.GetDirectoryName(targetExtensionState));
                Logger.Info(LogCyvovelContext.Player, "DirectoryCopier.CopyDirectory(sourceExtensionState, targetExtensionState);");
                DirectoryCopier.CopyDirectory(sourceExtensionState, targetExtensionState);
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, LogCyvovelContext.Player, $"Error in copy process: {ex.Message}");
            // Any copy failure, including ExtensionNotInstalledException from the check above, is
            // rethrown as a general Exception with the original as inner exception.
            throw new Exception($"An error occurred while writing directories for Chrome extension usage: {ex.Message}",
                ex);
        }

        Logger.Info(LogCyvovelContext.Player, "Adding arguments");
        // --- Chrome Specific Arguments ---
        options.AddArgument("user-data-dir=" +
                            managedUserDataDir);
        // Selects the copied profile by its original folder name inside the private user-data
        // folder.
        options.AddArgument(
            $"profile-directory={Path.GetFileName(sourceProfileDir)}"); // Specifies which profile to use within the user-data-dir
        options.AddArgument("--disable-application-cache");
        options.AddArgument("--disable-plugins-discovery");
        options.AddArgument("--disable-cache");
        options.AddArgument("--disable-infobars");
        options.AddArgument("--disable-popup-blocking");
        options.AddArgument("--disable-save-password-bubble");
        options.AddArgument("--disable-notifications");
        // Avoids the restore prompt when the copied profile was last closed abruptly.
        options.AddArgument("--hide-crash-restore-bubble"); // To hide 'Chrome did not shut down correctly' message
        Logger.Info(LogCyvovelContext.Player, "Finished Adding arguments");
        // --- End Chrome Specific Arguments --- 
    }

    /// <summary>
    /// Reads the Chrome extension policies for the active ID. Legacy blocklist entries equal to "*"
    /// or the ID return true, as do a blocked installation mode in ExtensionSettings for "*" or for
    /// the ID; the allowlist is read after these checks. Any registry or parsing error is logged
    /// and returns false.
    /// </summary>
    public override bool UserHasExtensionInstallBlocklist()
    {
        try
        {
            // Registry paths for Chrome policies
            string GLOBAL_BLOCKLIST_PATH = @"SOFTWARE\Policies\Google\Chrome\ExtensionInstallBlocklist";
            string GLOBAL_ALLOWLIST_PATH = @"SOFTWARE\Policies\Google\Chrome\ExtensionInstallAllowlist";

            Logger.Debug(LogCyvovelContext.Player, $"Checking Chrome extension policies against active ID: {_activeChromeExtensionId}");

            // 1. Check ExtensionInstallBlocklist
            using (var blocklistKey = Registry.LocalMachine.OpenSubKey(GLOBAL_BLOCKLIST_PATH)
                                     ?? Registry.CurrentUser.OpenSubKey(GLOBAL_BLOCKLIST_PATH))
            {
                if (blocklistKey != null)
                {
                    string[] values = blocklistKey.GetValueNames();
                    Logger.Debug(LogCyvovelContext.Player, $"ExtensionInstallBlocklist contains {values.Length} entries.");
                    foreach (var valueName in values)
                    {
                        object value = blocklistKey.GetValue(valueName);
                        Logger.Debug(LogCyvovelContext.Player, $"Blocklist entry: {valueName} = {value}");
                        // Values are compared as exact strings; a "*" entry blocks every
                        // extension, including the active one.
                        if (value != null && (value.ToString() == "*" || value.ToString() == _activeChromeExtensionId))
                        {
                            Logger.Debug(LogCyvovelContext.Player, "Blocked by wildcard (*) or specific Chrome extension ID in ExtensionInstallBlocklist.");
                            return true;
                        }
                    }
                }
                else
                {
                    Logger.Debug(LogCyvovelContext.Player, "No ExtensionInstallBlocklist found.");
                }
            }

            // Check the structured ExtensionSettingsPolicy wildcard entry first.
            JObject wildcardSettings = ReadExtensionSettingsEntry(ChromePolicyRootPath, "*");
            if (ExtensionSettingsPolicy.HasInstallationMode(wildcardSettings, "blocked", "*"))
            {
                Logger.Debug(LogCyvovelContext.Player, "Blocked by wildcard (*) in ExtensionSettings.");
                return true;
            }

            JObject extensionSettings = ReadExtensionSettingsEntry(ChromePolicyRootPath, _activeChromeExtensionId);
            if (ExtensionSettingsPolicy.HasInstallationMode(extensionSettings, "blocked", _activeChromeExtensionId))
            {
                Logger.Debug(LogCyvovelContext.Player, "Extension " + _activeChromeExtensionId + " is blocked in ExtensionSettings.");
                return true;
            }

            // 2. Check ExtensionInstallAllowlist
            using (var allowlistKey = Registry.LocalMachine.OpenSubKey(GLOBAL_ALLOWLIST_PATH)
                                     ?? Registry.CurrentUser.OpenSubKey(GLOBAL_ALLOWLIST_PATH))
            {
                if (allowlistKey != null)
                {
                    string[] values = allowlistKey.GetValueNames();
                    Logger.Debug(LogCyvovelContext.Player, $"ExtensionInstallAllowlist contains {values.Length} entries.");
                    foreach (var valueName in values)
                    {
                        object value = allowlistKey.GetValue(valueName);
                        Logger.Debug(LogCyvovelContext.Player, $"Allowlist entry: {valueName} = {value}");
                        if (value != null && value.ToString() == _activeChromeExtensionId)
                        {
                            Logger.Debug(LogCyvovelContext.Player, "Extension " + _activeChromeExtensionId + " is found in ExtensionInstallAllowlist. Using released extension.");
                            return true;
                        }
                    }
                }
                else
                {
                    Logger.Debug(LogCyvovelContext.Player, "No ExtensionInstallAllowlist found.");
                }
            }

            Logger.Debug(LogCyvovelContext.Player, "No blocking conditions met");
            return false;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, LogCyvovelContext.Player, "An error occurred while checking Chrome extension policies.");
            // A failure in reading any policy is reported as "no blocklist", so callers continue
            // as if extensions may load.
            return false;
        }
    }
    public override bool HasBlockAllExtensionPolicy()
    {
        // Delegates to the base registry helper with Chrome's policy root.
        return RegistryHasBlockAllExtensionPolicy(ChromePolicyRootPath);
    }
    public override bool HasForceInstalledExtension()
    {
        // Checks the forcelist for the active ID, which may come from the Desktop configuration
        // file instead of the default.
        return RegistryHasForceInstalledExtension(ChromePolicyRootPath, _activeChromeExtensionId);
    }
    public override bool HasAllowlistExtension()
    {
        // Checks the allowlist for the same active ID.
        return RegistryHasAllowlistExtension(ChromePolicyRootPath, _activeChromeExtensionId);
    }

    /// <summary>
    /// Looks for the extension in the managed folder named by ManagedCyvovelUserDataDirName under
    /// the local Chrome folder; a missing folder returns false without further checks.
    /// </summary>
    public override bool IsExtensionInstalledInCyvovelDir()
    {
        var localAppData = Path.Combine(
            Environment.ExpandEnvironmentVariables("%USERPROFILE%"),
            "AppData", "Local", "Google", "Chrome");
        string managedDir = Path.Combine(localAppData, ManagedCyvovelUserDataDirName);
        return Directory.Exists(managedDir) && IsExtensionInstalledInUserDataDir(managedDir, _activeChromeExtensionId);
    }

    protected override bool GetUseBiDiSetting()
    {
        // The BiDi default for Chrome comes from player configuration rather than from per-run
        // settings.
        return PlayerConfigurationData.DefaultUseBiDiChrome;
    }

    protected override string GetActiveExtensionId()
    {
        return _activeChromeExtensionId;
    }

    protected override string GetReleasedExtensionVersion()
    {
        // Reads the installed version from the user's Chrome profiles for the active ID via the
        // base helper.
        return ReadInstalledExtensionVersionFromProfiles("Google\\Chrome", _activeChromeExtensionId);
    }

    /// <summary>
    /// Returns true if any Default or Profile* folder in the user's Chrome User Data contains an
    /// extension folder for the active ID. A missing User Data folder and any enumeration error
    /// both return false, so InitWebDriver then treats the extension as not installed.
    /// </summary>
    public override bool UserHasReleasedExtensionInstalled()
    {
        // User %USERPROFILE%, AppData, Local, Google, Chrome, User Data   
        string userDataPath = Path.Combine(Environment.ExpandEnvironmentVariables("%USERPROFILE%"), @"AppData", "Local", "Google", "Chrome", "User Data");

        IEnumerable<string> allProfiles;
        try
        {
            if (!Directory.Exists(userDataPath))
            {
                // This case might be expected if Chrome is installed but never used, or no profiles exist.
                Logger.Warn(LogCyvovelContext.Player, $"Chrome User Data directory not found at {userDataPath}. Cannot check for installed extensions.");
                return false;
            }
            // Same profile filter as SetupReleasedExtensionUsage, so both methods agree on which
            // folders count as profiles.
            allProfiles = Directory.GetDirectories(userDataPath, "*", SearchOption.TopDirectoryOnly)
                .Where(d => Path.GetFileName(d).StartsWith("Profile") || Path.GetFileName(d).Equals("Default"));
        }
        catch (UnauthorizedAccessException ex)
        {
            Logger.Error(ex, LogCyvovelContext.Player, $"Access denied when enumerating profiles in '{userDataPath}' while checking for extension ID '{_activeChromeExtensionId}'.");
            return false;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, LogCyvovelContext.Player, $"Error enumerating profiles in '{userDataPath}' while checking for extension ID '{_activeChromeExtensionId}'.");
            return false;
        }

        bool extensionFound = false;
        // Stops at the first profile containing the extension.
        foreach (var profileDir in allProfiles)
        {
            string extensionPath = Path.Combine(profileDir, "Extensions", _activeChromeExtensionId);
            if (Directory.Exists(extensionPath))
            {
                extensionFound = true;
                Logger.Info(LogCyvovelContext.Player, $"User has released extension with ID '{_activeChromeExtensionId}' installed in profile: {Path.GetFileName(profileDir)}");
                break; // Found in one profile, no need to check others
            }
        }

        if (!extensionFound)
        {
            Logger.Info(LogCyvovelContext.Player, $"User does not have released extension with ID '{_activeChromeExtensionId}' installed in any profile checked.");
        }

        return extensionFound;
    }

    public void SetIsFromAgent(bool isRunFromAgent)
    {
        // Only stores the flag; it is not passed on to the driver setup.
        this.isRunFromAgent = isRunFromAgent;
        Logger.Debug(LogCyvovelContext.Player, $"SetIsFromAgent called with value: {isRunFromAgent}");
    }

    public bool IsBrowserOpen()
    {
        try
        {
            // CurrentWindowHandle throws once the session or window is gone; the catch turns that
            // into false instead of an error.
            return WebDriver is not null && WebDriver?.CurrentWindowHandle != null;
        }
        catch (Exception)
        {
            // If we can't access the window handle, the browser is likely closed
            return false;
        }
    }

    // Method to get the Chrome executable path
    public static string GetChromePath()
    {
        // 1. Check App Paths in Registry (HKLM)
        using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\chrome.exe"))
        {
            // The empty name reads the key's default value, which holds the executable path;
            // non-string values fail the pattern and are skipped.
            if (key?.GetValue("") is string chromePath && !string.IsNullOrEmpty(chromePath) && System.IO.File.Exists(chromePath))
                return chromePath;
        }

        // 2. Check App Paths in Registry (HKCU)
        using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\chrome.exe"))
        {
            if (key?.GetValue("") is string chromePathUser && !string.IsNullOrEmpty(chromePathUser) && System.IO.File.Exists(chromePathUser))
                return chromePathUser;
        }

        // 3. Check Common Install Locations
        string[] commonPaths = new[]
        {
            System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Google\Chrome\Application\chrome.exe"),
            System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Google\Chrome\Application\chrome.exe"),
            System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Google\Chrome\Application\chrome.exe")
        };
        foreach (var path in commonPaths)
        {
            if (System.IO.File.Exists(path))
                return path;
        }

        // Not found
        return null;
    }

    /// <summary>
    /// Reads CHROME_EXE_PATH and DRIVER_EXE_DIRECTORY_LOCATION from chrome-location.txt in the
    /// managed folder under roaming application data and writes them into the ref arguments. A
    /// later line with the same key overwrites an earlier one. Any error stops reading and leaves
    /// whatever was assigned so far.
    /// </summary>
    private void SetCustomChromeExePathAndDriverFolder(ref string chromeExePath, ref string driverFolderPath)
    {
        try
        {
            string chromeDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string targetDataDir = Path.Combine(chromeDirectory, ManagedCyvovelUserDataDirName);
            var chromeLocation = Path.Combine(targetDataDir, "chrome-location.txt");

            // Without the file both ref arguments keep their caller's values, which InitWebDriver
            // passes in as empty strings.
            if (!File.Exists(chromeLocation)) return;
            
            // Reading as UTF-8 without a byte-order-mark encoder still lets a file that starts
            // with a BOM be decoded.
            var encoding = new System.Text.UTF8Encoding(false);
            string[] lines = File.ReadAllLines(chromeLocation, encoding);
            
            foreach (string line in lines)
            {
                if (!string.IsNullOrWhiteSpace(line))
                {
                    // RemoveEmptyEntries drops an empty value, so "CHROME_EXE_PATH=" yields one
                    // part and is ignored; keys are matched case-insensitively after trimming.
                    var keyValuePair = line.Split(new[] { '=' }, 2, StringSplitOptions.RemoveEmptyEntries);
                    if (keyValuePair.Length == 2)
                    {
                        string key = keyValuePair[0].Trim();
                        string value = keyValuePair[1].Trim();
                        
                        if (key.Equals("CHROME_EXE_PATH", StringComparison.OrdinalIgnoreCase))
                        {
                            chromeExePath = value;
                        }
                        else if (key.Equals("DRIVER_EXE_DIRECTORY_LOCATION", StringComparison.OrdinalIgnoreCase))
                        {
                            driverFolderPath = value;
                        }
                    }
                }
            }
        }
        catch (Exception)
        {
            // Silently fail - we'll use the standard Chrome if custom path can't be accessed
        }
    }

    /// <summary>
    /// Picks the newest Chrome for Testing executable and driver under the roaming managed folder's
    /// WebEngine\SeleniumDrivers path. The executable and driver are searched independently, each
    /// in version folders sorted newest first, and the first folder that contains the file wins.
    /// Missing items are only logged, and any exception is logged and leaves the ref arguments as
    /// they were.
    /// </summary>
    private void SetChromeForTestingPaths(ref string chromeExePath, ref string driverFolderPath)
    {
        try
        {
            // Chrome for Testing is located in the SeleniumDrivers folder
            string chromeDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string seleniumDriversDir = Path.Combine(chromeDirectory, ManagedCyvovelUserDataDirName, "WebEngine", "SeleniumDrivers");
            string chromeForTestingDir = Path.Combine(seleniumDriversDir, "ChromeForTesting");

            // Find the executable within ChromeForTesting directory
            if (Directory.Exists(chromeForTestingDir))
            {
                // Look for version-specific subdirectories (e.g., 147.0.7727.56)
                var versionDirs = Directory.GetDirectories(chromeForTestingDir)
                    .OrderByDescending(d => { Version.TryParse(new DirectoryInfo(d).Name, out var v); return v ?? new Version(0, 0); })
                    .ToList();

                foreach (var versionDir in versionDirs)
                {
                    // Look for chrome.exe in the version directory
                    var chromeExeFiles = Directory.GetFiles(versionDir, "chrome.exe", SearchOption.AllDirectories);
                    if (chromeExeFiles.Length > 0)
                    {
                        chromeExePath = chromeExeFiles[0];
                        Logger.Info(LogCyvovelContext.Player, $"Using Chrome for Testing from: {chromeExePath}");
                        break;
                    }
                }
            }

            // Look for ChromeForTestingDriver (new structure)
            string chromeDriverBaseDir = Path.Combine(seleniumDriversDir, "ChromeDriver", "ChromeForTestingDriver");
            if (Directory.Exists(chromeDriverBaseDir))
            {
                var driverVersionDirs = Directory.GetDirectories(chromeDriverBaseDir)
                    .OrderByDescending(d => { Version.TryParse(new DirectoryInfo(d).Name, out var v); return v ?? new Version(0, 0); })
                    .ToList();

                foreach (var driverVersionDir in driverVersionDirs)
                {
                    var driverExeFiles = Directory.GetFiles(driverVersionDir, "chromedriver.exe", SearchOption.AllDirectories);
                    if (driverExeFiles.Length > 0)
                    {
                        // The driver service needs the folder containing chromedriver.exe, not the
                        // executable path itself.
                        driverFolderPath = Path.GetDirectoryName(driverExeFiles[0]);
                        Logger.Info(LogCyvovelContext.Player, $"Using ChromeDriver for Testing from: {driverFolderPath}");
                        break;
                    }
                }
            }

            // If not found, log but don't fail - will fall back to regular Chrome
            if (string.IsNullOrEmpty(chromeExePath))
            {
                Logger.Warn(LogCyvovelContext.Player, "Chrome for Testing not found, will use system Chrome");
            }
            if (string.IsNullOrEmpty(driverFolderPath))
            {
                Logger.Warn(LogCyvovelContext.Player, "ChromeDriver for Testing not found, will use regular driver");
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, LogCyvovelContext.Player, "Failed to set Chrome for Testing paths");
        }
    }

    /// <summary>
    /// Returns true only when chrome-location.txt exists and has both a CHROME_EXE_PATH and a
    /// DRIVER_EXE_DIRECTORY_LOCATION line with non-empty values. Only the presence of the keys is
    /// checked here; the values are read later by SetCustomChromeExePathAndDriverFolder. Any read
    /// error returns false.
    /// </summary>
    private bool doesBackdoorExistAndSetOtherChromeAndDriverLocation()
    {
        bool setCustom = false;
        try
        {
            string chromeDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string targetDataDir = Path.Combine(chromeDirectory, ManagedCyvovelUserDataDirName);
            var chromeLocation = Path.Combine(targetDataDir, "chrome-location.txt");

            bool chromeExeFound = false;
            bool driverFolderFound = false;

            if (!File.Exists(chromeLocation))
            {
                setCustom = false;
            }
            else
            {
                var encoding = new System.Text.UTF8Encoding(false);
                string[] lines = File.ReadAllLines(chromeLocation, encoding);
                foreach (string line in lines)
                {
                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        // Uses the same split rules as SetCustomChromeExePathAndDriverFolder, so a
                        // key with an empty value counts as absent in both methods.
                        var keyValuePair = line.Split(
                            new[] { '=' },
                            2,
                            StringSplitOptions.RemoveEmptyEntries);
                        if (keyValuePair.Length == 2)
                        {
                            string key = keyValuePair[0].Trim();

                            if (key.Equals("CHROME_EXE_PATH", StringComparison.OrdinalIgnoreCase))
                            {
                                chromeExeFound = true;
                            }
                            else if (key.Equals("DRIVER_EXE_DIRECTORY_LOCATION", StringComparison.OrdinalIgnoreCase))
                            {
                                driverFolderFound = true;
                            }
                        }
                    }
                }
                // Both keys are required; a file naming only the executable gives false.
                setCustom = chromeExeFound && driverFolderFound;
            }
        }
        catch (Exception)
        {
            // Silently fail - we'll use the standard Chrome if custom path can't be accessed
            setCustom = false;
        }
        return setCustom;
    }

    /// <summary>
    /// Starts Chrome hidden and off-screen against the given user-data folder and profile, waits a
    /// fixed seven seconds, then ends the whole process tree. It returns immediately in agent mode
    /// or when GetChromePath finds no executable.
    /// </summary>
    private void RunHiddenChromeWithCleanProfile(
        bool isRunFromAgent,
        string targetDataDir,
        string sourceProfileDir)
    {
        // Skip initialization in agent mode
        if (isRunFromAgent)
        {
            return;
        }
            
        string chromePath = GetChromePath();
        if (chromePath == null)
        {
            Logger.Info(LogCyvovelContext.Player, "Chrome executable not found; skipping hidden initialization");
            return;
        }
        Logger.Info(LogCyvovelContext.Player, "Launching temporary hidden Chrome to initialize clean profile");
        var startInfo = new ProcessStartInfo
        {
            FileName = chromePath,
            Arguments =
                $"--user-data-dir=\"{targetDataDir}\" " +
                $"--profile-directory=\"{Path.GetFileName(sourceProfileDir)}\" " +
                $"--no-first-run --disable-gpu --window-position=-32000,-32000 " +
                $"--remote-debugging-port=0",
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };
        using (var tempChrome = Process.Start(startInfo))
        {
            // Blocks the calling thread for the full seven seconds regardless of how quickly the
            // browser starts.
            Thread.Sleep(7000);
            // Process.Start can return null; a browser that already exited is left alone, and a
            // running one is killed with all of its child processes.
            if (tempChrome != null && !tempChrome.HasExited)
            {
                tempChrome.Kill(entireProcessTree: true);
                Logger.Debug(LogCyvovelContext.Player, "Temp Chrome closed after initialization");
            }
        }
    }
}
