using Cyvovel.Infra.Config;

namespace TelraVan.Utils;

/// <summary>
/// Saves play screenshots on the local disk, below the Screenshots folder beside the player.
/// </summary>
public static class LocalScreenshotsUtil
{
    private const string DataUrlSeparator = ",";

    private static readonly string ScreenshotsRootPath = Path.Combine(AppContext.BaseDirectory, "Screenshots");

    /// <summary>
    /// Whether the backdoor file asks for every screenshot to be saved locally
    /// (SaveScreenshotsLocally=1).
    /// </summary>
    public static bool IsBackdoorOn()
    {
        return BackdoorConfig.GetPropertyIntValue("SaveScreenshotsLocally", 0) == 1;
    }

    /// <summary>
    /// Writes the Base64 PNG (plain or as a data URL) to Screenshots/{folderName}/{screenshotId}.png
    /// and returns that file's path.
    /// </summary>
    public static string SaveScreenshotsLocally(string screenshot, string screenshotId, string folderName)
    {
        string base64 = screenshot.StartsWith("data:") ? screenshot[(screenshot.IndexOf(DataUrlSeparator) + 1)..] : screenshot;
        string folderPath = Path.Combine(ScreenshotsRootPath, folderName);
        Directory.CreateDirectory(folderPath);
        string filePath = Path.Combine(folderPath, screenshotId + ".png");
        File.WriteAllBytes(filePath, Convert.FromBase64String(base64));
        return filePath;
    }
}
