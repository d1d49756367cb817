using System.Text.RegularExpressions;
using PlayerLogic;
using TelraVan.Interfaces.Player;
using TelraVan.Player.PlayableScript;

namespace TelraVan.Player.PlayParameter;

/// <summary>
/// The parameters of one run, by name. A text refers to a parameter as "{Name}"; a reference to a
/// name that is no parameter stays as it is written.
/// </summary>
public class PlayParameters : IPlayParameters
{
    private static readonly Regex ParameterReference = new(@"\{(\w+)\}");

    private readonly Dictionary<string, PlayParameterValue> parameters = new();

    public void AddParameter(string name, string value, string format)
    {
        parameters[name] = new PlayParameterValue { Value = value, Format = format };
    }

    public bool IsContainsParameters(string text)
    {
        return !string.IsNullOrEmpty(text)
            && ParameterReference.Matches(text).Any(match => parameters.ContainsKey(match.Groups[1].Value));
    }

    /// <summary>
    /// A date value is written in the system date format. In an expression the value stands inside
    /// the expression's own string literals, so its quotes and backslashes are escaped.
    /// </summary>
    public Tuple<string, bool> ReplaceVariableParameters(string text, bool isExpression)
    {
        if (string.IsNullOrEmpty(text))
        {
            return Tuple.Create(text, false);
        }

        var isReplaced = false;
        var replacedText = ParameterReference.Replace(text, match =>
        {
            if (!parameters.TryGetValue(match.Groups[1].Value, out var parameter))
            {
                return match.Value;
            }

            isReplaced = true;
            var value = parameter.IsDate
                ? new PlayerDateFormatter { Instruction = new PlayableScriptBaseInstruction() }.GetPlayParameterFormattedDate(parameter)
                : parameter.Value;
            return isExpression ? value.Replace("\\", "\\\\").Replace("\"", "\\\"") : value;
        });
        return Tuple.Create(replacedText, isReplaced);
    }
}
