/*
 * Installs the Edge driver through the shared base wizard by trying the base wizard's CDN URL
 * first, then two fallback hosts, and stopping at the first successful install. When all URLs fail
 * and the version is 73 or higher, it asks for the previous version and installs again, following
 * the same retry flow as the Chrome wizard.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TelraVan.Player.Settings;
using PlayerLogic.Interfaces.DriverWizard;
using PlayerLogic.Interfaces.Utils;
using PlayerLogic.WebPlayer.Selenium.Models;

namespace PlayerLogic.WebPlayer.DriverWizard;

public class EdgeDriverWizard : IEdgeDriverWizard
{
    private readonly IBaseDriverWizard _baseDriverWizard;
    private readonly ISeleniumWebDriverHelper _seleniumWebDriverHelper;

    public EdgeDriverWizard(IBaseDriverWizard baseDriverWizard, ISeleniumWebDriverHelper seleniumWebDriverHelper)
    {
        _baseDriverWizard = baseDriverWizard;
        _seleniumWebDriverHelper = seleniumWebDriverHelper;
    }

    public async Task<bool> Install(DriverSetup driverSetup, CancellationToken token)
    {
        // Unlike the Chrome wizard, no network lookup is needed to build the URLs, so this call is
        // synchronous.
        var filesUrlList = GetDriversDownloadUrls(driverSetup);

        foreach (var url in filesUrlList)
        {
            var result = await _baseDriverWizard.Install(driverSetup, url, token);
            if (result) return result;
        }

        // Version must be a single number such as "120" or "120.0"; otherwise float.Parse throws.
        var driverMajorVersion = float.Parse(driverSetup.Version, CultureInfo.InvariantCulture);
        if (driverMajorVersion < 73) return false;

        // retry using previous version
        var backToPrevious = _baseDriverWizard.FallbackToPreviousVersion(driverSetup, driverMajorVersion);
        if (backToPrevious) return backToPrevious;

        return await Install(driverSetup, token);
    }

    public string GetDriverZipFileName()
    {
        return $"edgedriver_{_seleniumWebDriverHelper.GetDriverPlatform()}.zip";
    }

    private IEnumerable<string> GetDriversDownloadUrls(DriverSetup driverSetup)
    {
        var mainUrl = _baseDriverWizard.BuildCDNFileDownloadUrl(driverSetup, driverSetup.ZipFileName);
        var fallbackUrls = BuildFallbackUrls(driverSetup);
        // The list is ordered CDN, then the azureedge host, then the microsoft host.
        return new[]
        {
            mainUrl,
        }.Concat(fallbackUrls);
    }

    private static string[] BuildFallbackUrls(DriverSetup driverSetup)
    {
        // The fallback URLs take their version segment from configuration, not from
        // driverSetup.Version.
        var specifiedVersion =  PlayerConfigurationData.SeleniumEdgeDriverFullVersion;
        return
        [
            $"{"https://msedgedriver.azureedge.net"}/{specifiedVersion}/{driverSetup.ZipFileName}",
            $"{"https://msedgedriver.microsoft.com"}/{specifiedVersion}/{driverSetup.ZipFileName}"
        ];
    }
}
