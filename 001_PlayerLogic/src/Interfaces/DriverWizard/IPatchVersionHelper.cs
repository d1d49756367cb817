/*
 * Writes the current driver version to a local file, and checks a remote version file URL to see
 * whether that version is outdated.
 */
using PlayerLogic.WebPlayer.Selenium.Models;
using System.Threading;
using System.Threading.Tasks;

namespace PlayerLogic.Interfaces.DriverWizard;

public interface IPatchVersionHelper
{
    void CreateCurrentVersionFile(DriverSetup driverSetup, string currentVersion);
    Task<bool> IsCurrentVersionOutdated(DriverSetup driverSetup, string remoteVersionFileUrl, CancellationToken token);
}
