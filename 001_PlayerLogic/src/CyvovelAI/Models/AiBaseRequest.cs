using CyvovelAI.Interfaces;

namespace CyvovelAI.Models;

/// <summary>
/// Request sent to the AI service as JSON. Query is the text the model receives.
/// </summary>
public class AiBaseRequest
{
    public string Id { get; set; }
    public AiRequestType Type { get; set; }
    public string Query { get; set; }
    public string FeatureName { get; set; }
    public string AiType { get; set; }
    public string Model { get; set; }
    public int MaxTokens { get; set; }
    public double? Temperature { get; set; }

    /// <summary>
    /// Whether the page HTML is searched and sent with the query.
    /// </summary>
    public bool BasedOnBrowserHtml { get; set; }

    /// <summary>
    /// Whether a browser screenshot is sent; null when the caller did not choose.
    /// </summary>
    public bool? BasedOnBrowserScreenshot { get; set; }

    /// <summary>
    /// Shallow copy of the request keeping its runtime type; with generateNewId the copy gets a new Id.
    /// </summary>
    public static AiBaseRequest Clone(AiBaseRequest request, bool generateNewId)
    {
        var clone = (AiBaseRequest)request.MemberwiseClone();
        if (generateNewId)
        {
            clone.Id = Guid.NewGuid().ToString();
        }
        return clone;
    }

    /// <summary>
    /// Takes the model, token limit and temperature of another request.
    /// </summary>
    public void SetAiSettings(AiBaseRequest request)
    {
        Model = request.Model;
        MaxTokens = request.MaxTokens;
        Temperature = request.Temperature;
    }

    /// <summary>
    /// Takes the instruction's AI settings; null leaves the request unchanged.
    /// </summary>
    protected void SetAiSettings(AiRequestParameters aiSettings)
    {
        if (aiSettings == null)
        {
            return;
        }
        AiType = aiSettings.AiType;
        Model = aiSettings.Model;
        MaxTokens = aiSettings.MaxTokens;
        Temperature = aiSettings.Temperature;
    }
}
