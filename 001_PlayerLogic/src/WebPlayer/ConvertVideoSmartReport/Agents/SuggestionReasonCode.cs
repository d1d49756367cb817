namespace PlayerLogic.WebPlayer.ConvertVideoSmartReport.Agents;

/// <summary>
/// Typed reason for a "suggestion" user-intervention outcome.
/// The request builds the user-facing message; the caller maps the code to a prefix via
/// <see cref="SuggestionReason"/> (so no message constant is bound to a caller).
/// </summary>
public enum SuggestionReasonCode
{
    /// <summary>Multiple targets matched; the best candidate is used and disclosed as a suggestion.</summary>
    Ambiguous,
    /// <summary>No element was found at all (message comes from the duplicate badge).</summary>
    NotFound,
    /// <summary>A UI-only step (no commands); acknowledged as a suggestion, runs no command.</summary>
    NoCommands
}
