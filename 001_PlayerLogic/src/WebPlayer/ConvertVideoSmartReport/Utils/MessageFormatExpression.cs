/*
 * Turns a message format pattern into filter expression strings over a braced parameter name,
 * going by the literal text around each placeholder rather than the placeholders themselves. Text
 * before the first placeholder becomes a starts_with check, each non-empty piece between
 * placeholders becomes a contains check, and text after the last becomes an ends_with check. A
 * pattern with no placeholders yields one equality expression.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace PlayerLogic.WebPlayer.ConvertVideoSmartReport.Utils;

// Converts a message format pattern (<number>, <text>) to filter expressions on the given parameter.
public static class MessageFormatExpression
{
    public const string NumberPlaceholder = "<number>";
    public const string TextPlaceholder = "<text>";

    private static readonly Regex PlaceholderRegex = new(
        "<(number|text)>",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static IReadOnlyList<string> Build(string parameterName, string format)
    {
        // Braces are stripped here and added back on the next lines, so "Id" and "{Id}" both end
        // up as "{Id}".
        var name = parameterName?.Replace("{", string.Empty).Replace("}", string.Empty).Trim();
        if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(format?.Trim()))
        {
            return [];
        }

        var parameter = "{" + name + "}";
        var pattern = format.Trim();

        var matches = PlaceholderRegex.Matches(pattern);
        if (matches.Count == 0)
        {
            return [$"{parameter} = {Quote(pattern)}"];
        }

        // Pattern pieces are the literal text between consecutive placeholders.
        var pieces = PlaceholderRegex.Split(pattern).Where((_, index) => index % 2 == 0).ToList();

        var start = pieces[0];
        var end = pieces[^1];
        // With a single placeholder there are only two pieces, so the middle list is empty.
        var middle = pieces.Skip(1).Take(pieces.Count - 2).Where(p => p.Length > 0).ToList();

        var expressions = new List<string>();
        if (start.Length > 0)
        {
            expressions.Add($"starts_with({parameter}, {Quote(start)})");
        }

        expressions.AddRange(middle.Select(p => $"contains({parameter}, {Quote(p)})"));

        if (end.Length > 0)
        {
            expressions.Add($"ends_with({parameter}, {Quote(end)})");
        }

        return expressions;
    }

    /// <summary>
    /// Embedded single quotes are escaped with a backslash so the literal stays inside its quotes.
    /// </summary>
    private static string Quote(string value) => "'" + value.Replace("'", "\\'") + "'";
}
