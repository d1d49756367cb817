namespace CyvovelAI.Models.DomBasedRequests;

/// <summary>
/// Collects the minimized HTML around the word; its Query is the HTML alone, which the caller sends
/// with the sentence to the XPath generation prompt.
/// </summary>
public class AiGetDomXpathFallbackRequest : AiDomBasedRequest
{
    public AiGetDomXpathFallbackRequest(string word, bool fromRecording, AiRequestParameters aiSettings)
        : base(word, fromRecording, aiSettings)
    {
    }

    public override string QueryFormat => "{0}";
}
