using NLog;
using PlayerLogic.Interfaces.WebPlayer;
using TelraVan.Player.PlayableScript;
using TelraVan.Rules.Reader;
using WebRecorder.Common.Context;

namespace PlayerLogic.WebPlayer.WebSelectors;

/// <summary>
/// Builds XPath selector candidates from the recorded element (id, name, relevant attributes and
/// classes, text, XPath) under the instruction's rule, and merges them with the recorded selectors.
/// </summary>
public class WebSelectorBuilder : IWebSelectorBuilder
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    private readonly IRulesReader _rulesReader;
    private readonly WebInstructionAIPlayer _webInstructionAiPlayer;
    private Dictionary<string, RuleObject> _rules;

    public WebSelectorBuilder(IRulesReader rulesReader, WebInstructionAIPlayer webInstructionAiPlayer)
    {
        _rulesReader = rulesReader;
        _webInstructionAiPlayer = webInstructionAiPlayer;
        _rules = rulesReader.GetRulesDictionary();
    }

    /// <summary>
    /// The rule's selectors come before the recorded ones unless the rule puts them last, as when a
    /// next rule is followed; a value already in the list is not added again.
    /// </summary>
    public List<WebSelector> BuildSelectors(PlayableScriptWebInstruction instruction, bool includeText = true)
    {
        var ruleSelectors = BuildSelectorsFromRule(instruction, out _);
        var recordedSelectors = instruction.Selectors ?? new List<WebSelector>();
        var selectors = GetRule(instruction) is { PutRuleSelectorsLast: true }
            ? recordedSelectors.Concat(ruleSelectors)
            : ruleSelectors.Concat(recordedSelectors);
        return selectors.Where(selector => includeText || !selector.MustValidateText())
            .DistinctBy(selector => selector.Value).ToList();
    }

    /// <summary>
    /// The player's build (PLAYER) first runs the rule's edit logic: the rule's flags and the checkbox
    /// container are set on the instruction, and the svg, list and radio XPaths are worked out on a
    /// copy. RunBeforeEditLogic builds from the instruction as it is and leaves it unchanged.
    /// </summary>
    public List<WebSelector> BuildSelectorsFromRule(PlayableScriptWebInstruction instruction, out bool addedWithText,
        MustBeRunWith mustBeRunWith = MustBeRunWith.PLAYER)
    {
        var rule = GetRule(instruction);
        var source = instruction;
        var helper = new WebSelectorsBuilderHelper(source, rule);
        if (mustBeRunWith != MustBeRunWith.RunBeforeEditLogic)
        {
            RecordedInstructionRules.Apply(instruction, rule);
            source = instruction.Clone();
            helper = new WebSelectorsBuilderHelper(source, rule);
            helper.FixXpath();
            if (!string.IsNullOrEmpty(source.DomElementXpath) && helper.InstructionIsList())
            {
                helper.GetCorrectXpath();
            }
        }

        var tag = string.IsNullOrEmpty(source.DomElementTagName) ? "*" : source.DomElementTagName;
        var selectors = new List<WebSelector>();
        if (!string.IsNullOrEmpty(source.DomElementId))
        {
            selectors.Add(new XPathSelector(SelectorType.XPath).AddTag(tag).AddId(source.DomElementId));
        }

        if (!string.IsNullOrEmpty(source.DomElementName))
        {
            selectors.Add(new XPathSelector(SelectorType.XPath).AddTag(tag).AddAttribute("name", source.DomElementName));
        }

        if (source.DomElementHtml != null)
        {
            var attributes = helper.GetElementAttributes(source.DomElementHtml);
            var selector = new XPathSelector(SelectorType.XPath).AddTag(tag)
                .AddAttributes(helper.GetRelevantAttrForTagName(tag), attributes, out var attributesAdded);
            var classes = helper.GetOnlyRelevantClasses(attributes.Find(attribute => attribute.Name == "class"));
            if (classes != string.Empty)
            {
                selector.AddClasses(classes.Split(' ', StringSplitOptions.RemoveEmptyEntries));
            }

            if (attributesAdded || classes != string.Empty)
            {
                selectors.Add(selector);
            }
        }

        // The text is the editable-text placeholder when a variable gives it at play time.
        var text = helper.getEditableTextParam(source);
        if (text != string.Empty)
        {
            selectors.Add(new XPathSelector(SelectorType.XPath).AddTag(tag).AddEqualText(text, "string()"));
        }

        if (!string.IsNullOrEmpty(source.DomElementXpath))
        {
            selectors.Add(new XPathSelector(SelectorType.XPath).AddXPath(source.DomElementXpath));
        }

        addedWithText = selectors.Any(selector => selector.MustValidateText());
        Logger.Info($"Built {selectors.Count} selectors for instruction {instruction.Uid} with rule '{instruction.RuleId}'");
        return selectors;
    }

    /// <summary>
    /// The AI describes the recorded action, which rewrites the display text, and makes an XPath
    /// selector that is added to the instruction's selectors.
    /// </summary>
    public async Task<(WebSelector selector, IHealedWebSelectorInfo healInfo)> ImproveInstructionDisplayTextAndSelectorUsingAi(
        PlayableScriptWebInstruction instruction, string html, CancellationToken token)
    {
        var (selector, healInfo, _) = await _webInstructionAiPlayer.CreateXpathSelectorUsingAi(
            instruction, html, false, true, true, false, null, token);
        return (selector, healInfo);
    }

    public void AddRule(RuleObject rule)
    {
        _rules[rule.RuleId] = rule;
    }

    public void ReloadRules()
    {
        _rules = _rulesReader.GetRulesDictionary();
    }

    private RuleObject GetRule(PlayableScriptWebInstruction instruction)
    {
        return instruction.RuleId != null && _rules.TryGetValue(instruction.RuleId, out var rule) ? rule : null;
    }
}
