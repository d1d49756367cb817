using Cyvovel.Infra.Interfaces;
using CyvovelAI.Models;

namespace CyvovelAI.Interfaces;

/// <summary>
/// Sends a prepared request (its Query already built) to the AI service.
/// </summary>
public interface IAiService
{
    /// <summary>
    /// When the request Id is a playing instruction's Uid, the execute manager gives that instruction
    /// a new time budget while the AI answers.
    /// </summary>
    Task<AiResponse> AskAsync(AiBaseRequest request, CancellationToken token, IInstructionExecuteManager instructionExecuteManager);

    /// <summary>
    /// Logs the number of requests and tokens used so far.
    /// </summary>
    void LogSummary();
}
