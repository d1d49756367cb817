namespace CyvovelAI.Models.DomBasedRequests;

/// <summary>
/// Result of finding an element from the page HTML. An empty Error means success.
/// </summary>
public class DomBasedResponse
{
    public string Xpath { get; set; } = string.Empty;
    public string Error { get; set; } = string.Empty;
    public string ActionType { get; set; } = string.Empty;
    public string Word { get; set; } = string.Empty;
    public string ImprovedPrompt { get; set; } = string.Empty;
}
