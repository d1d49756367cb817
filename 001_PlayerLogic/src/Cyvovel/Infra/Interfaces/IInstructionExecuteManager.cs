namespace Cyvovel.Infra.Interfaces;

/// <summary>
/// Keeps the running time budget and the user's stop and skip requests of each playing instruction.
/// </summary>
public interface IInstructionExecuteManager
{
    /// <summary>
    /// Starts a new time budget for the instruction and returns the token that is cancelled when it runs out.
    /// </summary>
    CancellationToken RestartExecution(string instructionUid, int timeoutMilliseconds);

    CancellationToken GetCancellationToken(string instructionUid);

    /// <summary>
    /// Throws <see cref="OperationCanceledException"/> when the user asked to stop the instruction.
    /// </summary>
    void CancelExecutionIfUserRequested(string instructionUid);

    bool IsExecutionCancelledByUser(string instructionUid);

    bool IsSkipToAiRequested(string instructionUid);

    /// <summary>
    /// The moment the instruction's time budget ends, or <see cref="DateTime.MinValue"/> when it has none.
    /// </summary>
    DateTime GetTimeoutExpirationTime(string instructionUid);
}
