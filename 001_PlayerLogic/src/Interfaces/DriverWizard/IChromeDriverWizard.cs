namespace PlayerLogic.Interfaces.DriverWizard;

/// <summary>
/// Installs the Chrome web driver.
/// </summary>
public interface IChromeDriverWizard : IDriverWizard
{
}
