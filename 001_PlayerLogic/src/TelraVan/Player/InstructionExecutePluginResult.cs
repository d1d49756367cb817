using Cyvovel.Infra.Data.Enums;
using TelraVan.Player.PlayableScript;

namespace TelraVan.Player;

/// <summary>
/// Result of running one instruction through a player plugin: its status, the error (message,
/// code and message parameters), the screenshot, the values it produced and, for web
/// instructions, the per-locator outcomes and the AI healing details.
/// </summary>
public class InstructionExecutePluginResult
{
    public InstructionRunStatus Status { get; set; }
    public string ErrorMessage { get; set; }
    public ErrorCodes ErrorCode { get; set; }
    public string[] ErrorMessageParams { get; set; }
    public string Screenshot { get; set; }
    public Guid? ScreenshotId { get; set; }
    public Guid? LocalPlaybackScreenshotId { get; set; }
    public string ActualValue { get; set; }
    public string ActualXpath { get; set; }
    public string AssignParameterValue { get; set; }
    public string AiRawResponse { get; set; }
    public IDictionary<string, string> CyvovelVariables { get; set; }
    public IDictionary<Guid, FindElementResultStatus> LocatorRunStatuses { get; set; } = new Dictionary<Guid, FindElementResultStatus>();
    public IDictionary<Guid, TextConditionStatus> TextConditionStatuses { get; set; } = new Dictionary<Guid, TextConditionStatus>();
    public IDictionary<Guid, bool> EmbeddedDocumentsListRunStatuses { get; set; } = new Dictionary<Guid, bool>();
    public IDictionary<Guid, string> LocatorMessages { get; set; } = new Dictionary<Guid, string>();
    public Dictionary<string, Dictionary<string, ColumnMismatchInfo>> MismatchColumns { get; set; }
    public bool RuleUpdated { get; set; }

    /// <summary>
    /// Set by the skip instruction command: the script's next instruction is not played.
    /// </summary>
    public bool SkipNextInstruction { get; set; }
    public string FailureReasonAi { get; set; }
    public string ImproveText { get; set; }
    public List<IHealedWebSelectorInfo> HealedWebSelectorInfoList { get; set; } = new List<IHealedWebSelectorInfo>();
    public PlayableScriptWebInstruction InstructionToUpdate { get; set; }
    public PlayableScriptWebInstruction InstructionToInsertBefore { get; set; }

    public InstructionExecutePluginResult(InstructionRunStatus status)
    {
        Status = status;
    }

    /// <summary>
    /// Carries a screenshot; a fresh ScreenshotId is given when generateScreenshotId is set.
    /// </summary>
    public InstructionExecutePluginResult(InstructionRunStatus status, string screenshot, bool generateScreenshotId)
    {
        Status = status;
        Screenshot = screenshot;
        if (generateScreenshotId)
        {
            ScreenshotId = Guid.NewGuid();
        }
    }

    public InstructionExecutePluginResult(InstructionRunStatus status, string errorMessage, ErrorCodes errorCode,
        string[] errorMessageParams = null)
    {
        Status = status;
        ErrorMessage = errorMessage;
        ErrorCode = errorCode;
        ErrorMessageParams = errorMessageParams;
    }

    /// <summary>
    /// Copies every field of the given result; the collections are shared, not cloned.
    /// </summary>
    public InstructionExecutePluginResult(InstructionExecutePluginResult result)
    {
        Status = result.Status;
        ErrorMessage = result.ErrorMessage;
        ErrorCode = result.ErrorCode;
        ErrorMessageParams = result.ErrorMessageParams;
        Screenshot = result.Screenshot;
        ScreenshotId = result.ScreenshotId;
        LocalPlaybackScreenshotId = result.LocalPlaybackScreenshotId;
        ActualValue = result.ActualValue;
        ActualXpath = result.ActualXpath;
        AssignParameterValue = result.AssignParameterValue;
        AiRawResponse = result.AiRawResponse;
        CyvovelVariables = result.CyvovelVariables;
        LocatorRunStatuses = result.LocatorRunStatuses;
        TextConditionStatuses = result.TextConditionStatuses;
        EmbeddedDocumentsListRunStatuses = result.EmbeddedDocumentsListRunStatuses;
        LocatorMessages = result.LocatorMessages;
        MismatchColumns = result.MismatchColumns;
        RuleUpdated = result.RuleUpdated;
        SkipNextInstruction = result.SkipNextInstruction;
        FailureReasonAi = result.FailureReasonAi;
        ImproveText = result.ImproveText;
        HealedWebSelectorInfoList = result.HealedWebSelectorInfoList;
        InstructionToUpdate = result.InstructionToUpdate;
        InstructionToInsertBefore = result.InstructionToInsertBefore;
    }

    /// <summary>
    /// Builds an Error result; without a code the error is Unknown.
    /// </summary>
    public static InstructionExecutePluginResult BuildErrorResult(string errorMessage,
        ErrorCodes errorCode = ErrorCodes.Unknown, string[] errorMessageParams = null, string aiRawResponse = null)
    {
        return new InstructionExecutePluginResult(InstructionRunStatus.Error, errorMessage, errorCode, errorMessageParams)
        {
            AiRawResponse = aiRawResponse
        };
    }

    /// <summary>
    /// Passed when the condition holds; otherwise Failed with the given message and code.
    /// </summary>
    public static InstructionExecutePluginResult BuildResult(bool isPassed, string errorMessage, ErrorCodes errorCode,
        string[] errorMessageParams = null, string aiRawResponse = null)
    {
        if (isPassed)
        {
            return new InstructionExecutePluginResult(InstructionRunStatus.Passed)
            {
                AiRawResponse = aiRawResponse
            };
        }

        return new InstructionExecutePluginResult(InstructionRunStatus.Failed, errorMessage, errorCode, errorMessageParams)
        {
            AiRawResponse = aiRawResponse
        };
    }

    public override string ToString()
    {
        return $"Status: {Status}, ErrorCode: {ErrorCode}, ErrorMessage: {ErrorMessage}, ActualValue: {ActualValue}, ActualXpath: {ActualXpath}";
    }
}
