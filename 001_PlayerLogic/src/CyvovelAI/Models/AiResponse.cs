using CyvovelAI.Interfaces;

namespace CyvovelAI.Models;

/// <summary>
/// Answer of the AI service to one request, with the tokens it used.
/// </summary>
public class AiResponse
{
    public AiResponse(string id)
    {
        Id = id;
    }

    public string Id { get; set; }
    public string Response { get; set; }
    public AiErrorCode ErrorCode { get; set; }
    public string ErrorMessage { get; set; }
    public int TotalInputTokens { get; set; }
    public int TotalOutputTokens { get; set; }

    /// <summary>
    /// The frames and shadow roots the answer applies to, when there are any.
    /// </summary>
    public object EmbeddedDocumentsList { get; set; }
}
