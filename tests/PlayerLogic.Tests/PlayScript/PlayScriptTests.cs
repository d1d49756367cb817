/*
 * Tests the script player's entry points: the program playing a JSON script file and printing one
 * line per instruction, the composed instruction player's handling of an unknown command and of
 * cancellation during a wait, and PlayRunner's dispatch of each instruction to the plugin keyed by
 * the type a PluginTypeCalculator computes. The dispatch tests build the runner by hand over
 * recording plugins that note every instruction they receive and always pass. Which plugin's list
 * holds the instruction shows where it went, and empty lists show it reached none.
 */
using System.Diagnostics;
using Cyvovel.Infra.Data.Enums;
using Microsoft.Extensions.DependencyInjection;
using PlayerLogic.Interfaces;
using PlayerLogic.Interfaces.PlayerPlugins;
using PlayerLogic.PlayerPlugins;
using PlayScript;
using TelraVan.Player;
using TelraVan.Player.PlayableScript;
using Xunit;

namespace PlayerLogic.Tests.PlayScript;

/// <summary>The script player's start: the program on its example, and how instructions reach their plugin.</summary>
public class PlayScriptTests
{
    [Fact]
    public async Task TheExamplePlaysAndPrintsEachInstruction()
    {
        // Program.Play writes to this writer, so its lines can be split and compared without
        // touching the console.
        var output = new StringWriter();
        Assert.True(await Program.Play(Path.Combine(AppContext.BaseDirectory, "example.json"), output, CancellationToken.None));
        // Each line is the instruction's position, its status and any value it produced.
        // RemoveEmptyEntries drops empty pieces such as the one after a final newline.
        Assert.Equal(["1 Passed", "2 OK 42", "3 Passed"], output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
    }

    [Fact]
    public async Task AnUnknownCommandTypeGivesTheErrorResultAndAWaitEndsOnCancellation()
    {
        // await using disposes the provider and the services it created when the test ends.
        await using var services = Composition.Build();
        var player = services.GetRequiredService<IInstructionPlayer>();

        // A command type that has no match is reported in the result rather than thrown: Error,
        // the not-found code, and a message naming the type.
        var unknown = (await player.Play(new PlayableScriptCommandInstruction { CommandType = "NoSuchCommand" }, CancellationToken.None)).ExecutionResult;
        Assert.Equal((InstructionRunStatus.Error, ErrorCodes.CommandFactoryRequestedCommandNotFound), (unknown.Status, unknown.ErrorCode));
        Assert.Contains("NoSuchCommand", unknown.ErrorMessage);

        // This is a 60-second wait whose token cancels after 300 ms, so the test passes only if
        // the wait observes the token.
        var wait = new PlayableScriptCommandInstruction
        {
            CommandType = "WaitCommand",
            Variables = [new PlayableScriptVariable { Name = "Seconds", Value = "60", TypeAsEnum = PlayableScriptVariableType.Int }]
        };
        var stopwatch = Stopwatch.StartNew();
        // ThrowsAnyAsync also accepts TaskCanceledException, because it derives from
        // OperationCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => player.Play(wait, new CancellationTokenSource(300).Token));
        // Ten seconds is far below the 60 the wait asks for, so a wait that ignored the token
        // fails here.
        Assert.True(stopwatch.Elapsed < TimeSpan.FromSeconds(10));
    }

    /// <summary>
    /// Each row pairs an instruction with the plugin type expected to receive it, or null when none
    /// should. A web instruction with PluginType set to Command goes to Command, and a web
    /// instruction with ToolType Win32 is expected to reach neither recording plugin and end in
    /// Error.
    /// </summary>
    public static TheoryData<PlayableScriptBaseInstruction, PlayableScriptPluginType?> Instructions => new()
    {
        { new PlayableScriptCommandInstruction(), PlayableScriptPluginType.Command },
        { new PlayableScriptWebInstruction(), PlayableScriptPluginType.Web },
        { new PlayableScriptWebInstruction { PluginType = PlayableScriptPluginType.Command }, PlayableScriptPluginType.Command },
        { new PlayableScriptWebInstruction { ToolType = ToolType.Win32 }, null }
    };

    [Theory]
    [MemberData(nameof(Instructions))]
    public async Task EachInstructionGoesToThePluginOfItsTypeAndWithoutOneGetsAnError(PlayableScriptBaseInstruction instruction, PlayableScriptPluginType? played)
    {
        var (runner, plugins) = RunnerWithRecordingPlugins();

        var result = await runner.Execute(instruction, new InstructionConfiguration(), CancellationToken.None);

        // Only the null row expects Error. Every other row passes because RecordingPlugin always
        // returns Passed.
        Assert.Equal(played == null ? InstructionRunStatus.Error : InstructionRunStatus.Passed, result.Status);
        // SingleOrDefault also fails the test if the same instruction reached both plugins.
        Assert.Equal(played, plugins.Where(plugin => plugin.Value.Played.Contains(instruction)).Select(plugin => (PlayableScriptPluginType?)plugin.Key).SingleOrDefault());
    }

    [Fact]
    public async Task ACancelledRunPlaysNoFurtherInstruction()
    {
        var (runner, plugins) = RunnerWithRecordingPlugins();

        // The token is already cancelled, so Execute must throw before the Command plugin is
        // called.
        await Assert.ThrowsAsync<OperationCanceledException>(() => runner.Execute(new PlayableScriptCommandInstruction(), new InstructionConfiguration(), new CancellationToken(true)));
        Assert.Empty(plugins[PlayableScriptPluginType.Command].Played);
    }

    private static (PlayRunner, Dictionary<PlayableScriptPluginType, RecordingPlugin>) RunnerWithRecordingPlugins()
    {
        // The dictionary keeps the plugins under their concrete type so the tests can read Played.
        // The runner gets the same objects cast to IPlayerPlugin.
        var plugins = new Dictionary<PlayableScriptPluginType, RecordingPlugin>
        {
            [PlayableScriptPluginType.Command] = new RecordingPlugin(),
            [PlayableScriptPluginType.Web] = new RecordingPlugin()
        };
        return (new PlayRunner(new PluginTypeCalculator(), plugins.ToDictionary(plugin => plugin.Key, plugin => (IPlayerPlugin)plugin.Value)), plugins);
    }

    /// <summary>
    /// Records instead of playing: every instruction is added to Played and answered with Passed,
    /// whatever the configuration, token or parameters.
    /// </summary>
    private sealed class RecordingPlugin : PlayerPlugin
    {
        public List<PlayableScriptBaseInstruction> Played { get; } = [];

        public override Task<InstructionExecutePluginResult> Execute(PlayableScriptBaseInstruction instruction, InstructionConfiguration instructionCfg, CancellationToken token, List<ParameterDetails> parameters = null)
        {
            Played.Add(instruction);
            return Task.FromResult(new InstructionExecutePluginResult(InstructionRunStatus.Passed));
        }
    }
}
