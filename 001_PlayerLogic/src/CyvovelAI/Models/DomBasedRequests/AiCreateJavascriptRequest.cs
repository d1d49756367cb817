namespace CyvovelAI.Models.DomBasedRequests;

/// <summary>
/// Asks for JavaScript code that does the user's request in the page. With several HTML contexts the
/// answer may add a line "SELECTED_CONTEXT: n" naming the one the code runs in.
/// </summary>
public class AiCreateJavascriptRequest : AiDomBasedRequest
{
    public AiCreateJavascriptRequest(string word, bool fromRecording, AiRequestParameters aiSettings,
        bool basedOnBrowserHtml, bool? basedOnBrowserScreenshot = null)
        : base(word, fromRecording, aiSettings)
    {
        BasedOnBrowserHtml = basedOnBrowserHtml;
        BasedOnBrowserScreenshot = basedOnBrowserScreenshot;
    }

    public override string QueryFormat =>
        "Write JavaScript code that runs in the page and does the user's request. Answer with the code only; when the HTML has numbered contexts, add a line SELECTED_CONTEXT: <number> for the one the code belongs to.\r\n<<<Html\r\n{0}\r\nHtml>>>\r\n<<<Request\r\n{1}\r\nRequest>>>";
}
