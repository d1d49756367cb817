using TelraVan.Player.PlayableScript;

namespace WebRecorder.Common.Context;

/// <summary>
/// One rule of a rules file: how the player finds, checks and acts on the elements of an
/// application that the rule was recorded for. Instructions point at a rule by RuleId.
/// </summary>
public class RuleObject
{
    public string RuleId { get; set; }
    public string Description { get; set; }
    public string EventType { get; set; }

    /// <summary>
    /// The rule that replaces this one during play; its selectors are added to the instruction.
    /// </summary>
    public string NewDesignRuleId { get; set; }
    public bool PutRuleSelectorsLast { get; set; }

    public bool RunByJs { get; set; }
    public bool RunBySeleniumActionsIfRealOverlay { get; set; }
    public bool InCaseOfMultipleChooseFirstDisplayedOrFirst { get; set; }
    public bool IsClearBeforeSendKeys { get; set; }
    public bool IsClearWithCtrlABeforeSendKeys { get; set; }
    public bool IsPlayAsClipboardPaste { get; set; }
    public bool UseBackupStrategyForInputCleaning { get; set; }
    public bool SkipDisplayedCheck { get; set; }
    public bool ShouldUseValidateByLocation { get; set; } = true;
    public int FocusOutTabsAfterInput { get; set; }

    /// <summary>
    /// "before" or "after": when the page is refreshed around the instruction.
    /// </summary>
    public string Refresh { get; set; }

    public string ElementToFocusBeforeOn { get; set; }
    public string ConfirmElementDisplayXpath { get; set; }
    public string ElementToClickBeforeOn { get; set; }
    public string PartialXpathForFindSibling { get; set; }
    public string ElementIdScopingPattern { get; set; }
    public List<string> ClassesToExcludeFromSelector { get; set; }

    public string BooleanState { get; set; }
    public string BooleanStateAttribute { get; set; }
    public string BooleanStateContainsClass { get; set; }
    public string BooleanStatePath { get; set; }

    public string ExpandState { get; set; }
    public string ExpandStateAttribute { get; set; }
    public string ExpandStateContains { get; set; }
    public string ExpandStatePath { get; set; }

    public string CollapseState { get; set; }
    public string CollapseStateAttribute { get; set; }
    public string CollapseStateContains { get; set; }
    public string CollapseStatePath { get; set; }

    public bool ScrollToValue { get; set; }
    public string ScrollingContainerXpath { get; set; }

    public CaptureData CaptureData { get; set; }
    public PlayableScriptFilterList FilterList { get; set; }
    public TableData TableData { get; set; }
    public List<RuleDomData> DomList { get; set; }
    public Dictionary<string, string> ConversationLabelTranslate { get; set; }
}
