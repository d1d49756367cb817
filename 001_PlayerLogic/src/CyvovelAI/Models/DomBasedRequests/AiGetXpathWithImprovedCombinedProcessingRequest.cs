namespace CyvovelAI.Models.DomBasedRequests;

/// <summary>
/// Second call of the combined XPath processing. QueryFormat takes the action type as {0}, the
/// instruction as {1}, the sanitized HTML as {2} and the target word as {3}; the answer is the JSON
/// of AiImprovedCombinedProcessingResponse.
/// </summary>
public class AiGetXpathWithImprovedCombinedProcessingRequest : AiDomBasedRequest
{
    public AiGetXpathWithImprovedCombinedProcessingRequest(string word, bool fromRecording, AiRequestParameters aiSettings)
        : base(word, fromRecording, aiSettings)
    {
    }

    public string InstructionText { get; set; }
    public string SanitizedHtml { get; set; }
    public string TargetWord { get; set; }

    public override string QueryFormat =>
        "Find the element the instruction acts on in the HTML below and answer with JSON only: {{\"xpath\": \"...\", \"improvedInstruction\": \"...\", \"actionType\": \"...\", \"error\": \"\"}}. Put the reason in \"error\" when no element fits.\r\n<<<ActionType\r\n{0}\r\nActionType>>>\r\n<<<Instruction\r\n{1}\r\nInstruction>>>\r\n<<<Html\r\n{2}\r\nHtml>>>\r\n<<<TargetWord\r\n{3}\r\nTargetWord>>>";
}
