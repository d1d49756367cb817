/*
 * Tests the AI client against a local HTTP listener that the test answers by hand. Each test takes
 * the client's single request, checks its path and body, and writes the chosen status and body.
 * The assertions cover how that answer becomes ErrorCode, Response and Id.
 */
using System.Net;
using Cyvovel.Infra.Config;
using Cyvovel.Infra.Utils.Http;
using CyvovelAI;
using CyvovelAI.Interfaces;
using CyvovelAI.Models.DomBasedRequests;
using Newtonsoft.Json;
using Xunit;

namespace PlayerLogic.Tests.AI;

/// <summary>How the AI client turns what the AI service does into the error codes its callers check.</summary>
public class AiClientTests
{
    private static AiService Client(string url)
    {
        var settingsFile = Path.GetTempFileName();
        File.WriteAllText(settingsFile, JsonConvert.SerializeObject(new PlayerSettings { AiServiceUrl = url }));
        return new AiService(new PlayerSettingsProvider(settingsFile), new HttpClientWrapper(new HttpClient()));
    }

    /// <summary>
    /// Rows: a 200 JSON body with Response gives None and that text, and a 200 JSON ErrorCode is
    /// passed through. A 200 body that is not JSON ("Yes") gives DecodingFailure. 403 maps to
    /// NotAllowed and 500 to InternalError.
    /// </summary>
    [Theory]
    [InlineData(200, "{\"Response\":\"Yes\"}", AiErrorCode.None, "Yes")]
    [InlineData(200, "{\"ErrorCode\":\"XPathValueUnavailable\"}", AiErrorCode.XPathValueUnavailable, null)]
    [InlineData(200, "Yes", AiErrorCode.DecodingFailure, null)]
    [InlineData(403, "", AiErrorCode.NotAllowed, null)]
    [InlineData(500, "", AiErrorCode.InternalError, null)]
    public async Task AnswerOfTheServiceGivesTheErrorCode(int status, string answer, AiErrorCode errorCode, string response)
    {
        var (url, listener) = LocalHttp.Listen();
        using var _ = listener;
        // The ask is started but not awaited. This lets the test accept the request and answer it
        // while the call is pending; awaiting first would wait for a response nobody writes.
        var ask = Client(url).AskAsync(new AiValidateDomRequest("Save", false, null) { Id = "1" }, CancellationToken.None, null);

        var context = await listener.GetContextAsync();
        var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
        context.Response.StatusCode = status;
        await context.Response.OutputStream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(answer));
        context.Response.Close();

        var result = await ask;
        Assert.Equal("/ask", context.Request.Url.AbsolutePath);
        Assert.Contains("\"RequestKind\":\"AiValidateDomRequest\"", body);
        // The request's Id "1" comes back on every row, including the error ones.
        Assert.Equal((errorCode, response, "1"), (result.ErrorCode, result.Response, result.Id));
    }

    [Fact]
    public async Task NoServiceGivesInternalErrorAndCallerCancellationThrows()
    {
        var (url, listener) = LocalHttp.Listen();
        // Stopping the listener leaves a URL with nothing behind it. The client then reports
        // InternalError instead of throwing, while a token that is already cancelled does throw.
        listener.Stop();
        Assert.Equal(AiErrorCode.InternalError, (await Client(url).AskAsync(new AiValidateDomRequest("Save", false, null), CancellationToken.None, null)).ErrorCode);

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            Client(url).AskAsync(new AiValidateDomRequest("Save", false, null), new CancellationToken(true), null));
    }
}
