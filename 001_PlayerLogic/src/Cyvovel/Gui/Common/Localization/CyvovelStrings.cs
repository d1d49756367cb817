namespace Cyvovel.Gui.Common.Localization;

/// <summary>
/// Texts shown to the user.
/// </summary>
public static class CyvovelStrings
{
    public const string ExpressionEvaluatedAsFalse = "The expression was evaluated as false.";

    public const string ExpressionResolverErrorMessage = "The expression could not be resolved.";

    /// <summary>{0}: the command type.</summary>
    public const string NoCommandFound = "No command was found for the command type '{0}'.";

    public const string PlayerInstructionRunUnhandledException = "An unexpected error occurred while running the instruction.";

    /// <summary>{0}: the value of the parameter.</summary>
    public const string TheParameterIsInvalid = "The parameter value '{0}' is invalid.";

    public const string WebPlayerGeneralErrorMessage = "The web instruction could not be completed.";
}
