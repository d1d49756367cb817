/*
 * Reports the driver platform, and whether a driver file matches the OS version.
 */
namespace PlayerLogic.Interfaces.Utils;

public interface ISeleniumWebDriverHelper
{
    string GetDriverPlatform();
    bool IsDriverMatchOsVersion(string filePath);
}
