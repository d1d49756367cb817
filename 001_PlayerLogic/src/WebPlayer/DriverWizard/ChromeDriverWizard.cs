/*
 * Installs the Chrome driver by handing candidate download URLs, one at a time, to the shared base
 * wizard until one install succeeds. The first URL is the base wizard's CDN URL. The second is
 * resolved from the public Chrome version endpoints, with chrome-for-testing used for major
 * versions 115 and up and the older chromedriver storage used below that. If every URL fails and
 * the version is 73 or higher, the base wizard is asked to fall back to a previous version. A
 * false answer from that call leads to another Install pass with the same driverSetup object.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Cyvovel.Infra.Log;
using Cyvovel.Infra.Utils.Http;
using PlayerLogic.Interfaces.DriverWizard;
using PlayerLogic.Interfaces.Utils;
using PlayerLogic.WebPlayer.Selenium.Models;

namespace PlayerLogic.WebPlayer.DriverWizard;

public class ChromeDriverWizard : IChromeDriverWizard
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    private IBaseDriverWizard _baseDriverWizard;
    private IHttpClientWrapper _httpClientWrapper;
    private ISeleniumWebDriverHelper _seleniumWebDriverHelper;

    public ChromeDriverWizard(IBaseDriverWizard baseDriverWizard, IHttpClientWrapper httpClientWrapper, ISeleniumWebDriverHelper seleniumWebDriverHelper)
    {
        _baseDriverWizard = baseDriverWizard;
        _httpClientWrapper = httpClientWrapper;
        _seleniumWebDriverHelper = seleniumWebDriverHelper;
    }

    public async Task<bool> Install(DriverSetup driverSetup, CancellationToken token)
    {
        // The fallback entry can be an empty string when resolving it failed, and it is still
        // passed to the base wizard.
        var filesUrlList = await GetDriversDownloadUrls(driverSetup, token);

        foreach (var url in filesUrlList)
        {
            var result = await _baseDriverWizard.Install(driverSetup, url, token);
            if (result) return result;
        }

        // Version is parsed as a float with the invariant culture, so "114.0" gives 114, and a
        // value with more than one dot throws FormatException here.
        var driverMajorVersion = float.Parse(driverSetup.Version, CultureInfo.InvariantCulture);
        if (driverMajorVersion < 73) return false;

        // retry using previous version
        var backToPrevious = _baseDriverWizard.FallbackToPreviousVersion(driverSetup, driverMajorVersion);
        if (backToPrevious) return backToPrevious;

        return await Install(driverSetup, token);
    }

    public string GetDriverZipFileName()
    {
        return $"chromedriver_{_seleniumWebDriverHelper.GetDriverPlatform()}.zip";
    }

    private async Task<IEnumerable<string>> GetDriversDownloadUrls(DriverSetup driverSetup, CancellationToken token)
    {
        var mainUrl = _baseDriverWizard.BuildCDNFileDownloadUrl(driverSetup, driverSetup.ZipFileName);
        var fallbackUrl = await BuildFallbackUrl(driverSetup, token);

        return new[]
        {
            mainUrl,
            fallbackUrl
        };
    }

    private async Task<string> BuildFallbackUrl(DriverSetup driverSetup, CancellationToken token)
    {
        try
        {
            var chromeDriverVersion = await GetChromeDriverVersion(driverSetup.Version, token);

            // An empty or malformed version string makes new Version throw, which the catch below
            // turns into an empty URL.
            if (IsChromeMajorVersionLargerOrEqualThan115(new Version(chromeDriverVersion).Major))
            {
                var endpoint = "https://googlechromelabs.github.io/chrome-for-testing/known-good-versions-with-downloads.json";
                var versions = await _httpClientWrapper.GetFromJsonAsync<DriversInfo>(endpoint, token);
                // Finds the exact version in the known-good list, then that version's chromedriver
                // entry for this platform; any missing level yields null and so an empty URL.
                var driverDownloadInfo = versions?.Versions
                    .FirstOrDefault(di => di.Version == chromeDriverVersion)?.Downloads?.Chromedriver
                    .FirstOrDefault(cd => cd.Platform == _seleniumWebDriverHelper.GetDriverPlatform());

                return driverDownloadInfo is null
                    ? string.Empty
                    : driverDownloadInfo.Url;
            }

            // The legacy storage layout is host/fullVersion/zipFileName.
            return $"{"https://chromedriver.storage.googleapis.com"}/{chromeDriverVersion}/{driverSetup.ZipFileName}";
        }
        catch (Exception e)
        {
            Logger.Error(e, LogCyvovelContext.Play,
                "Error occured while trying to retrieve the Selenium Chrome driver download url.");
        }

        return string.Empty;
    }

    private async Task<string> GetChromeDriverVersion(string version, CancellationToken token)
    {
        var chromeDriverVersion = string.Empty;
        // new Version needs at least major.minor, so a Version like "114" throws here; the
        // exception leaves this method and is caught by BuildFallbackUrl.
        var chromeMajorVersion = new Version(version).Major;

        // The LATEST_RELEASE_{major} endpoint returns the full driver version as plain text, for
        // example LATEST_RELEASE_120 for major 120.
        var chromeDriverVersionApiUrl = IsChromeMajorVersionLargerOrEqualThan115(chromeMajorVersion) ?
            $"{"https://googlechromelabs.github.io/chrome-for-testing/LATEST_RELEASE_"}{chromeMajorVersion}" :
            $"{"https://chromedriver.storage.googleapis.com/LATEST_RELEASE_"}{chromeMajorVersion}";

        try
        {
            using var response = await _httpClientWrapper.GetAsync(chromeDriverVersionApiUrl, token: token);

            // A null response or content leaves the version empty, and any exception is logged and
            // also returns the empty string.
            chromeDriverVersion = response?.Content != null
                ? await response.Content.ReadAsStringAsync(token)
                : string.Empty;

            Logger.Info(LogCyvovelContext.Play,
                $"Selenium Chrome driver version {chromeDriverVersion} is available for download");
        }
        catch (Exception e)
        {
            Logger.Error(e, LogCyvovelContext.Play,
                $"Error occured while trying to get the Selenium Chrome driver version from the url: '{chromeDriverVersionApiUrl}'");
        }

        return chromeDriverVersion;
    }

    /// <summary>
    /// The boundary is inclusive, so 114 uses the legacy storage and 115 uses chrome-for-testing.
    /// </summary>
    private static bool IsChromeMajorVersionLargerOrEqualThan115(int chromeMajorVersion)
    {
        return chromeMajorVersion >= 115;
    }
}
