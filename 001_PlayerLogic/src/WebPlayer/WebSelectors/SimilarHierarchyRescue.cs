/*
 * Tries to recover an element when a recorded XPath selector no longer matches, by finding page
 * elements whose whitespace-normalized text equals the quoted text taken from the selector. For
 * each candidate, one script call computes its absolute path and stores it on the window object,
 * and a second call reads it back, so the two calls must run in that order. A candidate qualifies
 * only if its path has as many segments as the recorded path (after text predicates are removed)
 * and differs in exactly one positional index. An element is returned only when exactly one
 * candidate qualifies. Otherwise, or on any exception, the result is null.
 */
using NLog;
using Cyvovel.Infra.Log;
using PlayerLogic.Interfaces.WebPlayer;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace PlayerLogic.WebPlayer.WebSelectors
{
    public static class SimilarHierarchyRescue
    {
        /// <summary>
        /// Walks from the element up through its element ancestors, counting earlier siblings with
        /// the same tag to get a 1-based index, and builds a path such as /html[1]/body[1]/div[2].
        /// The path is stored on the window object rather than returned, so it is read back with a
        /// separate call.
        /// </summary>
        private const string ComputeXPathScript =
            "\r\nvar el = arguments[0];\r\nvar path = '';\r\nwhile (el && el.nodeType === 1) {\r\n    var idx = 1;\r\n    var sib = el.previousElementSibling;\r\n    while (sib) { if (sib.tagName === el.tagName) idx++; sib = sib.previousElementSibling; }\r\n    path = '/' + el.tagName.toLowerCase() + '[' + idx + ']' + path;\r\n    el = el.parentElement;\r\n}\r\nwindow.__cyvovelXpath = path;";

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public static IElementWrapper Find(WebSelector selector, IWebAutomationIntegrator integrator)
        {
            try
            {
                string text = FoundElementRules.ExtractQuotedText(selector.Value ?? string.Empty);
                if (string.IsNullOrEmpty(text))
                {
                    return null;
                }

                IReadOnlyList<IElementWrapper> candidates = integrator.FindElementsByXPath(
                    "//*[normalize-space(string())=" + ToXPathLiteral(text) + "]");
                if (candidates == null || candidates.Count == 0)
                {
                    return null;
                }

                string[] recordedSegments = SegmentsWithoutTextPredicates(selector.Value);
                IElementWrapper matched = null;
                foreach (IElementWrapper candidate in candidates)
                {
                    if (!IsOneIndexAway(candidate, recordedSegments, integrator))
                    {
                        continue;
                    }

                    if (matched != null)
                    {
                        // more than one candidate is one index away - ambiguous, do not rescue
                        return null;
                    }

                    matched = candidate;
                }

                return matched;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, LogCyvovelContext.Player, "ConvertedFromPlayer2: error in the similar-hierarchy rescue");
                return null;
            }
        }

        private static bool IsOneIndexAway(IElementWrapper candidate, string[] recordedSegments, IWebAutomationIntegrator integrator)
        {
            try
            {
                integrator.ExecuteJS(ComputeXPathScript, candidate);
                string actualXPath = integrator.ExecuteAndReturnJS("return window.__cyvovelXpath;") as string;
                if (string.IsNullOrEmpty(actualXPath))
                {
                    return false;
                }

                // The leading slash is trimmed so the first segment is not empty, which matches
                // how the recorded segments are split.
                string[] actualSegments = actualXPath.TrimStart('/').Split('/');
                if (actualSegments.Length != recordedSegments.Length)
                {
                    return false;
                }

                int differences = 0;
                for (int i = 0; i < recordedSegments.Length; i++)
                {
                    if (recordedSegments[i] == actualSegments[i])
                    {
                        continue;
                    }

                    // For example, div[2] against div[3] counts as one difference, but div against
                    // div[1], or span[2] against div[2], rejects the candidate.
                    Match recordedMatch = Regex.Match(recordedSegments[i], @"^(.+)\[(\d+)\]$");
                    Match actualMatch = Regex.Match(actualSegments[i], @"^(.+)\[(\d+)\]$");
                    bool sameTagDifferentIndex =
                        recordedMatch.Success &&
                        actualMatch.Success &&
                        recordedMatch.Groups[1].Value == actualMatch.Groups[1].Value &&
                        recordedMatch.Groups[2].Value != actualMatch.Groups[2].Value;
                    if (!sameTagDifferentIndex)
                    {
                        return false;
                    }

                    differences++;
                }

                // An identical path (zero differences) is not treated as a rescue.
                return differences == 1;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, LogCyvovelContext.Player, "ConvertedFromPlayer2: failed to compute XPath for candidate element");
                return false;
            }
        }

        private static string[] SegmentsWithoutTextPredicates(string xpath)
        {
            // Drops an and-clause that mentions text() but keeps the rest of the predicate, so
            // [@id='a' and text()='x'] becomes [@id='a']. The next line then removes any predicate
            // that still contains text().
            string normalized = Regex.Replace(xpath ?? string.Empty, @"\s+and\s+[^\]]*text\(\)[^\]]*", "");
            normalized = Regex.Replace(normalized, @"\[[^\]]*text\(\)[^\]]*\]", "");
            return normalized.TrimStart('/').Split('/');
        }

        private static string ToXPathLiteral(string value)
        {
            if (!value.Contains("'"))
            {
                return "'" + value + "'";
            }

            if (!value.Contains("\""))
            {
                return "\"" + value + "\"";
            }

            // For It's "x", the result is concat('It', "'", 's "x"'), because no single quote
            // style can wrap a value that contains both kinds of quote.
            return "concat('" + value.Replace("'", "', \"'\", '") + "')";
        }
    }
}
