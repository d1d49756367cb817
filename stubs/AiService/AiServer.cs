// Stand-in for the AI service (a large language model behind a server) that the player's AI client
// (CyvovelAI.AiService, AiPromptService) calls; the model is not rebuilt. This file is the server: HTTP
// on 127.0.0.1, POST /ask and POST /prompt with the JSON bodies the client sends, answered with
// {"Response"} or {"ErrorCode", "ErrorMessage"} (HTTP 200) as the client reads them.
using System.ComponentModel;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace AiServiceStandIn;

public sealed class AiServer : IAsyncDisposable
{
    private static readonly JsonSerializerOptions WireOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    private readonly WebApplication _app;

    private AiServer(WebApplication app)
    {
        _app = app;
    }

    /// <summary>The address the client's AiServiceUrl names, e.g. http://127.0.0.1:5077.</summary>
    public string Url => _app.Urls.First();

    /// <summary>Starts serving on 127.0.0.1 at the port; port 0 lets the system choose one.</summary>
    public static async Task<AiServer> StartAsync(int port)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        app.MapPost("/ask", (HttpRequest request) => AnswerAsync("ask", request));
        app.MapPost("/prompt", (HttpRequest request) => AnswerAsync("prompt", request));
        await app.StartAsync();
        return new AiServer(app);
    }

    private static async Task<IResult> AnswerAsync(string route, HttpRequest request)
    {
        AiAnswer answer;
        try
        {
            answer = Answers.Answer(await AiRequestContent.ReadAsync(route, await JsonNode.ParseAsync(request.Body)));
        }
        catch (Exception exception) when (exception is JsonException or FormatException or InvalidOperationException or Win32Exception)
        {
            // An unreadable body, bad base64 or no tesseract command: the service failed, not the question.
            answer = new AiAnswer(null, "InternalError", exception.Message);
        }
        return Results.Text(JsonSerializer.Serialize(answer, WireOptions), "application/json");
    }

    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
