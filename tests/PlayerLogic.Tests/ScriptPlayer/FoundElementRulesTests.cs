/*
 * Pins down the rules that decide whether an element found on a page is accepted as the recorded
 * one. The rules cover visible size, read-only inputs, hidden elements, a location at the origin,
 * and whether and how the element's text must match the recorded text. Each rule is a static
 * function of FoundElementRules fed with plain values, a web instruction and a rule object, so
 * each theory row traces one decision from its inputs. Text conditions are written with the
 * placeholder standing where the recorded text goes.
 */
using PlayerLogic.WebPlayer.WebSelectors;
using TelraVan.Player.PlayableScript;
using WebRecorder.Common.Context;
using Xunit;

namespace PlayerLogic.Tests.ScriptPlayer;

public class FoundElementRulesTests
{
    /// <summary>
    /// Short alias so the InlineData condition strings stay readable.
    /// </summary>
    private const string E = RecordedSelectorText.Placeholder;

    [Theory]
    [InlineData(true, 10, 2, true)]
    [InlineData(true, 2, 10, true)]
    [InlineData(true, 9, 9, false)]
    [InlineData(false, 100, 100, false)]
    public void DisplayedNeedsRenderingAndTenPixels(bool rendered, int width, int height, bool expected)
    {
        // Only one dimension has to reach ten: 10x2 and 2x10 are displayed, 9x9 is not, and an
        // element that isn't rendered fails at any size.
        Assert.Equal(expected, FoundElementRules.IsDisplayed(rendered, width, height));
    }

    [Theory]
    [InlineData("input", "readonly", null, false, false)]
    [InlineData("input", "false", null, false, true)]
    [InlineData("input", null, null, false, true)]
    [InlineData("textarea", "readonly", null, false, true)]
    [InlineData("input", "readonly", "mouse:lbuttondown", false, true)]
    [InlineData("input", "readonly", null, true, true)]
    public void ReadonlyInputsAreFilteredUnlessWaived(string tag, string readonlyAttribute, string eventType, bool buttonClick, bool expected)
    {
        var instruction = new PlayableScriptWebInstruction { SubType = buttonClick ? PlayableScriptInstructionSubType.ButtonElementClick : null };

        // A read-only input is dropped only when all of these hold: readonly isn't 'false', the
        // tag is input, the rule has no event type and the step isn't a button element click. A
        // textarea, a rule event type such as a left button down, or a button click each waive the
        // filter.
        Assert.Equal(expected, FoundElementRules.PassesReadonlyFilter(tag, readonlyAttribute, instruction, new RuleObject { EventType = eventType }));
    }

    [Theory]
    [InlineData(true, false, false, false, true)]
    [InlineData(false, false, false, false, false)]
    [InlineData(false, true, true, false, true)]
    [InlineData(false, false, true, false, false)]
    [InlineData(false, false, false, true, true)]
    public void HiddenElementsPassOnlyWhenTheRuleOrActionAllows(bool displayed, bool onlyCandidate, bool skipCheck, bool cellColor, bool expected)
    {
        var instruction = new PlayableScriptWebInstruction { ActionType = cellColor ? PlayableScriptWebActionType.SelectCellColor : PlayableScriptWebActionType.Click };

        // A hidden element passes when it is the only candidate and the rule skips the displayed
        // check, or when the action selects a cell color. Skipping the check alone, while other
        // candidates exist, is not enough.
        Assert.Equal(expected, FoundElementRules.PassesDisplayFilter(displayed, onlyCandidate, instruction, new RuleObject { SkipDisplayedCheck = skipCheck }));
    }

    [Theory]
    [InlineData(5, 0, false, false, true)]
    [InlineData(0, 0, true, false, true)]
    [InlineData(0, 0, false, false, false)]
    [InlineData(0, 0, false, true, true)]
    public void OriginLocationIsAcceptedOnlyWhenDisplayedOrMouseOver(int x, int y, bool displayed, bool mouseOver, bool expected)
    {
        var instruction = new PlayableScriptWebInstruction { ActionType = mouseOver ? PlayableScriptWebActionType.MouseOver : PlayableScriptWebActionType.Click };

        // A location of (0,0) is rejected unless the element is displayed or the action is a mouse
        // over; any other location, such as (5,0), is accepted.
        Assert.Equal(expected, FoundElementRules.IsLocationValid(x, y, displayed, instruction));
    }

    [Theory]
    [InlineData("//a[text()='x']", "x", false, false, true)]
    [InlineData("//a[@id='x']", "x", false, false, false)]
    [InlineData("//a[@id='x']", "x*", true, false, true)]
    [InlineData("//a[text()='x']", "x", false, true, false)]
    public void TextIsValidatedForTextSelectorsAndPatterns(string selectorValue, string text, bool edited, bool buttonClick, bool expected)
    {
        var instruction = new PlayableScriptWebInstruction
        {
            DomElementText = text,
            IsSelectedValueEdited = edited,
            SubType = buttonClick ? PlayableScriptInstructionSubType.ButtonElementClick : null
        };

        // Text must be checked when the XPath compares text(), or when the selected value was
        // edited and may hold a pattern such as x*. A button element click never needs the check,
        // even with a text selector.
        Assert.Equal(expected, FoundElementRules.MustValidateText(new WebSelector(SelectorType.XPath) { Value = selectorValue }, instruction));
    }

    [Theory]
    [InlineData("Save changes", false, "save-changes!", false, true)]
    [InlineData("Save changes", false, "Cancel", false, false)]
    [InlineData("Save*", true, "  saved draft ", false, true)]
    [InlineData("Save*", false, "Saved", false, false)]
    [InlineData("", false, "", false, false)]
    [InlineData("A very long recorded caption text", false, "Other", true, true)]
    [InlineData("Short caption", false, "Other", true, false)]
    public void FoundTextMatchesTheRecordedText(string recorded, bool edited, string found, bool longClick, bool expected)
    {
        var instruction = new PlayableScriptWebInstruction
        {
            DomElementText = recorded,
            IsSelectedValueEdited = edited,
            DisplayText = longClick ? "Click on element ({screenshot_reference})" : "Click",
            DomElementXpath = "/html/body/div/div/div/div/div/div/div/div/span"
        };

        // The comparison is loose: 'Save changes' matches 'save-changes!', so case and punctuation
        // don't count. An edited value is a wildcard pattern tried against trimmed text, while an
        // unedited 'Save*' is literal, and empty recorded text never matches. With the
        // screenshot-referencing display text and this deep span XPath, the long caption is
        // accepted despite different text, but the short one is not.
        Assert.Equal(expected, FoundElementRules.TextMatchesRecorded(instruction, found, null, null));
    }

    [Theory]
    [InlineData("", null, "anything", false, true)]
    [InlineData("[text()='Save all']", null, "Saveall", false, true)]
    [InlineData("[text()='Save']", null, "Save all", false, false)]
    [InlineData("[contains(text(),'Save')]", null, "Save all", false, true)]
    [InlineData("[translate(string(),'ABC','abc')=\"" + E + "\"]", "Save All", "save all", false, true)]
    [InlineData("[contains(text(),'" + E + "')]", "Sa*e", "Save all", true, true)]
    [InlineData("[starts-with(text(),'" + E + "')]", "Sa*e", "Save all", true, true)]
    [InlineData("[text()='" + E + "']", "Sa*e", "Save all", true, false)]
    [InlineData("[text()='" + E + "']", "Sa*e", "Sa*e", false, true)]
    public void ElementTextMatchesTheTextCondition(string condition, string recorded, string elementText, bool isPattern, bool expected)
    {
        // An empty condition accepts anything. text()='Save all' matches 'Saveall', so spaces are
        // ignored in equality, but 'Save' doesn't match 'Save all', and a translate condition
        // folds case. With the pattern flag, contains and starts-with accept 'Sa*e' against 'Save
        // all' while equality does not; without it the asterisk is literal and matches only
        // itself.
        Assert.Equal(expected, FoundElementRules.MatchesTextCondition(condition, recorded, elementText, null, null, isPattern));
    }

    [Theory]
    [InlineData("[text()='Save']", "Save")]
    [InlineData("[text()=\"Save\"]", "Save")]
    [InlineData("[text()='a[1]']", "a1")]
    [InlineData("[text()='open", "open")]
    [InlineData("[@id]", "")]
    public void QuotedTextIsExtractedFromTheCondition(string condition, string expected)
    {
        // Either quote kind is read, brackets inside the text are dropped ('a[1]' gives a1), a
        // missing closing quote still yields the text, and a condition with no quote gives empty.
        Assert.Equal(expected, FoundElementRules.ExtractQuotedText(condition));
    }
}
