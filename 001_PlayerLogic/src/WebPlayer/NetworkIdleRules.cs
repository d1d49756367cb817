/*
 * Decides whether a browser network request should count as pending activity while playback waits
 * for the network to go idle. ShouldTrack accepts only XHR and Fetch requests. It then rejects any
 * URL that contains one of a fixed list of analytics, tracking, chat, polling, streaming or
 * keep-alive patterns, or that starts with a browser-internal scheme.
 */
using System;
using System.Linq;

namespace PlayerLogic.WebPlayer
{
    public static class NetworkIdleRules
    {
        /// <summary>
        /// Entries are matched as plain substrings of the lowercased URL, so each can hit anywhere
        /// in it: "/stream" also matches "/streams/list". Entries must be lowercase to match at
        /// all.
        /// </summary>
        private static readonly string[] IgnoredUrlPatterns = new[]
        {
            "google-analytics.com", "googletagmanager.com", "analytics.google.com",
            "facebook.com/tr", "facebook.net", "connect.facebook",
            "doubleclick.net", "googlesyndication.com", "googleadservices.com",
            // common third-party tracking / analytics / chat / RUM hosts
            "hotjar.com", "clarity.ms", "mouseflow.com", "fullstory.com", "mixpanel.com",
            "amplitude.com", "segment.io", "segment.com", "newrelic.com", "nr-data.net",
            "sentry.io", "bugsnag.com", "appsflyer.com", "adjust.com", "branch.io",
            "linkedin.com/px", "linkedin.com/li", "ads.linkedin.com",
            "twitter.com/i/", "t.co/i/", "bat.bing.com",
            "pendo.io", "walkme.com", "appcues.com", "intercom.io", "intercomcdn.com",
            "crisp.chat", "zendesk.com/embeddable", "drift.com", "driftt.com",
            // long-polling / streaming endpoints that should not count as activity
            "/poll", "/polling", "/long-poll", "/longpoll", "/comet", "/cometd",
            "/signalr", "/socket.io", "/eventsource", "/sse", "/stream",
            "/realtime", "/rt/", "/live/",
            // Salesforce Lightning background loops (keep-alive / sid-check / metrics)
            "aura?", "auracmpdef", "lightning/", "/heartbeat", "/keepalive",
            "/ping", "/health",
            // service-worker / runtime resource hints that are never initiated by the SUT
            "/push/", "/notifications/stream",
            "prefetch", "preload", "preconnect"
        };

        // Resource types that indicate real activity. document/script/css/image/media/
        // font/ping are page-load scaffolding and must not gate networkidle.
        private static readonly string[] TrackedResourceTypes = new[] { "XHR", "Fetch" };

        public static bool ShouldTrack(string url, string resourceType)
        {
            if (string.IsNullOrEmpty(url))
                return false;

            // The comparison ignores case, so "xhr" counts. A null or unrecognised resourceType
            // fails this check, and the request is not tracked.
            if (!TrackedResourceTypes.Any(type => string.Equals(resourceType, type, StringComparison.OrdinalIgnoreCase)))
                return false;

            var lowerUrl = url.ToLowerInvariant();
            return !IgnoredUrlPatterns.Any(lowerUrl.Contains) &&
                   !url.StartsWith("data:", StringComparison.OrdinalIgnoreCase) &&
                   !url.StartsWith("chrome-extension:", StringComparison.OrdinalIgnoreCase) &&
                   !url.StartsWith("chrome:", StringComparison.OrdinalIgnoreCase) &&
                   !url.StartsWith("devtools:", StringComparison.OrdinalIgnoreCase);
        }
    }
}
