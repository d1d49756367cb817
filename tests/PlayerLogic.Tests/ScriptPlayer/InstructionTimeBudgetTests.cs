/*
 * A wait longer than its step's time budget ends when the budget runs out and still passes. The
 * budget's token is cancelled at that point, and a step that was never started reports
 * DateTime.MinValue as its expiry.
 */
using System.Diagnostics;
using Cyvovel.Infra;
using Cyvovel.Infra.Data.Enums;
using PlayerLogic.Commands;
using TelraVan.Player.PlayableScript;
using Xunit;

namespace PlayerLogic.Tests.ScriptPlayer;

public class InstructionTimeBudgetTests
{
    [Fact]
    public async Task WaitRunsUntilTheInstructionsTimeBudgetEndsAndItsTokenIsCancelled()
    {
        var manager = new InstructionExecuteManager();
        // The 30-second wait has to finish within 250 to 5000 ms, so the budget of 300 cuts it
        // short.
        var token = manager.RestartExecution("wait-step", 300);
        var parameters = new WaitCommandParams(new FakePlayParameters(),
            new[] { new PlayableScriptVariable { Name = "Seconds", Value = "30", TypeAsEnum = PlayableScriptVariableType.Int } });

        var watch = Stopwatch.StartNew();
        var result = await new WaitCommand("wait-step", manager).Execute(parameters, CancellationToken.None);

        Assert.Equal(InstructionRunStatus.Passed, result.Status);
        Assert.InRange(watch.ElapsedMilliseconds, 250, 5000);
        Assert.True(token.WaitHandle.WaitOne(2000));
        Assert.Equal(DateTime.MinValue, manager.GetTimeoutExpirationTime("other-step"));
    }
}
