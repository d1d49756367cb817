using HtmlAgilityPack;

namespace CyvovelAI.Models.DomBasedRequests;

/// <summary>
/// Table-cell healing: prepares a table's HTML before it is sent to the AI.
/// </summary>
public static class AiHealTableCellNotFoundRequest
{
    /// <summary>
    /// Keeps the header rows, the rows with a cell holding one of the values (ignoring case) and the
    /// rows matched by playerRowXpath inside the table; every other row is removed.
    /// </summary>
    public static string RemoveIrrelevantRows(string tableHtml, List<string> values, string playerRowXpath)
    {
        var doc = new HtmlDocument();
        doc.LoadHtml(tableHtml);
        var rows = doc.DocumentNode.SelectNodes("//tr");
        if (rows == null)
        {
            return tableHtml;
        }

        var playerRows = string.IsNullOrEmpty(playerRowXpath)
            ? new HashSet<HtmlNode>()
            : new HashSet<HtmlNode>(doc.DocumentNode.SelectNodes(playerRowXpath) ?? Enumerable.Empty<HtmlNode>());
        var searchValues = values.Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v.Trim()).ToList();

        foreach (var row in rows)
        {
            bool isHeader = row.Ancestors("thead").Any() || row.Elements("th").Any();
            bool holdsValue = row.Elements("td").Any(cell =>
            {
                var text = HtmlEntity.DeEntitize(cell.InnerText).Trim();
                return searchValues.Any(v => text.Contains(v, StringComparison.OrdinalIgnoreCase));
            });
            if (!isHeader && !holdsValue && !playerRows.Contains(row))
            {
                row.Remove();
            }
        }
        return doc.DocumentNode.OuterHtml;
    }
}
