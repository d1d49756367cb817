namespace CyvovelAI.Models.DomBasedRequests;

/// <summary>
/// Asks for a value shown on the page; the answer is the value alone, or empty when it is not there.
/// </summary>
public class AiExtractValueFromDomRequest : AiDomBasedRequest
{
    public AiExtractValueFromDomRequest(string word, bool fromRecording, AiRequestParameters aiSettings)
        : base(word, fromRecording, aiSettings)
    {
    }

    public override string QueryFormat =>
        "Find the requested value in the page HTML below. Answer with the value only, or with nothing when it is not on the page." + HtmlAndRequestBlocks;
}
