using HtmlAgilityPack;

namespace CyvovelAI.Models.DomBasedRequests;

/// <summary>
/// Frame and shadow-root healing: prepares candidate elements before they are sent to the AI.
/// </summary>
public static class AiHealIframeShadowDomNotFoundRequest
{
    private const int MaxHtmlLength = 1000;

    private static readonly HashSet<string> KeptAttributes = new(StringComparer.OrdinalIgnoreCase)
    {
        "id", "name", "class", "type", "role", "title", "placeholder", "value", "href", "alt", "for",
        "aria-label", "aria-labelledby", "data-testid"
    };

    /// <summary>
    /// Drops scripts, styles, SVG and comments and every attribute that does not identify the
    /// element, and cuts the result to 1000 characters.
    /// </summary>
    public static string MinimizeHtmlForElement(string outerHtml)
    {
        if (string.IsNullOrEmpty(outerHtml))
        {
            return string.Empty;
        }

        var doc = new HtmlDocument();
        doc.LoadHtml(outerHtml);
        var removed = doc.DocumentNode.Descendants()
            .Where(n => n.NodeType == HtmlNodeType.Comment || n.Name is "script" or "style" or "svg")
            .ToList();
        foreach (var node in removed)
        {
            node.Remove();
        }
        foreach (var element in doc.DocumentNode.Descendants().Where(n => n.NodeType == HtmlNodeType.Element))
        {
            foreach (var attribute in element.Attributes.Where(a => !KeptAttributes.Contains(a.Name)).ToList())
            {
                attribute.Remove();
            }
        }

        var html = doc.DocumentNode.OuterHtml.Trim();
        return html.Length > MaxHtmlLength ? html.Substring(0, MaxHtmlLength) : html;
    }
}
