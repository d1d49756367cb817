/*
 * Carries everything the web player reads to replay one recorded step, as settable properties with
 * no validation, plus a Clone for changing variables without touching the original. The properties
 * fall into groups: action and script identity, rule and AI flags, browser and tab handling, the
 * recorded element and its frames, typing and selection options, table row data, scrolling, and
 * screenshots. Nullable value types mark settings that may be absent, so null there differs from 0
 * or from an enum's first member.
 */
using PlayerLogic.WebPlayer.WebSelectors;
using TelraVan.WebRecorder.Model;

namespace TelraVan.Player.PlayableScript;

/// <summary>
/// A recorded web instruction: the action, the element it was recorded on (DOM details, locators,
/// location, frames), table and scroll details, and the flags the player follows.
/// </summary>
public class PlayableScriptWebInstruction : PlayableScriptBaseInstruction
{
    public PlayableScriptWebActionType ActionType { get; set; }
    public PlayableScriptInstructionSubType? SubType { get; set; }
    public PlayableScriptPluginType? PluginType { get; set; }
    public ToolType? ToolType { get; set; }
    /// <summary>
    /// Held as a string; the names it can take are the members of CommandTypes.
    /// </summary>
    public string CommandType { get; set; }
    public int Index { get; set; }
    public int InstructionIndex { get; set; }
    public PlayableScriptStep ParentStep { get; set; }
    public string OriginalDisplayText { get; set; }
    public string ParameterName { get; set; }
    public string DateFormat { get; set; }
    public string scriptBuilderVersion { get; set; }

    public string AutName { get; set; }
    public string RuleId { get; set; }
    public string RecordedRuleId { get; set; }
    public string RuleFileName { get; set; }
    public string AiRecognizedComponent { get; set; }
    public bool UseAiPlaybackSelfHealing { get; set; }
    public bool IsImproveTextUsingAI { get; set; }

    /// <summary>
    /// Held as a string, unlike the integrator's BrowserType enum property, so it must be converted
    /// before the two can be compared.
    /// </summary>
    public string BrowserType { get; set; }
    public string BrowserWindowMode { get; set; }
    public bool IsFullScreen { get; set; }
    /// <summary>
    /// RecordingTabId and RecordingOpenedTabId are ints, matching the int tab ids that the
    /// integrator's tab methods take, such as UpdateCurrentRunChromeTabIdToRecordingChromeTabId.
    /// </summary>
    public int RecordingTabId { get; set; }
    public int RecordingOpenedTabId { get; set; }
    public bool IsSwitchTab { get; set; }
    public bool IsOpenInNewTab { get; set; }
    public bool IsRightClickAndOpenInNewTab { get; set; }
    /// <summary>
    /// Nullable, so an instruction may carry no strategy at all; its values are Title and Index,
    /// with FindTabParameter kept as a separate string.
    /// </summary>
    public FindTabStrategyType? FindTabStrategy { get; set; }
    public string FindTabParameter { get; set; }
    public bool WebNavigation { get; set; }
    public string NavigationUrl { get; set; }
    public bool CheckPageLoad { get; set; }
    public string ConfirmPageLoadByJs { get; set; }
    public string ConfirmElementDisplayXpath { get; set; }
    public int? WaitTime { get; set; }
    public WaitTimeMode? WaitTimeMode { get; set; }

    public string DomElementHtml { get; set; }
    public string DomElementId { get; set; }
    public string DomElementName { get; set; }
    public string DomElementTagName { get; set; }
    public string DomElementText { get; set; }
    public string DomElementType { get; set; }
    public string DomElementXpath { get; set; }
    public string OrigDomElementXpath { get; set; }
    public ElementLocationData ElementLocationData { get; set; }
    public List<WebSelector> Selectors { get; set; }
    public string FrameList { get; set; }
    /// <summary>
    /// The same List&lt;DomData&gt; type that IWebAutomationIntegrator.SwitchToShadowDomAndFrame
    /// and SwitchToShadowDomAndFrameAndCheckElementFound take.
    /// </summary>
    public List<DomData> EmbeddedDocumentsList { get; set; }
    public List<DomData> PreviousEmbeddedDocumentsList { get; set; }
    public bool IframeHealingAttempted { get; set; }
    public string ElementToFocusBeforeOn { get; set; }
    public string ElementToClickBeforeOn { get; set; }
    public bool InCaseOfMultipleChooseFirstDisplayedOrFirst { get; set; }
    public bool IsWarning { get; set; }
    public bool IsEnriched { get; set; }
    public bool ConvertedFromPlayer2 { get; set; }
    public bool IsExecutable { get; set; }

    public string SendKeys { get; set; }
    public string SelectedValue { get; set; }
    public bool IsSelectedValueEdited { get; set; }
    public bool CtrlKeyPressed { get; set; }
    public bool RunByJs { get; set; }
    public bool RunBySeleniumActionsIfRealOverlay { get; set; }
    public bool IsClearBeforeSendKeys { get; set; }
    public bool IsClearWithCtrlABeforeSendKeys { get; set; }
    public bool IsPlayAsClipboardPaste { get; set; }
    public bool UseBackupStrategyForInputCleaning { get; set; }
    public bool IsConfirmInstruction { get; set; }
    public bool IsExecuteScript { get; set; }
    public List<string> SapGuiCommandValue { get; set; }
    public List<string> SapGuiCommandValueTemplate { get; set; }
    public PlayableScriptFilterList FilterList { get; set; }

    public TableData TableData { get; set; }
    /// <summary>
    /// Each entry is one recorded cell with its header, value and match operator; the list is null
    /// until set.
    /// </summary>
    public List<CellData> TableRowData { get; set; }
    public int? NonPersistedRowTableIndex { get; set; }

    public string ScrollContainerType { get; set; }
    public string ScrollContainerXpath { get; set; }
    public string ScrollbarHandleXpath { get; set; }
    public string ScrollbarTrackXpath { get; set; }
    public string ScrollDirection { get; set; }
    public string ScrollTargetType { get; set; }
    public string ScrollTargetWord { get; set; }
    public string ScrollTargetWordXpathTemplate { get; set; }
    public string ScrollTargetXpath { get; set; }
    /// <summary>
    /// ScrollPixels and ScrollMaxScrolls are nullable ints, so an unset value is null rather than
    /// 0.
    /// </summary>
    public int? ScrollPixels { get; set; }
    public int? ScrollMaxScrolls { get; set; }

    public string Screenshot { get; set; }
    public Guid? ScreenshotId { get; set; }
    public string ScreenshotUrl { get; set; }
    public string CurrentScreenshotOption { get; set; }

    /// <summary>
    /// A copy whose variables are copies too, so changing a variable of the clone leaves this
    /// instruction as it is. The other lists and objects are shared.
    /// </summary>
    public PlayableScriptWebInstruction Clone()
    {
        // MemberwiseClone also copies the base class's fields. Value properties such as Index or
        // WaitTime become independent, while Selectors, TableRowData and ParentStep stay the same
        // objects.
        var clone = (PlayableScriptWebInstruction)MemberwiseClone();
        // A null Variables stays null through ?., and an empty list becomes a new empty list. Each
        // copy gets only the ten properties listed; any other property of PlayableScriptVariable
        // keeps its constructor default. Options is assigned as is, so the copies share whatever
        // Options refers to.
        clone.Variables = Variables?.Select(variable => new PlayableScriptVariable
        {
            Name = variable.Name,
            Value = variable.Value,
            TypeAsEnum = variable.TypeAsEnum,
            IsExpression = variable.IsExpression,
            IsConfirmedExpression = variable.IsConfirmedExpression,
            IsAssignToParameter = variable.IsAssignToParameter,
            Editable = variable.Editable,
            Options = variable.Options,
            CalculatedValue = variable.CalculatedValue,
            IsVariableCalculated = variable.IsVariableCalculated
        }).ToList();
        return clone;
    }
}
