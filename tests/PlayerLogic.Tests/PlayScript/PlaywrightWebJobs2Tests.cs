/*
 * Plays single web jobs against one served HTML page in the shared browser of the web job classes,
 * comparing the lines the player prints. Each test builds a script of JSON instructions with
 * helpers imported from CommandJobScripts and PlaywrightWebJobsTests, and Navigate supplies the
 * opening step, which prints "1 Success". The page reports what happens in it by fetching
 * /hit?what, and site.Saw waits for those requests, so effects that print nothing can still be
 * checked. Parameters captured by one step are written as {Name} in later steps, and values that
 * scripts write to cyvovelVars come back as script variables.
 */
using System.Text.RegularExpressions;
using Cyvovel.Infra.Data.Enums;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using PlayerLogic.Interfaces;
using PlayerLogic.Interfaces.WebPlayer;
using TelraVan.Player.PlayableScript;
using Xunit;
using static PlayerLogic.Tests.PlayScript.CommandJobScripts;
using static PlayerLogic.Tests.PlayScript.PlaywrightWebJobsTests;

namespace PlayerLogic.Tests.PlayScript;

/// <summary>
/// Capture, verify, cookie, tab, script, screenshot, system message, table, highlight, frame and C# web
/// jobs played from script files through PlayScript's composition, in the browser of the web job classes.
/// </summary>
[Collection(PlaywrightSite.Collection)]
public class PlaywrightWebJobs2Tests(PlaywrightSite site)
{
    /// <summary>
    /// hit reports an event to the server. The open shadow root on #host holds a button that plain
    /// document queries cannot reach. The MutationObserver reports every attribute change on #lamp
    /// as lamp= followed by its cyvovelAttribute, which is how the highlight test sees the mark.
    /// </summary>
    private const string Page = """
        <!DOCTYPE html><html><head><title>Jobs2</title><script>function hit(what) { fetch('/hit?' + what); }</script></head><body>
        <h1 id="heading" title="Home">Welcome</h1>
        <span id="code">4711</span>
        <input id="target" onkeydown="if (event.key === 'Enter') hit('typed=' + this.value)">
        <a id="open" href="/second" target="_blank">Open</a>
        <div role="alert" class="message success"><span>Order 12345 saved</span></div>
        <table id="fruits"><thead><tr><th>Fruit</th><th>Price</th></tr></thead>
        <tbody><tr><td>Apple</td><td>1.20</td></tr><tr><td>Pear</td><td>2.00</td></tr><tr><td>Plum</td><td>0.80</td></tr></tbody></table>
        <button id="lamp">Lamp</button>
        <iframe id="inner" src="/inner"></iframe><iframe id="blank"></iframe>
        <div id="host"></div>
        <script>
        document.getElementById('host').attachShadow({ mode: 'open' }).innerHTML = '<button id="shadowed" onclick="hit(\'shadowed\')">In shadow</button>';
        new MutationObserver(() => hit('lamp=' + document.getElementById('lamp').getAttribute('cyvovelAttribute')))
            .observe(document.getElementById('lamp'), { attributes: true });
        </script>
        </body></html>
        """;

    [Fact]
    public async Task CaptureAssignsTheElementsValueToAParameterThatTheNextInstructionTypes()
    {
        // The capture prints "Passed 4711" and stores it as Code. The PressKey step types its text
        // {input}, where input is set to {Code}, so the captured value is typed, and Enter then
        // makes the page report typed=4711.
        Assert.Equal(["1 Success", "2 Passed 4711", "3 Passed", "4 Passed"], await site.Play(Navigate(),
            Element("None", "#code", new { Kind = "WebCaptureElement", ParameterName = "Code" }),
            Element("PressKey", "#target", new { DomElementText = "{input}", Variables = Variables("input={Code}") }),
            Element("PressSimpleKey", "#target", new { SendKeys = "Enter" })));
        Assert.True(await site.Saw("typed=4711"));
    }

    /// <summary>
    /// The cases cover a matching attribute, a mismatching one, an attribute the heading lacks (it
    /// has no lang) and a CSS property, since an h1 computes display as block.
    /// </summary>
    [Theory]
    [InlineData("HTML", "title", "Home", "2 Success")]
    [InlineData("HTML", "title", "Away", "2 Failure The expression was evaluated as false.")]
    [InlineData("HTML", "lang", "en", "2 Failure 'lang' HTML attribute was not found on element")]
    [InlineData("CSS", "display", "block", "2 Success")]
    public async Task VerifyComparesAnAttributeOrCssPropertyOfTheElement(string type, string name, string value, string printed)
    {
        // The variables give the kind of value read (HTML attribute or CSS property), its name,
        // the expected value and the comparison operator. A missing attribute fails with its own
        // message instead of a false comparison.
        Assert.Equal(["1 Success", printed], await site.Play(Navigate(),
            Element("Verification", "#heading", new { SubType = "VERIFY", Variables = Variables($"type={type}", $"name={name}", $"value={value}", "operator==") })));
    }

    [Theory]
    [InlineData("Welcome", "3 Passed")]
    [InlineData("Goodbye", "3 Failed The expression was evaluated as false.")]
    public async Task VerifyTextCapturesTheElementsTextAndValidatesIt(string text, string printed)
    {
        // The capture stores the heading text as Heading. The ValidateCommand's Bool variable is
        // marked IsExpression, so {Heading} is filled in before evaluation. For example, "Welcome"
        // == "Goodbye" is false and the step prints Failed.
        Assert.Equal(["1 Success", "2 Passed Welcome", printed], await site.Play(Navigate(),
            Element("None", "#heading", new { Kind = "WebCaptureElement", ParameterName = "Heading" }),
            new JObject
            {
                ["Kind"] = "Command", ["CommandType"] = "ValidateCommand",
                ["Variables"] = new JArray(new JObject { ["Name"] = "Expression", ["Value"] = $"\"{{Heading}}\" == \"{text}\"", ["TypeAsEnum"] = "Bool", ["IsExpression"] = true })
            }));
    }

    [Fact]
    public async Task CookieIsAddedReadIntoAVariableAndDeleted()
    {
        // The steps are: create flavour=vanilla; Get it into the variable named by Value
        // (Flavour); print it (OK vanilla); delete it; verify it, which gives Blocked Cookie not
        // found; create it again; then verify with no name, which is blocked too.
        Assert.Equal(["1 Success", "2 Passed", "3 Passed", "4 OK vanilla", "5 Passed", "6 Blocked Cookie not found", "7 Passed", "8 Blocked Cookie not found"], await site.Play(Navigate(),
            WithoutElement("Cookie", "Name=flavour", "Value=vanilla", "Type=Create"),
            WithoutElement("Cookie", "Name=flavour", "Value=Flavour", "Type=Get"),
            Evaluate("Flavour"),
            WithoutElement("Cookie", "Name=flavour", "Type=Delete"),
            WithoutElement("Cookie", "Name=flavour", "Type=Verify"),
            WithoutElement("Cookie", "Name=flavour", "Value=vanilla", "Type=Create"),
            // A step without a name checks no cookie left from the one before.
            WithoutElement("Cookie", "Type=Verify")));
    }

    [Fact]
    public async Task SwitchToATabByTitleCaptureItsTitleAndCloseItByTitle()
    {
        // Served before the script runs, so the tab opened by the link's target=_blank loads a
        // page titled Second.
        site.Serve("/second", "<!DOCTYPE html><html><head><title>Second</title></head><body>Second</body></html>");
        // After Second is closed, the title captured again is Jobs2, so later steps are back on
        // the first tab.
        Assert.Equal(["1 Success", "2 Passed", "3 OK", "4 Passed", "5 OK Second", "6 Success", "7 Passed", "8 OK Jobs2"], await site.Play(Navigate(),
            Element("MouseAction", "#open"),
            SwitchTab("Second"),
            WithoutElement("CaptureTabTitle", "CaptureTabTitle=TabTitle"),
            Evaluate("TabTitle"),
            CloseTabByTitle("Second"),
            WithoutElement("CaptureTabTitle", "CaptureTabTitle=TabTitle"),
            Evaluate("TabTitle")));
    }

    [Fact]
    public async Task JavaScriptReadsAndSetsTheScriptsVariables()
    {
        // CyvovelVariables hands Count and Doubled to the page script as cyvovelVars. The value
        // the script writes to Doubled becomes the script variable that Evaluate prints as 4 (2 *
        // 2).
        Assert.Equal(["1 Success", "2 Passed", "3 OK 4"], await site.Play(Navigate(),
            new JObject
            {
                ["Kind"] = "Web", ["IsExecuteScript"] = true, ["SubType"] = "WEB_EXECUTE_JAVASCRIPT", ["TimeoutSeconds"] = 5,
                ["Variables"] = Variables("JSScript=cyvovelVars.Doubled = cyvovelVars.Count * 2; hit('doubled=' + cyvovelVars.Doubled);"),
                ["CyvovelVariables"] = new JObject { ["Count"] = "2", ["Doubled"] = "" }
            },
            Evaluate("Doubled")));
        // The hit shows the JavaScript really ran in the page.
        Assert.True(await site.Saw("doubled=4"));
    }

    [Fact]
    public async Task TakeScreenshotWaitsItsSecondsAndCapturesThePage()
    {
        // A delay that is not a whole number fails its step with Error, yet the script goes on to
        // the next screenshot.
        var lines = await site.Play(Navigate(), WithoutElement("TakeScreenshot", "Seconds=soon"), WithoutElement("TakeScreenshot", "Seconds=1"));
        Assert.Equal(["1 Success", "2 Error TakeScreenshot delay must be a whole number of seconds"], lines[..2]);
        // The third line ends with the saved file's path under Screenshots/Playback. The regex
        // extracts it, and AssertPng checks the file's bytes.
        var saved = Regex.Match(lines[2], @"^3 Success Screenshot: (.+/Screenshots/Playback/.+\.png)$").Groups[1].Value;
        AssertPng(Convert.ToBase64String(File.ReadAllBytes(saved)));
    }

    /// <summary>
    /// The page shows "Order 12345 saved". With Success the step prints RanSuccessfuly and
    /// SuccessNumber holds 12345, the page's number rather than the 99999 in the variable. With
    /// Error the step errors and ErrorNumber is never set, so the evaluated text keeps
    /// {ErrorNumber} as written.
    /// </summary>
    [Theory]
    [InlineData("Success", "2 RanSuccessfuly|3 OK 12345")]
    [InlineData("Error", "2 Error Error playing Web System Message|3 OK {ErrorNumber}")]
    public async Task SystemMessageOfTheRulesFileIsCheckedAndItsNumberAssigned(string messageType, string printed)
    {
        var lines = await site.Play(Navigate(),
            new JObject
            {
                ["Kind"] = "WebSystemMessage", ["Application"] = "Web", ["MessageType"] = messageType, ["ParameterName"] = messageType + "Number",
                ["TimeoutSeconds"] = 5, ["Variables"] = Variables("Message=Order 99999 saved")
            },
            Evaluate($"\"{{{messageType}Number}}\""));
        Assert.Equal("1 Success|" + printed, string.Join("|", lines));
    }

    [Theory]
    [InlineData("ByKeyColumn", 0, "2 Passed 2.00")]
    [InlineData("ByRowNumber", 3, "2 Passed 0.80")]
    public async Task TableCellIsFoundByItsKeyColumnOrRowNumber(string strategy, int rowNumber, string printed)
    {
        // ByKeyColumn uses the id cell Pear to pick row 2, which prints 2.00. ByRowNumber 3 picks
        // the third row, Plum, which prints 0.80. Either way the selected Price cell is read from
        // the page, so the recorded 9.99 never prints. The {index}, {offset} and
        // {idRowRecordedValue} placeholders in the row XPath are left for the player to fill.
        Assert.Equal(["1 Success", printed], await site.Play(Navigate(), Element("None", "#fruits", new
        {
            Kind = "WebCaptureElement", RuleId = "HtmlTable",
            TableData = new
            {
                PlayerHeaderXpath = ".//thead/tr/th", PlayerRowIdColumnXpath = ".//tbody/tr[normalize-space(td[{index}+{offset}])='{idRowRecordedValue}']",
                LastRowXpath = ".//tbody/tr[last()]", GetCellsInARow = "./td", MaxStaleAttempts = 1, ScrollNumber = 1, CheckDataFrequencyOnScrolling = 1,
                FindRowStrategy = strategy, FindRowNumber = rowNumber
            },
            TableRowData = new[] { new { Header = "Fruit", Value = "Pear", IsIdCell = true, IsSelected = false }, new { Header = "Price", Value = "9.99", IsIdCell = false, IsSelected = true } }
        })));
    }

    [Fact]
    public async Task HighlightByLocatorsMarksTheElementOfTheFirstLocatorThatFindsIt()
    {
        // The highlight call needs a page already open in the browser, so a script with only the
        // navigate step runs first.
        await site.Play(Navigate());
        // The pipe separates three locators. #missing finds nothing and #lamp is found. Only two
        // statuses are expected, so #heading, after the one that found the element, is not tried.
        var instruction = Element("MouseAction", "#missing | #lamp | #heading", new { EmbeddedDocumentsList = Array.Empty<object>() }).ToObject<PlayableScriptWebInstruction>();
        var result = await site.Services.GetRequiredService<IWebPlayer>().HighlightElementsByLocators(instruction, CancellationToken.None);
        Assert.Equal([FindElementResultStatus.NotFound, FindElementResultStatus.Found], result.LocatorRunStatuses.Values);
        // The lamp's MutationObserver reports the attribute value the highlight set.
        Assert.True(await site.Saw("lamp=highlight"));
    }

    /// <summary>A frame's recorded CSS that matches several frames gives way to its recorded XPath.</summary>
    [Theory]
    [InlineData("#inner", "//iframe[@id='inner']")]
    [InlineData("iframe", "/html/body/iframe[1]")]
    public async Task ElementsInsideAnIframeAndAShadowRootAreFoundThroughTheirDocuments(string frameCss, string frameXPath)
    {
        // The inner document has no hit function, so its button fetches /hit?framed itself.
        site.Serve("/inner", "<button id='framed' onclick=\"fetch('/hit?framed')\">In frame</button>");
        // EmbeddedDocumentsList gives the documents on the way to the element: the frame for
        // #framed and the shadow host for #shadowed, each with a CSS value and an XPath. With the
        // CSS "iframe", which matches both frames, the XPath picks the first one.
        Assert.Equal(["1 Success", "2 Passed", "3 Passed"], await site.Play(Navigate(),
            Element("MouseAction", "#framed", new { EmbeddedDocumentsList = new[] { new { Type = "iframe", Value = frameCss, XPath = frameXPath } } }),
            Element("MouseAction", "//button[@id='shadowed']", new { EmbeddedDocumentsList = new[] { new { Type = "shadowDom", Value = "#host", XPath = "//div[@id='host']" } } })));
        // Both clicks must arrive, one from the frame and one from the shadow root.
        Assert.True(await site.Saw("framed", "shadowed"));
    }

    [Theory]
    [InlineData("CyvovelVars.Title = await Page.TitleAsync();", "2 Success|3 Passed")]
    [InlineData("await Page.Locator(\"#gone\").ClickAsync(new() { Timeout = 500 });", "2 Error Failed to execute Playwright code: Timeout 500ms exceeded.|3 Passed")]
    public async Task PlaywrightCodeRunsAgainstThePageAndSetsTheScriptsVariables(string code, string printed)
    {
        // The code runs with Page and CyvovelVars available. In the failing case the 500 ms click
        // timeout makes the step error quickly with Playwright's timeout message.
        var step = WithoutElement("PlaywrightCode", "Code=" + code);
        // Title starts as none, so the next step's hit shows whether the C# code changed it.
        step["CyvovelVariables"] = new JObject { ["Title"] = "none" };
        // The JavaScript step after it reads cyvovelVars.Title and passes even when the C# step
        // errored.
        var lines = await site.Play(Navigate(), step, new JObject
        {
            ["Kind"] = "Web", ["IsExecuteScript"] = true, ["SubType"] = "WEB_EXECUTE_JAVASCRIPT", ["TimeoutSeconds"] = 5,
            ["Variables"] = Variables("JSScript=hit('title=' + cyvovelVars.Title);")
        });
        Assert.Equal("1 Success|" + printed, string.Join("|", lines));
        // title=Jobs2 arrives when the code set the variable from the page title. After the
        // timeout the variable keeps none.
        Assert.True(await site.Saw(code.Contains("Title") ? "title=Jobs2" : "title=none"));
    }

    [Fact]
    public async Task AVariableWithAnApostropheReachesTheNextScriptsWhole()
    {
        // The value contains an apostrophe. The first script checks it arrives whole and appends
        // another, and the second checks that it's' reached it unchanged.
        var step = WithoutElement("PlaywrightCode", "Code=CyvovelVars.Title = \"it's\";");
        step["CyvovelVariables"] = new JObject { ["Title"] = "none" };
        Assert.Equal(["1 Success", "2 Success", "3 Passed", "4 Passed"], await site.Play(Navigate(), step,
            SeleniumWebJobsTests.Script("hit('title=' + (cyvovelVars.Title == \"it's\")); cyvovelVars.Title += \"'\";"),
            SeleniumWebJobsTests.Script("hit('again=' + (cyvovelVars.Title == \"it's'\"));")));
        // Both comparisons must report true.
        Assert.True(await site.Saw("title=true", "again=true"));
    }

    /// <summary>
    /// Serves the page at /jobs2 and returns the navigate step to its address.
    /// </summary>
    private JObject Navigate() => NavigateTo(site.Serve("/jobs2", Page));
}
