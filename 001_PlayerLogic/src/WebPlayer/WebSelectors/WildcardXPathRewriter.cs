using Cyvovel.Infra.Text;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace PlayerLogic.WebPlayer.WebSelectors
{
    /// <summary>
    /// Turns a recorded EXACT-match XPath text comparison into a wildcard test for a typed
    /// wildcard pattern ('data*', '*des', '*Lt*'): the span BEFORE the first '*' becomes a
    /// PREFIX test, the span AFTER the last '*' a SUFFIX test (for equality comparisons),
    /// and the spans in between SUBSTRING tests. Every comparison of the placeholder
    /// literal is rewritten. Rendering functions around the literal (normalize-space,
    /// case folding translate) are taken into account.
    /// </summary>
    public static class WildcardXPathRewriter
    {
        private const string Upper = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        private const string Lower = "abcdefghijklmnopqrstuvwxyz";

        /// <summary>Upper bound of rewritten occurrences; beyond it the exact match is kept.</summary>
        private const int MaxOccurrences = 32;

        /// <summary>
        /// Rewrites every recorded-literal comparison in <paramref name="xpath"/>; null
        /// = nothing to do (no wildcard) or the xpath is not of a supported shape - the
        /// caller then keeps its exact match.
        /// </summary>
        public static string TryRewrite(string xpath, string placeholder, string pattern)
        {
            if (string.IsNullOrEmpty(xpath) || string.IsNullOrEmpty(placeholder))
            {
                return null;
            }

            var wildcardMatcher = WildcardMatcher.Create(pattern);
            if (!wildcardMatcher.HasWildcard)
            {
                return null;
            }

            var segments = wildcardMatcher.Segments;
            var rewritten = xpath;
            int searchFrom = 0;
            // The loop stops after MaxOccurrences rewrites; an XPath with more placeholders
            // returns null and keeps its exact match.
            for (int pass = 0; pass < MaxOccurrences; pass++)
            {
                int index = rewritten.IndexOf(placeholder, searchFrom, StringComparison.Ordinal);
                if (index < 0)
                {
                    return rewritten;
                }

                var next = RewriteComparisonAt(rewritten, index, placeholder, segments);
                if (next == null)
                {
                    // One comparison that cannot be rewritten makes the whole result null, so an
                    // XPath is never left half wildcard and half exact.
                    return null;
                }
                // The next search starts past the placeholder's closing quote, shifted by the change
                // in length: at the end of the inserted tests, or as many characters before it as
                // the functions around the literal took after the quote. A pattern segment that
                // holds the placeholder text stands in those tests and is not rewritten again.
                searchFrom = index + placeholder.Length + 1 + next.Length - rewritten.Length;
                rewritten = next;
            }
            return null;
        }

        private static string RewriteComparisonAt(
            string xpath, int index, string placeholder, IReadOnlyList<string> segments)
        {
            if (!TryGetQuotedLiteral(xpath, index, placeholder, out int start, out int end))
            {
                return null;
            }

            // The literal may be wrapped in normalize-space() and/or translate().
            bool normalize = false, caseFold = false;
            UnwrapLiteralFunctions(xpath, ref start, ref end, ref normalize, ref caseFold);

            // The character before the widened operand decides the form: '=' for an equality, ','
            // for the second argument of a function call.
            int op = SkipWhitespaceBackward(xpath, start - 1);
            if (op < 0)
            {
                return null;
            }

            // '!=', '<=' and '>=' end in '=' but are not equalities, so they are rejected.
            if (xpath[op] == '=' && !IsPartOfOtherOperator(xpath, op))
            {
                return RewriteEquality(xpath, op, end, segments, normalize, caseFold);
            }
            if (xpath[op] == ',')
            {
                return RewriteFunctionCall(xpath, op, end, segments, normalize, caseFold);
            }
            return null;
        }

        private static bool TryGetQuotedLiteral(
            string xpath, int index, string placeholder, out int start, out int end)
        {
            start = index - 1;
            // The span covers the quotes around the placeholder; the placeholder must be the whole
            // literal, with nothing beside it inside the quotes.
            end = index + placeholder.Length + 1;

            if (start < 0 || end > xpath.Length)
            {
                return false;
            }
            char quote = xpath[start];
            return (quote == '\'' || quote == '"') && xpath[end - 1] == quote;
        }

        /// <summary>
        /// Widens the operand span over enclosing normalize-space( ) and translate( , , )
        /// calls, in any order, recording which of them apply.
        /// </summary>
        private static void UnwrapLiteralFunctions(
            string xpath, ref int start, ref int end, ref bool normalize, ref bool caseFold)
        {
            while (true)
            {
                // open is the index just after the last non-space character before the operand, so
                // EndsWithAt checks the text that ends there.
                int open = SkipWhitespaceBackward(xpath, start - 1) + 1;
                if (EndsWithAt(xpath, open, "normalize-space("))
                {
                    int close = SkipWhitespaceForward(xpath, end);
                    if (close >= xpath.Length || xpath[close] != ')')
                    {
                        return;
                    }
                    start = open - "normalize-space(".Length;
                    end = close + 1;
                    normalize = true;
                    continue;
                }
                if (EndsWithAt(xpath, open, "translate("))
                {
                    var match = TranslateArgs.Match(xpath.Substring(end));
                    if (!match.Success)
                    {
                        return;
                    }
                    // Only exact A-Z to a-z arguments count as case folding; any other translate
                    // is widened over but leaves caseFold unchanged.
                    caseFold |= match.Groups["a"].Value == Upper && match.Groups["b"].Value == Lower;
                    start = open - "translate(".Length;
                    end = end + match.Length;
                    continue;
                }
                break;
            }
        }

        /// <summary>
        /// 'lhs = literal': the span from the left operand to the literal is replaced by
        /// the predicate, anchored at both ends.
        /// </summary>
        private static string RewriteEquality(
            string xpath, int equalsIndex, int operandEnd, IReadOnlyList<string> segments,
            bool normalize, bool caseFold)
        {
            int lhsEnd = SkipWhitespaceBackward(xpath, equalsIndex - 1);
            int lhsStart = ScanOperandBackward(xpath, lhsEnd);
            if (lhsStart < 0)
            {
                return null;
            }

            string lhs = xpath.Substring(lhsStart, lhsEnd - lhsStart + 1);
            string predicate = BuildPredicate(lhs, segments, true, true, normalize, caseFold);
            return Splice(xpath, lhsStart, operandEnd, predicate);
        }

        /// <summary>
        /// 'contains(lhs, literal)' / 'starts-with(lhs, literal)': the whole call is
        /// replaced by the predicate. Any other function keeps the exact match.
        /// </summary>
        private static string RewriteFunctionCall(
            string xpath, int commaIndex, int operandEnd, IReadOnlyList<string> segments,
            bool normalize, bool caseFold)
        {
            int lastEnd = SkipWhitespaceBackward(xpath, commaIndex - 1);
            int firstStart = ScanOperandBackward(xpath, lastEnd);
            // The first argument must follow '(' directly, so that the call name can be read back
            // from it.
            if (firstStart < 1 || xpath[firstStart - 1] != '(')
            {
                return null;
            }

            int openParen = firstStart - 1;
            int calleeStart = openParen;
            // Call names are read back over letters and '-', which covers "contains" and
            // "starts-with".
            while (calleeStart > 0 && (char.IsLetter(xpath[calleeStart - 1]) || xpath[calleeStart - 1] == '-'))
            {
                calleeStart--;
            }
            string callee = xpath.Substring(calleeStart, openParen - calleeStart);

            int closeParen = SkipWhitespaceForward(xpath, operandEnd);
            if (closeParen >= xpath.Length || xpath[closeParen] != ')')
            {
                return null;
            }

            bool anchorStart;
            if (callee == "contains")
            {
                // contains() has no anchor at either end: "*Lt*" style tests apply to any
                // position.
                anchorStart = false;
            }
            else if (callee == "starts-with")
            {
                anchorStart = true;
            }
            else
            {
                return null;
            }

            string lhs = xpath.Substring(firstStart, lastEnd - firstStart + 1);
            string predicate = BuildPredicate(lhs, segments, anchorStart, false, normalize, caseFold);
            return Splice(xpath, calleeStart, closeParen + 1, predicate);
        }

        /// <summary>
        /// Conjunction of one test per segment: 'starts-with' for an anchored start,
        /// 'substring(lhs, string-length(lhs) - n) =' for an anchored end and 'contains'
        /// for the rest, each applied to what is left after the previous segment.
        /// </summary>
        private static string BuildPredicate(
            string lhs, IReadOnlyList<string> segments, bool anchorStart, bool anchorEnd,
            bool normalize, bool caseFold)
        {
            string expression = lhs;
            caseFold |= LowersCase(lhs);
            // A left side that is already translated is not wrapped again; its case folding is
            // still applied to the segments.
            if (caseFold && !expression.Contains("translate(", StringComparison.Ordinal))
            {
                expression = $"translate({expression},'{Upper}','{Lower}')";
            }

            // A normalized left side means the segments must be normalized too, or a space in the
            // pattern would not match.
            normalize |= expression.StartsWith("normalize-space(", StringComparison.Ordinal);

            var pieces = PrepareSegments(segments, normalize, caseFold, anchorStart, anchorEnd);
            var conjuncts = new List<string>();
            string target = expression;

            for (int index = 0; index < pieces.Count; index++)
            {
                string piece = pieces[index];
                // Empty segments, such as the one before a leading '*', add no test and leave the
                // anchor unused.
                if (piece.Length == 0)
                {
                    continue;
                }

                string literal = Literal(piece);
                if (index == 0 && anchorStart)
                {
                    conjuncts.Add($"starts-with({target},{literal})");
                    // XPath substring is 1-based, so piece.Length + 1 starts just after the
                    // matched prefix; for "data*", substring(t,5).
                    target = $"substring({target},{piece.Length + 1})";
                }
                else if (index == pieces.Count - 1 && anchorEnd)
                {
                    // The last piece.Length characters of the target must equal the piece.
                    conjuncts.Add($"substring({target},string-length({target})-{piece.Length - 1})={literal}");
                }
                else
                {
                    conjuncts.Add($"contains({target},{literal})");
                    // Later segments are searched only after this match, which keeps the pattern
                    // order.
                    target = $"substring-after({target},{literal})";
                }
            }

            // A pattern made only of '*' gives no tests and matches any value.
            return conjuncts.Count > 0 ? string.Join(" and ", conjuncts) : "true()";
        }

        private static bool LowersCase(string operand)
        {
            return operand.Contains("translate(", StringComparison.Ordinal)
                   && operand.Contains(Upper, StringComparison.Ordinal)
                   && operand.Contains(Lower, StringComparison.Ordinal);
        }

        /// <summary>
        /// Applies the operand's rendering to the segments: whitespace runs collapse to one
        /// space when normalized, edges are trimmed only at the anchored ends, and the text
        /// is lowered when the operand is case folded.
        /// </summary>
        private static List<string> PrepareSegments(
            IReadOnlyList<string> segments, bool normalize, bool caseFold, bool anchorStart, bool anchorEnd)
        {
            var pieces = segments.Select(segment =>
            {
                var piece = normalize ? Regex.Replace(segment, @"\s+", " ") : segment;
                return caseFold ? piece.ToLowerInvariant() : piece;
            }).ToList();

            if (normalize && pieces.Count > 0)
            {
                if (anchorStart)
                {
                    pieces[0] = pieces[0].TrimStart();
                }
                if (anchorEnd)
                {
                    pieces[pieces.Count - 1] = pieces[pieces.Count - 1].TrimEnd();
                }
            }
            return pieces;
        }

        /// <summary>
        /// XPath 1.0 string literal. No escape syntax exists, so a value holding both
        /// quote characters can only be built with concat().
        /// </summary>
        private static string Literal(string text)
        {
            if (!text.Contains('\''))
            {
                return "'" + text + "'";
            }
            if (!text.Contains('"'))
            {
                return "\"" + text + "\"";
            }

            var pieces = text.Split('\'').Select(piece => "'" + piece + "'");
            // For "a'b\"c" the result is concat('a',"'",'b"c'): each single quote becomes a
            // double-quoted "'" between the pieces.
            return "concat(" + string.Join(",\"'\",", pieces) + ")";
        }

        /// <summary>
        /// Reads one operand BACKWARD from @p last (assumed non-whitespace): a quoted
        /// literal, an @attribute or a name(...) call - bracket/quote depth keeps the scan
        /// inside the operand; the returned index is the operand start.
        /// </summary>
        private static int ScanOperandBackward(string xpath, int last)
        {
            if (last < 0)
            {
                return -1;
            }

            int depth = 0;
            char? quote = null;
            int index = last;
            for (; index >= 0; index--)
            {
                char current = xpath[index];
                if (quote != null)
                {
                    if (current == quote)
                    {
                        quote = null;
                    }
                    continue;
                }
                if (current == '\'' || current == '"')
                {
                    quote = current;
                    continue;
                }
                if (current == ')' || current == ']')
                {
                    depth++;
                    continue;
                }
                if (current == '(' || current == '[')
                {
                    if (depth == 0)
                    {
                        break;
                    }
                    depth--;
                    continue;
                }
                // At depth zero, a space, comma or comparison sign ends the operand; the same
                // characters inside brackets or quotes do not.
                if (depth == 0 && (char.IsWhiteSpace(current)
                                   || current == ',' || current == '=' || current == '!'
                                   || current == '<' || current == '>' || current == '|'))
                {
                    break;
                }
            }

            // An unclosed quote or bracket, or an empty span, means the operand cannot be read,
            // and the caller keeps the exact match.
            if (quote != null || depth != 0 || index + 1 > last)
            {
                return -1;
            }
            return index + 1;
        }

        private static bool IsPartOfOtherOperator(string xpath, int equalsIndex)
        {
            return equalsIndex > 0 && (xpath[equalsIndex - 1] == '!'
                                       || xpath[equalsIndex - 1] == '<'
                                       || xpath[equalsIndex - 1] == '>');
        }

        private static bool EndsWithAt(string xpath, int end, string text)
        {
            return end >= text.Length && string.CompareOrdinal(xpath, end - text.Length, text, 0, text.Length) == 0;
        }

        private static int SkipWhitespaceBackward(string xpath, int index)
        {
            while (index >= 0 && char.IsWhiteSpace(xpath[index]))
            {
                index--;
            }
            return index;
        }

        private static int SkipWhitespaceForward(string xpath, int index)
        {
            while (index < xpath.Length && char.IsWhiteSpace(xpath[index]))
            {
                index++;
            }
            return index;
        }

        private static string Splice(string xpath, int start, int end, string predicate)
        {
            return new StringBuilder(xpath.Length + predicate.Length)
                .Append(xpath, 0, start)
                .Append('(')
                .Append(predicate)
                .Append(')')
                .Append(xpath, end, xpath.Length - end)
                .ToString();
        }

        /// <summary>
        /// Matches the rest of a translate( call after the first argument: two quoted strings and
        /// the closing parenthesis.
        /// </summary>
        private static readonly Regex TranslateArgs = new Regex(
            @"^\s*,\s*(?:'(?<a>[^']*)'|""(?<a>[^""]*)"")\s*,\s*(?:'(?<b>[^']*)'|""(?<b>[^""]*)"")\s*\)",
            RegexOptions.Compiled);
    }
}
