using HtmlAgilityPack;
using TelraVan.Player.PlayableScript;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace PlayerLogic.WebPlayer.WebSelectors
{
    /// <summary>
    /// Extends <see cref="WebSelector"/> with XPath-specific helpers for composing
    /// tags, predicates and attribute conditions.
    /// </summary>
    public class XPathSelector : WebSelector
    {
        public XPathSelector(WebSelector selector) : base(selector)
        {
        }

        public XPathSelector(SelectorType selectorType) : base(selectorType, MustBeRunWith.XPath)
        {
        }

        public XPathSelector AddTag(string tag)
        {
            StringBuilder xpathDiv = new StringBuilder(Value);
            // An empty Value gets an extra slash, so the first step matches at any depth. For
            // example, AddTag("Div") on an empty Value gives "//div", and on "//form" it gives
            // "//form/div".
            if (Value == string.Empty)
            {
                xpathDiv.Append("/");
            }
            xpathDiv.Append("/");
            xpathDiv.Append(tag.ToLower());
            Value = xpathDiv.ToString();
            return this;
        }

        public XPathSelector AddXPath(string xpath)
        {
            StringBuilder xpathDivId = new StringBuilder(Value);
            xpathDivId.Append(xpath);
            Value = xpathDivId.ToString();
            return this;
        }

        public XPathSelector AddId(string id)
        {
            // The id is wrapped in single quotes, so AddId("main") on "//div" gives
            // "//div[@id='main']".
            id = "'" + id + "'";
            AddConditionWithEqual("@id", id);
            return this;
        }

        public XPathSelector AddContainsText(string text, string condition = "text()")
        {
            // Plain text is turned into a normalize-space literal. Text that already contains
            // normalize-space( is only wrapped in quotes. For example, AddContainsText("Save") on
            // "//button" gives "//button[contains(normalize-space(text()),
            // normalize-space('Save'))]".
            if (!text.Contains("normalize-space("))
            {
                text = "normalize-space('" + text + "')";
            }
            else
            {
                text = "'" + text + "'";
            }

            if (!condition.Contains("normalize-space("))
            {
                // The condition side is normalized as well, so both sides are compared after
                // leading and trailing whitespace is trimmed and inner runs are collapsed.
                condition = "normalize-space(" + condition + ")";
            }

            AddConditionWithContains(condition, text.Trim());
            return this;
        }

        public XPathSelector AddEqualText(string text, string condition = "text()")
        {
            // This works like AddContainsText but adds an equality test, so the normalized text
            // must match in full rather than as a substring.
            if (!text.Contains("normalize-space("))
            {
                text = "normalize-space('" + text + "')";
            }
            else
            {
                text = "'" + text + "'";
            }

            if (!condition.Contains("normalize-space("))
            {
                condition = "normalize-space(" + condition + ")";
            }

            AddConditionWithEqual(condition, text);
            return this;
        }

        public XPathSelector AddClasses(string[] _elementClasses)
        {
            foreach (string item in _elementClasses)
            {
                // Each class becomes its own substring test on @class, so "btn" also matches an
                // element with class "btn-primary". Two classes give [contains(@class, 'a') and
                // contains(@class, 'b')].
                AddConditionWithContains("@class", "'" + item + "'");
            }

            return this;
        }

        /// <summary>
        /// Adds an attribute
        /// </summary>
        /// <param name="attributeName"></param>
        /// <param name="attributeValue"></param>
        public XPathSelector AddAttribute(string attributeName, string attributeValue)
        {
            // The value is quoted without escaping and compared for exact equality with the
            // attribute.
            attributeValue = "'" + attributeValue + "'";
            AddConditionWithEqual("@" + attributeName, attributeValue);
            return this;
        }

        /// <summary>
        /// Add a condition to current value with format (condition, value)
        /// </summary>
        /// <param name="condition"></param>
        /// <param name="value"></param>
        private void AddConditionWithContains(string condition, string value)
        {
            StringBuilder newValue = new StringBuilder(Value);
            if (Value.Length == 0) // // add * for fast search
            {
                newValue.Append("//*");
            }

            // test if value has an index, in this case should not add the contains condition
            string positionPatern = "\\[\\d+\\]$";
            // The test is run on Value, the text before this call. A trailing position such as [2]
            // gets a separate bracket, so "//li[2]" becomes "//li[2][contains(...)]". Merging into
            // it would give [2 and ...], where 2 acts as a boolean rather than a position.
            bool isIndexConditionExist = Regex.IsMatch(Value, positionPatern);

            if (!isIndexConditionExist && Value.EndsWith("]")) // if this is an existing condition
            {
                // The closing bracket of the current predicate is removed so the new test joins
                // it. For example, "//a[@id='x']" becomes "//a[@id='x' and contains(@class,
                // 'y')]".
                newValue.Remove(newValue.Length - 1, 1); // remove last character (])
                newValue.Append(" and contains(");
                newValue.Append(condition);
                newValue.Append(", ");
                newValue.Append(value);
                newValue.Append(")]");
            }
            else
            {
                newValue.Append("[contains(");
                newValue.Append(condition);
                newValue.Append(", ");
                newValue.Append(value);
                newValue.Append(")]");
            }
            Value = newValue.ToString();
        }

        /// <summary>
        /// Add a condition to current value with format (condition, value)
        /// </summary>
        /// <param name="condition"></param>
        /// <param name="value"></param>
        private void AddConditionWithEqual(string condition, string value)
        {
            StringBuilder newValue = new StringBuilder(Value);
            if (Value.Length == 0) // // add * for fast search
            {
                newValue.Append("//*");
            }

            // test if value has an index, in this case should not add the contains condition
            string positionPatern = "\\[\\d+\\]$";
            bool isIndexConditionExist = Regex.IsMatch(Value, positionPatern);

            // The same merge rule applies here as for contains, but the joined test is
            // condition=value.
            if (!isIndexConditionExist && Value.EndsWith("]")) // if this is an existing condition
            {
                newValue.Remove(newValue.Length - 1, 1); // remove last character (])
                newValue.Append(" and ");
                newValue.Append(condition);
                newValue.Append("=");
                newValue.Append(value);
                newValue.Append("]");
            }
            else
            {
                newValue.Append("[");
                newValue.Append(condition);
                newValue.Append("=");
                newValue.Append(value);
                newValue.Append("]");
            }
            Value = newValue.ToString();
        }

        internal XPathSelector AddAttributes(List<string> attrListRelevantForTag, List<HtmlAttribute> elementAttributes, out bool attributesAdded)
        {
            attributesAdded = false;
            // If either list is empty, Value is left unchanged and attributesAdded stays false.
            if (attrListRelevantForTag.Count > 0 && elementAttributes.Count > 0)
            {
                foreach (string attr in attrListRelevantForTag)
                {
                    // Attribute names are matched exactly and are case-sensitive.
                    var attrInstruction = elementAttributes.Find(a => a.Name == attr);
                    // An attribute is skipped when its name appears anywhere in Value, which
                    // prevents adding a second condition on the same attribute. attributesAdded
                    // becomes true once any attribute is added.
                    if (attrInstruction != null && !Value.Contains(attrInstruction.Name))
                    {
                        AddAttribute(attrInstruction.Name, attrInstruction.Value);
                        attributesAdded = true;
                    }
                }
            }

            return this;
        }
    }
}
