namespace Cyvovel.Infra.Config;

/// <summary>
/// Where the player writes its files: the driver and browser logs go to the Logs folder beside the player.
/// </summary>
public sealed class CyvovelAutomationDirectories
{
    private static readonly Lazy<CyvovelAutomationDirectories> Instance = new(() => new CyvovelAutomationDirectories());

    private CyvovelAutomationDirectories()
    {
        LogsDirectoryPath = Path.Combine(AppContext.BaseDirectory, "Logs");
        Directory.CreateDirectory(LogsDirectoryPath);
    }

    public static CyvovelAutomationDirectories GetInstance()
    {
        return Instance.Value;
    }

    public string LogsDirectoryPath { get; }

    public string DriverLogFilePath => Path.Combine(LogsDirectoryPath, "driver.log");

    public string BrowserLogFilePath => Path.Combine(LogsDirectoryPath, "browser.log");
}
