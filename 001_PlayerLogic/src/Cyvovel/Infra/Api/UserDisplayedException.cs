namespace Cyvovel.Infra.Api;

/// <summary>
/// An error whose message is meant for the user and is shown as it is.
/// </summary>
public class UserDisplayedException : Exception
{
    public UserDisplayedException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
