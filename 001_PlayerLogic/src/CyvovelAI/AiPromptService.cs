/*
 * Builds one JSON request from a registered prompt, the caller's message contents and model
 * settings, and hands it to AiService.PostAsync. The three public overloads differ only in how
 * settings are chosen. The first two give GetAiSettings no caller parameters, while the third
 * passes the caller's token limit, AI type, model and temperature. All of them end in SendAsync,
 * which tags each request with a fresh GUID that goes both into the body and to PostAsync.
 */
using Cyvovel.Infra.Interfaces;
using Cyvovel.Infra.Utils.Http;
using CyvovelAI.Interfaces;
using CyvovelAI.Models;
using CyvovelAI.Prompts.Utils;
using Newtonsoft.Json.Linq;

namespace CyvovelAI;

/// <summary>
/// Sends the user content with the registered prompt of the request type to the /prompt route of the
/// AI service; the wire format is described in AiService.cs.
/// </summary>
public class AiPromptService : IAiPromptService
{
    /// <summary>
    /// Both dependencies are only passed on to AiService.PostAsync; this class reads nothing from
    /// them itself.
    /// </summary>
    private readonly IPlayerSettingsProvider _playerSettingsProvider;
    private readonly IHttpClientWrapper _httpClient;

    public AiPromptService(IPlayerSettingsProvider playerSettingsProvider, IHttpClientWrapper httpClient)
    {
        _playerSettingsProvider = playerSettingsProvider;
        _httpClient = httpClient;
    }

    public Task<AiResponse> AskWithPromptAsync(AiRequestType requestType, List<AiMessageContent> contents, string featureName = null,
        CancellationToken token = default, List<string> tags = null, int timeoutMilliseconds = 0)
    {
        var prompt = PromptRegistry.GetPrompt(requestType);
        // The cast gives the GetAiSettings extension a typed null receiver, meaning no
        // caller-chosen parameters, so the settings come from the prompt alone.
        return SendAsync(prompt, contents, ((AiRequestParameters)null).GetAiSettings(prompt), featureName, tags, timeoutMilliseconds, token);
    }

    public Task<AiResponse> AskWithPromptAsync(AiRequestType requestType, string text, string featureName,
        CancellationToken token, List<string> tags = null, int timeoutMilliseconds = 0)
    {
        // Wraps the text in a one-item content list; unlike the list overload, featureName and
        // token have no defaults here.
        return AskWithPromptAsync(requestType, new List<AiMessageContent> { AiMessageContent.Text(text) }, featureName, token, tags, timeoutMilliseconds);
    }

    public Task<AiResponse> AskWithPromptAsync(AiRequestType requestType, List<AiMessageContent> contents, int maxTokens, string aiType,
        string model, double? temperature, string additionalData, CancellationToken cancellationToken, List<string> tags)
    {
        var prompt = PromptRegistry.GetPrompt(requestType);
        // Caller values, including a null temperature, are handed to GetAiSettings together with
        // the prompt, which returns the settings actually sent.
        var settings = new AiRequestParameters { MaxTokens = maxTokens, AiType = aiType, Model = model, Temperature = temperature }.GetAiSettings(prompt);
        // additionalData fills the FeatureName field of the body, and the timeout is always 0 for
        // this overload.
        return SendAsync(prompt, contents, settings, additionalData, tags, 0, cancellationToken);
    }

    private Task<AiResponse> SendAsync(AiPrompt prompt, List<AiMessageContent> contents, AiRequestParameters settings,
        string featureName, List<string> tags, int timeoutMilliseconds, CancellationToken token)
    {
        // The same id is written into the body and passed to PostAsync, giving each call one
        // identifier on both sides.
        var id = Guid.NewGuid().ToString();
        // Serialized with the shared AiService.Serializer, so property names and value formats
        // follow its settings; a null tags list becomes an empty list, so Tags is never null in
        // the body.
        var body = JObject.FromObject(new
        {
            Id = id,
            Type = prompt.RequestType,
            prompt.SystemPrompt,
            settings.Model,
            settings.MaxTokens,
            settings.Temperature,
            settings.AiType,
            FeatureName = featureName,
            Tags = tags ?? new List<string>(),
            Contents = contents
        }, AiService.Serializer);
        return AiService.PostAsync(_playerSettingsProvider, _httpClient, "prompt", body, id, timeoutMilliseconds, token);
    }
}
