/*
 * Prepares the Chrome or Edge WebDriver executable before a run. Each public Init method builds a
 * DriverSetup from its wizard's zip name and the configured version, passes it to
 * InitSeleniumDriver, and stores the returned directory on the current WebContext.
 * InitSeleniumDriver installs the driver when its exe is missing. Otherwise it asks the patch
 * helper whether the installed copy is outdated against a version.txt on the CDN, and reinstalls
 * if so. Any failure there is rethrown as WebDriverFailedToInitializeException. The Chrome path
 * can also fetch Chrome for Testing, and both paths end by setting the flag IsInitialized reports.
 */
using NLog;
using Cyvovel.Infra.Interfaces;
using Cyvovel.Infra.Log;
using TelraVan.WebRecorder.Context;
using PlayerLogic.Interfaces;
using PlayerLogic.Interfaces.DriverWizard;
using PlayerLogic.WebPlayer.Exceptions;
using PlayerLogic.WebPlayer.Selenium.Models;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace PlayerLogic.WebPlayer.Selenium;

public class SeleniumWebDriversDeployer : ISeleniumWebDriversDeployer
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    private readonly IPlayerSettingsProvider _playerSettingsProvider;
    private readonly IBaseDriverWizard _baseDriverWizard;
    private readonly IChromeDriverWizard _chromeDriverWizard;
    private readonly IEdgeDriverWizard _edgeDriverWizard;
    private readonly IPatchVersionHelper _patchVersionHelper;
    private readonly IChromeForTestingDownloader _chromeForTestingDownloader;
    /// <summary>
    /// Assigned only after a driver init finishes without throwing, and nothing here sets it back
    /// to false, so it stays true for the life of the instance.
    /// </summary>
    private bool initiated;

    public SeleniumWebDriversDeployer(
        IPlayerSettingsProvider playerSettingsProvider,
        IBaseDriverWizard baseDriverWizard,
        IChromeDriverWizard chromeDriverWizard,
        IEdgeDriverWizard edgeDriverWizard,
        IPatchVersionHelper patchVersionHelper,
        IChromeForTestingDownloader chromeForTestingDownloader)
    {
        _playerSettingsProvider = playerSettingsProvider;
        _baseDriverWizard = baseDriverWizard;
        _chromeDriverWizard = chromeDriverWizard;
        _edgeDriverWizard = edgeDriverWizard;
        _patchVersionHelper = patchVersionHelper;
        _chromeForTestingDownloader = chromeForTestingDownloader;
    }

    public async Task InitSeleniumChromeDriver(CancellationToken token)
    {
        var driverSetup = new DriverSetup("ChromeDriver", "chromedriver.exe", _chromeDriverWizard.GetDriverZipFileName(), _playerSettingsProvider.GetSettings().SeleniumChromeDriverVersion);
        // Read before the awaited install, so the directory is written to the context that was
        // current when the call began.
        var ctx = WebContext.CurrentContext;

        string webDriverDirectoryPath = await InitSeleniumDriver(driverSetup, _chromeDriverWizard, token);

        // Not reached if InitSeleniumDriver throws, so a failed init leaves the context path and
        // the initiated flag untouched.
        ctx.ChromeDriverDirectoryPath = webDriverDirectoryPath;

        // The optional Chrome for Testing download is logged on failure but not rethrown, so
        // driver init still counts as done.
        if (_playerSettingsProvider.GetSettings().UseChromeForTesting)
        {
            try
            {
                await _chromeForTestingDownloader.DownloadLatestChromeForTesting(token);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, LogCyvovelContext.PlayerLogic, "Error downloading Chrome for Testing");
            }
        }
        initiated = true;
    }

    public async Task InitSeleniumEdgeDriver(CancellationToken token)
    {
        var driverSetup = new DriverSetup("EdgeDriverTemp", "msedgedriver.exe", _edgeDriverWizard.GetDriverZipFileName(), _playerSettingsProvider.GetSettings().SeleniumEdgeDriverVersion);
        var ctx = WebContext.CurrentContext;

        string webDriverDirectoryPath = await InitSeleniumDriver(driverSetup, _edgeDriverWizard, token);

        ctx.EdgeDriverDirectoryPath = webDriverDirectoryPath;

        initiated = true;
    }

    /// <summary>
    /// Download appropriate driver executable to each computer before the run start if needed.
    /// </summary>
    private async Task<string> InitSeleniumDriver(DriverSetup driverSetup, IDriverWizard driverWizard, CancellationToken token)
    {
        Logger.Info(LogCyvovelContext.PlayerLogic, $"=== {driverSetup.DriverType} Selenium Driver Initialization Started ===");

        try
        {
            // When the exe is missing, this branch installs it and returns at once, skipping the
            // CDN version check below.
            if (!this._baseDriverWizard.DriverExeFileExists(driverSetup))
            {
                Logger.Info(LogCyvovelContext.PlayerLogic, $"{driverSetup.DriverType} Selenium Driver not found, installing...");

                await driverWizard.Install(driverSetup, token);

                Logger.Info(LogCyvovelContext.PlayerLogic, $"{driverSetup.DriverType} Selenium Driver installed successfully at '{driverSetup.DriverDirectoryPath}'");

                return driverSetup.DriverDirectoryPath;
            }

            Logger.Info(LogCyvovelContext.PlayerLogic, $"{driverSetup.DriverType} Selenium Driver found in '{driverSetup.ExeFilePath}'");

            // The version.txt at this CDN location for the same driver setup is what the patch
            // helper compares the installed driver against.
            string cdnVersionFileUrl = _baseDriverWizard.BuildCDNFileDownloadUrl(driverSetup, "version.txt");
            bool currentRunningVersionIsOutdated = await _patchVersionHelper.IsCurrentVersionOutdated(driverSetup, cdnVersionFileUrl, token);

            if (currentRunningVersionIsOutdated)
            {
                Logger.Info(LogCyvovelContext.PlayerLogic, $"{driverSetup.DriverType} Selenium Driver is outdated, updating it'");

                await driverWizard.Install(driverSetup, token);

                Logger.Info(LogCyvovelContext.PlayerLogic, $"{driverSetup.DriverType} Selenium Driver updated successfully");
            }
            else
            {
                Logger.Info(LogCyvovelContext.PlayerLogic, $"{driverSetup.DriverType} Selenium Driver is up to date");
            }

            Logger.Info(LogCyvovelContext.PlayerLogic, $"=== {driverSetup.DriverType} Selenium Driver Initialization Completed ===");

            return driverSetup.DriverDirectoryPath;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, LogCyvovelContext.PlayerLogic, $"Error occured while trying to init the selenium driver '{driverSetup.ExeFileName} {driverSetup.Version}'");
            throw new WebDriverFailedToInitializeException("Failed to install Chrome Driver", ex);
        }
    }

    /// <summary>
    /// Becomes true after either the Chrome or the Edge init succeeds, and does not say which
    /// driver was prepared.
    /// </summary>
    public bool IsInitialized()
    {
        return initiated;
    }
}
