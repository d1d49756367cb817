using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TelraVan.WebRecorder.Model;

namespace PlayerLogic.WebPlayer.Playwright;

/// <summary>
///     Turns the embedded-document chain a recorded DOM data carries — the selectors of increasingly nested frames
///     and shadow roots — into addressable frame steps.
/// </summary>
public static class PlaywrightFrameChain
{
    /// <summary>The <see cref="DomData.Type" /> marking an entry as a shadow root rather than a frame document.</summary>
    public const string ShadowDomType = "shadowDom";

    /// <summary>The engine prefix carried by a recorded XPath — and by the XPath derived for a shadow root.</summary>
    private const string XPathEngine = "xpath=";

    // Matches the attribute filters of a selector, from the first opening bracket to the last closing one.
    private static readonly Regex AttributeFilter = new(@"\[.*\]", RegexOptions.Compiled);

    /// <summary>
    ///     Selectors naming the elements at a shadow root's top level.
    /// </summary>
    internal static readonly string[] ShadowRootTopLevelElements = ["css=:scope > *", "xpath=self::*[not(parent::*)]"];

    /// <summary>
    ///     Builds the chain from the ancestor of a recorded entry inwards.
    /// </summary>
    /// <param name="embeddedDocumentsList">The entry's ancestry as carried by the recorded data, top frame first.</param>
    /// <param name="ignoreAttributes">Whether to drop attribute filters from the selectors.</param>
    /// <returns>The addressable frames and shadow roots; empty when there is no ancestry to cross.</returns>
    public static IReadOnlyList<FrameStep> Build(IEnumerable<DomData> embeddedDocumentsList, bool ignoreAttributes = false)
    {
        // A missing ancestry means the element sits in the top document, so there is nothing to
        // cross.
        if (embeddedDocumentsList is null)
        {
            return [];
        }

        // Order is kept, top frame first, because each step is addressed inside the one before it;
        // null entries and steps with nothing to address are dropped rather than failing the
        // chain.
        return embeddedDocumentsList
            .Where(entry => entry is not null)
            .Select(entry => new FrameStep(
                entry.Id,
                Prepare(entry.Value, ignoreAttributes),
                UnescapeRecordedQuotes(entry.XPath ?? string.Empty),
                entry.Type == ShadowDomType))
            .Where(IsAddressable)
            .ToList();
    }

    /// <summary>Whether the step points at something a session can address: a frame by selector or XPath, a shadow root by selector.</summary>
    private static bool IsAddressable(FrameStep step) =>
        step.IsShadowRoot
            ? !string.IsNullOrWhiteSpace(step.CssSelector)
            : !string.IsNullOrWhiteSpace(step.CssSelector) || !string.IsNullOrWhiteSpace(step.XPath);

    /// <summary>
    ///     Drops attribute filters when asked to, keeping the original selector where the result would be empty or
    ///     the bare wildcard.
    /// </summary>
    private static string Prepare(string selector, bool ignoreAttributes)
    {
        // Recorded quotes are restored before filters are stripped, so the regex sees the real
        // selector text.
        var css = UnescapeRecordedQuotes(selector ?? string.Empty);
        // With attributes kept, the selector passes through apart from quote restoration.
        if (!ignoreAttributes)
        {
            return css;
        }

        // The pattern is greedy, so everything from the first opening bracket to the last closing
        // one goes: "div[a='1'] span[b]" becomes "div".
        var cleaned = AttributeFilter.Replace(css, string.Empty);
        // A selector made only of filters, such as "[id='x']" or "*[id='x']", would match every
        // element once stripped, so the original is returned.
        return cleaned is "" or "*" ? css : cleaned;
    }

    /// <summary>
    ///     Derives an XPath selector from the recorded XPath of a shadow root by dropping its engine prefix, prefixing
    ///     a leading single dot with another one and wrapping the expression in parentheses.
    /// </summary>
    /// <param name="selector">The recorder-provided XPath selector of the shadow root, with its <c>xpath=</c> prefix.</param>
    /// <returns>The derived selector, or null when the selector is not an XPath one or is empty.</returns>
    public static string XPathFromShadowRoot(string selector)
    {
        // The comparison is ordinal and case-sensitive, so "XPath=" is not treated as an XPath
        // selector.
        if (selector is null || !selector.StartsWith(XPathEngine, StringComparison.Ordinal))
        {
            return null;
        }

        // "xpath=  ./div " yields "./div".
        var xpath = selector[XPathEngine.Length..].Trim();
        // A bare prefix gives no expression to wrap.
        if (xpath.Length == 0)
        {
            return null;
        }

        // A single leading dot gains one more, so "./div" becomes "../div"; an expression already
        // starting with ".." is left as it is.
        if (xpath.StartsWith('.') && !xpath.StartsWith("..", StringComparison.Ordinal))
        {
            xpath = "." + xpath;
        }

        // The parentheses group the whole expression, so "./div" comes out as "xpath=(../div)".
        return XPathEngine + "(" + xpath + ")";
    }

    // \27 is the recorder's stand-in for a quote character.
    private static string UnescapeRecordedQuotes(string selector) => selector.Replace(@"\27", "'");

    /// <summary>One frame or shadow root on the way to a recorded element.</summary>
    public sealed record FrameStep(Guid Id, string CssSelector, string XPath, bool IsShadowRoot = false);
}
