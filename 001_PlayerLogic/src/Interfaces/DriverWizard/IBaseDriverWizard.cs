/*
 * Declares the shared driver-install steps: install from a given URL, fall back from a version
 * number, build a CDN file URL, and check that the driver executable exists.
 */
using PlayerLogic.WebPlayer.Selenium.Models;
using System.Threading;
using System.Threading.Tasks;

namespace PlayerLogic.Interfaces.DriverWizard;

public interface IBaseDriverWizard
{
    Task<bool> Install(DriverSetup driverSetup, string downloadUrl, CancellationToken token);
    bool FallbackToPreviousVersion(DriverSetup driverSetup, float currentVersion);
    string BuildCDNFileDownloadUrl(DriverSetup driverSetup, string fileName);
    bool DriverExeFileExists(DriverSetup driverSetup);
}
