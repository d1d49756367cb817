namespace CyvovelAI.Models.DomBasedRequests;

/// <summary>
/// Asks for JavaScript code that returns the element the user describes.
/// </summary>
public class AiCreateJavascriptSelectorRequest : AiDomBasedRequest
{
    public AiCreateJavascriptSelectorRequest(string word, bool fromRecording, AiRequestParameters aiSettings)
        : base(word, fromRecording, aiSettings)
    {
    }

    public override string QueryFormat =>
        "Write JavaScript code that returns the element the user describes, using the page HTML below. Answer with the code only." + HtmlAndRequestBlocks;
}
