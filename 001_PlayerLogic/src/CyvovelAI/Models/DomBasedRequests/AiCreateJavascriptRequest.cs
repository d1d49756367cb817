using CyvovelAI.Interfaces;
using CyvovelAI.Prompts.Utils;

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

    public override string QueryFormat => PromptRegistry.GetPrompt(AiRequestType.CreateJavascript).SystemPrompt + HtmlAndRequestBlocks;
}
