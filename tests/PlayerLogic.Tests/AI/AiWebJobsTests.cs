using System.Collections.Concurrent;
using System.Net;
using System.Text;
using AiServiceStandIn;
using Cyvovel.Infra.Data.Enums;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using PlayerLogic.Interfaces;
using PlayerLogic.WebPlayer;
using PlayerLogic.WebPlayer.ConvertVideoSmartReport.Interfaces;
using PlayerLogic.WebPlayer.WebSelectors;
using PlayScript;
using TelraVan.Interfaces;
using TelraVan.Player;
using TelraVan.Player.PlayableScript;
using UserAccount;
using Xunit;

namespace PlayerLogic.Tests.AI;

/// <summary>
/// The web AI jobs played through PlayScript's composition on the Playwright engine, in Debian's
/// Chromium, headless, against the AI service stand-in, on pages served on 127.0.0.1.
/// </summary>
[Collection(AiWebSite.Collection)]
public class AiWebJobsTests(AiWebSite site)
{
    private const string Page = """
        <!DOCTYPE html><html><head><title>Order</title><script>function hit(what) { fetch('/hit?' + what); }</script></head>
        <body style="font: 32px sans-serif">
        <div class="container"><p>Order number: ORD-7731</p><p>Status: Shipped</p>
        <button id="track" onclick="hit('track')">Track parcel</button></div>
        </body></html>
        """;

    [Theory]
    [InlineData("the order number", InstructionRunStatus.Pass, "ORD-7731", ErrorCodes.NoError)]
    [InlineData("the invoice date", InstructionRunStatus.Error, null, ErrorCodes.NoElementFoundByAI)]
    public async Task ExtractValueFromScreenshotPutsTheValueShownIntoItsParameter(string query, InstructionRunStatus status, string value, ErrorCodes errorCode)
    {
        await site.Open("/order", Page);
        var result = await site.Play(Ai(PlayableScriptInstructionSubType.ExtractValueScreenshot, query));
        Assert.Equal((status, value, errorCode), (result.Status, Found(result), result.ErrorCode));
    }

    [Theory]
    [InlineData(Page, InstructionRunStatus.Pass, ErrorCodes.NoError)]
    [InlineData("<html><body></body></html>", InstructionRunStatus.Error, ErrorCodes.NoElementFoundByAI)]
    public async Task ValidateScreenshotPassesWhatThePageShows(string page, InstructionRunStatus status, ErrorCodes errorCode)
    {
        await site.Open("/validate", page);
        var result = await site.Play(Ai(PlayableScriptInstructionSubType.CaptureScreenshot, "The status is Shipped"));
        Assert.Equal((status, errorCode), (result.Status, result.ErrorCode));
    }

    [Theory]
    [InlineData("the order number", InstructionRunStatus.Succeeded, "ORD-7731", ErrorCodes.NoError)]
    [InlineData("the invoice date", InstructionRunStatus.Error, null, ErrorCodes.NoElementFoundByAI)]
    public async Task ExtractValueFromTheDomPutsTheValueIntoItsParameter(string query, InstructionRunStatus status, string value, ErrorCodes errorCode)
    {
        await site.Open("/order", Page);
        var result = await site.Play(Ai(PlayableScriptInstructionSubType.ExtractValueDom, query));
        Assert.Equal((status, value, errorCode), (result.Status, Found(result), result.ErrorCode));
    }

    [Theory]
    [InlineData("The status is Shipped", InstructionRunStatus.Pass, ErrorCodes.NoError)]
    [InlineData("The status is Lost", InstructionRunStatus.Error, ErrorCodes.AI_ResponseEvaluatedAsFalse)]
    [InlineData("The delivery date is today", InstructionRunStatus.Error, ErrorCodes.NoElementFoundByAI)]
    public async Task ValidateTheDomPassesWhatThePageHolds(string query, InstructionRunStatus status, ErrorCodes errorCode)
    {
        await site.Open("/order", Page);
        var result = await site.Play(Ai(PlayableScriptInstructionSubType.CaptureDom, query));
        Assert.Equal((status, errorCode), (result.Status, result.ErrorCode));
    }

    [Theory]
    [InlineData("Click on 'Track parcel'", InstructionRunStatus.Warning, ErrorCodes.AiActionNeeded)]
    [InlineData("Click on 'Cancel order'", InstructionRunStatus.Error, ErrorCodes.NoElementFound)]
    public async Task AiPromptActionClicksTheElementThePromptNames(string prompt, InstructionRunStatus status, ErrorCodes errorCode)
    {
        await site.Open("/order", Page);
        var instruction = Ai(PlayableScriptInstructionSubType.AiPromptAction, prompt);
        (instruction.DisplayText, instruction.ActionType) = (prompt, PlayableScriptWebActionType.Click);
        var result = await site.Play(instruction);
        Assert.Equal((status, errorCode), (result.Status, result.ErrorCode));
        Assert.Equal(status == InstructionRunStatus.Warning, await site.Saw("track", status == InstructionRunStatus.Warning));
    }

    [Theory]
    [InlineData("Track parcel", InstructionRunStatus.Succeeded, ErrorCodes.InstructionChanged, "//*[@id='track']")]
    [InlineData("Cancel order", InstructionRunStatus.Failure, ErrorCodes.NoElementFound, null)]
    public async Task SelfHealingClicksTheElementByTheXpathTheAiMadeAndReportsIt(string text, InstructionRunStatus status, ErrorCodes errorCode, string xpath)
    {
        await site.Open("/order", Page);
        var result = await PlayWithFullAiAccess(new PlayableScriptWebInstruction
        {
            ActionType = PlayableScriptWebActionType.LEFT_CLICK, DisplayText = $"Click on '{text}'", UseAiPlaybackSelfHealing = true, TimeoutSeconds = 2,
            DomElementHtml = $"<button id=\"old\">{text}</button>",
            Selectors = [new(SelectorType.Css, MustBeRunWith.CSS) { Value = "#old" }]
        });
        Assert.Equal((status, errorCode, xpath), (result.Status, result.ErrorCode, result.ActualXpath));
        Assert.Equal(xpath != null, await site.Saw("track", xpath != null));
    }

    /// <summary>A key press whose element is gone, with no action named by the AI, presses the recorded key.</summary>
    [Fact]
    public async Task SelfHealingPressesTheRecordedKeyWhenTheAiNamesNoAction()
    {
        await site.Open("/keys", "<!DOCTYPE html><html><head><script>function hit(what) { fetch('/hit?' + what); }</script></head><body onkeydown=\"hit('key=' + event.key)\">Keys</body></html>");
        await PlayWithFullAiAccess(new PlayableScriptWebInstruction
        {
            ActionType = PlayableScriptWebActionType.KeyHit, SendKeys = "Enter", DisplayText = "Press Enter", UseAiPlaybackSelfHealing = true, TimeoutSeconds = 2,
            DomElementHtml = "<input id=\"old\">", Variables = [new PlayableScriptVariable { Name = "fieldName", Value = "Keys" }],
            Selectors = [new(SelectorType.Css, MustBeRunWith.CSS) { Value = "#old" }]
        });
        Assert.True(await site.Saw("key=Enter", true));
    }

    /// <summary>The recorded row's status changed since, so no row matches it; the AI names the cell of the order's row.</summary>
    [Fact]
    public async Task SelfHealingClicksTheTableCellOfTheRowThatNoLongerMatches()
    {
        await site.Open("/orders", """
            <html><head><script>function hit(what) { fetch('/hit?' + what); }</script></head><body><table id="orders">
            <thead><tr><th>Order</th><th>Status</th><th>Action</th></tr></thead>
            <tbody><tr><td>ORD-1</td><td>Open</td><td onclick="hit('ORD-1')">Track</td></tr>
            <tr><td>ORD-2</td><td>Shipped</td><td onclick="hit('ORD-2')">Track</td></tr></tbody></table></body></html>
            """);
        var result = await PlayWithFullAiAccess(new PlayableScriptWebInstruction
        {
            ActionType = PlayableScriptWebActionType.LEFT_CLICK, DisplayText = "Click on 'Track' of order ORD-2", UseAiPlaybackSelfHealing = true, TimeoutSeconds = 2,
            RuleId = "HtmlTable", Selectors = [new(SelectorType.XPath, MustBeRunWith.XPath) { Value = "//table[@id='orders']", IsEnabled = true }],
            TableData = new()
            {
                PlayerHeaderXpath = ".//thead/tr/th", PlayerRowXpath = ".//tbody/tr[td[normalize-space(.)='{selectedValue}']]",
                LastRowXpath = ".//tbody/tr[last()]", TableRowXpath = ".//tbody/tr", GetCellsInARow = "./td", MaxStaleAttempts = 1, ScrollNumber = 1, CheckDataFrequencyOnScrolling = 1
            },
            TableRowData =
            [
                new() { Header = "Order", Value = "ORD-2", IsEnabled = true, IsIdCell = true },
                new() { Header = "Status", Value = "Pending", IsEnabled = true },
                new() { Header = "Action", Value = "Track", IsEnabled = true, IsSelected = true }
            ]
        });
        Assert.Equal((InstructionRunStatus.Succeeded, ErrorCodes.aiFallbackSuccessfulWithAiLocator, "//tr[td[normalize-space(.)='ORD-2']]/td[3]"),
            (result.Status, result.ErrorCode, result.ActualXpath));
        Assert.True(await site.Saw("ORD-2", true));
        Assert.DoesNotContain("ORD-1", site.Hits);
    }

    /// <summary>
    /// With no page open the user is asked for one; the answer opens it, and its clicks on what the user
    /// named and its typing (of a password, given apart from the text sent to the AI) are played in order
    /// and become instructions; an element the page lacks ends the action with an error.
    /// </summary>
    [Fact]
    public async Task TextToAutomationAsksForThePageThenPlaysEachLineTheUserWrote()
    {
        var url = await site.Open("/sign-in", """
            <!DOCTYPE html><html><head><title>Sign in</title><script>function hit(what) { fetch('/hit?' + what); }</script></head><body>
            <button id="track" onclick="hit('track')">Track parcel</button><button id="help" onclick="hit('help')">Help</button>
            <label for="pw">Password</label><input id="pw" type="password" oninput="hit('pw=' + this.value)">
            </body></html>
            """);
        var instruction = Automate("Click 'Track parcel'");
        var asked = await site.Play(instruction);
        instruction.Variables.Add(new() { Name = "InterventionAnswer", Value = $"Open URL '{url}'\nClick 'Track parcel'\nClick 'Help'\nEnter 's3cret' in 'Password'" });
        var converted = await site.Play(instruction);
        var missing = await site.Play(Automate("Click 'Cancel order'"));

        Assert.Equal((InstructionRunStatus.Error, ErrorCodes.UserInterventionRequired, "missingUrl"), (asked.Status, asked.ErrorCode, (string)JObject.Parse(asked.AiRawResponse)["type"]));
        Assert.Equal(InstructionRunStatus.Passed, converted.Status);
        Assert.Equal([url, "//*[@id='track']", "//*[@id='help']", "//*[@id='pw']"], JArray.Parse(converted.AiRawResponse).Select(step => (string)step["NavigationUrl"] ?? (string)step["Selectors"][0]["Value"]));
        Assert.True(await site.Saw("pw=s3cret", true));
        Assert.Equal(["track", "help", "pw=s3cret"], site.Hits.Where(hit => !hit.StartsWith('/')));
        Assert.Equal((InstructionRunStatus.Error, ErrorCodes.CommandFailedExecution), (missing.Status, missing.ErrorCode));
    }

    /// <summary>
    /// An action that enters the password with no value of its own asks the user for it; given apart from the
    /// text, it is typed into the password field for the AI's placeholder, and no request to the AI holds it.
    /// </summary>
    [Fact]
    public async Task TextToAutomationAsksForThePasswordThenTypesItWithoutTellingTheAi()
    {
        var url = await site.Open("/log-in", """
            <!DOCTYPE html><html><head><title>Log in</title></head><body>
            <label for="pw">Password</label><input id="pw" type="password">
            <button onclick="fetch('/hit?signin=' + encodeURIComponent(document.getElementById('pw').value))">Sign in</button>
            </body></html>
            """);
        var instruction = Automate($"Open URL '{url}'\nEnter the password\nClick 'Sign in'");
        var asked = await site.Play(instruction);
        instruction.Variables.Add(new() { Name = "InterventionPassword", Value = "Tr0ub4dor&3" });
        var signedIn = await site.Play(instruction);
        // The action's browser session ends here, so that the next action starts with no page open.
        await site.Services.GetRequiredService<IPlaywrightManagerService>().CloseSessionAsync();

        Assert.Equal((InstructionRunStatus.Error, ErrorCodes.UserInterventionRequired, "missingPassword"), (asked.Status, asked.ErrorCode, (string)JObject.Parse(asked.AiRawResponse)["type"]));
        Assert.Equal(InstructionRunStatus.Passed, signedIn.Status);
        Assert.True(await site.Saw("signin=Tr0ub4dor&3", true));
        Assert.Contains(site.AiRequests, request => request.Contains("{{CYVOVEL_PASSWORD}}"));
        Assert.DoesNotContain(site.AiRequests, request => request.Contains("Tr0ub4dor"));
    }

    /// <summary>Plays the instruction as a user with full AI access; the access ends with the play.</summary>
    private async Task<InstructionExecutePluginResult> PlayWithFullAiAccess(PlayableScriptWebInstruction instruction)
    {
        var access = (UserAiAccessLevelStandIn)site.Services.GetRequiredService<IUserAiAccessLevel>();
        access.GrantFullAccessForTest();
        try
        {
            return await site.Play(instruction);
        }
        finally
        {
            access.EndFullAccessForTest();
        }
    }

    private static PlayableScriptCommandInstruction Automate(string text) => new()
    {
        CommandType = "TextToAutomateCommand", TimeoutSeconds = 30, Variables = [new() { Name = "Text", Value = text }]
    };

    private static string Found(InstructionExecutePluginResult result) => result.CyvovelVariables?.TryGetValue("Found", out var found) == true ? found : null;

    /// <summary>An AI instruction of the sub type, asking the query, its value going to the parameter Found.</summary>
    private static PlayableScriptWebInstruction Ai(PlayableScriptInstructionSubType subType, string query) => new()
    {
        SubType = subType, ActionType = PlayableScriptWebActionType.Validate, TimeoutSeconds = 30,
        Variables = [new() { Name = "Query", Value = query }, new() { Name = "ParamName", Value = "Found" }]
    };
}

/// <summary>
/// One headless Chromium for the web AI jobs, driven through PlayScript's composition with the
/// settings beside the tests and the address of an AI service stand-in started on a port the OS
/// chose (through a listener recording each request), and the pages it plays on, served on
/// 127.0.0.1. Every /hit?what a page sends is recorded.
/// The jobs run alone: the composition is the one the program's static container holds.
/// </summary>
public sealed class AiWebSite : IAsyncLifetime
{
    public const string Collection = "AiWeb";

    private readonly LocalPages site = new();
    private readonly HttpClient http = new();
    private AiServer server;
    private HttpListener aiRequestsListener;
    private string settings;
    private string desktop;

    public ServiceProvider Services { get; private set; }

    public ConcurrentQueue<string> Hits => site.Hits;

    /// <summary>Every request body the player sent the AI service.</summary>
    public ConcurrentQueue<string> AiRequests { get; } = new();

    public async Task InitializeAsync()
    {
        // Text to automation attaches to the player's browser over its debugging port, which the
        // browser opens in automation mode: a settings file on the desktop, here a folder of the run.
        desktop = Environment.GetEnvironmentVariable("XDG_DESKTOP_DIR");
        Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Directory.CreateTempSubdirectory().FullName);
        await File.WriteAllTextAsync(AutomationMode.SettingsFilePath, string.Empty);
        server = await AiServer.StartAsync(0);
        // The player asks the stand-in through a listener that records each request and passes it on.
        (var aiUrl, aiRequestsListener) = LocalHttp.Serve(async request =>
        {
            var body = await new StreamReader(request.InputStream).ReadToEndAsync();
            AiRequests.Enqueue(body);
            var answer = await http.PostAsync(server.Url + request.Url!.AbsolutePath, new StringContent(body, Encoding.UTF8, "application/json"));
            return ("application/json", await answer.Content.ReadAsStringAsync());
        });
        var settingsJson = JObject.Parse(await File.ReadAllTextAsync(Path.Combine(AppContext.BaseDirectory, "playersettings.json")));
        settingsJson["AiServiceUrl"] = aiUrl.TrimEnd('/');
        settingsJson["Headless"] = true;
        settings = Path.GetTempFileName();
        await File.WriteAllTextAsync(settings, settingsJson.ToString());
        Services = Composition.Build(settings);
    }

    /// <summary>Serves the html at the path and opens it in the browser.</summary>
    public async Task<string> Open(string path, string html)
    {
        var url = site.Serve(path, html);
        Hits.Clear();
        var result = await Play(new PlayableScriptWebInstruction { WebNavigation = true, NavigationUrl = url, TimeoutSeconds = 10 });
        Assert.Equal(InstructionRunStatus.Success, result.Status);
        return url;
    }

    /// <summary>Whether the page reported what, waiting up to 15 seconds for it when it is expected.</summary>
    public Task<bool> Saw(string what, bool expected) => expected ? site.Saw(what) : Task.FromResult(Hits.Contains(what));

    public async Task<InstructionExecutePluginResult> Play(PlayableScriptBaseInstruction instruction)
    {
        instruction.Uid ??= Guid.NewGuid().ToString();
        instruction.Variables ??= [];
        return (await Services.GetRequiredService<IInstructionPlayer>().Play(instruction, CancellationToken.None)).ExecutionResult;
    }

    public async Task DisposeAsync()
    {
        Services.GetRequiredService<IPlayRunner>().PostScript([.. Enum.GetValues<PlayableScriptPluginType>()]);
        await Services.DisposeAsync();
        aiRequestsListener.Close();
        http.Dispose();
        await server.DisposeAsync();
        site.Dispose();
        File.Delete(settings);
        Directory.Delete(Path.GetDirectoryName(AutomationMode.SettingsFilePath)!, true);
        Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", desktop);
    }
}

[CollectionDefinition(AiWebSite.Collection, DisableParallelization = true)]
public class AiWebCollection : ICollectionFixture<AiWebSite>;
