using PlayerLogic.WebPlayer.ConvertVideoSmartReport.Models;

namespace PlayerLogic.WebPlayer.ConvertVideoSmartReport.Interfaces;

/// <summary>
/// <para>Long-lived owner of a single <see cref="PlayerLogic.WebPlayer.Playwright.PlaywrightUserActionManager"/>
/// session shared by the SmartReport flow (natural-language <c>UserAction</c> aliases) and the
/// ConvertVideoStepsToCommands subflow.</para>
///
/// <para>Owns the Playwright thread, the single bootstrap dispatch on it, and the user-action queue. Clients
/// (<see cref="IPlaywrightHelper"/> implementations) only send user actions and read results.</para>
/// </summary>
public interface IPlaywrightManagerService
{
    /// <summary>Gets whether the live Playwright manager session is open and usable.</summary>
    bool IsSessionOpen { get; }

    /// <summary>Gets every command step the live session has executed and recorded so far, across all user actions in
    /// the session, returned as a defensive snapshot. Empty when no session is open or nothing has been recorded.</summary>
    IReadOnlyList<ExecutionStep> CachedSteps { get; }

    /// <summary>
    /// Opens the shared Playwright manager session if not already open. Returns a tuple with
    /// (isConnected, errorMessage).
    /// </summary>
    /// <param name="token">Cancellation token.</param>
    Task<(bool isConnected, string errorMessage)> OpenSessionAsync(CancellationToken token);

    /// <summary>
    /// Closes the shared Playwright manager session and disposes the browser. Safe to call when no session is open.
    /// </summary>
    Task CloseSessionAsync();

    /// <summary>
    /// Clears stale suspended interventions left behind after a queue item is abandoned or the
    /// caller times out. No-op when the session is not open.
    /// </summary>
    Task ClearPendingUserInterventionsAsync();

    /// <summary>
    /// True when the open session has a suspended intervention the client can still resume.
    /// </summary>
    bool HasPendingUserIntervention(string instructionUid);

    /// <summary>
    /// Executes a natural-language user action (e.g. <c>login to 'url', 'user', 'password'</c>) on the shared Playwright
    /// manager session and records it into the current generation. If the action needs user intervention the session is
    /// suspended (not closed) so the caller can re-run it via <paramref name="credentials"/>.
    /// </summary>
    /// <param name="userAction">Natural language user action text.</param>
    /// <param name="instructionUid">UID of the instruction being defined via UserAction.</param>
    /// <param name="timeoutSeconds">Maximum seconds allowed for this action.</param>
    /// <param name="token">Cancellation token.</param>
    /// <param name="credentials">Optional credentials to substitute or supply.</param>
    Task<UserActionResult> ExecuteUserActionAsync(string userAction, string instructionUid, int timeoutSeconds,
        CancellationToken token, UserActionCredentials credentials = null);

    /// <summary>
    /// Rolls the live session back by <paramref name="stepsToUndo"/> steps, so the variant the user is abandoning leaves no trace:
    /// resets to the blank page and re-executes the surviving steps.
    /// </summary>
    Task<(bool Success, string Error)> RewindAsync(int stepsToUndo, CancellationToken token);
}
