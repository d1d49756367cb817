namespace CyvovelAI.Models.DomBasedRequests;

/// <summary>
/// Asks whether the page satisfies the user's statement; the answer is Yes or No.
/// </summary>
public class AiValidateDomRequest : AiDomBasedRequest
{
    public AiValidateDomRequest(string word, bool fromRecording, AiRequestParameters aiSettings)
        : base(word, fromRecording, aiSettings)
    {
    }

    public override string QueryFormat =>
        "Decide whether the statement holds for the page HTML below. Answer only Yes or No.\r\n<<<Html\r\n{0}\r\nHtml>>>\r\n<<<Statement\r\n{1}\r\nStatement>>>";
}
