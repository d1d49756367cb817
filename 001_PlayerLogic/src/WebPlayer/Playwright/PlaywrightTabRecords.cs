/*
 * Defines the tab list rows and the TabMatch lookup that picks one of them, plus a cookie record
 * for playback. TabMatch.Resolve tries its criteria in a fixed order and falls through to the next
 * one whenever a set criterion finds nothing.
 */
using System.Collections.Immutable;

namespace PlayerLogic.WebPlayer.Playwright
{
    /// <summary>
    /// One row of the tab list.
    /// </summary>
    public sealed record TabDescriptor(int Index, string Url, string Title, bool IsActive);

    /// <summary>
    /// Addressing of a target tab by url, title or index.
    /// Resolution tries url, then title, then index; the first of them that finds a tab wins.
    /// </summary>
    public sealed record TabMatch(string? Url = null, string? Title = null, int? Index = null)
    {
        /// <summary>
        /// Each factory sets just one criterion and leaves the others null, so Resolve skips them.
        /// </summary>
        public static TabMatch ByIndex(int index)
        {
            return new TabMatch(Index: index);
        }

        public static TabMatch ByUrl(string url)
        {
            return new TabMatch(Url: url);
        }

        public TabDescriptor? Resolve(IReadOnlyList<TabDescriptor> tabs)
        {
            if (tabs is null || tabs.Count == 0)
            {
                return null;
            }

            if (!string.IsNullOrEmpty(Url))
            {
                var byUrl = tabs.Where(tab => UrlMatches(tab.Url, Url)).ToList();
                if (byUrl.Count > 0)
                {
                    return byUrl[0];
                }
            }

            if (!string.IsNullOrEmpty(Title))
            {
                var byTitle = tabs.Where(tab => string.Equals(tab.Title, Title, StringComparison.Ordinal)).ToList();
                if (byTitle.Count > 0)
                {
                    return byTitle[0];
                }
            }

            if (Index.HasValue)
            {
                // Compares TabDescriptor.Index, not list position; if no tab carries that index
                // the result is null.
                return tabs.FirstOrDefault(tab => tab.Index == Index.Value);
            }

            return null;
        }

        private static bool UrlMatches(string actual, string expected)
        {
            return string.Equals(actual, expected, StringComparison.Ordinal)
                || string.Equals(actual.TrimEnd('/'), expected.TrimEnd('/'), StringComparison.Ordinal);
        }
    }

    public sealed record PlaybackCookie(
        string Name,
        string Value,
        string? Domain = null,
        string? Path = null,
        DateTimeOffset? Expires = null,
        bool HttpOnly = false,
        bool Secure = false)
    {
    }
}
