/*
 * Pure checks that accept or reject a found element: size and visibility, readonly inputs, display
 * and location filters, and comparison of live text with the recorded text or an XPath text
 * condition. Text checks normalize both sides before comparing, and defer to OptionTextMatcher or
 * WildcardMatcher when the recorded text is an edited pattern. A rule or instruction can waive
 * single filters.
 */
using System.Text.RegularExpressions;
using TelraVan.Player.PlayableScript;
using Cyvovel.Infra.Text;

namespace PlayerLogic.WebPlayer.WebSelectors;

public static class FoundElementRules
{
    public static bool IsDisplayed(bool renderedVisible, int width, int height)
    {
        // One side of at least 10 pixels is enough, so a 5x12 element passes while 9x9 fails; the
        // rendered flag must also be true.
        return (width >= 10 || height >= 10) && renderedVisible;
    }

    public static bool PassesReadonlyFilter(string tagName, string? readonlyAttribute,
        PlayableScriptWebInstruction instruction, WebRecorder.Common.Context.RuleObject rule)
    {
        if (WaivesReadonlyFilter(instruction, rule))
        {
            return true;
        }
        // Only input elements are filtered: an input passes when it has no readonly attribute or
        // the attribute reads exactly "false", so readonly="" or readonly="readonly" rejects it.
        return tagName != "input" || readonlyAttribute == null || readonlyAttribute == "false";
    }

    public static bool WaivesReadonlyFilter(PlayableScriptWebInstruction? instruction, WebRecorder.Common.Context.RuleObject? rule)
    {
        // A rule recorded for a left mouse button press, or a button click instruction, accepts
        // readonly inputs; with both null nothing is waived.
        if (rule?.EventType == "mouse:lbuttondown")
        {
            return true;
        }
        return instruction?.SubType == PlayableScriptInstructionSubType.ButtonElementClick;
    }

    public static bool PassesDisplayFilter(bool isDisplayed, bool isOnlyCandidate, PlayableScriptWebInstruction? instruction, WebRecorder.Common.Context.RuleObject? rule)
    {
        // The rule may suppress this filter, but only when the element is the only remaining candidate
        if (isOnlyCandidate && rule != null && rule.SkipDisplayedCheck)
        {
            return true;
        }
        return instruction?.ActionType == PlayableScriptWebActionType.SelectCellColor || isDisplayed;
    }
    
    public static bool IsLocationValid(int x, int y, bool isDisplayed, PlayableScriptWebInstruction? instruction)
    {
        // Any non-zero coordinate is valid; (0,0) is valid for a displayed element, and for a
        // hidden one only when the instruction is a mouse-over.
        if (x != 0 || y != 0)
        {
            return true;
        }

        if (!isDisplayed)
        {
            return instruction != null && instruction.ActionType == PlayableScriptWebActionType.MouseOver;
        }
        return true;
    }
    
    public static bool MustValidateText(WebSelector? selector, PlayableScriptWebInstruction? instruction)
    {
        // Button click instructions skip text validation; otherwise a selector is required and
        // either it asks for validation or the recorded text is an edited pattern.
        return (instruction == null || instruction.SubType != PlayableScriptInstructionSubType.ButtonElementClick)
               && selector != null && (selector.MustValidateText() || HasPatternText(instruction));
    }

    public static bool HasPatternText(PlayableScriptWebInstruction? instruction)
    {
        return IsPatternValue(instruction, instruction?.DomElementText);
    }
    
    public static bool IsPatternValue(PlayableScriptWebInstruction? instruction, string? value)
    {
        return instruction is { IsSelectedValueEdited: true } && !string.IsNullOrEmpty(value)
               && OptionTextMatcher.IsPattern(value);
    }

    public static bool TextMatchesRecorded(PlayableScriptWebInstruction? instruction, string elementText, string textContent,
        string value)
    {
        // Order matters: no recorded text fails, a pattern is wildcard-matched against the three
        // live texts, a normalized match with any of them succeeds, and only then is the long text
        // fallback tried.
        if (instruction == null || string.IsNullOrEmpty(instruction.DomElementText))
        {
            return false;
        }

        if (HasPatternText(instruction))
        {
            return MatchesWildcard(instruction.DomElementText, elementText, textContent, value);
        }

        if (!TextDiffers(instruction.DomElementText, elementText, textContent, value))
        {
            return true;
        }

        return HasLongTextAndLongXpath(instruction);
    }
    
    private static bool MatchesWildcard(string pattern, string? elementText, string? textContent, string? value)
    {
        return new[] { elementText, textContent, value }.Any(text => OptionTextMatcher.MatchesText(pattern, text));
    }

    private static bool TextDiffers(string? recorded, string? elementText, string? textContent, string? value)
    {
        var normalizedRecorded = Collapse(Normalize(recorded));
        // Both sides are normalized and have whitespace runs collapsed, so recorded
        // "Save&nbsp;All!" becomes "save all" and equals live "SAVE  ALL"; true only when all
        // three comparisons differ.
        return normalizedRecorded != Collapse(Normalize(elementText))
               && normalizedRecorded != Collapse(Normalize(value))
               && normalizedRecorded != Collapse(Normalize(textContent));
    }
    
    private static bool HasLongTextAndLongXpath(PlayableScriptWebInstruction instruction)
    {
        if (instruction.DisplayText == "Click on element ({screenshot_reference})")
        {
            // A mismatch is tolerated for this screenshot-reference click when the recorded text
            // keeps over 20 word characters after stripping and the XPath splits into more than 10
            // parts.
            if (Regex.Replace(instruction.DomElementText ?? "", @"[^\w\d]", "").Length > 20)
            {
                return (instruction.DomElementXpath ?? "").Split('/').Length > 10;
            }
        }
        return false;
    }
    
    // Replaces non word characters with spaces and converts a text to lower case
    private static string Normalize(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return "";
        }
        return Regex.Replace(text.Replace("&nbsp;", " "), @"[^\w\d]", " ").ToLower().Trim();
    }

    public static bool MatchesTextCondition(string textCondition, string? recordedText, string? elementText,
        string? textContent, string? value, bool recordedTextIsPattern = false)
    {
        if (string.IsNullOrEmpty(textCondition))
        {
            return true;
        }
        // The first non-null of the three texts is used, so an empty elementText is compared as is
        // and the others are ignored.
        var actual = elementText ?? textContent ?? value ?? string.Empty;
        var usesEditableText = textCondition.Contains("!%EditableText%!") && recordedText != null;
        var expected = usesEditableText ? recordedText : ExtractQuotedText(textCondition);

        // A recorded pattern keeps its wildcards, so it must be matched as one instead of as an exact string
        if (usesEditableText && recordedTextIsPattern && OptionTextMatcher.IsPattern(expected!))
        {
            return MatchesWildcardTextCondition(textCondition, Collapse(expected!).Trim(), Collapse(actual).Trim());
        }

        // All spaces are removed from both sides, so "Save All" matches "SaveAll"; translate is
        // tested before contains, so a condition holding both compares case-insensitive equality.
        expected = expected!.Replace(" ", "");
        actual = actual.Replace(" ", "");

        if (textCondition.Contains("translate(string()"))
        {
            return actual.ToLower() == expected.ToLower();
        }

        if (textCondition.Contains("contains(text()")
            || textCondition.Contains("contains(normalize-space(text())"))
        {
            return actual.Contains(expected);
        }

        return actual == expected;
    }
    
    // Matches an element text against a contains/equals/starts-with text condition
    private static bool MatchesWildcardTextCondition(string textCondition, string pattern, string actual)
    {
        var isContains = textCondition.Contains("contains(text()")
                         || textCondition.Contains("contains(normalize-space(text())");
        var isStartsWith = textCondition.Contains("starts-with(");

        var matcher = WildcardMatcher.Create(pattern);
        if (matcher.HasWildcard)
        {
            // Contains wraps the pattern in wildcards on both sides and starts-with appends one,
            // e.g. "Order*" under contains becomes "*Order**"; equality keeps it as is.
            var wildcardPattern = (isContains ? "*" : "") + pattern + (isContains || isStartsWith ? "*" : "");
            return WildcardMatcher.Create(wildcardPattern).IsMatch(actual);
        }

        var comparison = textCondition.Contains("translate(")
            ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        // Without a wildcard the joined segments and the raw pattern are both tried, ignoring case
        // when the condition uses translate.
        var expected = string.Concat(matcher.Segments);

        return new[] { expected, pattern }.Any(expected => isContains ? actual.Contains(expected, comparison)
            : isStartsWith ? actual.StartsWith(expected, comparison) : string.Equals(actual, expected, comparison));
    }
    
    public static string ExtractQuotedText(string textCondition)
    {
        // The condition may quote its expected text with double quotes as well as with single quotes
        var quote = textCondition.Contains('\'') ? '\'' : '"';
        var index = textCondition.IndexOf(quote);
        if (index < 0)
        {
            return string.Empty;
        }
        var value = textCondition.Substring(index + 1).Replace("[", "").Replace("]", "");
        var closingIndex = value.IndexOf(quote);
        return closingIndex >= 0 ? value.Substring(0, closingIndex) : value;
    }

    private static string Collapse(string text)
    {
        return Regex.Replace(text, @"\s+", " ");
    }
}
