using System.Collections.Concurrent;
using System.Net;
using System.Text;
using Cyvovel.Infra.Data.Enums;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using PlayerLogic.Interfaces;
using PlayerLogic.Interfaces.WebPlayer;
using PlayScript;
using TelraVan.Interfaces;
using TelraVan.Player.PlayableScript;
using Xunit;
using static PlayerLogic.Tests.PlayScript.CommandJobScripts;
using static PlayerLogic.Tests.PlayScript.PlaywrightWebJobsTests;

namespace PlayerLogic.Tests.PlayScript;

/// <summary>
/// Web jobs played from script files through PlayScript's composition on the Selenium engine: in
/// Debian's Chromium through chromedriver (Chrome, headless, the extension installed through BiDi) and
/// through the Edge stand-ins (the extension loaded from its folder), on pages served on 127.0.0.1.
/// </summary>
[Collection(SeleniumSite.Collection)]
public class SeleniumWebJobsTests(SeleniumSite site)
{
    private const string Page = """
        <!DOCTYPE html><html><head><title>Jobs</title><script>function hit(what) { fetch('/hit?' + what); }</script></head><body>
        <button id="go" onclick="hit('go')">Go</button>
        <input id="name" onkeydown="if (event.key === 'Enter') hit('typed=' + this.value)">
        <select id="color" onchange="hit('selected=' + this.value)"><option value="r">Red</option><option value="g">Green</option></select>
        <div id="hover" onmouseover="hit('hovered')">Hover</div>
        <div id="dbl" ondblclick="hit('doubled')">Double</div>
        <div id="src" draggable="true" ondragstart="event.dataTransfer.setData('text', 'src')">Drag</div>
        <div id="dst" style="height: 40px" ondragover="event.preventDefault()" ondrop="hit('dropped=' + event.dataTransfer.getData('text'))">Drop</div>
        <h1 id="heading" title="Home">Welcome</h1>
        <a id="open" href="/second" target="_blank">Open</a>
        <table id="fruits"><thead><tr><th>Fruit</th><th>Price</th></tr></thead>
        <tbody><tr><td>Apple</td><td>1.20</td></tr><tr><td>Pear</td><td>2.00</td></tr></tbody></table>
        <iframe id="inner" src="/inner"></iframe>
        <div id="host"></div>
        <script>document.getElementById('host').attachShadow({ mode: 'open' }).innerHTML = '<button id="shadowed" onclick="hit(\'shadowed\')">In shadow</button>';</script>
        </body></html>
        """;

    [Fact]
    public async Task NavigateClickByTheFirstSelectorThatFindsItAndAnElementNotOnThePage()
    {
        Assert.Equal(["1 Success", "2 Passed", "3 Failure Element could not be found", "4 Passed"], await site.Play("Chrome", Navigate(),
            Element("MouseAction", "#gone | //button[@id='go']"), Element("MouseAction", "#missing", new { TimeoutSeconds = 2 }), Element("Refresh", "body")));
        Assert.True(await site.Saw("/jobs", "go", "/jobs"));
    }

    [Fact]
    public async Task TypePressAKeySelectHoverDoubleClickAndDrag()
    {
        Assert.Equal(["1 Success", "2 Passed", "3 Passed", "4 Passed", "5 Passed", "6 Passed", "7 Passed", "8 Passed"], await site.Play("Chrome", Navigate(),
            Element("PressKey", "#name", new { SendKeys = "hello" }), Element("PressSimpleKey", "#name", new { SendKeys = "Enter" }),
            Element("Select", "#color", new { SelectedValue = "Green" }), Element("MouseHover", "#hover"), Element("DoubleClick", "#dbl"),
            Element("Drag", "#src"), Element("DragAndDrop", "#dst")));
        Assert.True(await site.Saw("typed=hello", "selected=g", "hovered", "doubled", "dropped=src"));
    }

    [Fact]
    public async Task CaptureVerifyCookiesAndJavaScriptWithTheirVariables()
    {
        Assert.Equal(["1 Success", "2 Passed Welcome", "3 Success", "4 Failure The expression was evaluated as false.", "5 Passed", "6 Passed",
            "7 Passed", "8 OK 'rye'", "9 Passed", "10 Blocked Cookie not found"], await site.Play("Chrome", Navigate(),
            Element("None", "#heading", new { Kind = "WebCaptureElement", ParameterName = "Heading" }),
            Element("Verification", "#heading", new { SubType = "VERIFY", Variables = Variables("type=HTML", "name=title", "value=Home", "operator==") }),
            Element("Verification", "#heading", new { SubType = "VERIFY", Variables = Variables("type=HTML", "name=title", "value=Away", "operator==") }),
            WithoutElement("Cookie", "Name=flavour", "Value=oat", "Type=Create"), WithoutElement("Cookie", "Name=flavour", "Value=Flavour", "Type=Get"),
            Script("hit('js=' + cyvovelVars.Flavour + '-{Heading}'); cyvovelVars.Flavour = 'rye';"), Evaluate("Flavour"),
            WithoutElement("Cookie", "Name=flavour", "Type=Delete"), WithoutElement("Cookie", "Name=flavour", "Type=Verify")));
        Assert.True(await site.Saw("js=oat-Welcome"));
    }

    [Fact]
    public async Task TabsFramesShadowRootsAndSeleniumCode()
    {
        Assert.Equal(["1 Success", "2 Passed", "3 OK", "4 Passed", "5 OK Second", "6 Success", "7 Passed", "8 Passed", "9 Success"], await site.Play("Chrome", Navigate(),
            Element("MouseAction", "#open"), SwitchTab("Second"), WithoutElement("CaptureTabTitle", "CaptureTabTitle=TabTitle"), Evaluate("TabTitle"),
            CloseTabByTitle("Second"),
            Element("MouseAction", "#framed", new { EmbeddedDocumentsList = new[] { new { Type = "iframe", Value = "#inner", XPath = "//iframe[@id='inner']" } } }),
            Element("MouseAction", "#shadowed", new { EmbeddedDocumentsList = new[] { new { Type = "shadowDom", Value = "#host", XPath = "//div[@id='host']" } } }),
            WithoutElement("SeleniumCode", "Code=Driver.FindElement(By.Id(\"go\")).Click();")));
        Assert.True(await site.Saw("/second", "framed", "shadowed", "go"));
    }

    /// <summary>Closing a tab that is not the active one leaves the driver on the tab that was active.</summary>
    [Fact]
    public async Task ClosingAnotherTabByTitleKeepsTheActiveTab()
    {
        Assert.Equal(["1 Success", "2 Passed", "3 Passed", "4 Success", "5 Passed"], await site.Play("Chrome", Navigate(),
            Element("MouseAction", "#open"), Element("MouseAction", "#open"), CloseTabByTitle("Second"), Element("MouseAction", "#go")));
        Assert.True(await site.Saw("go"));
    }

    [Fact]
    public async Task TableCellByKeyColumnScreenshotsAndHighlightByLocator()
    {
        var table = Element("None", "#fruits", new
        {
            Kind = "WebCaptureElement", RuleId = "HtmlTable",
            TableData = new
            {
                PlayerHeaderXpath = ".//thead/tr/th", PlayerRowIdColumnXpath = ".//tbody/tr[normalize-space(td[{index}+{offset}])='{idRowRecordedValue}']",
                LastRowXpath = ".//tbody/tr[last()]", GetCellsInARow = "./td", MaxStaleAttempts = 1, ScrollNumber = 1, CheckDataFrequencyOnScrolling = 1,
                FindRowStrategy = "ByKeyColumn"
            },
            TableRowData = new[] { new { Header = "Fruit", Value = "Pear", IsIdCell = true, IsSelected = false }, new { Header = "Price", Value = "9.99", IsIdCell = false, IsSelected = true } }
        });
        Assert.Equal(["1 Success", "2 Passed 2.00"], await site.Play("Chrome", [Navigate(), table], async services =>
        {
            var screenshot = (await services.GetRequiredService<IInstructionPlayer>().Play(Instruction(WithoutElement("TakeScreenshot", "Seconds=0")), CancellationToken.None)).ExecutionResult;
            Assert.Equal(InstructionRunStatus.Success, screenshot.Status);
            AssertPng(screenshot.Screenshot);
            AssertPng(await services.GetRequiredService<IChromeEventHandlerHelper>().GetScreenshotFromExtension());

            var highlight = await services.GetRequiredService<IWebPlayer>().HighlightElementsByLocators(
                Instruction(Element("MouseAction", "#missing | #heading", new { EmbeddedDocumentsList = Array.Empty<object>() })), CancellationToken.None);
            Assert.Equal([FindElementResultStatus.NotFound, FindElementResultStatus.Found], highlight.LocatorRunStatuses.Values);
            Assert.Equal("highlight 1.5px solid green", services.GetRequiredService<IChromeWebAutomationIntegrator>()
                .ExecuteAndReturnJS("var heading = document.getElementById('heading'); return heading.getAttribute('cyvovelAttribute') + ' ' + heading.style.border;"));
        }));
    }

    /// <summary>The jobs on the Edge path: EdgeSeleniumIntegrator through the msedgedriver and msedge stand-ins.</summary>
    [Fact]
    public async Task TheEdgePathPlaysTheJobsThroughItsStandIns()
    {
        Assert.Equal(["1 Success", "2 Passed", "3 Passed", "4 Passed", "5 Passed", "6 Passed Welcome", "7 Passed", "8 OK", "9 Success",
            "10 Passed", "11 Success", "12 Failure Element could not be found"], await site.Play("CDPEdge", Navigate(),
            Element("MouseAction", "#gone | //button[@id='go']"), Element("PressKey", "#name", new { SendKeys = "hello" }),
            Element("PressSimpleKey", "#name", new { SendKeys = "Enter" }), Element("Select", "#color", new { SelectedValue = "Green" }),
            Element("None", "#heading", new { Kind = "WebCaptureElement", ParameterName = "Heading" }),
            Element("MouseAction", "#open"), SwitchTab("Second"),
            CloseTabByTitle("Second"),
            Element("MouseAction", "#shadowed", new { EmbeddedDocumentsList = new[] { new { Type = "shadowDom", Value = "#host", XPath = "//div[@id='host']" } } }),
            WithoutElement("SeleniumCode", "Code=Driver.FindElement(By.Id(\"go\")).Click();"), Element("MouseAction", "#missing", new { TimeoutSeconds = 2 })));
        Assert.True(await site.Saw("go", "typed=hello", "selected=g", "shadowed", "go"));
    }

    /// <summary>A run cancelled while the Edge browser starts stops as cancelled, as on the Chrome path, and not as a browser error.</summary>
    [Fact]
    public async Task ACancelWhileTheEdgeBrowserStartsIsACancel()
    {
        await site.Play("CDPEdge", [Navigate()], services => Assert.ThrowsAsync<OperationCanceledException>(() =>
            services.GetRequiredService<IWebAutomationIntegratorsRepository>().GetChromeOrEdgeIntegrator(false, new CancellationToken(true))));
    }

    /// <summary>A step runs in the tab it was recorded in: a recording tab id stands for the driver's window of that tab.</summary>
    [Fact]
    public async Task EachStepRunsInTheTabItsRecordingTabIdNames()
    {
        Assert.Equal(["1 Success", "2 Passed", "3 Passed", "4 Passed"], await site.Play("Chrome", Navigate(new { RecordingTabId = 11 }),
            Element("MouseAction", "#open", new { RecordingTabId = 11 }),
            Element("MouseAction", "#there", new { RecordingTabId = 22, IsOpenInNewTab = true }),
            Element("MouseAction", "#go", new { RecordingTabId = 11 })));
        Assert.True(await site.Saw("there", "go"));
    }

    /// <summary>
    /// A page script that replaces native DOM members (here parentNode, as a synthetic shadow DOM
    /// polyfill does) makes chromedriver report the page's elements as stale; the driver then runs
    /// element commands with the native members restored.
    /// </summary>
    [Fact]
    public async Task APageThatReplacesNativeDomMembersIsStillPlayed()
    {
        const string polyfill = """
            <div id="wrap"><button id="go" onclick="fetch('/hit?polyfilled')">Go</button></div>
            <script>
            var wrap = document.getElementById('wrap'), root = document.createDocumentFragment(), parentNode = Object.getOwnPropertyDescriptor(Node.prototype, 'parentNode');
            root.host = wrap;
            Object.defineProperty(Node.prototype, 'parentNode', { configurable: true, get: function () { return parentNode.get.call(this) === wrap ? root : parentNode.get.call(this); } });
            </script>
            """;
        Assert.Equal(["1 Success", "2 Passed"], await site.Play("Chrome",
            NavigateTo(site.Serve("/polyfilled", polyfill)),
            Element("MouseAction", "#go")));
        Assert.True(await site.Saw("polyfilled"));
    }

    /// <summary>A location selector finds the element at its recorded place only when its tag and text match the recorded ones.</summary>
    [Theory]
    [InlineData("Spot", "2 Passed")]
    [InlineData("Elsewhere", "2 Failure")]
    public async Task ALocationSelectorFindsTheMatchingElementAtItsRecordedPlace(string recordedText, string printed)
    {
        const string spot = """<body style="margin: 0"><button id="spot" style="position: absolute; left: 100px; top: 80px; width: 120px; height: 40px" onclick="fetch('/hit?spot')">Spot</button></body>""";
        var location = new JObject
        {
            ["Type"] = "Location", ["MustBeRunWith"] = "NA",
            ["LocationData"] = JObject.FromObject(new { ElementX = 100, ElementY = 80, ElementWidth = 120, ElementHeight = 40, ScreenWidth = 1457, ScreenHeight = 980, BrowserZoomLevel = 1 })
        };
        var lines = await site.Play("Chrome",
            NavigateTo(site.Serve("/spot", spot)),
            new JObject
            {
                ["Kind"] = "Web", ["ActionType"] = "MouseAction", ["DomElementHtml"] = "<button>", ["DomElementTagName"] = "button", ["DomElementText"] = recordedText,
                ["TimeoutSeconds"] = 3, ["Selectors"] = new JArray(location)
            });
        Assert.Equal("1 Success", lines[0]);
        Assert.StartsWith(printed, lines[1]);
        Assert.Equal(recordedText == "Spot", site.Hits.Contains("spot"));
    }

    private JObject Navigate(object recorded = null)
    {
        site.Serve("/inner", "<button id='framed' onclick=\"fetch('/hit?framed')\">In frame</button>");
        site.Serve("/second", "<!DOCTYPE html><html><head><title>Second</title></head><body><button id='there' onclick=\"fetch('/hit?there')\">There</button></body></html>");
        var navigate = NavigateTo(site.Serve("/jobs", Page));
        navigate.Merge(JObject.FromObject(recorded ?? new { }));
        return navigate;
    }

    internal static JObject Script(string script) =>
        new() { ["Kind"] = "Web", ["IsExecuteScript"] = true, ["TimeoutSeconds"] = 5, ["Variables"] = Variables("JSScript=" + script) };
}

/// <summary>The Selenium job classes play one after another, apart from other classes: the player's extension port is one.</summary>
[CollectionDefinition(SeleniumSite.Collection, DisableParallelization = true)]
public class SeleniumCollection : ICollectionFixture<SeleniumSite>;

/// <summary>
/// The pages the Selenium jobs play on, served on 127.0.0.1 at a port the OS chose (every request is
/// recorded: a page's path, or for /hit?what the what), and the files the Selenium path reads to find
/// Debian's browser and drivers, written as the README says: the browser location override (Chromium,
/// chromedriver's folder) and the deployer's driver folders (chromedriver, the msedgedriver stand-in).
/// Each script plays with its own composition, as the program does, with seleniumsettings.json naming
/// the browser.
/// </summary>
public sealed class SeleniumSite : IDisposable
{
    public const string Collection = "Selenium";

    private readonly LocalPages site = new();

    public SeleniumSite()
    {
        var settings = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seleniumsettings.json")));
        var configuration = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Cyvovel")).FullName;
        File.WriteAllText(Path.Combine(configuration, "chrome-location.txt"), "CHROME_EXE_PATH=/usr/bin/chromium\nDRIVER_EXE_DIRECTORY_LOCATION=/usr/bin\n");
        var drivers = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Cyvovel", "SeleniumDrivers");
        Link(Path.Combine(drivers, "ChromeDriver", (string)settings["SeleniumChromeDriverVersion"], "chromedriver.exe"), "/usr/bin/chromedriver");
        foreach (var name in new[] { "msedgedriver.exe", "msedgedriver" })
        {
            Link(Path.Combine(drivers, "EdgeDriverTemp", (string)settings["SeleniumEdgeDriverVersion"], name), Path.Combine(AppContext.BaseDirectory, "MicrosoftEdge", "msedgedriver"));
        }    }

    public ConcurrentQueue<string> Hits => site.Hits;

    /// <summary>The page's address, serving the html at the path.</summary>
    public string Serve(string path, string html) => site.Serve(path, html);

    public Task<string[]> Play(string browser, params JObject[] instructions) => Play(browser, instructions, null);

    /// <summary>
    /// Plays the instructions as a script file with a composition of the settings naming the browser,
    /// then the further calls on that composition before its browser stops; the lines it printed.
    /// </summary>
    public async Task<string[]> Play(string browser, JObject[] instructions, Func<IServiceProvider, Task> then)
    {
        Hits.Clear();
        var settings = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seleniumsettings.json")));
        settings["WebPlayerBrowser"] = browser;
        var settingsPath = Path.GetTempFileName();
        await File.WriteAllTextAsync(settingsPath, settings.ToString());
        var plugins = new HashSet<PlayableScriptPluginType>(Enum.GetValues<PlayableScriptPluginType>());
        var lines = await CommandJobScripts.Play(async (script, output) =>
        {
            await using var services = Composition.Build(settingsPath);
            await services.GetRequiredService<IPlayRunner>().Init(plugins, CancellationToken.None);
            try
            {
                await Program.Play(services, script, output, CancellationToken.None);
                await (then?.Invoke(services) ?? Task.CompletedTask);
            }
            finally
            {
                services.GetRequiredService<IPlayRunner>().PostScript(plugins);
            }
        }, instructions);

        File.Delete(settingsPath);
        return lines;
    }

    /// <summary>Whether every request expected (as often as it is named) arrives within 15 seconds.</summary>
    public Task<bool> Saw(params string[] expected) => site.Saw(expected);

    private static void Link(string path, string target)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.Delete(path);
        File.CreateSymbolicLink(path, target);
    }

    public void Dispose() => site.Dispose();
}
