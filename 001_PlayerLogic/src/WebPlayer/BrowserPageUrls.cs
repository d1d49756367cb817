using System;

namespace PlayerLogic.WebPlayer
{
    /// <summary>
    /// Helpers for identifying browser-owned pages that are part of the Chromium window,
    /// but are not application pages under test.
    /// </summary>
    public static class BrowserPageUrls
    {
        public static bool IsBrowserOwnedPage(string url) =>
            IsBlankPage(url) || IsBrowserInternalPage(url);

        public static bool IsBlankPage(string url) =>
            string.IsNullOrEmpty(url) || url.StartsWith("about:blank", StringComparison.OrdinalIgnoreCase);

        public static bool IsBrowserInternalPage(string url)
        {
            // Blank pages are excluded first, so about:blank is never reported as internal even
            // though it starts with "about:", and the prefix calls below never receive null.
            return !IsBlankPage(url) && (
                url.StartsWith("about:", StringComparison.OrdinalIgnoreCase) ||
                url.StartsWith("chrome://", StringComparison.OrdinalIgnoreCase) ||
                url.StartsWith("chrome-untrusted://", StringComparison.OrdinalIgnoreCase) ||
                url.StartsWith("chrome-search://", StringComparison.OrdinalIgnoreCase) ||
                url.StartsWith("edge://", StringComparison.OrdinalIgnoreCase) ||
                IsEdgeHostedNewTabPage(url));
        }

        private static bool IsEdgeHostedNewTabPage(string url)
        {
            // The URL must parse as absolute. Only scheme and host are compared, so path and query
            // are ignored, and a subdomain of that host does not match.
            return Uri.TryCreate(url, UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
                && uri.Host.Equals("ntp.msn.com", StringComparison.OrdinalIgnoreCase);
        }
    }
}
