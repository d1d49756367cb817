namespace PlayerLogic.Interfaces.WebPlayer;

/// <summary>
/// The integrator that drives Chrome through Selenium.
/// </summary>
public interface IChromeWebAutomationIntegrator : IWebAutomationIntegrator
{
}
