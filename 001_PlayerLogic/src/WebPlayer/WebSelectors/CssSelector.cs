/*
 * Builds a CSS selector string fluently: each Add method copies the current Value, appends one
 * fragment, stores it back and returns the same instance, so calls chain left to right, e.g.
 * AddTag("DIV").AddClass("x").AddId("y") yields "div.x#y".
 */
using System.Text;
using TelraVan.Player.PlayableScript;

namespace PlayerLogic.WebPlayer.WebSelectors;

public class CssSelector : WebSelector
{
    public CssSelector(WebSelector selector) : base(selector)
    {
    }

    /// <summary>
    /// Selectors built from a type alone are marked to run with Selenium.
    /// </summary>
    public CssSelector(SelectorType selectorType) : base(selectorType, MustBeRunWith.Selenium)
    {
    }

    public CssSelector AddId(string id)
    {
        var sb = new StringBuilder(Value);
        sb.Append("#").Append(id);
        Value = sb.ToString();
        return this;
    }

    public CssSelector AddTag(string tag, bool shouldAddSpaceBefore = false)
    {
        var sb = new StringBuilder(Value);
        // A leading space makes the tag a descendant of what is already built, e.g. "form" then
        // AddTag("input", true) gives "form input".
        if (shouldAddSpaceBefore)
        {
            sb.Append(" ");
        }

        sb.Append(tag.ToLower());
        Value = sb.ToString();
        return this;
    }

    public CssSelector AddAttribute(string attributeName, string attributeValue)
    {
        var sb = new StringBuilder(Value);
        sb.Append("[").Append(attributeName).Append("='").Append(attributeValue).Append("']");
        Value = sb.ToString();
        return this;
    }

    public CssSelector AddClass(string className)
    {
        var sb = new StringBuilder(Value);
        sb.Append(".").Append(className);
        Value = sb.ToString();
        return this;
    }
}
