using PlayerLogic.WebPlayer.ConvertVideoSmartReport.Models;

namespace PlayerLogic.WebPlayer.ConvertVideoSmartReport.Interfaces;

/// <summary>
/// Interface for managing Playwright execution and test operations.
/// </summary>
public interface IPlaywrightHelper
{
    /// <summary>
    /// Checks if Playwright is installed on the system.
    /// </summary>
    /// <returns>A tuple indicating if Playwright is installed and a message (the error when it is not).</returns>
    (bool isInstalled, string message) IsPlaywrightIsInstalled();

    /// <summary>
    /// Executes a user file, returning both success status and the running JSON command plays.
    /// </summary>
    /// <param name="filePath">Full path to the user action file.</param>
    /// <param name="timeoutSeconds">Maximum time to wait for test execution in seconds.</param>
    /// <param name="token">Cancellation token.</param>
    /// <returns>Tuple with success status and the running JSON command plays.</returns>
    Task<(bool Success, string RunningJson)> ExecuteUserFileAsync(string filePath, int timeoutSeconds, CancellationToken token);

    /// <summary>
    /// Executes a recorded Playwright JSON plays file.
    /// </summary>
    /// <param name="jsonFilePath">Full path to the JSON plays file.</param>
    /// <param name="token">Cancellation token.</param>
    /// <returns>Tuple with success status and output/error message.</returns>
    Task<(bool Success, string Output)> PlayExecutionFileAsync(string jsonFilePath, CancellationToken token);

    /// <summary>
    /// Executes an in-memory UserAction alias in the persistent Playwright Manager session and records the resulting command.
    /// </summary>
    /// <param name="userAction">Natural language user action text (e.g. "login to 'url', 'user', 'password'").</param>
    /// <param name="instructionUid">UID of the instruction being defined via UserAction.</param>
    /// <param name="timeoutSeconds">Maximum time to wait for test execution in seconds.</param>
    /// <param name="token">Cancellation token.</param>
    /// <param name="credentials">Optional credentials to use instead of hardcoded values.</param>
    /// <returns>UserActionResult indicating success, failure, or need for user input.</returns>
    Task<UserActionResult> ExecuteUserActionAsync(string userAction, string instructionUid, int timeoutSeconds,
        CancellationToken token, UserActionCredentials credentials = null);
}
