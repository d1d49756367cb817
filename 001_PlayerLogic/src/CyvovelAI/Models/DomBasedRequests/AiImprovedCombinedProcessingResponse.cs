namespace CyvovelAI.Models.DomBasedRequests;

/// <summary>
/// JSON answer to AiGetXpathWithImprovedCombinedProcessingRequest; a non-empty Error means no element.
/// </summary>
public class AiImprovedCombinedProcessingResponse
{
    public string Xpath { get; set; }
    public string ImprovedInstruction { get; set; }
    public string ActionType { get; set; }
    public string Error { get; set; }
}
