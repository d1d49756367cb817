using System.Net;
using Cyvovel.Infra.Interfaces;
using Cyvovel.Infra.Utils.Http;
using CyvovelAI.Interfaces;
using CyvovelAI.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using NLog;

namespace CyvovelAI;

// Wire format of the AI service, whose address is PlayerSettings.AiServiceUrl (e.g. http://127.0.0.1:5059).
// Each call is a POST with a JSON body (Content-Type application/json); enums travel as their names.
//   POST <AiServiceUrl>/ask (AiService.AskAsync): every property of the request's runtime type (Id, Type,
//     Query, FeatureName, AiType, Model, MaxTokens, Temperature, BasedOnBrowserHtml, BasedOnBrowserScreenshot;
//     DOM requests add Word, UserPrompt, ActionType, FromRecording, QueryFormat and their own fields) plus
//     "RequestKind": the class name, e.g. "AiValidateDomRequest" or "AiExtractValueFromDomRequest".
//   POST <AiServiceUrl>/prompt (AiPromptService.AskWithPromptAsync): {"Id", "Type": the AiRequestType,
//     "SystemPrompt", "Model", "MaxTokens", "Temperature", "AiType", "FeatureName", "Tags": [...],
//     "Contents": [{"Type": "text", "image" or "file", "Content" (base64 for image and file), "MimeType", "FileName"}]}.
//   Model "default", MaxTokens 0 or a null value leave the choice to the service.
// Answer, HTTP 200: {"Response": text, "ErrorCode": an AiErrorCode name (absent means None), "ErrorMessage",
//   "TotalInputTokens", "TotalOutputTokens", "EmbeddedDocumentsList"}; a service that finds no answer says so
//   in ErrorCode and ErrorMessage. On the client side HTTP 401/403 give NotAllowed, other HTTP errors, no
//   connection or no answer in time give InternalError, a 200 body that is no such JSON gives DecodingFailure;
//   cancelling the caller's token throws OperationCanceledException.
public class AiService : IAiService
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    // The time budget a playing instruction gets while the AI answers.
    private const int AnswerTimeBudgetMilliseconds = 60_000;

    internal static readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings
    {
        Converters = { new StringEnumConverter() }
    });

    private static readonly Dictionary<string, string> JsonHeaders = new() { ["Content-Type"] = "application/json" };

    // Both services send through PostAsync, so the summary counts every answer of the AI service.
    private static long _answerCount;
    private static long _totalInputTokens;
    private static long _totalOutputTokens;

    private readonly IPlayerSettingsProvider _playerSettingsProvider;
    private readonly IHttpClientWrapper _httpClient;

    public AiService(IPlayerSettingsProvider playerSettingsProvider, IHttpClientWrapper httpClient)
    {
        _playerSettingsProvider = playerSettingsProvider;
        _httpClient = httpClient;
    }

    public Task<AiResponse> AskAsync(AiBaseRequest request, CancellationToken token, IInstructionExecuteManager instructionExecuteManager)
    {
        if (instructionExecuteManager != null && !string.IsNullOrEmpty(request.Id)
            && instructionExecuteManager.GetTimeoutExpirationTime(request.Id) != DateTime.MinValue)
        {
            token = instructionExecuteManager.RestartExecution(request.Id, AnswerTimeBudgetMilliseconds);
        }

        var body = JObject.FromObject(request, Serializer);
        body["RequestKind"] = request.GetType().Name;
        return PostAsync(_playerSettingsProvider, _httpClient, "ask", body, request.Id, 0, token);
    }

    public void LogSummary()
    {
        Logger.Info($"AI service usage so far: {Interlocked.Read(ref _answerCount)} answers, " +
                    $"{Interlocked.Read(ref _totalInputTokens)} input tokens, {Interlocked.Read(ref _totalOutputTokens)} output tokens");
    }

    /// <summary>
    /// Posts the body to the route of the AI service and reads its answer; a timeout of 0 keeps the
    /// HTTP client's own.
    /// </summary>
    internal static async Task<AiResponse> PostAsync(IPlayerSettingsProvider playerSettingsProvider, IHttpClientWrapper httpClient,
        string route, JObject body, string id, int timeoutMilliseconds, CancellationToken token)
    {
        var url = $"{playerSettingsProvider.GetSettings().AiServiceUrl?.TrimEnd('/')}/{route}";
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        if (timeoutMilliseconds > 0)
        {
            timeout.CancelAfter(timeoutMilliseconds);
        }

        HttpStatusCode status;
        string text;
        try
        {
            using var reply = await httpClient.SendRawDataAsync(HttpMethod.Post, url, body.ToString(Formatting.None), JsonHeaders, timeout.Token);
            status = reply.StatusCode;
            text = await reply.Content.ReadAsStringAsync(timeout.Token);
        }
        catch (Exception ex) when (!token.IsCancellationRequested)
        {
            return Failure(id, AiErrorCode.InternalError, ex is OperationCanceledException
                ? $"AI service at {url} did not answer in time"
                : $"AI service at {url} is not reachable: {ex.Message}");
        }

        if (!((int)status >= 200 && (int)status < 300))
        {
            var errorCode = status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden ? AiErrorCode.NotAllowed : AiErrorCode.InternalError;
            return Failure(id, errorCode, $"AI service at {url} answered {(int)status} {status}: {text}");
        }

        AiResponse response;
        try
        {
            response = JsonConvert.DeserializeObject<AiResponse>(text);
        }
        catch (JsonException ex)
        {
            return Failure(id, AiErrorCode.DecodingFailure, $"AI service at {url} gave an unreadable answer: {ex.Message}");
        }
        if (response == null)
        {
            return Failure(id, AiErrorCode.DecodingFailure, $"AI service at {url} gave an empty answer");
        }

        response.Id = id;
        Interlocked.Increment(ref _answerCount);
        Interlocked.Add(ref _totalInputTokens, response.TotalInputTokens);
        Interlocked.Add(ref _totalOutputTokens, response.TotalOutputTokens);
        return response;
    }

    private static AiResponse Failure(string id, AiErrorCode errorCode, string message)
    {
        Logger.Error(message);
        return new AiResponse(id) { ErrorCode = errorCode, ErrorMessage = message };
    }
}
