using CyvovelAI.Models;

namespace CyvovelAI.Interfaces;

/// <summary>
/// Sends user content to the AI service together with the registered prompt of the request type.
/// Tags label the request for usage reports; a timeout of 0 keeps the service default.
/// </summary>
public interface IAiPromptService
{
    Task<AiResponse> AskWithPromptAsync(AiRequestType requestType, List<AiMessageContent> contents, string featureName = null,
        CancellationToken token = default, List<string> tags = null, int timeoutMilliseconds = 0);

    Task<AiResponse> AskWithPromptAsync(AiRequestType requestType, string text, string featureName,
        CancellationToken token, List<string> tags = null, int timeoutMilliseconds = 0);

    /// <summary>
    /// Overrides the prompt's token limit, model and temperature; additionalData names the feature.
    /// </summary>
    Task<AiResponse> AskWithPromptAsync(AiRequestType requestType, List<AiMessageContent> contents, int maxTokens, string aiType,
        string model, double? temperature, string additionalData, CancellationToken cancellationToken, List<string> tags);
}
