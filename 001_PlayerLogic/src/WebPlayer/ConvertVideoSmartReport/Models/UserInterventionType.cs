namespace PlayerLogic.WebPlayer.ConvertVideoSmartReport.Models;

/// <summary>
/// The user-intervention kinds emitted by the UserAction playback flow.
/// These strings are the stable identifiers shared by PlayerLogic (run results) and WebRecorder (UI prompts);
/// keep them in sync with the equivalent constants in WebRecorder.Common.Context.RuleObject.
/// </summary>
public static class UserInterventionType
{
    /// <summary>
    /// Multiple targets were found; the user should confirm the chosen one or pick another via suggestion steps.
    /// Ack shows duplicate-apply checkbox; accepting it persists this as a recorder rule when it applies.
    /// </summary>
    public const string Suggestion = "suggestion";

    /// <summary>
    /// A step that creates a new target (e.g. opening a tab) ran without a URL; the user must supply one.
    /// WebRecorder asks for the URL and stores it as the rule URL <c>newUrl://</c>.
    /// Ack never offers duplicate-apply (no matched target to key a rule on).
    /// </summary>
    public const string MissingUrl = "missingUrl";

    /// <summary>
    /// A login step (URL + user + password) has no user name; the user must supply it.
    /// WebRecorder asks for the user and stores/substitutes it as the rule URL <c>user://</c>.
    /// </summary>
    public const string MissingUser = "missingUser";

    /// <summary>
    /// A fill step targets a password field but no password was provided; the user must supply it.
    /// WebRecorder asks for the password and stores/substitutes it as the rule URL <c>password://</c>.
    /// </summary>
    public const string MissingPassword = "missingPassword";
}
