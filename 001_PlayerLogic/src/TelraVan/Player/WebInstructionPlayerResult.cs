using Cyvovel.Infra.Data.Enums;
using PlayerLogic.Interfaces.WebPlayer;

namespace TelraVan.Player;

/// <summary>
/// Result of running one web instruction, adding the element that was found and whether the iframe
/// workaround was used.
/// </summary>
public class WebInstructionPlayerResult : InstructionExecutePluginResult
{
    public IElementWrapper? ElementFound { get; set; }
    public bool WasIframeWorkarroundUsed { get; set; }

    public WebInstructionPlayerResult(WebInstructionPlayerResult result) : base(result)
    {
        ElementFound = result.ElementFound;
        WasIframeWorkarroundUsed = result.WasIframeWorkarroundUsed;
    }

    public WebInstructionPlayerResult(InstructionRunStatus status) : base(status)
    {
    }

    public WebInstructionPlayerResult(InstructionRunStatus status, string screenshot) : base(status, screenshot, true)
    {
    }

    public WebInstructionPlayerResult(InstructionRunStatus status, IElementWrapper element) : base(status)
    {
        ElementFound = element;
    }

    public WebInstructionPlayerResult(InstructionRunStatus status, string errorMessage, ErrorCodes errorCode) : base(
        status, errorMessage, errorCode)
    {
    }

    public WebInstructionPlayerResult(InstructionRunStatus status, string errorMessage, IElementWrapper element,
        ErrorCodes errorCode) : base(status, errorMessage, errorCode)
    {
        ElementFound = element;
    }

    /// <summary>
    /// LocatorRunStatuses records the outcome of each locator, keyed by locator id; the base
    /// receives null as its fourth argument.
    /// </summary>
    public WebInstructionPlayerResult(InstructionRunStatus status, string errorMessage, IElementWrapper element,
        ErrorCodes errorCode, IDictionary<Guid, FindElementResultStatus> locatorRunStatuses) : base(status,
        errorMessage, errorCode, null)
    {
        ElementFound = element;
        LocatorRunStatuses = locatorRunStatuses;
    }

    /// <summary>
    /// Also carries MismatchColumns, which may be null.
    /// </summary>
    public WebInstructionPlayerResult(InstructionRunStatus status, string errorMessage, IElementWrapper element,
        ErrorCodes errorCode, IDictionary<Guid, FindElementResultStatus> locatorRunStatuses,
        Dictionary<string, Dictionary<string, TelraVan.Player.PlayableScript.ColumnMismatchInfo>>? mismatchColumns) : base(status,
        errorMessage, errorCode, null)
    {
        ElementFound = element;
        LocatorRunStatuses = locatorRunStatuses;
        MismatchColumns = mismatchColumns;
    }

    public override string ToString()
    {
        string baseString = base.ToString();
        return $"{baseString}, ElementFound: {ElementFound}";
    }

    /// <summary>
    /// Builds an Error result with a fresh ScreenshotId; the element-taking overload is used only
    /// when an element is supplied.
    /// </summary>
    public static WebInstructionPlayerResult BuildErrorResult(
        string screenshot,
        string errorMessage,
        ErrorCodes errorCode,
        IElementWrapper? element = null)
    {
        WebInstructionPlayerResult result;
        if (element != null)
        {
            result = new WebInstructionPlayerResult(InstructionRunStatus.Error, errorMessage, element, errorCode);
        }
        else
        {
            result = new WebInstructionPlayerResult(InstructionRunStatus.Error, errorMessage, errorCode);
        }

        // A new id is generated on every call, so two error results never share a screenshot id
        // even when the screenshot text is the same.
        result.ScreenshotId = Guid.NewGuid();

        result.Screenshot = screenshot;

        return result;
    }
}
