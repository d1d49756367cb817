using System.Xml.XPath;
using PlayerLogic.WebPlayer;
using PlayerLogic.WebPlayer.Selenium;
using PlayerLogic.WebPlayer.WebSelectors;
using TelraVan.Player.PlayableScript;
using Xunit;

namespace PlayerLogic.Tests.ScriptPlayer;

public class SelectorRewritingTests
{
    private const string P = RecordedSelectorText.Placeholder;
    private const string Fold = "'ABCDEFGHIJKLMNOPQRSTUVWXYZ','abcdefghijklmnopqrstuvwxyz'";

    private static string Select(string xpath)
    {
        var document = new XPathDocument(new StringReader("<r><a>database</a><a>Data  Base</a><a>codes</a><a>Lt</a></r>"));
        return string.Join("|", document.CreateNavigator().Select(xpath).Cast<XPathNavigator>().Select(node => node.Value));
    }

    [Theory]
    [InlineData("//a[text()='" + P + "']", "data*", "database")]
    [InlineData("//a[text()='" + P + "']", "*des", "codes")]
    [InlineData("//a[text()='" + P + "']", "d*a*e", "database")]
    [InlineData("//a[contains(text(),'" + P + "')]", "*t*s*", "database|Data  Base")]
    [InlineData("//a[starts-with(text(),'" + P + "')]", "c*s", "codes")]
    [InlineData("//a[translate(text()," + Fold + ")=translate('" + P + "'," + Fold + ")]", "DATA*", "database|Data  Base")]
    [InlineData("//a[normalize-space(text())=normalize-space('" + P + "')]", "Data   B*", "Data  Base")]
    public void WildcardRewriteSelectsWhatThePatternMatches(string xpath, string pattern, string expected)
    {
        var rewritten = WildcardXPathRewriter.TryRewrite(xpath, P, pattern);

        Assert.Equal(expected, Select(rewritten));
    }

    [Fact]
    public void APatternThatHoldsThePlaceholderTextIsRewrittenOnce()
    {
        Assert.Equal("database", Select(WildcardXPathRewriter.TryRewrite("//a[text()='data']", "data", "data*")));
    }

    [Theory]
    [InlineData("//a[text()='" + P + "']", "data")]
    [InlineData("//a[text()!='" + P + "']", "data*")]
    [InlineData("//a[substring-before(text(),'" + P + "')]", "data*")]
    [InlineData("//a[text()='x " + P + "']", "data*")]
    public void WildcardRewriteKeepsTheExactMatchWhenItCannotRewrite(string xpath, string pattern)
    {
        Assert.Null(WildcardXPathRewriter.TryRewrite(xpath, P, pattern));
    }

    [Theory]
    [InlineData("plain")]
    [InlineData("it's")]
    [InlineData("say \"hi\"")]
    [InlineData("it's \"both\"")]
    public void XPathLiteralEvaluatesBackToTheText(string text)
    {
        var literal = XPathLiteral.Of(text);

        Assert.Equal(text, new XPathDocument(new StringReader("<r/>")).CreateNavigator().Evaluate("string(" + literal + ")"));
    }

    [Theory]
    [InlineData("//a[text()='codes' or text()='Lt']")]
    [InlineData("//a[normalize-space(text())='codes' or normalize-space(text())='Lt']")]
    [InlineData("//a[text()=normalize-space('codes') or text()=normalize-space('Lt')]")]
    public void NormalizingKeepsEachComparisonsOwnText(string xpath)
    {
        Assert.Equal("codes|Lt", Select(SeleniumElementFinder.NormalizeTextComparison(xpath)));
    }

    [Theory]
    [InlineData("//a[text()='" + P + "' and @title='a&amp;b']", "data*", false, "//a[text()='data*' and @title='a&b']")]
    [InlineData("//a[text()='" + P + "']", "data*", true, "//a[(starts-with(text(),'data'))]")]
    [InlineData("//a[text()='" + P + "']", @"data\*", true, "//a[text()='data*']")]
    [InlineData("//a[text()!='" + P + "']", "data*", true, "//a[text()!='data*']")]
    public void RecordedSelectorTextFillsThePlaceholderAndDecodes(string selectorValue, string selectedValue, bool edited, string expected)
    {
        var selector = new WebSelector(SelectorType.XPath) { Value = selectorValue };
        var instruction = new PlayableScriptWebInstruction { SelectedValue = selectedValue, IsSelectedValueEdited = edited, Variables = new() };

        RecordedSelectorText.Resolve(selector, instruction);

        Assert.Equal(expected, selector.Value);
    }

    [Theory]
    [InlineData(PlayableScriptWebActionType.Click, "FieldName=F", "V", "T", "F")]
    [InlineData(PlayableScriptWebActionType.ChangeValue, "FieldName=F", "V", "T", "V")]
    [InlineData(PlayableScriptWebActionType.Click, "FieldName=F;selectedValue=S", "V", "T", "V")]
    [InlineData(PlayableScriptWebActionType.Click, "selectedValue=S", "", "T", "T")]
    [InlineData(PlayableScriptWebActionType.Click, "selectedValue=S", null, null, "S")]
    [InlineData(PlayableScriptWebActionType.Click, "", null, null, null)]
    public void EditableValueFollowsItsPrecedence(PlayableScriptWebActionType action, string variables, string selectedValue, string text, string expected)
    {
        var instruction = new PlayableScriptWebInstruction
        {
            ActionType = action,
            Variables = ScriptPlayerTestData.Variables(variables),
            SelectedValue = selectedValue,
            DomElementText = text
        };

        Assert.Equal(expected, RecordedSelectorText.EditableValueOf(instruction));
    }

    [Theory]
    [InlineData("/html/body/div[2]/form/div/span/input", 2, "//div[2]/form/div/span/input")]
    [InlineData("/a/b/c/d/e/f/g/h/i/j/k/l/m/n/o/p/q/r/s/t", 12, "//m/n/o/p/q/r/s/t")]
    public void FirstTagRemoverShortensWithinItsLimits(string xpath, int expectedCount, string expectedLast)
    {
        var remover = new XpathFirstTagRemover(xpath);
        var shortened = new List<string>();
        while (remover.IsXpathFirstTagCanBeRemoved())
        {
            shortened.Add(remover.GetXpathWithRemovedFirstTag());
        }

        Assert.Equal(expectedCount, shortened.Count);
        Assert.Equal(expectedLast, shortened[^1]);
    }

    [Theory]
    [InlineData("<input type=\"checkbox\">", "/html/body/div/label[2]/input", true, "/html/body/div/label[2]", "label")]
    [InlineData("<input type=\"text\">", "/html/body/div/label[2]/input", false, "/html/body/div/label[2]/input", "input")]
    [InlineData("<span type=\"CheckBox\">", "/html/body/div/span", true, "/html/body/div/span", "input")]
    public void RecordedRulesMoveACheckboxToItsContainer(string html, string xpath, bool expectedResult, string expectedXpath, string expectedTag)
    {
        var instruction = new PlayableScriptWebInstruction { DomElementHtml = html, DomElementXpath = xpath, DomElementTagName = "input" };

        Assert.Equal(expectedResult, RecordedInstructionRules.Apply(instruction, null));
        Assert.Equal(expectedXpath, instruction.DomElementXpath);
        Assert.Equal(expectedTag, instruction.DomElementTagName);
    }
}
