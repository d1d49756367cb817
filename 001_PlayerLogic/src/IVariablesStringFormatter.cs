using TelraVan.Player.PlayableScript;
using System.Collections.Generic;

namespace PlayerLogic;

/// <summary>
/// Provides functionality to format strings that contain variables, replacing them with their final values.
/// </summary>
public interface IVariablesStringFormatter
{
    /// <summary>
    /// Formats the given string by replacing variables with their final values.
    /// </summary>
    /// <param name="variablesText">The string containing variables to be replaced.</param>
    /// <param name="variables">A list of variables to use for replacement.</param>
    /// <returns>The formatted string with variables replaced by their final values.</returns>
    string FormatWithFinalValue(string variablesText, List<PlayableScriptVariable> variables);
    /// <summary>
    /// Formats the given string by replacing variables with their final values, and applies a custom date format for date variables.
    /// </summary>
    /// <param name="variablesText">The string containing variables to be replaced.</param>
    /// <param name="variables">A list of variables to use for replacement.</param>
    /// <param name="dateFormat">The format string to use when formatting date variables (e.g., "yyyy-MM-dd").</param>
    /// <returns>The formatted string with variables replaced by their final values.</returns>
    string FormatWithFinalValue(string variablesText, List<PlayableScriptVariable> variables, string dateFormat);
}
