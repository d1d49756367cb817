/*
 * Decides whether a locally recorded driver patch version is behind a remote one by comparing two
 * integers. The local value is read from a file at the setup's current-version path, and the
 * remote value is read from the body of an HTTP response. Every read or parse failure is logged
 * and yields 0, so a failed remote read reports not outdated against a missing or unreadable local
 * file. CreateCurrentVersionFile writes the value that later calls compare against.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Cyvovel.Infra.Log;
using Cyvovel.Infra.Utils.Http;
using PlayerLogic.Interfaces.DriverWizard;
using PlayerLogic.WebPlayer.Selenium.Models;

namespace PlayerLogic.WebPlayer.DriverWizard;

public class PatchVersionHelper : IPatchVersionHelper
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    private readonly IHttpClientWrapper _httpClientWrapper;

    public PatchVersionHelper(IHttpClientWrapper httpClientWrapper)
    {
        _httpClientWrapper = httpClientWrapper;
    }

    public void CreateCurrentVersionFile(DriverSetup driverSetup, string currentVersion)
    {
        // Blank versions are skipped, so any existing file keeps its previous value.
        if (string.IsNullOrWhiteSpace(currentVersion)) return;

        try
        {
            // File.Create truncates any existing content. The stream is disposed even if
            // Write throws.
            using var fs = File.Create(driverSetup.CurrentVersionFilePath);
            // The version is written as ASCII text with no trailing newline.
            fs.Write(Encoding.ASCII.GetBytes(currentVersion));
        }
        catch (Exception e)
        {
            Logger.Error(e, LogCyvovelContext.Play, "Error while try write current version file");
        }
    }

    public async Task<bool> IsCurrentVersionOutdated(DriverSetup driverSetup, string remoteVersionFileUrl, CancellationToken token)
    {
        var remoteVersion = await GetRemoteVersion(remoteVersionFileUrl, token);
        var currentVersion = GetCurrentVersion(driverSetup);
        // Example: a remote body "12\r\n" parses to 12 and a local file "11" parses to 11, so the
        // result is true; equal versions give false.
        return remoteVersion > currentVersion;
    }

    private async Task<int> GetRemoteVersion(string remoteVersionUrl, CancellationToken token)
    {
        try
        {
            using var response = await _httpClientWrapper.GetAsync(remoteVersionUrl, token: token);
            // A failed request, or a null response that causes a dereference here, is caught below
            // and gives 0.
            var content = await response.Content.ReadAsStringAsync(token);
            return ExtractVersionFromText(content);
        }
        catch (Exception e)
        {
            Logger.Error(e, LogCyvovelContext.Play,"Error occured while trying to download remote version'");
        }

        return 0;
    }

    private static int GetCurrentVersion(DriverSetup driverSetup)
    {
        // A missing file counts as version 0, so any positive remote version reports outdated.
        return File.Exists(driverSetup.CurrentVersionFilePath) ?              
            ExtractVersionFromFile(driverSetup.CurrentVersionFilePath) : 0;
    }

    private static int ExtractVersionFromFile(string versionFilePath)
    {
        try
        {
            var fileContent = File.ReadAllText(versionFilePath);
            return ExtractVersionFromText(fileContent);

        }
        catch (Exception e)
        {
            Logger.Error(e, LogCyvovelContext.Play, $"Error while try extract version from file url:  '{versionFilePath}'");
        }
        return 0;
    }

    private static int ExtractVersionFromText(string text)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return 0;
            }

            // Tabs, CR and LF are removed anywhere in the text, so "1\n2" becomes "12"; text like
            // "1.2" or "v12" still fails to parse and gives 0.
            var versionText = Regex.Replace(text, @"\t|\n|\r", string.Empty);
            return int.TryParse(versionText, out var version) ? version : 0;
        }
        catch (Exception e)
        {
            Logger.Error(e, LogCyvovelContext.Play, "Error extracting version");
            return 0;
        }
    }
}
