/*
 * Builds a separate Chrome user data folder, "Cyvovel User Data", that carries only one extension,
 * taken from the user's normal Chrome profile. SetupReleasedExtensionUsage first finds the normal
 * profile that has the extension installed. If a golden profile already exists, it copies that
 * into place. Otherwise it first stops all Chrome processes, builds the golden profile with
 * CreateProfileFromSource, and then copies it. CreateProfileFromSource clones the user data root
 * without its profile folders, then adds the one extension, its Preferences trimmed to that
 * extension, Secure Preferences, local extension settings and extension state. If any step throws,
 * it removes the partly built golden profile.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using NLog;
using TelraVan.Utils;
using PlayerLogic.DataTypes.Exceptions;

namespace PlayerLogic.WebPlayer.Selenium
{
    public class ChromeProfileManager
    {
        /// <summary>
        /// Folder under the Chrome data root that gets the working copy; it is deleted and copied
        /// again from the golden profile on every successful setup.
        /// </summary>
        protected const string CyvovelUserDataDirName = "Cyvovel User Data";
        /// <summary>
        /// Folder under the Chrome data root that holds the golden profile; once it exists it is
        /// reused as the copy source and not rebuilt.
        /// </summary>
        private const string GoldenProfileDirName = "CyvovelGoldenProfile";
        protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Returns the source profile path, e.g. "...\Chrome\User Data\Profile 1", or an empty
        /// string when no Default or Profile* folder holds the extension, in which case nothing on
        /// disk is touched. Exceptions from building the golden profile, including
        /// ExtensionNotInstalledException, reach the caller.
        /// </summary>
        public string SetupReleasedExtensionUsage(bool userHasBlocklist, string extentionID)
        {
            // Common paths
            string userProfile = Environment.ExpandEnvironmentVariables("%USERPROFILE%");
            string chromeDataRoot = Path.Combine(userProfile, "AppData\\Local\\Google\\Chrome");
            string defaultUserDataDir = Path.Combine(chromeDataRoot, "User Data");
            string cyvovelUserDataDir = Path.Combine(chromeDataRoot, CyvovelUserDataDirName);
            string goldenProfileDir = Path.Combine(chromeDataRoot, GoldenProfileDirName);

            //Find a source profile (exFolder) that has the registered extension ID.
            string? sourceProfileDir = FindSourceProfileDir(extentionID);
            if (sourceProfileDir == null)
            {
                // Returning before any delete or copy leaves an existing working copy and golden
                // profile as they are.
                return "";
            }

            // Either load Golden Profile or create it
            if (Directory.Exists(goldenProfileDir))
            {
                // Delete existing Manual Profile Directory if it exists
                if (Directory.Exists(cyvovelUserDataDir))
                {
                    // The old copy is removed first because CopyDirectoryRecursive only adds and
                    // overwrites files, so files the golden profile lacks would otherwise stay
                    // behind.
                    Directory.Delete(cyvovelUserDataDir, true);
                }

                // Fast: copy golden profile
                CopyDirectoryRecursive(goldenProfileDir, cyvovelUserDataDir);
            }
            else
            {
                // Slow: first-time creation
                KillAllChromeProcesses();

                // One-time copy & strip-down
                CreateProfileFromSource(sourceProfileDir, goldenProfileDir, userHasBlocklist, extentionID);

                // Delete existing Manual Profile Directory if it exists
                if (Directory.Exists(cyvovelUserDataDir))
                {
                    Directory.Delete(cyvovelUserDataDir, true);
                }

                // Copy newly created golden profile
                CopyDirectoryRecursive(goldenProfileDir, cyvovelUserDataDir);
            }

            // The returned path points at the user's own profile, not at the copy.
            return sourceProfileDir;
        }

        /// <summary>
        /// Kills every process named "chrome" together with its child processes and waits up to ten
        /// seconds for each one to exit. Errors for a single process, such as one that already
        /// exited, are swallowed so the loop goes on. This runs only before the golden profile is
        /// built from the user's live profile files.
        /// </summary>
        private static void KillAllChromeProcesses()
        {
            foreach (var p in Process.GetProcessesByName("chrome"))
            {
                try
                {
                    p.Kill(true);
                    p.WaitForExit(10_000);
                }
                catch { /* ignore */ }
            }
        }

        /// <summary>
        /// Mirrors sourceDir into destDir: first the whole folder tree, then every file with
        /// overwrite. Each target path is made by replacing sourceDir in the source path, e.g.
        /// "C:\Chrome\CyvovelGoldenProfile\Default\Preferences" becomes "C:\Chrome\Cyvovel User
        /// Data\Default\Preferences".
        /// </summary>
        private static void CopyDirectoryRecursive(string sourceDir, string destDir)
        {
            Directory.CreateDirectory(destDir);

            foreach (var dir in Directory.GetDirectories(sourceDir, "*", SearchOption.AllDirectories))
            {
                string newDir = dir.Replace(sourceDir, destDir);
                Directory.CreateDirectory(newDir);
            }

            foreach (var file in Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories))
            {
                string newFile = file.Replace(sourceDir, destDir);
                Directory.CreateDirectory(Path.GetDirectoryName(newFile)!);
                File.Copy(file, newFile, true);
            }
        }

        /// <summary>
        /// Looks only at top-level folders of the normal user data folder named "Default" or
        /// starting with "Profile", in the order the file system lists them. Returns the first one
        /// that has an Extensions\&lt;id&gt; subfolder. Returns null when none match or when
        /// listing the user data folder is denied.
        /// </summary>
        private static string? FindSourceProfileDir(string activeChromeExteentionId)
        {
            string userProfile = Environment.ExpandEnvironmentVariables("%USERPROFILE%");
            string sourceUserDataDir = Path.Combine(userProfile, "AppData\\Local\\Google\\Chrome\\User Data");
            string targetUserDataDir = Path.Combine(userProfile, "AppData\\Local\\Google\\Chrome", CyvovelUserDataDirName);

            IEnumerable<string> profileDirs;
            try
            {
                profileDirs = Directory.GetDirectories(sourceUserDataDir, "*", SearchOption.TopDirectoryOnly)
                                       .Where(d => Path.GetFileName(d).StartsWith("Profile") || Path.GetFileName(d).Equals("Default"));
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }

            foreach (var profileDir in profileDirs)
            {
                string extensionDir = Path.Combine(profileDir, "Extensions", activeChromeExteentionId);
                if (Directory.Exists(extensionDir))
                {
                    return profileDir;
                }
            }

            return null;
        }

        /// <summary>
        /// targetProfileDir is the golden profile root and is laid out like a user data folder: the
        /// source profile's folder name, e.g. "Profile 2", is kept as a subfolder inside it.
        /// </summary>
        private void CreateProfileFromSource(string sourceProfileDir, string targetProfileDir,
                                     bool userHasBlocklist, string activeChromeExtensionId)
        {
            // Paths of the extension we want
            string sourceExtensionDir = Path.Combine(sourceProfileDir, "Extensions", activeChromeExtensionId);
            // E.g. source "...\User Data\Profile 2" gives "<golden>\Profile 2\Extensions\<id>".
            string targetExtensionDir = Path.Combine(targetProfileDir, Path.GetFileName(sourceProfileDir), "Extensions", activeChromeExtensionId);

            // Paths of the preferences file of Source Profile Directory
            string sourcePreferencesFile = Path.Combine(sourceProfileDir, "Preferences");
            string sourceSecurePreferencesFile = Path.Combine(sourceProfileDir, "Secure Preferences");

            // Paths of the preferences file of Target Profile Directory
            string targetPreferencesFile = Path.Combine(targetProfileDir, Path.GetFileName(sourceProfileDir), "Preferences");

            // Paths of the Extension State files of the active extension of Source Profile Directory
            string sourceLocalExtensionSettings = Path.Combine(sourceProfileDir, "Local Extension Settings", activeChromeExtensionId);
            // Extension State is always read from the Default folder beside the source profile and
            // written to Default in the target, whichever profile was found. E.g. for Profile 2
            // the source is "...\User Data\Default\Extension State".
            string sourceExtensionState = Path.Combine(Path.GetDirectoryName(sourceProfileDir)!, "Default\\Extension State");

            // Paths of the Extension State files of Target Profile Directory
            string targetLocalExtensionSettings = Path.Combine(targetProfileDir, Path.GetFileName(sourceProfileDir), "Local Extension Settings", activeChromeExtensionId);
            string targetExtensionState = Path.Combine(targetProfileDir, "Default\\Extension State");

            try
            {
                Logger.Info("Checking if target dir exists");
                // Any earlier golden folder at this path is removed so that the clone starts from
                // an empty folder.
                if (Directory.Exists(targetProfileDir))
                {
                    Logger.Info("Deleting Target Dir");
                    Directory.Delete(targetProfileDir, true);
                }

                // The clone copies the root files and non-profile folders of the user data folder,
                // so the target has what Chrome keeps outside profiles.
                Logger.Info("Starting CloneUserDataWithoutProfiles");
                // Clone user data
                CloneUserDataWithoutProfiles(
                    Path.GetDirectoryName(sourceProfileDir)!,
                    targetProfileDir
                );


                // Copy only the active extension
                Logger.Info("Checking if sourceExtensionDir exists");
                // FindSourceProfileDir already saw this folder, so this branch fails only if the
                // folder disappeared in the meantime.
                if (Directory.Exists(sourceExtensionDir))
                {
                    Logger.Info("Creating Directory targetExtensionDir");
                    // Only the parent Extensions folder is created here; DirectoryCopier fills in
                    // the id folder.
                    Directory.CreateDirectory(Path.GetDirectoryName(targetExtensionDir)!);
                    Logger.Info("DirectoryCopier.CopyDirectory(sourceExtensionDir, targetExtensionDir);");
                    DirectoryCopier.CopyDirectory(sourceExtensionDir, targetExtensionDir);
                }
                else
                {
                    Logger.Error("Released extension not installed on user's browser.");
                    // This exception is rethrown by the catch block at the end of this method after
                    // the partial golden profile is removed.
                    throw new ExtensionNotInstalledException("Extension not installed");
                }

                // Copy Prefernces regardless of the userHasBlocklist
                Logger.Info("CopyFileIfExists(sourcePreferencesFile, Path.Combine(targetDataDir, Path.GetFileName(sourceProfileDir), \"Preferences\"));");
                // Preferences is copied first and then trimmed in the target copy only, so the
                // user's own file stays unchanged.
                CopyFileIfExists(sourcePreferencesFile, targetPreferencesFile);

                DeleteAllExtensionsExceptPanayas(targetPreferencesFile, activeChromeExtensionId);
                // Copy Secure Preferences
                Logger.Info("CopyFileIfExists(sourceSecurePreferencesFile, Path.Combine(targetDataDir, Path.GetFileName(sourceProfileDir), \"Secure Preferences\"));");
                // Secure Preferences is copied unchanged; a missing file is simply skipped.
                CopyFileIfExists(sourceSecurePreferencesFile, Path.Combine(targetProfileDir, Path.GetFileName(sourceProfileDir), "Secure Preferences"));

                // Copy 'Local Extension Settings'
                if (Directory.Exists(sourceLocalExtensionSettings))
                {
                    Logger.Info("Directory.CreateDirectory(Path.GetDirectoryName(targetLocalExtensionSettings)!);");
                    // Only the parent "Local Extension Settings" folder is created; the id folder
                    // comes from the copy.
                    Directory.CreateDirectory(Path.GetDirectoryName(targetLocalExtensionSettings)!);


                    Logger.Info("DirectoryCopier.CopyDirectory(sourceExtensionState, targetExtensionState);");
                    DirectoryCopier.CopyDirectory(sourceLocalExtensionSettings, targetLocalExtensionSettings);
                }

                // Copy Extension State directories
                if (Directory.Exists(sourceExtensionState))
                {
                    Logger.Info("Directory.CreateDirectory(Path.GetDirectoryName(targetExtensionState)!);");
                    // Creates the target Default folder, which the clone skipped because profile
                    // folders are left out.
                    Directory.CreateDirectory(Path.GetDirectoryName(targetExtensionState)!);


                    Logger.Info("DirectoryCopier.CopyDirectory(sourceExtensionState, targetExtensionState);");
                    DirectoryCopier.CopyDirectory(sourceExtensionState, targetExtensionState);
                }
            }
            catch (Exception)
            {
                // Removing the partial golden profile means the next setup finds no golden folder
                // and rebuilds it, instead of copying an incomplete one.
                if (Directory.Exists(targetProfileDir))
                {
                    Directory.Delete(targetProfileDir, true);
                }
                throw;
            }
        }

        /// <summary>
        /// Copies with overwrite and creates the target's parent folder. When the source file is
        /// missing it does nothing, so optional files do not stop the build.
        /// </summary>
        protected void CopyFileIfExists(string source, string target)
        {
            if (File.Exists(source))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(source, target, true);
            }
        }

        /// <summary>
        /// Rewrites a Chrome Preferences JSON file so that extensions.settings keeps only the entry
        /// keyed by allowedExtensionId, e.g. keys A, B, C with B allowed leaves only B. Other parts
        /// of the file stay as they are. A missing file, an absent or non-object
        /// extensions.settings, or any read, parse or write error only prints a console message and
        /// throws nothing, so the caller goes on with an untrimmed file.
        /// </summary>
        public static void DeleteAllExtensionsExceptPanayas(string preferencesFilePath, string allowedExtensionId)
        {
            // This function is disk write optimization
            if (!File.Exists(preferencesFilePath))
            {
                Console.WriteLine("Preferences file not found.");
                return;
            }

            try
            {
                // Read and parse
                string prefsJson = File.ReadAllText(preferencesFilePath);
                var rootJObj = JObject.Parse(prefsJson);

                // We want to remove all extension IDs except the one we keep
                string path = "extensions.settings";
                // SelectToken with a dotted path walks from the root to "extensions" and then to
                // "settings".
                if (rootJObj.SelectToken(path) is JObject extSettingsObj)
                {
                    // Names are collected first and removed in a second loop, because removing
                    // properties while enumerating Properties() would change the collection being
                    // enumerated.
                    var keysToRemove = new List<string>();

                    // Collect all property names whose name != allowedExtensionId
                    foreach (JProperty prop in extSettingsObj.Properties())
                    {
                        if (prop.Name != allowedExtensionId)
                        {
                            keysToRemove.Add(prop.Name);
                        }
                    }

                    // Remove them
                    foreach (var key in keysToRemove)
                    {
                        extSettingsObj.Remove(key);
                    }

                    // Write the updated JSON back
                    File.WriteAllText(
                        preferencesFilePath,
                        rootJObj.ToString()
                    );

                    Console.WriteLine("All extensions removed except: " + allowedExtensionId);
                }
                else
                {
                    Console.WriteLine("No extensions found in Preferences.");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error modifying Chrome Preferences: " + ex.Message);
            }
        }
        /// <summary>
        /// Copies the top level of a user data folder without its profiles. Subfolders whose names
        /// start with "Default" or "Profile", ignoring case, or that equal "Guest Profile" are
        /// skipped: e.g. "Default", "Profile 3" and "Guest Profile" are skipped, while "Crashpad"
        /// is copied. "Guest Profile" needs its own check because it does not start with "Profile".
        /// Root files are copied with overwrite.
        /// </summary>
        protected void CloneUserDataWithoutProfiles(string sourceDir, string targetDir)
        {
            // Copy all subdirectories except those starting with "Default" or "Profile"
            foreach (var dir in Directory.GetDirectories(sourceDir, "*", SearchOption.TopDirectoryOnly))
            {
                string folderName = Path.GetFileName(dir);

                if (!folderName.StartsWith("Default", StringComparison.OrdinalIgnoreCase) &&
                    !folderName.StartsWith("Profile", StringComparison.OrdinalIgnoreCase) &&
                    !folderName.Equals("Guest Profile", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        string destDir = Path.Combine(targetDir, folderName);
                        Directory.CreateDirectory(destDir);
                        DirectoryCopier.CopyDirectory(dir, destDir);
                    }
                    catch (Exception)
                    {
                        // Any failure for one folder is logged and skipped, so one locked folder
                        // does not stop the clone.
                        Logger.Warn("Unauthorized to copy dir : " + folderName);
                        continue;
                    }
                }
            }

            // Copy all files from the root directory
            foreach (var file in Directory.GetFiles(sourceDir, "*.*", SearchOption.TopDirectoryOnly))
            {
                try
                {
                    string destFile = Path.Combine(targetDir, Path.GetFileName(file));
                    File.Copy(file, destFile, true);
                }
                catch (Exception)
                {
                    // As with folders, a file that cannot be copied, e.g. one held open by Chrome,
                    // is logged and skipped.
                    Logger.Warn("Unauthorized to copy file: " + Path.GetFileName(file));
                    continue;
                }
            }
        }
    }
}
