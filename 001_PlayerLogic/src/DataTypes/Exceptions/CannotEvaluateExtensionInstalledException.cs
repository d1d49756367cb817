namespace PlayerLogic.DataTypes.Exceptions;

/// <summary>
/// Whether the browser extension is installed cannot be told, e.g. because a blocklist policy
/// hides it.
/// </summary>
public class CannotEvaluateExtensionInstalledException : Exception
{
    public CannotEvaluateExtensionInstalledException(string message) : base(message)
    {
    }
}
