namespace Cyvovel.Infra.Text;

/// <summary>
/// Matches option and element texts against a value typed by the user, which may be a
/// <see cref="WildcardMatcher"/> pattern. Texts are compared trimmed and without regard to case.
/// </summary>
public static class OptionTextMatcher
{
    /// <summary>
    /// True when the value holds a wildcard or an escape sequence, so it must not be compared as plain text.
    /// </summary>
    public static bool IsPattern(string value)
    {
        return !string.IsNullOrEmpty(value)
               && (HasWildcard(value) || value.Contains(WildcardMatcher.Escape));
    }

    public static bool HasWildcard(string value)
    {
        return WildcardMatcher.Create(value).HasWildcard;
    }

    /// <summary>
    /// The value with its escape sequences removed: "a\*b" gives "a*b".
    /// </summary>
    public static string Unescape(string value)
    {
        var matcher = WildcardMatcher.Create(value);
        return string.Join(WildcardMatcher.Wildcard, matcher.Segments);
    }

    public static bool MatchesText(string pattern, string text)
    {
        if (pattern == null || text == null)
        {
            return false;
        }

        return WildcardMatcher.Create(pattern.Trim().ToLowerInvariant()).IsMatch(text.Trim().ToLowerInvariant());
    }

    /// <summary>
    /// Index of the first text the pattern matches, or -1.
    /// </summary>
    public static int FindIndex(IList<string> texts, string pattern)
    {
        var matcher = pattern == null ? null : WildcardMatcher.Create(pattern.Trim().ToLowerInvariant());
        for (int index = 0; index < texts.Count; index++)
        {
            if (matcher != null && texts[index] != null && matcher.IsMatch(texts[index].Trim().ToLowerInvariant()))
            {
                return index;
            }
        }

        return -1;
    }
}
