namespace CyvovelAI.Models.DomBasedRequests;

/// <summary>
/// Request built around the page HTML: Word is searched and marked in the page, and Query is built
/// from QueryFormat with the minimized HTML as {0} and UserPrompt as {1}. The word given to the
/// constructor is also the user prompt until one is set.
/// </summary>
public class AiDomBasedRequest : AiBaseRequest
{
    public AiDomBasedRequest(string word, bool fromRecording = false, AiRequestParameters aiSettings = null)
    {
        Word = word;
        UserPrompt = word;
        FromRecording = fromRecording;
        SetAiSettings(aiSettings);
    }

    public string Word { get; set; }
    public string UserPrompt { get; set; }
    public string ActionType { get; set; }
    public bool FromRecording { get; set; }

    /// <summary>
    /// The blocks every query format ends with: the HTML as {0} and the user's request as {1}.
    /// </summary>
    protected const string HtmlAndRequestBlocks = "\r\n<<<Html\r\n{0}\r\nHtml>>>\r\n<<<Request\r\n{1}\r\nRequest>>>";

    public virtual string QueryFormat =>
        "Use the HTML of the page below to answer the user's request." + HtmlAndRequestBlocks;
}
