using System.Text;

namespace Cyvovel.Infra.Text;

/// <summary>
/// A text pattern in which '*' stands for any run of characters. A backslash makes the next
/// character literal, so "\*" is an asterisk and "\\" a backslash.
/// </summary>
public sealed class WildcardMatcher
{
    public const char Wildcard = '*';
    public const char Escape = '\\';

    private WildcardMatcher(IReadOnlyList<string> segments)
    {
        Segments = segments;
    }

    /// <summary>
    /// The literal texts between the wildcards, unescaped. "data*" gives "data" and "", "*Lt*" gives "", "Lt" and "".
    /// </summary>
    public IReadOnlyList<string> Segments { get; }

    public bool HasWildcard => Segments.Count > 1;

    public static WildcardMatcher Create(string pattern)
    {
        var segments = new List<string>();
        var current = new StringBuilder();
        var text = pattern ?? string.Empty;
        for (int index = 0; index < text.Length; index++)
        {
            char character = text[index];
            if (character == Escape && index + 1 < text.Length)
            {
                current.Append(text[++index]);
            }
            else if (character == Wildcard)
            {
                segments.Add(current.ToString());
                current.Clear();
            }
            else
            {
                current.Append(character);
            }
        }

        segments.Add(current.ToString());
        return new WildcardMatcher(segments);
    }

    /// <summary>
    /// True when the whole text matches: the first segment starts it, the last one ends it and the others
    /// follow in order in between. Comparison is ordinal.
    /// </summary>
    public bool IsMatch(string text)
    {
        if (text == null)
        {
            return false;
        }

        if (!HasWildcard)
        {
            return string.Equals(text, Segments[0], StringComparison.Ordinal);
        }

        string first = Segments[0];
        string last = Segments[Segments.Count - 1];
        if (text.Length < first.Length + last.Length
            || !text.StartsWith(first, StringComparison.Ordinal)
            || !text.EndsWith(last, StringComparison.Ordinal))
        {
            return false;
        }

        int position = first.Length;
        int end = text.Length - last.Length;
        for (int index = 1; index < Segments.Count - 1; index++)
        {
            int found = text.IndexOf(Segments[index], position, end - position, StringComparison.Ordinal);
            if (found < 0)
            {
                return false;
            }

            position = found + Segments[index].Length;
        }

        return true;
    }
}
