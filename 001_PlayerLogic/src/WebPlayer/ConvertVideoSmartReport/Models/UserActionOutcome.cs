namespace PlayerLogic.WebPlayer.ConvertVideoSmartReport.Models;

/// <summary>
/// The three possible terminal outcomes of executing a natural-language UserAction against the
/// persistent Playwright session (see <see cref="UserActionResult"/>).
/// </summary>
public enum UserActionOutcome
{
    /// <summary>The action converted and executed to commands; the manager session remains open.</summary>
    Converted,
    /// <summary>The action could not run without input the caller can supply; the session remains suspended.</summary>
    NeedsUserInput,
    /// <summary>The action failed/missing-permissions/cancelled/timed-out; the session has been closed.</summary>
    Failed
}
