using Microsoft.Playwright;

namespace PlayerLogic.WebPlayer.Playwright
{
    /// <summary>
    /// Tells the exceptions by which the browser fails to answer a call (a timeout, a page or
    /// frame that went away, a script the page rejected) from faults of the calling code.
    /// </summary>
    public static class BrowserProbe
    {
        public static bool IsFailureToAnswer(Exception exception)
        {
            return exception is PlaywrightException || exception is TimeoutException;
        }
    }
}
