namespace TelraVan.Player.PlayableScript;

/// <summary>
/// A selector made by AI healing: the selector and its type, the HTML it was made from, the AI
/// tokens it cost and how it must be run.
/// </summary>
public class HealedWebSelectorInfo : IHealedWebSelectorInfo
{
    public HealedWebSelectorInfo(string selector, string selectorType, string sourceHtml, string elementContainerTag,
        string autName, int inputTokens, int outputTokens, string mustBeRunWith)
    {
        Selector = selector;
        SelectorType = selectorType;
        SourceHtml = sourceHtml;
        ElementContainerTag = elementContainerTag;
        Aut = autName;
        InputTokens = inputTokens;
        OutputTokens = outputTokens;
        MustBeRunWith = mustBeRunWith;
    }

    public string Selector { get; set; }
    public string SelectorType { get; }
    public string SourceHtml { get; }
    public string ElementContainerTag { get; }
    public string Aut { get; set; }
    public int InputTokens { get; }
    public int OutputTokens { get; }
    public string MustBeRunWith { get; }
    public string CreatedDuring { get; set; }
    public PlayStatusType PlayStatus { get; set; }

    public override string ToString()
    {
        return $"Selector: {Selector}, SelectorType: {SelectorType}, MustBeRunWith: {MustBeRunWith}, CreatedDuring: {CreatedDuring}, PlayStatus: {PlayStatus}";
    }
}
