/*
 * Maps every AiRequestType to one AiPrompt that AiPromptService sends, holding the system prompt
 * text, the model name, a token limit and a temperature. The table is built once, on first use of
 * the class, from Create calls, and GetPrompt is a plain lookup in it. Each request type has a
 * single line that holds its prompt text, its answer shape and its token limit together. To change
 * how a caller parses an answer, edit that line's wording, and for a longer answer raise its token
 * limit on the same line.
 */
using CyvovelAI.Interfaces;

namespace CyvovelAI.Prompts.Utils;

/// <summary>
/// The prompt of every request type. Texts in the user message are marked as "&lt;&lt;&lt;Name ... Name&gt;&gt;&gt;"
/// blocks; each prompt states the answer format its callers parse. The model "default" lets the
/// AI service choose its own model.
/// </summary>
public static class PromptRegistry
{
    /// <summary>
    /// Create gives this model name to every prompt, so no request type picks its own model here.
    /// As a public const, its value is compiled into any other assembly that reads it, so changing
    /// it needs those assemblies rebuilt.
    /// </summary>
    public const string DefaultModel = "default";

    /// <summary>
    /// Spliced after the opening sentence of AIPromptWithImage, AIPromptWithImageAndRule and
    /// ExtractWordFromSentence, so all three ask for the same three fields, and editing it changes
    /// all three at once. The escaped quotes become literal quotes in the prompt text, e.g.
    /// {"improvedSentence": ..., "wordForElement": ..., "actionType": ...}. actionType is limited
    /// to four values: Click, Enter Value, Hit Key or Select.
    /// </summary>
    private const string ImprovedSentenceJson =
        "Answer with JSON only: {\"improvedSentence\": the instruction rewritten clearly, or \"Nothing to improve\", \"wordForElement\": the visible text or label of the target element, or \"not found\", \"actionType\": Click, Enter Value, Hit Key or Select}.";

    /// <summary>
    /// Holds 40 entries, one per member of AiRequestType, each only once; order in the array does
    /// not matter. ToDictionary keys them by RequestType and throws on a repeated key. As a failure
    /// in a static initializer, that would make every later use of the class throw. Token limits
    /// follow answer length: 16 for True or False, Yes or No and bare index answers, 64 to 256 for
    /// single words and small JSON objects, and up to 4096 for CreateJavascript, whose answer is
    /// code. KeywordExtraction and KEYWORD_EXTRACTION_FOR_ERROR_HEALING share the same text and
    /// limit.
    /// </summary>
    private static readonly Dictionary<AiRequestType, AiPrompt> Prompts = new[]
    {
        Create(AiRequestType.AIPrompt, "Follow the user's request about a web page and answer with the requested text only, without explanations.", 1024),
        Create(AiRequestType.AIPromptWithImage, "You get a test instruction (Sentence) and a screenshot of the page. " + ImprovedSentenceJson, 512),
        Create(AiRequestType.AIPromptWithImageAndRule, "You get a test instruction (Sentence), a screenshot of the page and the recording rule that produced the instruction (Rule). " + ImprovedSentenceJson, 512),
        Create(AiRequestType.AbstractionLayer_LocotaValidateDom, "Turn the user's question about a web page into the short text to look for in the page HTML. Answer with that text only.", 256),
        Create(AiRequestType.ActionToXpath, "You get an action description, the HTML around the element and a screenshot. Answer with JSON only: {\"xpath\": an XPath of the element the action is done on}, or {\"error\": the reason} when no element fits.", 1024),
        Create(AiRequestType.AnalyzeFile, "Decide whether the user's statement holds for the attached file. Answer only True or False.", 16),
        Create(AiRequestType.AnlizeAction, "You get a sentence describing a recorded action and a screenshot. Answer with JSON only: {\"FinalSentence\": the action as a test instruction with the element's own text marked #like this# and typed input marked !like this!, \"ComponentType\": the kind of element, e.g. button, link, input, label, \"ParameterTextValue\": the text marked with #}.", 512),
        Create(AiRequestType.AskForUserSuggestion, "A step of a browser automation failed. From the user action, the error, the candidates, the page snapshot and the screenshot, suggest what the user can do. Answer with JSON only: {\"type\": \"suggestion\", \"reason\": \"\", \"userAction\": \"\", \"suggestions\": [{\"label\": short text shown to the user, \"action\": the action to run}]}.", 1024),
        Create(AiRequestType.BackendInitiated, "You get a test instruction (Sentence) and a screenshot. Answer only \"coordinates: x, y\" with the page point to click on the target element, or \"not found\".", 256),
        Create(AiRequestType.CaptureValueFromFileAi, "Find the value the user asks for in the attached file. Answer with the value only.", 1024),
        Create(AiRequestType.CaptureValueFromScreenshots, "You get the screenshot taken when the step was recorded and the one taken now. Answer with JSON only: {\"status\": \"SUCCESS\" or \"FAILURE\", \"element_value\": the current value of the marked element, \"reasoning\": why}.", 512),
        Create(AiRequestType.CheckEmptyMouseClickUsingHighlight, "The screenshot may show a highlight around the clicked element. Answer with JSON only: {\"highlightExists\": true or false, \"isEmptyContainerClick\": true when the click hit empty space inside a container}.", 64),
        Create(AiRequestType.ConvertManualScriptToLocotaTest, "Convert the user action into Playwright commands for the page described by the snapshot. Answer with JSON only: {\"commands\": [...], \"needs_user_input\": null or what the user must give, \"next_action\": the action still to do, or empty}.", 2048),
        Create(AiRequestType.CoordinateGenerationFromScreenshots, "You get the instruction, the indication number marked on the recording screenshot, the recording screenshot and the playback screenshot. Find the same element on the playback screenshot. Answer with JSON only: {\"status\": \"SUCCESS\", \"ELEMENT_HIDDEN\" or \"FAILURE\", \"x\": 0, \"y\": 0, \"pre_click_x\": 0, \"pre_click_y\": 0, \"reasoning\": \"\"}; for ELEMENT_HIDDEN give the point to hover or click first in pre_click_x and pre_click_y.", 512),
        Create(AiRequestType.CreateJavascript, "Write JavaScript code that runs in the page and does the user's request. Answer with the code only; when the HTML has numbered contexts, add a line SELECTED_CONTEXT: <number> for the one the code belongs to.", 4096),
        Create(AiRequestType.CreateJavascriptSelector, "Write JavaScript code that returns the element the user describes. Answer with the code only.", 2048),
        Create(AiRequestType.DescribeAction_Only_ActionText, "The screenshot shows a highlighted element that was just used. Describe the action in one short sentence, e.g. Click on 'Save'. Answer with the sentence only.", 128),
        Create(AiRequestType.DetectScrollNeeded, "Decide whether the page must be scrolled to reach the target. Answer with JSON only: {\"needsScroll\": true or false, \"targetWord\": \"\", \"direction\": \"down\", \"up\", \"left\" or \"right\", \"scrollMechanism\": \"content\" or \"scrollbar\", \"scrollContainerXpath\": \"\", \"scrollContainerX\": 0, \"scrollContainerY\": 0, \"visibleAnchorWord\": \"\", \"confidence\": \"high\", \"medium\" or \"low\", \"explanation\": \"\"}.", 512),
        Create(AiRequestType.DomKeywordExtraction, "You get a test instruction (Sentence) and a screenshot. Answer with the visible text of the target element only, or \"not found\".", 64),
        Create(AiRequestType.EditableTextAction_to_Xpath, "You get an action description on a table or list, the HTML around the element and a screenshot. Answer with JSON only: {\"xpath\": an XPath of the element whose text part can vary}, or {\"error\": the reason}.", 1024),
        Create(AiRequestType.ExtractValueFromScreenshot, "Find the value the query asks for on the screenshot. Answer with the value only, or with nothing when it is not visible.", 512),
        Create(AiRequestType.ExtractWordFromSentence, "You get a test instruction (Sentence) and a screenshot. " + ImprovedSentenceJson, 512),
        Create(AiRequestType.ExtractWordFromSentenceBackup, "From the test instruction, answer with the label or visible text of the element it acts on, only.", 64),
        Create(AiRequestType.FindScrollbar, "Find the scrollbar that scrolls the content in the given direction in the HTML. Answer with JSON only: {\"scrollbarHandleXpath\": \"\", \"scrollbarTrackXpath\": \"\", \"scrollContainerXpath\": \"\", \"direction\": \"\", \"confidence\": \"\", \"explanation\": \"\"}; leave scrollbarHandleXpath empty when there is none.", 512),
        Create(AiRequestType.GetAction, "From the test instruction, answer with the name of the field or element it acts on, only.", 64),
        Create(AiRequestType.GetHtmls, "You get a test instruction (Sentence) and numbered HTML parts (Htmls, from 0). Answer with the number of the part that holds the target element, only.", 16),
        Create(AiRequestType.HtmlSelectionForWeb, "You get a test instruction (Sentence), HTML candidates (Htmls, numbered from 0) and a screenshot. Answer with the number of the candidate that holds the target element, only.", 16),
        Create(AiRequestType.IFRAME_HEALING, "You get an instruction and numbered candidate elements with their frame path. Answer with JSON only: {\"selectedIndex\": the option number, or -1 when none fits, \"confidence\": \"high\", \"medium\" or \"low\", \"reasoning\": why}.", 512),
        Create(AiRequestType.ImproveUserPromptToGenerateJavaScriptCode, "Rewrite the user's request (Sentence) so that JavaScript code can be written from it, using the screenshot. Answer with the rewritten request only, or \"Nothing to improve\".", 512),
        Create(AiRequestType.JavascriptSelector, "Write JavaScript code that returns the elements the query describes. Answer with the code only.", 2048),
        Create(AiRequestType.KEYWORD_EXTRACTION_FOR_ERROR_HEALING, "You get a test instruction (Sentence) and a screenshot. Answer with JSON only: {\"success\": \"true\" or \"false\", \"wordFound\": the visible text of the target element, \"explanation\": why}.", 256),
        Create(AiRequestType.KeywordExtraction, "You get a test instruction (Sentence) and a screenshot. Answer with JSON only: {\"success\": \"true\" or \"false\", \"wordFound\": the visible text of the target element, \"explanation\": why}.", 256),
        Create(AiRequestType.SemanticRetryToGetDifferentWordsToSearchHtmlFor, "The words of the user's request were not found in the page. Answer with other words or labels to search for, one per line, or \"not found\".", 256),
        Create(AiRequestType.ToIdentifyCellInTable, "You get an instruction, the table HTML and the recorded row values. Answer with JSON only: {\"xpath\": the XPath of the cell, \"confidence\": \"\", \"explanation\": \"\", \"error\": empty, or the reason when no cell fits}.", 1024),
        Create(AiRequestType.ToIdentifyHeaderIdsInTable, "The screenshot shows a table. Answer with a JSON array of the column headers that identify a row, e.g. [\"Id\"].", 256),
        Create(AiRequestType.Validate, "Decide whether the query holds on the screenshot. Answer only Yes or No.", 16),
        Create(AiRequestType.ValidateExpression, "Decide whether the user's statement is true. Answer only True or False.", 16),
        Create(AiRequestType.Value, "Create the value the user asks for, following the defaults given. Answer with the value only.", 512),
        Create(AiRequestType.Web, "You get a test instruction, a dataset and a screenshot. Answer with the browser actions that carry it out, one per line; refer to dataset values by their key in single quotes.", 1024),
        Create(AiRequestType.XpathGeneration, "You get a test instruction (Sentence), the HTML around the element (Htmls) and a screenshot. Answer with an XPath of the target element only, or \"not found\".", 512)
    }.ToDictionary(p => p.RequestType);

    /// <summary>
    /// The prompt registered for the request type.
    /// </summary>
    public static AiPrompt GetPrompt(AiRequestType requestType)
    {
        // The dictionary indexer throws KeyNotFoundException for a type with no entry; for the 40
        // registered members it always returns a prompt built by Create. For example,
        // GetPrompt(AiRequestType.Validate) returns the Yes or No prompt with a limit of 16
        // tokens.
        return Prompts[requestType];
    }

    /// <summary>
    /// Only the prompt text and the token limit differ per type; model and temperature are the same
    /// for all.
    /// </summary>
    private static AiPrompt Create(AiRequestType requestType, string systemPrompt, int maxTokens)
    {
        // Temperature 0 asks the model for its most likely answer on every call, keeping answers
        // that code parses as steady as the model allows.
        return new AiPrompt
        {
            RequestType = requestType,
            SystemPrompt = systemPrompt,
            Model = DefaultModel,
            MaxTokens = maxTokens,
            Temperature = 0
        };
    }
}
