/*
 * Installs a driver without a URL from the caller, and names its zip archive.
 */
using PlayerLogic.WebPlayer.Selenium.Models;
using System.Threading;
using System.Threading.Tasks;

namespace PlayerLogic.Interfaces.DriverWizard;

public interface IDriverWizard
{
    Task<bool> Install(DriverSetup driverSetup, CancellationToken token);
    string GetDriverZipFileName();
}
