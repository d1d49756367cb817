using NLog;
using Cyvovel.Infra.Log;
using Cyvovel.Infra.Utils.Http;
using PlayerLogic.Interfaces;
using PlayerLogic.Interfaces.Utils;
using PlayerLogic.WebPlayer.Selenium.Models;

namespace PlayerLogic.WebPlayer.Selenium;

/// <summary>
/// Downloads the latest stable Chrome for Testing with its matching driver into the folders where
/// <see cref="ChromeSeleniumIntegrator"/> looks for them: one folder per version under
/// SeleniumDrivers/ChromeForTesting and SeleniumDrivers/ChromeDriver/ChromeForTestingDriver.
/// </summary>
public class ChromeForTestingDownloader : IChromeForTestingDownloader
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    private static readonly string SeleniumDriversDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Cyvovel", "WebEngine", WebPlayerConsts.SELENIUM_DRIVERS_FOLDER);
    private static readonly string ChromeForTestingDir = Path.Combine(SeleniumDriversDir, WebPlayerConsts.CHROME_FOR_TESTING_FOLDER_NAME);
    private static readonly string ChromeForTestingDriverDir = Path.Combine(SeleniumDriversDir,
        WebPlayerConsts.CHROME_DRIVER_FOLDER_NAME, WebPlayerConsts.CHROME_FOR_TESTING_DRIVER_FOLDER_NAME);

    private readonly IHttpClientWrapper _httpClientWrapper;
    private readonly IFileSystemHelper _fileSystemHelper;
    private readonly ISeleniumWebDriverHelper _seleniumWebDriverHelper;

    public ChromeForTestingDownloader(IHttpClientWrapper httpClientWrapper, IFileSystemHelper fileSystemHelper,
        ISeleniumWebDriverHelper seleniumWebDriverHelper)
    {
        _httpClientWrapper = httpClientWrapper;
        _fileSystemHelper = fileSystemHelper;
        _seleniumWebDriverHelper = seleniumWebDriverHelper;
    }

    public async Task DownloadLatestChromeForTesting(CancellationToken token)
    {
        var latest = await _httpClientWrapper.GetFromJsonAsync<LastKnownGoodVersions>(WebPlayerConsts.CHROME_FOR_TESTING_LATEST_URL, token);
        var stable = latest.Channels["Stable"];
        var platform = _seleniumWebDriverHelper.GetDriverPlatform();

        // The browser and the driver come from the same entry, so their versions always match.
        await Install(stable.Downloads.Chrome, platform, Path.Combine(ChromeForTestingDir, stable.Version),
            WebPlayerConsts.CHROME_BROWSER_PROCESS_NAME, token);
        await Install(stable.Downloads.Chromedriver, platform, Path.Combine(ChromeForTestingDriverDir, stable.Version),
            WebPlayerConsts.CHROME_DRIVER_EXE_FILE_NAME, token);
    }

    public bool IsChromeForTestingAvailable()
    {
        return Directory.Exists(ChromeForTestingDir) &&
               Directory.EnumerateFiles(ChromeForTestingDir, WebPlayerConsts.CHROME_BROWSER_PROCESS_NAME, SearchOption.AllDirectories).Any();
    }

    private async Task Install(List<DriversInfo.DriverDownload> downloads, string platform, string versionDir, string exeFileName, CancellationToken token)
    {
        if (Directory.Exists(versionDir) && Directory.EnumerateFiles(versionDir, exeFileName, SearchOption.AllDirectories).Any())
        {
            Logger.Info(LogCyvovelContext.PlayerLogic, $"Chrome for Testing '{exeFileName}' is already in '{versionDir}'");
            return;
        }

        var url = downloads.First(download => download.Platform == platform).Url;
        var zipFilePath = Path.Combine(versionDir, Path.GetFileName(new Uri(url).LocalPath));
        Directory.CreateDirectory(versionDir);

        Logger.Info(LogCyvovelContext.PlayerLogic, $"Downloading Chrome for Testing from '{url}'");
        await _httpClientWrapper.DownloadFileAsync(url, zipFilePath, token);
        // The archive keeps its folders: the browser needs the files beside its executable.
        _fileSystemHelper.ExtractFilesFromArchive(zipFilePath, versionDir);
        Logger.Info(LogCyvovelContext.PlayerLogic, $"Chrome for Testing '{exeFileName}' installed in '{versionDir}'");
    }

    /// <summary>
    /// The latest known-good builds per release channel, as CHROME_FOR_TESTING_LATEST_URL returns them.
    /// </summary>
    private class LastKnownGoodVersions
    {
        public Dictionary<string, ChannelVersion> Channels { get; set; }
    }

    private class ChannelVersion
    {
        public string Version { get; set; }

        public ChannelDownloads Downloads { get; set; }
    }

    private class ChannelDownloads
    {
        public List<DriversInfo.DriverDownload> Chrome { get; set; }

        public List<DriversInfo.DriverDownload> Chromedriver { get; set; }
    }
}
