namespace PlayerLogic.DataTypes.Exceptions;

/// <summary>
/// A browser policy disables DevTools, which the web driver needs to talk to the browser.
/// </summary>
public class DevToolsDisabledByPolicyException : Exception
{
    public DevToolsDisabledByPolicyException(string message) : base(message)
    {
    }
}
