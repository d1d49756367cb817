/*
 * Names the kinds of AI request; PromptRegistry holds exactly one prompt for each of the 40
 * members, and the chosen member is sent in the Type field of the request body.
 */
namespace CyvovelAI.Interfaces;

/// <summary>
/// Kind of AI request; each one has its own prompt in PromptRegistry.
/// </summary>
public enum AiRequestType
{
    /// <summary>
    /// Adding a member needs a matching Create line in PromptRegistry, or GetPrompt throws
    /// KeyNotFoundException for it.
    /// </summary>
    AIPrompt,
    AIPromptWithImage,
    AIPromptWithImageAndRule,
    AbstractionLayer_LocotaValidateDom,
    ActionToXpath,
    AnalyzeFile,
    AnlizeAction,
    AskForUserSuggestion,
    BackendInitiated,
    CaptureValueFromFileAi,
    CaptureValueFromScreenshots,
    CheckEmptyMouseClickUsingHighlight,
    ConvertManualScriptToLocotaTest,
    CoordinateGenerationFromScreenshots,
    CreateJavascript,
    CreateJavascriptSelector,
    DescribeAction_Only_ActionText,
    DetectScrollNeeded,
    DomKeywordExtraction,
    EditableTextAction_to_Xpath,
    ExtractValueFromScreenshot,
    ExtractWordFromSentence,
    ExtractWordFromSentenceBackup,
    FindScrollbar,
    GetAction,
    GetHtmls,
    HtmlSelectionForWeb,
    IFRAME_HEALING,
    ImproveUserPromptToGenerateJavaScriptCode,
    JavascriptSelector,
    KEYWORD_EXTRACTION_FOR_ERROR_HEALING,
    KeywordExtraction,
    SemanticRetryToGetDifferentWordsToSearchHtmlFor,
    ToIdentifyCellInTable,
    ToIdentifyHeaderIdsInTable,
    Validate,
    ValidateExpression,
    Value,
    Web,
    XpathGeneration
}
