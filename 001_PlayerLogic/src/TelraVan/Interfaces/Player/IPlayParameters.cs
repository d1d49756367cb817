namespace TelraVan.Interfaces.Player;

/// <summary>
/// The parameters of a run: values that instructions assign and that later instructions refer to
/// by name, e.g. "{MM_Search}".
/// </summary>
public interface IPlayParameters
{
    /// <summary>
    /// Adds the parameter, or replaces its value; format is the date format of a date value, else
    /// null.
    /// </summary>
    void AddParameter(string name, string value, string format);

    /// <summary>
    /// True when the text refers to at least one parameter.
    /// </summary>
    bool IsContainsParameters(string text);

    /// <summary>
    /// Returns the text with its parameter references replaced by their values, and whether any
    /// reference was replaced.
    /// </summary>
    Tuple<string, bool> ReplaceVariableParameters(string text, bool isExpression);
}
