namespace PlayerLogic.WebPlayer.Selenium.Models;

/// <summary>
/// One web driver to deploy: its name, files and version. The local directory holds one folder
/// per version, so changing <see cref="Version"/> (as the fallback to a previous version does)
/// moves every path with it.
/// </summary>
public class DriverSetup
{
    private static readonly string DriversRootPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Cyvovel", "SeleniumDrivers");

    private const string CurrentVersionFileName = "version.txt";

    public DriverSetup(string driverType, string exeFileName, string zipFileName, string version)
    {
        DriverType = driverType;
        ExeFileName = exeFileName;
        ZipFileName = zipFileName;
        Version = version;
    }

    public string DriverType { get; }

    /// <summary>
    /// The driver's folder, both locally and on the CDN.
    /// </summary>
    public string FolderName => DriverType;

    public string ExeFileName { get; }

    public string ZipFileName { get; }

    public string Version { get; set; }

    public string DriverDirectoryPath => Path.Combine(DriversRootPath, FolderName, Version);

    public string ExeFilePath => Path.Combine(DriverDirectoryPath, ExeFileName);

    public string ZipFilePath => Path.Combine(DriverDirectoryPath, ZipFileName);

    public string CurrentVersionFilePath => Path.Combine(DriverDirectoryPath, CurrentVersionFileName);
}
