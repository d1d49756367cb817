/*
 * Prepares a recorded web instruction for playback from its application rule: Apply copies the
 * rule's playback flags onto the instruction, blanks a text that is only a non-breaking space
 * entity, strips excluded class conditions from the instruction's selectors, and finally may
 * retarget a checkbox XPath to its parent element. The return value is whatever the checkbox step
 * reports, and a null instruction returns false.
 */
using OpenQA.Selenium.Interactions;
using Cyvovel.Infra.Text;
using TelraVan.Player.PlayableScript;
using HtmlAgilityPack;
using WebRecorder.Common.Context;

namespace PlayerLogic.WebPlayer.WebSelectors;

public static class RecordedInstructionRules
{
    private const string SPACE_HTML_STRING = "&nbsp;";

    public static bool Apply(PlayableScriptWebInstruction? instruction, RuleObject? rule)
    {
        if (instruction == null)
        {
            return false;
        }

        // Flags are overwritten, not merged, so a null rule resets all seven to false.
        instruction.RunByJs = rule is { RunByJs: true };
        instruction.RunBySeleniumActionsIfRealOverlay = rule is { RunBySeleniumActionsIfRealOverlay: true };
        instruction.InCaseOfMultipleChooseFirstDisplayedOrFirst = rule is { InCaseOfMultipleChooseFirstDisplayedOrFirst: true };
        instruction.IsClearBeforeSendKeys = rule is { IsClearBeforeSendKeys: true };
        instruction.IsClearWithCtrlABeforeSendKeys = rule is { IsClearWithCtrlABeforeSendKeys: true };
        instruction.IsPlayAsClipboardPaste = rule is { IsPlayAsClipboardPaste: true };
        instruction.UseBackupStrategyForInputCleaning = rule is { UseBackupStrategyForInputCleaning: true };
        if (instruction.DomElementText == SPACE_HTML_STRING)
        {
            instruction.DomElementText = "";
        }

        DropExcludedClassConditions(instruction, rule);

        return RewriteCheckboxXpathToItsContainer(instruction);
    }
    
    // Removes the class conditions of the excluded classes from the instruction's selectors
    private static void DropExcludedClassConditions(PlayableScriptWebInstruction instruction, RuleObject? rule)
    {
        var excludedClasses = rule?.ClassesToExcludeFromSelector;
        if (excludedClasses == null || excludedClasses.Count == 0 || instruction.Selectors == null)
        {
            return;
        }

        foreach (var selector in instruction.Selectors)
        {
            if (string.IsNullOrEmpty(selector?.Value))
            {
                continue;
            }

            foreach (var excludedClass in excludedClasses)
            {
                var condition = "contains(@class, '" + excludedClass + "')";
                // Only the two joined forms are removed, e.g. excluding "a" turns
                // "//div[contains(@class, 'a') and @id='b']" into "//div[@id='b']"; a class
                // condition alone in its brackets stays.
                selector.Value = selector.Value.Replace(" and " + condition, "")
                    .Replace("[" + condition + " and ", "[");
            }
        }
    }

    private static bool RewriteCheckboxXpathToItsContainer(PlayableScriptWebInstruction instruction)
    {
        if (instruction.DomElementHtml == null || string.IsNullOrEmpty(instruction.DomElementXpath))
        {
            return false;
        }

        var htmlDoc = new HtmlAgilityPack.HtmlDocument();
        htmlDoc.LoadHtml(instruction.DomElementHtml.RemoveNewLines());
        // Only the first top-level node of the recorded HTML is inspected for type="checkbox".
        var htmlNode = htmlDoc.DocumentNode.FirstChild;
        var attributes = htmlNode?.Attributes.ToList() ?? [];
        var typeAttribute = attributes.Find(a => a.Name == "type");

        if (typeAttribute == null || typeAttribute.Value.ToLower() != "checkbox")
        {
            return false;
        }

        var domXpath = instruction.DomElementXpath;
        var lastPathSeparator = domXpath.LastIndexOf('/');
        if (lastPathSeparator <= 0)
        {
            return false;
        }

        var checkboxTag = domXpath.Substring(lastPathSeparator + 1);
        // A checkbox whose last XPath segment is not an input returns true without changing the
        // XPath.
        if (!checkboxTag.StartsWith("input", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        instruction.OrigDomElementXpath = domXpath;
        // For "/html/body/label/input" the original is kept and the XPath becomes
        // "/html/body/label"; the tag name changes only when the new last segment has a predicate,
        // e.g. "div[2]" gives "div".
        instruction.DomElementXpath = domXpath.Substring(0, lastPathSeparator);
        var tagNameStart = instruction.DomElementXpath.LastIndexOf('/') + 1;
        var tagNameAttributesStart = instruction.DomElementXpath.LastIndexOf('[');
        if (tagNameAttributesStart > tagNameStart)
        {
            instruction.DomElementTagName = instruction.DomElementXpath.Substring(tagNameStart, tagNameAttributesStart - tagNameStart);
        }

        return true;
    }

}
