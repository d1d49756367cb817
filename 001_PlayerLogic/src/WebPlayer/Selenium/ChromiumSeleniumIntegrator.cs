/*
 * Decides whether a browser session can run straight from a managed user data directory, by
 * reading extension policies (block-all, force-install, allowlist and ExtensionSettings entries)
 * from HKLM and HKCU and checking profile folders on disk. It also clones user data without
 * profiles, names timestamped copies and deletes older ones. It uses Win32 calls and WebDriver to
 * focus the driven browser window, reset its zoom, and capture and restore its maximized state and
 * size, and it collects page and iframe HTML. Several members share WebDriverBrowserHwnd, which is
 * set by the title search in FocusOnWebDriverWindowAndSetZoomTo100 and read by the focus and
 * window-state methods. _useForceInstalledExtension and _currentCyvovelUserDataDirName are set as
 * side effects of AddManagedCyvovelUserDataDirOptions and GetCurrentCyvovelUserDataDirName. Call
 * GetWindowState before the code that changes the window, and pass its result to
 * RestoreWindowState afterwards.
 */
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using OpenQA.Selenium;
using OpenQA.Selenium.Chromium;
using Cyvovel.Infra.Data.Enums;
using Cyvovel.Infra.Log;
using Cyvovel.Infra.Utils.Task;
using static Cyvovel.Infra.Utils.win.Win32Api;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PlayerLogic.WebPlayer.Selenium
{
    public abstract partial class ChromiumSeleniumIntegrator
    {
        // ShowWindow command that restores a minimized window.
        private const int ShowWindowRestoreCommand = 9;
        // WINDOWPLACEMENT.showCmd values.
        private const int ShowCmdMinimized = 2;
        private const int ShowCmdMaximized = 3;
        // SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE
        private const uint TopmostPositionFlags = 19u;

        #region Helper Methods

        /// <summary>
        /// Checks if a managed Cyvovel user data directory can be used directly.
        /// Returns true if the dir exists, a block-all extension policy is set, and the extension is either
        /// force-installed or allowlisted and already installed in the dir.
        /// </summary>
        protected bool TryGetManagedCyvovelUserDataDir(string browserParentDir, string policyRootPath, string extensionId, out string cyvovelUserDataDir)
        {
            // The path is assigned before any check, so the out parameter holds the candidate
            // directory even when the method returns false.
            cyvovelUserDataDir = Path.Combine(browserParentDir, ManagedCyvovelUserDataDirName);
            
            if (!Directory.Exists(cyvovelUserDataDir))
            {
                LoggerExtensions.Debug(Logger, LogCyvovelContext.General, $"Managed Cyvovel user data dir not found at: {cyvovelUserDataDir}");
                return false;
            }

            // The checks run in a fixed order: the directory must exist, then a block-all policy
            // must be present, and only then does the extension's own policy decide. Without
            // block-all the directory is rejected even if the extension is force-installed.
            if (!RegistryHasBlockAllExtensionPolicy(policyRootPath))
            {
                LoggerExtensions.Debug(Logger, LogCyvovelContext.General, "No block-all extension policy; not using managed Cyvovel user data dir.");
                return false;
            }

            // A force-install policy alone is enough here. The extension does not have to be on
            // disk yet.
            if (RegistryHasForceInstalledExtension(policyRootPath, extensionId))
            {
                LoggerExtensions.Info(Logger, LogCyvovelContext.General, $"Managed Cyvovel user data dir found at '{cyvovelUserDataDir}' with block-all + force-install policies; will use it directly (no copy).");
                return true;
            }

            // The allowlist path needs both conditions. The extension folder must be present under
            // a profile of this directory and the registry must allow the id. For example, an
            // allowlisted id with no Extensions\<id> folder in any profile falls through to false.
            if (IsExtensionInstalledInUserDataDir(cyvovelUserDataDir, extensionId) && RegistryHasAllowlistExtension(policyRootPath, extensionId))
            {
                LoggerExtensions.Info(Logger, LogCyvovelContext.General, $"Managed Cyvovel user data dir found at '{cyvovelUserDataDir}' with block-all + allowlist + manually installed extension; will use it directly (no copy).");
                return true;
            }

            LoggerExtensions.Debug(Logger, LogCyvovelContext.General, "Managed Cyvovel user data dir exists and block-all is set, but extension is neither force-installed nor manually present.");
            return false;
        }

        /// <summary>
        /// Checks if the extension is installed in the given user data directory (any profile).
        /// </summary>
        protected bool IsExtensionInstalledInUserDataDir(string userDataDir, string extensionId)
        {
            try
            {
                // Only top-level folders named exactly "Default" or starting with "Profile" (a
                // case-sensitive match) count as profiles, so names such as "Guest Profile" are
                // not searched.
                var existingProfiles = Directory.GetDirectories(userDataDir, "*", SearchOption.TopDirectoryOnly)
                    .Where(d => Path.GetFileName(d).StartsWith("Profile") || Path.GetFileName(d).Equals("Default"));

                foreach (var profile in existingProfiles)
                {
                    var profileExtPath = Path.Combine(profile, "Extensions", extensionId);
                    // The existence of the Extensions\<id> folder is the whole test. Its version
                    // subfolders are not inspected.
                    if (Directory.Exists(profileExtPath))
                    {
                        LoggerExtensions.Debug(Logger, LogCyvovelContext.General, $"Extension {extensionId} found in Cyvovel dir profile: {Path.GetFileName(profile)}");
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while enumerating, such as a missing or unreadable directory, is
                // logged as a warning and reported as "not installed".
                LoggerExtensions.Warn(Logger, ex, LogCyvovelContext.General, "Error checking for extension in Cyvovel user data dir.");
            }
            return false;
        }

        /// <summary>
        /// Adds Chrome options to use the managed Cyvovel user data directory directly.
        /// </summary>
        protected void AddManagedCyvovelUserDataDirOptions(ChromiumOptions options, string cyvovelUserDataDir)
        {
            // Points the browser at the managed directory itself rather than at a copy.
            options.AddArgument($"--user-data-dir={cyvovelUserDataDir}");
            // Drops this switch from the default arguments the driver adds, so the browser starts
            // without it.
            options.AddExcludedArgument("disable-background-networking");
            // Sets shared state as a side effect. Calling this method marks the session as using
            // the force-installed extension, whichever branch of TryGetManagedCyvovelUserDataDir
            // accepted the directory.
            _useForceInstalledExtension = true;
        }
        /// <summary>
        /// Checks registry for ExtensionInstallForcelist containing our extension ID.
        /// </summary>
        protected bool RegistryHasForceInstalledExtension(string policyRootPath, string extensionId)
        {
            // A null or empty id returns false without touching the registry.
            if (string.IsNullOrEmpty(extensionId)) return false;
            try
            {
                var forcelistBase = policyRootPath + @"\ExtensionInstallForcelist";
                // HKLM is opened first, and HKCU is consulted only when the HKLM key does not
                // exist. If the HKLM key exists, only its values are scanned.
                using (var key = Registry.LocalMachine.OpenSubKey(forcelistBase)
                             ?? Registry.CurrentUser.OpenSubKey(forcelistBase))
                {
                    if (key != null)
                    {
                        foreach (var name in key.GetValueNames())
                        {
                            var val = key.GetValue(name)?.ToString();
                            // Forcelist values have the form "id;update URL". Only the part before
                            // the first ';' is trimmed and compared, ignoring case. For example,
                            // "abc ;someurl" matches id "ABC". A value with no ';' is compared as
                            // a whole.
                            if (!string.IsNullOrEmpty(val) && val.Split(';')[0].Trim().Equals(extensionId, StringComparison.OrdinalIgnoreCase))
                            {
                                LoggerExtensions.Debug(Logger, LogCyvovelContext.General, $"Extension {extensionId} is force-installed via ExtensionInstallForcelist.");
                                return true;
                            }
                        }
                    }
                }

                // When the list does not name the id, the extension's ExtensionSettings entry is
                // checked for installation_mode force_installed.
                var forceLevelEntry = ReadExtensionSettingsEntry(policyRootPath, extensionId);
                if (ExtensionSettingsPolicy.HasInstallationMode(forceLevelEntry, "force_installed", extensionId))
                {
                    LoggerExtensions.Debug(Logger, LogCyvovelContext.General, $"Extension {extensionId} is force-installed via ExtensionSettings (installation_mode = force_installed).");
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                // Registry or parsing errors are logged and treated as "not force-installed".
                LoggerExtensions.Error(Logger, ex, LogCyvovelContext.General, "Error checking force-installed extension policy.");
                return false;
            }
        }

        /// <summary>
        /// Returns true if the extension is explicitly allowed by enterprise policy,
        /// either in ExtensionInstallAllowlist or in ExtensionSettings with installation_mode="allowed".
        /// </summary>
        protected bool RegistryHasAllowlistExtension(string policyRootPath, string extensionId)
        {
            if (string.IsNullOrEmpty(extensionId)) return false;
            try
            {
                var allowlistBase = policyRootPath + @"\ExtensionInstallAllowlist";
                // The same rule applies as for the forcelist: HKLM is used if the key exists,
                // otherwise HKCU.
                using (var key = Registry.LocalMachine.OpenSubKey(allowlistBase)
                             ?? Registry.CurrentUser.OpenSubKey(allowlistBase))
                {
                    if (key != null)
                    {
                        foreach (var name in key.GetValueNames())
                        {
                            // This is an exact, case-sensitive match of the whole value. Unlike
                            // the forcelist, nothing is split at ';'.
                            if (key.GetValue(name)?.ToString() == extensionId)
                            {
                                LoggerExtensions.Debug(Logger, LogCyvovelContext.General, $"Extension {extensionId} found in ExtensionInstallAllowlist.");
                                return true;
                            }
                        }
                    }
                }

                // The fallback reads the extension's ExtensionSettings entry and looks for
                // installation_mode "allowed".
                var allowedEntry = ReadExtensionSettingsEntry(policyRootPath, extensionId);
                if (ExtensionSettingsPolicy.HasInstallationMode(allowedEntry, "allowed", extensionId))
                {
                    LoggerExtensions.Debug(Logger, LogCyvovelContext.General, $"Extension {extensionId} is allowed via ExtensionSettings (installation_mode = allowed).");
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                LoggerExtensions.Error(Logger, ex, LogCyvovelContext.General, "Error checking allowlist extension policy.");
                return false;
            }
        }

        /// <summary>
        /// Checks if the enterprise policy has a block-all wildcard entry ("*") in ExtensionInstallBlocklist
        /// or ExtensionSettings with installation_mode="blocked" for key "*".
        /// </summary>
        protected bool RegistryHasBlockAllExtensionPolicy(string policyRootPath)
        {
            try
            {
                var blocklistBase = policyRootPath + @"\ExtensionInstallBlocklist";
                using (var key = Registry.LocalMachine.OpenSubKey(blocklistBase)
                             ?? Registry.CurrentUser.OpenSubKey(blocklistBase))
                {
                    if (key != null)
                    {
                        foreach (var name in key.GetValueNames())
                        {
                            var val = key.GetValue(name)?.ToString();
                            // Only a value that is exactly "*" counts. Blocklist entries naming
                            // single extensions are ignored.
                            if (val == "*")
                            {
                                LoggerExtensions.Debug(Logger, LogCyvovelContext.General, "Block-all (*) found in ExtensionInstallBlocklist.");
                                return true;
                            }
                        }
                    }
                }

                // "*" is read as the wildcard entry key, so a wildcard entry with
                // installation_mode "blocked" also counts as block-all.
                var blockedEntry = ReadExtensionSettingsEntry(policyRootPath, "*");
                if (ExtensionSettingsPolicy.HasInstallationMode(blockedEntry, "blocked", "*"))
                {
                    LoggerExtensions.Debug(Logger, LogCyvovelContext.General, "Block-all (*) found in ExtensionSettings (installation_mode = blocked).");
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                LoggerExtensions.Error(Logger, ex, LogCyvovelContext.General, "Error checking block-all extension policy.");
                return false;
            }
        }

        /// <summary>
        /// Reads BrowserSignin policy value from registry (HKLM or HKCU).
        /// BrowserSignin=2 forces signin which WebDriver is incompatible with.
        /// </summary>
        protected bool RegistryHasBrowserSigninForced(string policyRootPath)
        {
            try
            {
                // Unlike the extension lists, both hives are always read: HKLM first, then HKCU,
                // each on its own.
                using (var hklmKey = Registry.LocalMachine.OpenSubKey(policyRootPath))
                {
                    var val = hklmKey?.GetValue("BrowserSignin");
                    // Convert.ToInt32 accepts a DWORD or a numeric string, so "2" also matches. A
                    // non-numeric value throws, and the catch below treats that as "not forced".
                    if (val != null && Convert.ToInt32(val) == 2)
                    {
                        LoggerExtensions.Info(Logger, LogCyvovelContext.General, $"BrowserSignin={2} detected in HKLM\\{policyRootPath}");
                        return true;
                    }
                }

                using (var hkcuKey = Registry.CurrentUser.OpenSubKey(policyRootPath))
                {
                    var val2 = hkcuKey?.GetValue("BrowserSignin");
                    if (val2 != null && Convert.ToInt32(val2) == 2)
                    {
                        LoggerExtensions.Info(Logger, LogCyvovelContext.General, $"BrowserSignin={2} detected in HKCU\\{policyRootPath}");
                        return true;
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                LoggerExtensions.Warn(Logger, ex, LogCyvovelContext.General, "Could not read BrowserSignin policy from registry; assuming not forced.");
                return false;
            }
        }

        /// <summary>
        /// Reads one ExtensionSettings entry for the given extension ID ("*" is the wildcard for all extensions)
        /// from HKLM, then HKCU. Probed both
        ///   - as a value named after the entry under {policyRootPath}\ExtensionSettings
        ///     (a REG_SZ holding the entry JSON), and
        ///   - as an entry inside the ExtensionSettings JSON document stored under the value "ExtensionSettings".
        /// Returns the parsed entry object, or null when absent/unreadable.
        /// </summary>
        protected JObject ReadExtensionSettingsEntry(string policyRootPath, string entryKey)
        {
            // ExtensionSettingsValueName serves twice: once as a subkey name under the policy
            // root, and once as the name of a value on the policy root itself.
            var settingsBase = policyRootPath + @"\" + ExtensionSettingsValueName;
            // The search order is: HKLM subkey value, HKLM document, HKCU subkey value, HKCU
            // document. The first entry that parses wins, so an HKLM entry hides any HKCU entry
            // for the same key.
            foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                // Value named after the entry id under the ExtensionSettings key.
                using (var entryKeyRoot = hive.OpenSubKey(settingsBase))
                {
                    // When the subkey or value is absent, null is passed to the parser. A null
                    // result moves the search on to the document form.
                    var direct = ExtensionSettingsPolicy.ParseEntry(entryKeyRoot?.GetValue(entryKey)?.ToString());
                    if (direct != null)
                    {
                        LoggerExtensions.Debug(Logger, LogCyvovelContext.General, $"ExtensionSettings entry '{entryKey}' found under {hive.Name}\\{settingsBase}: {direct.ToString(Newtonsoft.Json.Formatting.None)}");
                        return direct;
                    }
                }

                // The value ExtensionSettings carries a JSON document.
                using (var policyRoot = hive.OpenSubKey(policyRootPath))
                {
                    // The whole ExtensionSettings JSON document is read and the entry for entryKey
                    // is taken from it.
                    var fromDocument = ExtensionSettingsPolicy.ParseEntryFromDocument(policyRoot?.GetValue(ExtensionSettingsValueName)?.ToString(), entryKey);
                    if (fromDocument != null)
                    {
                        LoggerExtensions.Debug(Logger, LogCyvovelContext.General, $"ExtensionSettings entry '{entryKey}' found in the {hive.Name}\\{policyRootPath} policy document: {fromDocument.ToString(Newtonsoft.Json.Formatting.None)}");
                        return fromDocument;
                    }
                }
            }

            // Returning null is what the HasInstallationMode callers receive when no hive holds
            // the entry.
            LoggerExtensions.Debug(Logger, LogCyvovelContext.General, $"No ExtensionSettings entry '{entryKey}' found under {policyRootPath}.");
            return null;
        }

        /// <summary>
        /// Reads the installed version of an extension from a browser's Local AppData profile.
        /// Returns empty string if not found.
        /// </summary>
        /// <param name="browserUserDataSubPath">Relative path under %LOCALAPPDATA%, e.g. "Google\Chrome" or "Microsoft\Edge".</param>
        protected static string ReadInstalledExtensionVersionFromProfiles(string browserUserDataSubPath, string extensionId)
        {
            try
            {
                // The path is built from %USERPROFILE%\AppData\Local rather than from the
                // LOCALAPPDATA variable, giving <profile>\AppData\Local\<sub path>\User Data.
                var userDataDir = Path.Combine(Environment.ExpandEnvironmentVariables("%USERPROFILE%"), "AppData", "Local", browserUserDataSubPath, "User Data");
                if (!Directory.Exists(userDataDir))
                {
                    return string.Empty;
                }

                // This uses the same profile-folder rule as IsExtensionInstalledInUserDataDir:
                // "Default" or a name starting with "Profile".
                var profiles = Directory.GetDirectories(userDataDir, "*", SearchOption.TopDirectoryOnly)
                    .Where(d => Path.GetFileName(d).StartsWith("Profile") || Path.GetFileName(d).Equals("Default"));

                foreach (var profile in profiles)
                {
                    var extPath = Path.Combine(profile, "Extensions", extensionId);
                    if (!Directory.Exists(extPath))
                    {
                        continue;
                    }

                    // Version folders are named like "1.2.3_0". The part before '_' is kept, names
                    // that do not parse as a Version are dropped, and the highest remains. For
                    // example, "1.10.0_0" and "1.9.2_0" give 1.10.0, because the comparison is
                    // numeric rather than by text.
                    var version = Directory.GetDirectories(extPath)
                        .Select(dir => Path.GetFileName(dir).Split('_')[0])
                        .Where(v => Version.TryParse(v, out _))
                        .Select(v => new Version(v))
                        .OrderByDescending(v => v)
                        .FirstOrDefault();

                    // The first profile in enumeration order that has a parsable version decides
                    // the result. Later profiles are not compared against it.
                    if (version is not null)
                    {
                        return version.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and end in the empty-string result below, the same as "not
                // found".
                LoggerExtensions.Error(Logger, ex, LogCyvovelContext.General, "Error reading installed extension version: " + ex.Message);
            }
            return string.Empty;
        }

        /// <summary>
        /// Copies the user data directory contents but excludes the Default and Profile* directories.
        /// </summary>
        protected void CloneUserDataWithoutProfiles(string sourceDir, string targetDir)
        {
            // Copy directories (Extensions, etc.), skip Default/Profile*
            foreach (var dir in Directory.GetDirectories(sourceDir, "*", SearchOption.TopDirectoryOnly))
            {
                var dirName = Path.GetFileName(dir);
                // Exclusion here ignores case and also skips "Guest Profile", which is broader
                // than the profile rule used by the lookup methods.
                if (dirName.StartsWith("Default", StringComparison.OrdinalIgnoreCase) ||
                    dirName.StartsWith("Profile", StringComparison.OrdinalIgnoreCase) ||
                    dirName.Equals("Guest Profile", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                try
                {
                    var targetSubDir = Path.Combine(targetDir, dirName);
                    // The target subfolder is created first so the copy has a destination even
                    // when the source folder is empty.
                    Directory.CreateDirectory(targetSubDir);
                    TelraVan.Utils.DirectoryCopier.CopyDirectory(dir, targetSubDir);
                }
                catch (Exception)
                {
                    // Directory may not be accessible (e.g., left over with stale permissions). Skip it and continue.
                    LoggerExtensions.Warn(Logger, LogCyvovelContext.General, "Unauthorized to copy dir : " + dirName);
                }
            }

            // Copy any root-level files (Local State, First Run, etc.)
            foreach (var file in Directory.GetFiles(sourceDir, "*.*", SearchOption.TopDirectoryOnly))
            {
                // Existing files in the target are overwritten. A file that fails to copy is
                // logged and skipped, so the clone can end up partial.
                try { File.Copy(file, Path.Combine(targetDir, Path.GetFileName(file)), true); }
                catch (Exception)
                {
                    // File may not be accessible (e.g., locked or with stale permissions). Skip it and continue.
                    LoggerExtensions.Warn(Logger, LogCyvovelContext.General, "Unauthorized to copy file: " + Path.GetFileName(file));
                }
            }
        }

        /// <summary>
        /// Copies one file only if it exists, creating the target's parent folder first and
        /// overwriting any existing target. A missing source is silently ignored.
        /// </summary>
        protected void CopyFileIfExists(string source, string target)
        {
            if (File.Exists(source))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(source, target, true);
            }
        }

        /// <summary>
        /// Generates a new Cyvovel User Data folder name with current timestamp.
        /// </summary>
        protected string GetCurrentCyvovelUserDataDirName()
        {
            // The name uses local time to the second (pattern yyyyMMdd_HHmmss), so two calls
            // within the same second produce the same name. The result is also stored in
            // _currentCyvovelUserDataDirName.
            _currentCyvovelUserDataDirName = $"{CyvovelUserDataDirPrefix}{DateTime.Now:yyyyMMdd_HHmmss}";
            LoggerExtensions.Info(Logger, LogCyvovelContext.General, $"Generated new Cyvovel User Data folder name: {_currentCyvovelUserDataDirName}");
            return _currentCyvovelUserDataDirName;
        }

        /// <summary>
        /// Cleans up old Cyvovel User Data folders in the specified parent directory.
        /// Deletes folders matching pattern "Cyvovel User Data_*" except the current one.
        /// Logs warnings on failures but continues execution.
        /// </summary>
        protected void CleanupOldCyvovelUserDataFolders(string parentDir, string currentFolderName)
        {
            try
            {
                if (!Directory.Exists(parentDir))
                {
                    LoggerExtensions.Debug(Logger, LogCyvovelContext.General, $"Parent directory does not exist, skipping cleanup: {parentDir}");
                    return;
                }

                // Find all folders matching the pattern "Cyvovel User Data_*"
                var allCyvovelFolders = Directory.GetDirectories(parentDir, $"{CyvovelUserDataDirPrefix}*");
                // Every folder whose name starts with the prefix is deleted except the one named
                // currentFolderName, compared ignoring case.
                var foldersToDelete = allCyvovelFolders.Where(dir => 
                    !Path.GetFileName(dir).Equals(currentFolderName, StringComparison.OrdinalIgnoreCase));

                foreach (var folder in foldersToDelete)
                {
                    try
                    {
                        LoggerExtensions.Info(Logger, LogCyvovelContext.General, $"Attempting to delete old Cyvovel folder: {folder}");
                        // This is a recursive delete. A folder still in use, for example with a
                        // locked file, throws and is only logged, so it stays for a later run.
                        Directory.Delete(folder, true);
                        LoggerExtensions.Info(Logger, LogCyvovelContext.General, $"Successfully deleted old Cyvovel folder: {folder}");
                    }
                    catch (Exception ex)
                    {
                        LoggerExtensions.Warn(Logger, LogCyvovelContext.General, $"Failed to delete old Cyvovel folder '{folder}': {ex.Message}. Will continue execution.");
                        // Continue execution - don't fail the operation
                    }
                }

                // Also check for legacy "Cyvovel User Data" folder (without suffix)
                var legacyFolder = Path.Combine(parentDir, CyvovelUserDataDirPrefix.TrimEnd('_'));
                // The legacy name is the prefix with trailing '_' removed. This folder needs its
                // own check because it does not match the prefix-plus-wildcard pattern when the
                // prefix ends in '_'.
                if (Directory.Exists(legacyFolder))
                {
                    try
                    {
                        LoggerExtensions.Info(Logger, LogCyvovelContext.General, $"Attempting to delete legacy Cyvovel folder: {legacyFolder}");
                        Directory.Delete(legacyFolder, true);
                        LoggerExtensions.Info(Logger, LogCyvovelContext.General, $"Successfully deleted legacy Cyvovel folder: {legacyFolder}");
                    }
                    catch (Exception ex)
                    {
                        LoggerExtensions.Warn(Logger, LogCyvovelContext.General, $"Failed to delete legacy Cyvovel folder '{legacyFolder}': {ex.Message}. Will continue execution.");
                        // Continue execution - don't fail the operation
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures in enumeration or the parent check are logged and swallowed, so cleanup
                // never stops the caller.
                LoggerExtensions.Warn(Logger, LogCyvovelContext.General, $"Error while cleaning up old Cyvovel folders in '{parentDir}': {ex.Message}. Will continue execution.");
                // Continue execution - don't fail the operation
            }
        }
        #endregion

        /// <summary>
        /// Exposes the LastInstructionHadSendKeys flag through a method.
        /// </summary>
        public bool DidLastInstructionHadSendKeys() => LastInstructionHadSendKeys;
        

        private string GetTabIdOfSeleniumControlledTab()
        {
            return string.Empty;

        }

      

        /// <summary>
        /// Brings the driven browser window to the front and sends Ctrl+0 when the screen ratio is
        /// not 1. It returns the handle that was in the foreground beforehand, but only when that
        /// window's process name contains "player"; otherwise it returns zero. On other operating
        /// systems it does nothing and returns zero.
        /// </summary>
        public IntPtr FocusOnWebDriverWindowAndSetZoomTo100()
        {
            // Focus and zoom go through the Windows desktop; elsewhere the window stays as it is.
            if (!OperatingSystem.IsWindows())
            {
                return IntPtr.Zero;
            }

            // The ratio is read once before any key press. A value of exactly 1 means no keys are
            // sent in either zoom step below.
            double screenRatio = GetScreenRatio();
            double currentZoomRatio = screenRatio;
            LoggerExtensions.Debug(Logger, LogCyvovelContext.General, $"initial zoom: {screenRatio}");
            // The foreground handle is captured before any focus change, because it is the value
            // that may be returned at the end.
            var foregroundWindowHwnd = GetForegroundWindow();

            
                int focusedTitleLength = GetWindowTextLength(foregroundWindowHwnd);
                // The buffer gets length + 1 characters to leave room for the terminating null
                // that GetWindowText writes.
                StringBuilder focusedTitle = new StringBuilder(focusedTitleLength + 1);
                GetWindowText(foregroundWindowHwnd, focusedTitle, focusedTitle.Capacity);
                titleFromProcessOfFocusedWindow = focusedTitle.ToString();
                // The focused window's title decides whether the browser is already in front; its
                // process decides the return value.
                Process process = GetMainWindowHandle(foregroundWindowHwnd); 

            // Checks webdriver window is active
            var titleFromWebDriver = WebDriver.Title;
            // This is a substring test. The window title normally contains the page title
            // WebDriver reports. The stored handle is used only when it is non-zero.
            if (titleFromProcessOfFocusedWindow.Contains(titleFromWebDriver) && WebDriverBrowserHwnd != IntPtr.Zero)
            {
                SetFocusToHwnd(WebDriverBrowserHwnd);
            }
            // if not checks other windows until it finds it
            else
            {
                // This branch runs when a handle is known but the focused window does not show the
                // page. Every top-level browser window whose title contains the page title gets
                // focus in turn, with no break, so the last match decides WebDriverBrowserHwnd.
                if (!WebDriverBrowserHwnd.Equals(IntPtr.Zero))
                {
                    var titleFromProcess = string.Empty;
                    // Processes are looked up by browserType's name, and only those with a main
                    // window are kept.
                    var browserProcesses = Process.GetProcessesByName(browserType.ToString());
                    Process[] processesWithValidHwnd = browserProcesses.Where(p => p.MainWindowHandle!=IntPtr.Zero).ToArray();
                    for (int i = 0; i < processesWithValidHwnd.Length; i++)
                    {
                        var hwnd = processesWithValidHwnd[i].MainWindowHandle;

                        if (hwnd != IntPtr.Zero)
                        {
                            int length = GetWindowTextLength(hwnd);
                            StringBuilder sb = new StringBuilder(length + 1);
                            GetWindowText(hwnd, sb, sb.Capacity);

                            titleFromProcess = sb.ToString();
                            LoggerExtensions.Debug(Logger, LogCyvovelContext.General, "titleFromProcess: " + titleFromProcess);
                            LoggerExtensions.Debug(Logger, LogCyvovelContext.General, "titleFromWebDriver: " + titleFromWebDriver);
                            if (titleFromProcess.Contains(titleFromWebDriver))
                            {
                                WebDriverBrowserHwnd = processesWithValidHwnd[i].MainWindowHandle;
                                titleFromProcessOfFocusedWindow = titleFromProcess;
                                SetFocusToHwnd(WebDriverBrowserHwnd);
                                
                            }
                        }
                    }
                }
            }

            // Ctrl+0 resets the zoom to 100%. The keys go to whatever window is in the foreground,
            // so they depend on the focus steps above.
            string[] sendKey_ctrl0 = ["ctrl", "0"];
            if (screenRatio != 1)
            {
                SendKeysToForegroundWindow(sendKey_ctrl0);
                // The ratio is read again to see whether the reset took effect. The value drives
                // the search loop below.
                currentZoomRatio = GetScreenRatio();

                LoggerExtensions.Debug(Logger, LogCyvovelContext.General, $" zoom after trying to set to 100%: {currentZoomRatio}");
            }
            // With no known handle, the browser windows are searched by title instead.
            if (WebDriverBrowserHwnd.Equals(IntPtr.Zero))
            {
                LoggerExtensions.Debug(Logger, LogCyvovelContext.General, $"Trying by name {currentZoomRatio}");
                var titleFromProcess = string.Empty;
                var browserProcesses = Process.GetProcessesByName(browserType.ToString());
                Process[] processesWithValidHwnd = browserProcesses.Where(p => p.MainWindowHandle != IntPtr.Zero).ToArray();
                        // The loop stops as soon as the zoom ratio equals 1. If it already equals
                        // 1, no window is searched and WebDriverBrowserHwnd stays zero.
                        for (int i = 0; i < processesWithValidHwnd.Length && currentZoomRatio!=1; i++)
                        {
                            var hwnd = processesWithValidHwnd[i].MainWindowHandle;

                            if (hwnd != IntPtr.Zero)
                            {
                                int length = GetWindowTextLength(hwnd);
                                StringBuilder sb = new StringBuilder(length + 1);
                                GetWindowText(hwnd, sb, sb.Capacity);

                                titleFromProcess = sb.ToString();
                                LoggerExtensions.Debug(Logger, LogCyvovelContext.General, "titleFromProcess: " + titleFromProcess);
                                LoggerExtensions.Debug(Logger, LogCyvovelContext.General, "titleFromWebDriver: " + titleFromWebDriver);
                        if (titleFromProcess.Contains(titleFromWebDriver))
                                {
                                    WebDriverBrowserHwnd = processesWithValidHwnd[i].MainWindowHandle;
                                    titleFromProcessOfFocusedWindow = titleFromProcess;
                                    SetFocusToHwnd(WebDriverBrowserHwnd);
                            
                                    // This test uses the initial ratio, so each matching window
                                    // gets a Ctrl+0 while the current ratio is still not 1.
                                    if (screenRatio != 1)
                                    {
                                        SendKeysToForegroundWindow(sendKey_ctrl0);
                                        currentZoomRatio = GetScreenRatio();
                                        LoggerExtensions.Debug(Logger, LogCyvovelContext.General, $" zoom after trying to set to 100%: {currentZoomRatio}");
                                    }
                                }
                            }
                        }
                    
                
            }


            // process comes from the foreground window captured at the start, so the caller gets
            // its own window back only when its process name contains "player".
            if (process.ProcessName.Contains("player"))
            {
                return foregroundWindowHwnd;
            }

            return 0;
        }

        /// <summary>
        /// Does nothing when no browser handle is known. Otherwise it restores a minimized window,
        /// activates it, and briefly makes it topmost. Each pause is 200 ms and goes through
        /// TaskUtils with the optional token.
        /// </summary>
        public async Task FocusOnWebDriverWindow(CancellationToken? cancellationToken = null)
        {
            LoggerExtensions.Debug(Logger, LogCyvovelContext.General, "Start FocusOnWebDriverWindow");


            if (WebDriverBrowserHwnd != IntPtr.Zero)
            {
                LoggerExtensions.Debug(Logger, LogCyvovelContext.General, "FocusOnWebDriverWindow   WebDriverBrowserHwnd  != IntPtr.Zero");
                if (IsWindowMinimized(WebDriverBrowserHwnd))
                {
                    // The pause after restoring lets the window leave the minimized state before
                    // it is activated.
                    ShowWindowAsync(WebDriverBrowserHwnd, ShowWindowRestoreCommand);

                    await TaskUtils.WaitAndThrowIfCancelledAsync(200, cancellationToken);
                }
                SetForegroundWindow(WebDriverBrowserHwnd);
                await TaskUtils.WaitAndThrowIfCancelledAsync(200, cancellationToken);
                // SwitchToThisWindow follows SetForegroundWindow so that both activation paths are
                // tried.
                SwitchToThisWindow(WebDriverBrowserHwnd, true);
                // Setting topmost and then clearing it raises the window to the top of the z-order
                // without leaving it pinned above other windows.
                SetWindowPos(WebDriverBrowserHwnd, HWND_TOPMOST, 0, 0, 0, 0, TopmostPositionFlags);
                SetWindowPos(WebDriverBrowserHwnd, HWND_NOTOPMOST, 0, 0, 0, 0, TopmostPositionFlags);
                await TaskUtils.WaitAndThrowIfCancelledAsync(200, cancellationToken);
            }
            LoggerExtensions.Debug(Logger, LogCyvovelContext.General, "Finish FocusOnWebDriverWindow");
        }

        private static bool IsWindowMinimized(IntPtr hWnd)
        {
            WINDOWPLACEMENT placement = new WINDOWPLACEMENT();
            // GetWindowPlacement requires the length field to be set beforehand. If the call
            // fails, the method reports false.
            placement.length = Marshal.SizeOf(placement);
            return GetWindowPlacement(hWnd, ref placement) && placement.showCmd == ShowCmdMinimized;
        }

        private static bool IsWindowMaximized(IntPtr hWnd)
        {
            WINDOWPLACEMENT placement = new WINDOWPLACEMENT();
            placement.length = Marshal.SizeOf(placement);
            return GetWindowPlacement(hWnd, ref placement) && placement.showCmd == ShowCmdMaximized;
        }

        /// <summary>
        /// When the script browser window is side by side, resize it to a fixed size at the top-left corner
        /// via WebDriver. Maximized windows are left untouched.
        /// </summary>
        private void ApplySideBySideWindow()
        {
            var window = WebDriver.Manage().Window;
            var size = window.Size;
            // BrowserWindowLayout decides from the maximized flag and the current WebDriver size.
            // A maximized window is never resized here.
            if (!BrowserWindowLayout.NeedsSideBySideResize(IsWindowMaximized(), size.Width, size.Height))
            {
                return;
            }
            LoggerExtensions.Info(Logger, LogCyvovelContext.Browser, $"[WindowState] Script browser window is side by side; resizing the browser from {size.Width}x{size.Height}");
            // The size is set before the position, so the window ends at the given size with its
            // top-left corner at the screen origin.
            window.Size = new Size(1457, 980);
            window.Position = new Point(0, 0);
        }

        /// <summary>
        /// Returns true when the browser window is currently in maximized state.
        /// </summary>
        public bool IsWindowMaximized()
        {
            // A zero handle returns false without any Win32 call.
            return WebDriverBrowserHwnd != IntPtr.Zero && IsWindowMaximized(WebDriverBrowserHwnd);
        }

        /// <summary>
        /// Captures the browser window maximized flag and size.
        /// </summary>
        public WindowState GetWindowState()
        {
            // An unmaximized state with an empty size is the "nothing captured" value that
            // RestoreWindowState ignores.
            var state = new WindowState { IsMaximized = false, Size = Size.Empty };
            try
            {
                // If reading the size throws after this line, the returned state keeps the
                // maximized flag but has an empty size.
                state.IsMaximized = WebDriverBrowserHwnd != IntPtr.Zero && IsWindowMaximized(WebDriverBrowserHwnd);
                state.Size = WebDriver.Manage().Window.Size;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "[WindowState] Failed to read browser window state");
            }
            return state;
        }

        /// <summary>
        /// Restores the browser window to the given maximized flag and size.
        /// Only acts when a state was captured and the current one differs from it.
        /// </summary>
        public void RestoreWindowState(WindowState original)
        {
            // Returns at once for the "nothing captured" state produced when GetWindowState failed
            // or the handle was unknown.
            if ((original.Size == Size.Empty && !original.IsMaximized))
            {
                return;
            }
            try
            {
                // A maximized original takes precedence. The window is maximized again only if it
                // is not already maximized, and no size is applied.
                if (original.IsMaximized)
                {
                    if (!IsWindowMaximized())
                    {
                        Logger.Info("[WindowState] Restoring browser window to maximized");
                        WebDriver.Manage().Window.Maximize();
                    }
                    return;
                }
                if (original.Size == Size.Empty)
                {
                    return;
                }
                var current = WebDriver.Manage().Window.Size;
                // The size is restored only when width or height differs by more than
                // WindowRestoreSizeTolerance. Smaller drift leaves the window alone.
                if (Math.Abs(current.Width - original.Size.Width) > WindowRestoreSizeTolerance ||
                    Math.Abs(current.Height - original.Size.Height) > WindowRestoreSizeTolerance)
                {
                    Logger.Info($"[WindowState] Restoring browser window size from {current.Width}x{current.Height} to {original.Size.Width}x{original.Size.Height}");
                    WebDriver.Manage().Window.Size = original.Size;
                }
            }
            catch (Exception ex)
            {
                // A failed restore is logged and swallowed, so the caller continues with the
                // window as it is.
                Logger.Warn(ex, "[WindowState] Failed to restore browser window state");
            }
        }
        
        /// <summary>
        /// Returns the top page's HTML under the key "currentDom", plus whatever GetIframeHtml adds
        /// to the same dictionary. Any failure yields an empty dictionary, and partial results are
        /// dropped.
        /// </summary>
        public Dictionary<string, string> GetCurrentDOM(bool focusOnWindow = true)
        {
            try
            {
                if(focusOnWindow)
                {
                    // Switching to the current window handle makes that window's top-level context
                    // current again, so PageSource reads the whole page rather than a frame that
                    // was selected earlier.
                    WebDriver.SwitchTo().Window(WebDriver.CurrentWindowHandle);
                }

                Dictionary<string, string> allIFrames = new Dictionary<string, string>();
                {
                    // Add throws on a duplicate key, which cannot happen on this fresh dictionary.
                    allIFrames.Add("currentDom", WebDriver.PageSource);

                    LoggerExtensions.Info(Logger, LogCyvovelContext.Browser, "Add currentDom file");

                    GetIframeHtml(allIFrames, 0);
                 }
                return allIFrames;
            }
            catch (Exception e)
            {
                LoggerExtensions.Error(Logger, e, LogCyvovelContext.Browser, "Failed in GetCurrentDom function");
                // An empty dictionary, not null, is the failure result, so callers can enumerate
                // it without a check.
                return new Dictionary<string, string>();
            }
        }

    }
}
