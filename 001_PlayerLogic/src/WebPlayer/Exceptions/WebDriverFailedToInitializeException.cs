/*
 * An exception type that carries a message and keeps the causing exception as its InnerException.
 */
namespace PlayerLogic.WebPlayer.Exceptions;

public class WebDriverFailedToInitializeException : Exception
{
    public WebDriverFailedToInitializeException(string message, Exception e) : base(message, e)
    {
    }
}
