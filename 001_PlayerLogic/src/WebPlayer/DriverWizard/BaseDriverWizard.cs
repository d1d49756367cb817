using NLog;
using Cyvovel.Infra.Log;
using Cyvovel.Infra.Utils.Http;
using TelraVan.WebRecorder.Context;
using PlayerLogic.Interfaces.DriverWizard;
using PlayerLogic.Interfaces.Utils;
using PlayerLogic.WebPlayer.Selenium.Models;

namespace PlayerLogic.WebPlayer.DriverWizard;

public class BaseDriverWizard : IBaseDriverWizard
{
    protected readonly IHttpClientWrapper _httpClientWrapper;
    protected readonly IPatchVersionHelper _patchVersionHelper;
    protected readonly IFileSystemHelper _fileSystemHelper;
    protected readonly ISeleniumWebDriverHelper _operatingSystemHelper;

    public BaseDriverWizard(IHttpClientWrapper httpClientWrapper,
                            IPatchVersionHelper patchVersionHelper,
                            IFileSystemHelper fileSystemHelper,
                            ISeleniumWebDriverHelper operatingSystemHelper)
    {
        _httpClientWrapper = httpClientWrapper;
        _patchVersionHelper = patchVersionHelper;
        _fileSystemHelper = fileSystemHelper;
        _operatingSystemHelper = operatingSystemHelper;
    }

    /// <summary>
    /// Extracts the given <see cref="DriverSetup"/> from a downloaded url and sets it into the expected directory.
    /// </summary>
    /// <param name="driverSetup"><see cref="DriverSetup"/>the driver to download</param>
    /// <returns>if the installation was performed successfully</returns>
    public async Task<bool> Install(DriverSetup driverSetup, string downloadUrl, CancellationToken token)
    {
        // Any failure, including cancellation, is logged and reported as false rather than thrown.
        try
        {
            // create directory if it doesn't exist
            if (!Directory.Exists(driverSetup.DriverDirectoryPath))
            {
                Directory.CreateDirectory(driverSetup.DriverDirectoryPath);
            }
            // download the zip file using httpClient
            Logger.Info(LogCyvovelContext.WebPlayer,
                        "Trying to download the remote Selenium driver version file from '" + downloadUrl + "'");
            await DownloadDriverZip(downloadUrl, driverSetup.ZipFilePath, token);
            Logger.Info(LogCyvovelContext.WebPlayer,
                        "Downloaded the Selenium driver version file from '" + downloadUrl + "'");
            // extract driver to the expected path
            ExtractDriver(driverSetup.ZipFilePath, driverSetup.DriverDirectoryPath,
                          extractAllFilesToRoot: true);
            // create current driver version file
            _patchVersionHelper.CreateCurrentVersionFile(driverSetup, "1");
            return true;
        }
        catch (Exception e)
        {
            Logger.Error(e, LogCyvovelContext.WebPlayer,
                         "Error occured while trying to download or extract the Selenium driver from the url: '" +
                         downloadUrl + "'");
        }

        return false;
    }

    /// <summary>
    /// In case we weren't able to find the expected version online, we fall back to a previous version one at a time
    /// until we get one that is downloadable / existing
    /// </summary>
    /// <param name="driverSetup">the driver that we are trying to find</param>
    /// <param name="currentVersion">the version we already tried</param>
    public bool FallbackToPreviousVersion(DriverSetup driverSetup, float currentVersion)
    {
        Logger.Info(LogCyvovelContext.WebPlayer,
                    "Downloading from remote servers failed for version '" + driverSetup.Version +
                    "', falling back to previous versions");

        // fallback to previous version 1 at a time until we get a driver to download
        driverSetup.Version = $"{((int)currentVersion) - 1}.0";

        // This checks only for a driver already on disk; it downloads nothing.
        if (DriverExeFileExists(driverSetup))
        {
            Logger.Info(LogCyvovelContext.WebPlayer, "Fallback version found '" + driverSetup.Version + "'");
            return true;
        }

        return false;
    }

    private async Task DownloadDriverZip(string url, string destinationPath, CancellationToken token)
    {
        await _httpClientWrapper.DownloadFileAsync(url, destinationPath, token);
    }

    private void ExtractDriver(string sourcePath, string destinationPath, bool extractAllFilesToRoot = false)
    {
        _fileSystemHelper.ExtractFilesFromArchive(sourcePath, destinationPath, extractAllFilesToRoot);
    }

    public bool DriverExeFileExists(DriverSetup driverSetup)
    {
        return _fileSystemHelper.FileExists(driverSetup.ExeFilePath);
    }

    public string BuildCDNFileDownloadUrl(DriverSetup driverSetup, string fileName)
    {
        // The version string is used as a path segment as is, so it must match the CDN folder
        // naming such as "113.0".
        return
            $"{WebRecorderConsts.CDN_URL}/downloads/SeleniumDrivers/{driverSetup.FolderName}/{driverSetup.Version}/{fileName}";
    }

    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
}
