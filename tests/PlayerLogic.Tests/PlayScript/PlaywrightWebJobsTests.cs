using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using PlayerLogic.Interfaces;
using PlayScript;
using TelraVan.Player.PlayableScript;
using Xunit;

namespace PlayerLogic.Tests.PlayScript;

/// <summary>
/// Web jobs played from script files through PlayScript's composition on the Playwright engine, in
/// Debian's Chromium, headless, on a page served on 127.0.0.1.
/// </summary>
[Collection(PlaywrightSite.Collection)]
public class PlaywrightWebJobsTests(PlaywrightSite site)
{
    private const string Page = """
        <!DOCTYPE html><html><head><title>Jobs</title><script>function hit(what) { fetch('/hit?' + what); }</script></head><body>
        <section><div><div></div><div><div><span><button onclick="hit('deep')">Deep</button></span></div></div></div></section>
        <button id="go" onclick="hit('go')">Go</button>
        <button class="twin" onclick="hit('twin')">Twin</button><button class="twin" onclick="hit('twin')">Twin</button>
        <input id="name" onkeydown="if (event.key === 'Enter') hit('typed=' + this.value)">
        <select id="color" onchange="hit('selected=' + this.value)"><option value="r">Red</option><option value="g">Green</option></select>
        <div id="hover" onmouseover="hit('hovered')" onclick="hit('hover-clicked')">Hover</div>
        <div id="dbl" ondblclick="hit('doubled')">Double</div>
        <div id="src" draggable="true" ondragstart="event.dataTransfer.setData('text', 'x')">Drag</div>
        <div id="dst" style="height: 40px" ondragover="event.preventDefault()" ondrop="hit('dropped')">Drop</div>
        </body></html>
        """;

    [Fact]
    public async Task NavigateOpensThePageAndRefreshLoadsItAgain()
    {
        Assert.Equal(["1 Success", "2 Passed"], await site.Play(Navigate(), Element("Refresh", "body")));
        Assert.True(await site.Saw("/jobs", "/jobs"));
    }

    [Theory]
    [InlineData("go", "//button[@id='go']")]
    [InlineData("go", "#gone | #go")]
    [InlineData("go", ".twin | #go")]
    [InlineData("deep", "/html[1]/body[1]/div[1]/div[2]/div[1]/span[1]/button[1]")]
    public async Task ClickFindsItsElementByTheFirstRecordedSelectorThatFindsOneOrByTheRules(string clicked, string selectors)
    {
        Assert.Equal(["1 Success", "2 Passed"], await site.Play(Navigate(), Element("MouseAction", selectors)));
        Assert.True(await site.Saw(clicked));
        Assert.Equal([clicked], site.Hits.Where(hit => !hit.StartsWith('/')));
    }

    [Fact]
    public async Task TypeThenPressAKeyAndSelectAnOption()
    {
        Assert.Equal(["1 Success", "2 Passed", "3 Passed", "4 Passed"], await site.Play(Navigate(),
            Element("PressKey", "#name", new { SendKeys = "hello" }),
            Element("PressSimpleKey", "#name", new { SendKeys = "Enter" }),
            Element("Select", "#color", new { SelectedValue = "Green" })));
        Assert.True(await site.Saw("typed=hello", "selected=g"));
    }

    [Fact]
    public async Task APasswordRecordedAsAsterisksIsTypedFromTheElement()
    {
        Assert.Equal(["1 Success", "2 Passed", "3 Passed"], await site.Play(Navigate(),
            Element("PressKey", "#name", new { DomElementType = "password", DomElementHtml = "<input id=\"name\" cyvovel-value=\"s3cret\" type=\"password\">", Variables = Variables("input=******") }),
            Element("PressSimpleKey", "#name", new { SendKeys = "Enter" })));
        Assert.True(await site.Saw("typed=s3cret"));
    }

    [Fact]
    public async Task HoverDoubleClickAndDragActOnTheirElements()
    {
        Assert.Equal(["1 Success", "2 Passed", "3 Passed", "4 Passed", "5 Passed"], await site.Play(Navigate(),
            Element("MouseHover", "#hover"), Element("DoubleClick", "#dbl"), Element("Drag", "#src"), Element("DragAndDrop", "#dst")));
        Assert.True(await site.Saw("hovered", "doubled", "dropped"));
        Assert.DoesNotContain("hover-clicked", site.Hits);
    }

    [Theory]
    [InlineData("#missing", "Element could not be found")]
    [InlineData(".twin", "Multiple elements found")]
    public async Task AnElementNotFoundGivesItsErrorAfterItsWaitAndTheScriptPlaysOn(string selectors, string error)
    {
        var stopwatch = Stopwatch.StartNew();
        var lines = await site.Play(Navigate(), Element("MouseAction", selectors, new { TimeoutSeconds = 2 }), Element("MouseAction", "#go"));
        Assert.Equal(["1 Success", $"2 Failure {error} Screenshot:", "3 Passed"], lines.Select(line => Regex.Replace(line, " /.+/Screenshots/Playback/.+\\.png$", string.Empty)));
        Assert.InRange(stopwatch.Elapsed, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(30));
    }

    private JObject Navigate() => NavigateTo(site.Serve("/jobs", Page));

    /// <summary>A navigation to the url.</summary>
    internal static JObject NavigateTo(string url) => new() { ["Kind"] = "Web", ["WebNavigation"] = true, ["NavigationUrl"] = url, ["TimeoutSeconds"] = 10 };

    /// <summary>
    /// An action on the element found by the selectors, written "first | second"; a selector that
    /// starts with "/" is an XPath, any other CSS. A recorded absolute XPath is also the element's own.
    /// </summary>
    internal static JObject Element(string actionType, string selectors, object recorded = null)
    {
        var values = selectors.Split(" | ");
        var element = new JObject
        {
            ["Kind"] = "Web", ["ActionType"] = actionType, ["DomElementHtml"] = "<element>", ["TimeoutSeconds"] = 5,
            ["DomElementXpath"] = values.FirstOrDefault(value => value.StartsWith("/html")),
            ["Selectors"] = new JArray(values.Select(value => new JObject { ["MustBeRunWith"] = value.StartsWith('/') ? "XPath" : "CSS", ["Value"] = value }))
        };
        element.Merge(JObject.FromObject(recorded ?? new { }));
        return element;
    }

    /// <summary>An instruction of a subtype that acts on no element, with its variables written "Name=Value".</summary>
    internal static JObject WithoutElement(string subType, params string[] variables) =>
        new() { ["Kind"] = "Web", ["ActionType"] = "MouseAction", ["SubType"] = subType, ["TimeoutSeconds"] = 5, ["Variables"] = Variables(variables) };

    internal static JArray Variables(params string[] variables) =>
        new(variables.Select(variable => variable.Split('=', 2)).Select(variable => new JObject { ["Name"] = variable[0], ["Value"] = variable[1] }));

    internal static JObject SwitchTab(string title) =>
        new() { ["Kind"] = "Web", ["IsSwitchTab"] = true, ["FindTabStrategy"] = "Title", ["FindTabParameter"] = title, ["TimeoutSeconds"] = 5 };

    internal static JObject CloseTabByTitle(string title) =>
        new() { ["Kind"] = "Web", ["SubType"] = "CloseTabByTitle", ["FindTabStrategy"] = "Title", ["FindTabParameter"] = title, ["TimeoutSeconds"] = 5 };

    /// <summary>The instruction as the player plays it, with an id of its own.</summary>
    internal static PlayableScriptWebInstruction Instruction(JObject instruction)
    {
        var played = instruction.ToObject<PlayableScriptWebInstruction>();
        played.Uid = Guid.NewGuid().ToString();
        return played;
    }

    internal static void AssertPng(string base64) => Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, Convert.FromBase64String(base64)[..4]);
}

/// <summary>The web job classes share one browser and play one after another.</summary>
[CollectionDefinition(PlaywrightSite.Collection)]
public class PlaywrightCollection : ICollectionFixture<PlaywrightSite>;

/// <summary>
/// One headless Chromium for the web job classes, driven through PlayScript's composition with the
/// settings beside the tests (Playwright, /usr/bin/chromium), and the pages it plays on, served on
/// 127.0.0.1 at a port the OS chose. Every request is recorded: a page's path, or for /hit?what
/// (a page's report of what happened on it) the what.
/// </summary>
public sealed class PlaywrightSite : IDisposable
{
    private readonly LocalPages site = new();
    private readonly ServiceProvider services;

    public PlaywrightSite()
    {
        Environment.SetEnvironmentVariable("HEADLESS", "1");
        services = Composition.Build();
    }

    public const string Collection = "Playwright";

    public ConcurrentQueue<string> Hits => site.Hits;

    /// <summary>The composition the scripts play with, for the web player's own calls.</summary>
    public IServiceProvider Services => services;

    /// <summary>The page's address, serving the html at the path.</summary>
    public string Serve(string path, string html) => site.Serve(path, html);

    /// <summary>Plays the instructions as a script file, in this class's browser; the lines it printed.</summary>
    public Task<string[]> Play(params JObject[] instructions)
    {
        Hits.Clear();
        return CommandJobScripts.Play((script, output) => Program.Play(services, script, output, CancellationToken.None), instructions);
    }

    /// <summary>Whether every request expected (as often as it is named) arrives within 15 seconds.</summary>
    public Task<bool> Saw(params string[] expected) => site.Saw(expected);

    public void Dispose()
    {
        services.GetRequiredService<IPlayRunner>().PostScript([.. Enum.GetValues<PlayableScriptPluginType>()]);
        services.DisposeAsync().AsTask().GetAwaiter().GetResult();
        site.Dispose();
    }
}
