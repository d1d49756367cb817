using System.Collections.Concurrent;
using Cyvovel.Infra.Interfaces;

namespace Cyvovel.Infra;

/// <summary>
/// Keeps, per instruction uid, the token of the instruction's current time budget and the moment
/// that budget ends. This player has no stop or skip controls for the user: a run is stopped
/// through the host's own token, so the user-request answers are false.
/// </summary>
public class InstructionExecuteManager : IInstructionExecuteManager
{
    private readonly ConcurrentDictionary<string, (CancellationToken Token, DateTime ExpirationTime)> _executions = new();

    /// <summary>
    /// A timeout of 0 or less starts an execution without a time budget. Tokens handed out earlier
    /// keep their own budget.
    /// </summary>
    public CancellationToken RestartExecution(string instructionUid, int timeoutMilliseconds)
    {
        var execution = timeoutMilliseconds > 0
            ? (new CancellationTokenSource(timeoutMilliseconds).Token, DateTime.UtcNow.AddMilliseconds(timeoutMilliseconds))
            : (CancellationToken.None, DateTime.MinValue);
        _executions[instructionUid] = execution;
        return execution.Item1;
    }

    /// <summary>
    /// CancellationToken.None for an instruction whose execution was never started.
    /// </summary>
    public CancellationToken GetCancellationToken(string instructionUid)
    {
        return _executions.TryGetValue(instructionUid, out var execution) ? execution.Token : CancellationToken.None;
    }

    public void CancelExecutionIfUserRequested(string instructionUid)
    {
        if (IsExecutionCancelledByUser(instructionUid))
        {
            throw new OperationCanceledException($"The user stopped instruction {instructionUid}");
        }
    }

    public bool IsExecutionCancelledByUser(string instructionUid)
    {
        return false;
    }

    public bool IsSkipToAiRequested(string instructionUid)
    {
        return false;
    }

    public DateTime GetTimeoutExpirationTime(string instructionUid)
    {
        return _executions.TryGetValue(instructionUid, out var execution) ? execution.ExpirationTime : DateTime.MinValue;
    }
}
