/*
 * Runs the table player against a parsed HTML table instead of a browser. FindCell builds a table
 * step and creates a player through the factory with an engine that does nothing. It then asks the
 * player for the selected cell, while NodeHandle answers XPath queries from the parsed HTML. The
 * tests check which row each find strategy picks, that a missing rule still works and what
 * mismatch report comes back when no row matches. They also check that text is escaped into XPath
 * literals.
 */
using System.Xml.XPath;
using HtmlAgilityPack;
using PlayerLogic.WebPlayer.Selenium;
using PlayerLogic.WebPlayer.Tables;
using TelraVan.Player.PlayableScript;
using TelraVan.Utils;
using WebRecorder.Common.Context;
using Xunit;

namespace PlayerLogic.Tests.ScriptPlayer;

public class TableRowFindingTests
{
    /// <summary>
    /// In the three data rows, two share the first name and two share Oslo, so the strategies pick
    /// different rows; only the last row has both that name and Oslo.
    /// </summary>
    private const string Table =
        "<table id='people'><tr><th>Name</th><th>City</th></tr>" +
        "<tr><td>Ann</td><td>Rome</td></tr><tr><td>Bob</td><td>Oslo</td></tr><tr><td>Ann</td><td>Oslo</td></tr></table>";

    [Theory]
    [InlineData(FindRowStrategy.ByMatchingValues, "AnnOslo")]
    [InlineData(FindRowStrategy.ByKeyColumn, "AnnRome")]
    [InlineData(FindRowStrategy.ByRowNumber, "BobOslo")]
    public async Task FindsTheSelectedCellOfTheRowTheStrategyPicks(FindRowStrategy strategy, string expectedRow)
    {
        var (cells, mismatches, isRecordedRow, _) = await FindCell(strategy, "Ann");

        Assert.True(isRecordedRow);
        var cell = Assert.IsType<NodeHandle>(Assert.Single(cells));
        Assert.Equal("td", cell.TagName);
        // Matching values picks the row equal to both recorded cells (the third), key column picks
        // the first row with the key name, and row number picks the second. InnerText joins the
        // cells with no space.
        Assert.Equal(expectedRow, cell.Node.ParentNode.InnerText);
        Assert.Null(mismatches);
    }

    [Fact]
    public async Task FindsTheRowWhenTheStepHasNoRule()
    {
        // The rule id has no entry in the rules dictionary, yet the row is still found by matching
        // values.
        var (cells, _, isRecordedRow, _) = await FindCell(FindRowStrategy.ByMatchingValues, "Ann", "unknown-rule");

        Assert.True(isRecordedRow);
        Assert.Equal("AnnOslo", Assert.IsType<NodeHandle>(Assert.Single(cells)).Node.ParentNode.InnerText);
    }

    [Fact]
    public async Task ReportsTheMismatchedColumnsWhenNoRowMatches()
    {
        var (cells, mismatches, isRecordedRow, _) = await FindCell(FindRowStrategy.ByMatchingValues, "Cy");

        Assert.False(isRecordedRow);
        Assert.Empty(cells);
        // Rows are looked up by the selected value Oslo, so both Oslo rows are candidates. Neither
        // has the name Cy, so each is reported under its own key, 1 or 2, with the recorded and
        // the current Name.
        Assert.Equal(new[] { "1", "2" }, mismatches.Keys.OrderBy(k => k));
        Assert.Equal(new[] { "Bob", "Ann" }, mismatches.OrderBy(m => m.Key).Select(m => m.Value["Name"].CurrentValue));
        Assert.All(mismatches.Values, row => Assert.Equal("Cy", row["Name"].RecordedValue));
    }

    [Theory]
    [InlineData("Oslo")]
    [InlineData("O'Neil")]
    [InlineData("'quoted'")]
    [InlineData("a 'b' \"c\"")]
    public void EscapedTextIsAnXPathLiteralOfTheValue(string text)
    {
        var literal = ListsAndTablesPlayer.EscapeXPathText(text);

        var evaluated = new XPathDocument(new StringReader("<r/>")).CreateNavigator().Evaluate("string(" + literal + ")");
        // Single quotes at both ends are trimmed from the expectation, so a value wrapped in them
        // evaluates without them; quotes of either kind inside the text survive.
        Assert.Equal(text.Trim('\''), evaluated);
    }

    /// <summary>
    /// The recorded row is Name = name (the key cell) and City = Oslo (the selected cell); rows are found by
    /// the selected value, except by row number, which takes the second row.
    /// </summary>
    private static Task<(List<ITableElementHandle>, Dictionary<string, Dictionary<string, ColumnMismatchInfo>>, bool, bool)> FindCell(FindRowStrategy strategy, string name, string ruleId = "rule")
    {
        // FindRowNumber 2 counts data rows only, since the row-number strategy returns the second
        // data row rather than the header.
        var tableData = new TableData
        {
            FindRowStrategy = strategy,
            FindRowNumber = 2,
            PlayerHeaderXpath = ".//th",
            PlayerRowXpath = ".//tr[td='{selectedValue}']",
            LastRowXpath = ".//tr[td][last()]",
            TableRowXpath = ".//tr[td]",
            GetCellsInARow = "./td",
            ShouldReturnFirstRow = true
        };
        var instruction = new PlayableScriptWebInstruction
        {
            Uid = "table-step",
            scriptBuilderVersion = "26.1.0",
            Variables = new(),
            TableData = tableData,
            TableRowData = new()
            {
                new CellData { Header = "Name", Value = name, IsEnabled = true, IsIdCell = true, IsSelected = strategy == FindRowStrategy.ByKeyColumn },
                new CellData { Header = "City", Value = "Oslo", IsEnabled = true, IsSelected = strategy != FindRowStrategy.ByKeyColumn }
            }
        };
        // Only 'rule' exists, with an empty TableData, so passing another ruleId exercises a
        // lookup miss.
        var rules = new Dictionary<string, RuleObject> { ["rule"] = new RuleObject { TableData = new TableData() } };
        var document = new HtmlDocument();
        document.LoadHtml(Table);
        var table = new NodeHandle(document.DocumentNode.SelectSingleNode("//table"));

        // The engine's own lookups return nothing, so the table handle passed in is the player's
        // only way to reach the table.
        var player = TablePlayerFactory.Create(tableData, new Engine(), null, instruction, rules, ruleId);
        return player.FindCellInTable(new List<ITableElementHandle> { table }, CancellationToken.None);
    }

    // A live element backed by a parsed node: XPaths are evaluated on the node, actions do nothing.
    private sealed class NodeHandle(HtmlNode node) : ITableElementHandle
    {
        public HtmlNode Node => node;
        public string TagName => node.Name;
        public string Text => node.InnerText;
        /// <summary>
        /// outerHTML is served from the node's markup; any other name is read as an attribute, null
        /// when absent.
        /// </summary>
        public string GetAttribute(string name) => name == "outerHTML" ? node.OuterHtml : node.GetAttributeValue(name, (string)null);
        public string GetDomAttribute(string name) => node.GetAttributeValue(name, (string)null);
        public string GetDomProperty(string name) => null;
        /// <summary>
        /// HtmlAgilityPack's SelectNodes returns null when nothing matches, so that case becomes an
        /// empty list.
        /// </summary>
        public IReadOnlyList<ITableElementHandle> FindElements(string xpath) =>
            (node.SelectNodes(xpath) ?? Enumerable.Empty<HtmlNode>()).Select(n => new NodeHandle(n)).ToList();
        public ITableElementHandle FindElement(string xpath) => FindElements(xpath).FirstOrDefault();
        public void Click() { }
        public void SendKeys(string text) { }
        public void PressKey(string key) { }
        public string GetInnerTextByJs() => node.InnerText;
        /// <summary>
        /// Handles are compared by their underlying node, because every query wraps nodes in new
        /// handles.
        /// </summary>
        public bool IsSameElementAs(ITableElementHandle other) => other is NodeHandle handle && handle.Node == node;
    }

    /// <summary>
    /// Engine with no page: lookups are empty, scrolling and scripts do nothing, every cell counts
    /// as in view and the horizontal scroll direction is always Left.
    /// </summary>
    private sealed class Engine : ITableEngine
    {
        public IReadOnlyList<ITableElementHandle> FindElementsById(string id) => new List<ITableElementHandle>();
        public IReadOnlyList<ITableElementHandle> FindElements(string xpath) => new List<ITableElementHandle>();
        public void ScrollByMouse(ITableElementHandle element, int scrollY, int scrollX = 0) { }
        public void ScrollByMouse(ITableElementHandle element) { }
        public void ExecuteJS(string script) { }
        public void ExecuteJS(string script, ITableElementHandle element) { }
        public ChromiumSeleniumIntegrator.ScrollDirection GetHorizontalScrollDirection(ITableElementHandle cell) => ChromiumSeleniumIntegrator.ScrollDirection.Left;
        public bool IsCellInWindow(ITableElementHandle cell) => true;
        public void SendTabToActiveElement() { }
    }
}
