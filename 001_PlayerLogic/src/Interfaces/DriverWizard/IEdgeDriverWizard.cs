namespace PlayerLogic.Interfaces.DriverWizard;

/// <summary>
/// Installs the Edge web driver.
/// </summary>
public interface IEdgeDriverWizard : IDriverWizard
{
}
