using NLog;
using TelraVan.WebRecorder.Context;

namespace TelraVan.WebRecorder;

/// <summary>
/// Finds the recorder extension for Edge: unpacked in its extension folder, or released and
/// installed in a profile of the user's Edge.
/// </summary>
public static class EdgeWebRecorderExtensionUtils
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    public static bool IsUnpackedExtensionInstalled()
    {
        string extensionPath = WebContext.CurrentContext.EdgeExtensionPath;
        return !string.IsNullOrEmpty(extensionPath) && File.Exists(Path.Combine(extensionPath, "manifest.json"));
    }

    /// <summary>
    /// True when the Default profile or a Profile* folder of Edge's User Data holds the
    /// extension; a missing or unreadable User Data folder gives false.
    /// </summary>
    public static bool IsReleasedExtensionInstalledInUserDataDir(string extensionId)
    {
        string userDataPath = Path.Combine(Environment.ExpandEnvironmentVariables("%USERPROFILE%"), "AppData", "Local", "Microsoft", "Edge", "User Data");
        try
        {
            if (!Directory.Exists(userDataPath))
            {
                Logger.Warn($"Edge User Data directory not found at {userDataPath}. Cannot check for installed extensions.");
                return false;
            }

            return Directory.GetDirectories(userDataPath, "*", SearchOption.TopDirectoryOnly)
                .Where(d => Path.GetFileName(d).StartsWith("Profile") || Path.GetFileName(d).Equals("Default"))
                .Any(profile => Directory.Exists(Path.Combine(profile, "Extensions", extensionId)));
        }
        catch (Exception ex)
        {
            Logger.Error(ex, $"Error enumerating profiles in '{userDataPath}' while checking for extension ID '{extensionId}'.");
            return false;
        }
    }
}
