namespace PlayerLogic.WebPlayer.ConvertVideoSmartReport.Models;

/// <summary>
/// Exact text shown telling the user why a step needs intervention — one constant per
/// <see cref="UserInterventionType"/> so the SmartReport and variant-smart-report UIs (which render
/// <see cref="PlayerLogic.WebPlayer.ConvertVideoSmartReport.Models.UserActionResult.Message"/>) show one identical message,
/// and the chatbot recognizes the suspension message by exact comparison.
/// </summary>
public static class UserInterventionMessages
{
    /// <summary>The action text was not understood —> rephrase.</summary>
    public const string ActionNotUnderstood = "I don’t understand the action that I must execute, can you please rephrase it, or give me more hints what to do";

    /// <summary>An element the action must act on is missing/unreachable —> give more hints to locate it.</summary>
    public const string ElementNotFound = "I can’t find the element. can you please give me an additional explanation how to locate it?";

    /// <summary>Multiple candidate elements match —> the system picked one; confirm or correct it.</summary>
    public const string MultipleElementsFound = "Multiple elements found";

    /// <summary>A user name is required for login but none was provided —> enter it.</summary>
    public const string MissingUser = "This action logs in, but no user name was provided. Enter the user name to use.";

    /// <summary>A password is required to fill a password field but none was provided —> enter it.</summary>
    public const string MissingPassword = "This action fills a password field, but no password was provided. Enter the password to use.";
}
