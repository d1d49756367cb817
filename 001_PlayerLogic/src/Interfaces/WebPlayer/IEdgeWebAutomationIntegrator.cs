namespace PlayerLogic.Interfaces.WebPlayer;

/// <summary>
/// The integrator that drives Edge through Selenium.
/// </summary>
public interface IEdgeWebAutomationIntegrator : IWebAutomationIntegrator
{
}
