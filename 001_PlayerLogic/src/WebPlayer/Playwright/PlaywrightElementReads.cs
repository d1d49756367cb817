using System.Collections.Generic;
using System.Linq;
using Microsoft.Playwright;

namespace PlayerLogic.WebPlayer.Playwright;

/// <summary>
///     Turns one located element into the attribute, property and text reads the rules resolver performs, and
///     enumerates a match set by position with <c>nth</c>.
/// </summary>
internal static class PlaywrightElementReads
{
    /// <summary>
    /// Markup attribute first, then the primitive property: an object or function property reads as
    /// null, and a false boolean reads as null rather than "false", so a cleared checkbox looks
    /// like a missing attribute.
    /// </summary>
    private const string GetAttributeScript = """
        (el, n) => {
            const attr = el.getAttribute ? el.getAttribute(n) : null;
            if (attr !== null && attr !== undefined) return attr;
            const prop = el[n];
            if (prop === undefined || prop === null) return null;
            if (typeof prop === 'object' || typeof prop === 'function') return null;
            if (typeof prop === 'boolean') return prop ? 'true' : null;
            return String(prop);
        }
        """;

    /// <summary>Reads the raw DOM property of the given name, primitive values only.</summary>
    private const string GetDomPropertyScript = """
        (el, n) => {
            const v = el[n];
            if (v === undefined || v === null) return null;
            if (typeof v === 'object' || typeof v === 'function') return null;
            return String(v);
        }
        """;

    /// <summary>
    ///     The attribute by the Selenium <c>getAttribute</c> rules — the markup attribute when there is one,
    ///     otherwise the primitive DOM property of the same name, a <c>true</c> boolean reading as "true".
    /// </summary>
    internal static string GetAttribute(ILocator locator, string name) =>
        locator.EvaluateAsync<string>(GetAttributeScript, name).GetAwaiter().GetResult();

    /// <summary>
    ///     The raw DOM property by the Selenium <c>getDomProperty</c> rules: null when missing or not a primitive value.
    /// </summary>
    internal static string GetDomProperty(ILocator locator, string name) =>
        locator.EvaluateAsync<string>(GetDomPropertyScript, name).GetAwaiter().GetResult();

    /// <summary>The element's tag name in lower case, matching the Selenium <c>TagName</c> reads the CheckTagName rule compares.</summary>
    internal static string TagName(ILocator locator) =>
        locator.EvaluateAsync<string>("el => el.tagName ? el.tagName.toLowerCase() : ''").GetAwaiter().GetResult() ?? string.Empty;

    /// <summary>The element's rendered text, the Selenium <c>Text</c> rules' read.</summary>
    internal static string Text(ILocator locator) =>
        locator.InnerTextAsync().GetAwaiter().GetResult() ?? string.Empty;

    /// <summary>
    ///     The JavaScript <c>innerText</c> of the element, read directly from the DOM property.
    /// </summary>
    internal static string InnerTextByJs(ILocator locator) =>
        locator.EvaluateAsync<string>("el => el.innerText").GetAwaiter().GetResult() ?? string.Empty;

    /// <summary>The elements the descendant XPath matches beneath <paramref name="locator" />, each pinned by position.</summary>
    internal static IReadOnlyList<ILocator> Descendants(ILocator locator, string xpath) =>
        Matches(locator.Locator("xpath=" + xpath));

    /// <summary>
    ///     Every element the selector matches: the match count is read once and each element is then resolved from
    ///     its own position with <c>nth</c>.
    /// </summary>
    internal static IReadOnlyList<ILocator> Matches(ILocator locator)
    {
        // The count is read once, so an element added after this call is not listed, and one
        // removed leaves a position that no longer matches.
        var count = locator.CountAsync().GetAwaiter().GetResult();

        // Each Nth locator is resolved lazily by position, so a reordered match set can shift
        // which element a given entry points at; a count of zero gives an empty list.
        return Enumerable.Range(0, count).Select(locator.Nth).ToList();
    }
}
