using HtmlAgilityPack;
using Cyvovel.Infra.Text;
using TelraVan.Player.PlayableScript;
using TelraVan.WebRecorder;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using WebRecorder.Common.Context;

namespace PlayerLogic.WebPlayer.WebSelectors
{
    /// <summary>
    /// Helper class for building web element selectors by instructions and rules
    /// </summary>
    public class WebSelectorsBuilderHelper
    {
        private PlayableScriptWebInstruction instruction;
        private RuleObject ruleObject;
        private TypeList typeList;
        private List<HtmlAttribute> instructionAttributes;
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        // Classes starting with this prefix are never used in selectors.
        private const string CyvovelCaptureClassPrefix = "cyvovel-";

        public WebSelectorsBuilderHelper(PlayableScriptWebInstruction instruction, RuleObject ruleObject)
        {
            this.instruction = instruction;
            this.ruleObject = ruleObject;
            // The attribute list stays null when no element HTML was recorded, so the radio checks
            // later dereference it only after the element type has been confirmed.
            instructionAttributes = instruction.DomElementHtml == null ? null : GetElementAttributes(instruction.DomElementHtml);
        }

        public List<HtmlAttribute> GetElementAttributes(string elementHtml)
        {
            var doc = new HtmlDocument();
            // Newlines are removed before parsing so a leading line break does not become a text
            // node that would take the place of the element as the first child.
            doc.LoadHtml(elementHtml.RemoveNewLines());
            // Only the first top-level node is read; its attributes stand for the whole recorded
            // element.
            var attributesNode = doc.DocumentNode.FirstChild;
            if (attributesNode == null)
            {
                return new List<HtmlAttribute>();
            }
            return attributesNode.Attributes.ToList();
        }

        public bool IsInstructionInputText()
        {
            string[] textTypes = { "text", "search", "password", "email" };
            return !string.IsNullOrEmpty(instruction.DomElementType) && !string.IsNullOrEmpty(instruction.DomElementTagName) && textTypes.Contains(instruction.DomElementType.ToLowerInvariant())
                && instruction.DomElementTagName.ToLowerInvariant() == "input";
        }

        /// <summary>
        /// Sets typeList as a side effect, so it must run before GetCorrectXpath, which branches on
        /// it.
        /// </summary>
        public bool InstructionIsList()
        {
            bool isRelevant = false;

            // A rule with a partial sibling XPath takes precedence over the list and radio checks.
            if (ruleObject != null && ruleObject.PartialXpathForFindSibling != null)
            {
                typeList = TypeList.CHANGE_BY_RULE;
                isRelevant = true;
            }
            else if (instruction.DomElementXpath.IsInUlElement() && instruction.ActionType == PlayableScriptWebActionType.SELECT && !string.IsNullOrEmpty(instruction.SelectedValue) && string.IsNullOrEmpty(instruction.SendKeys))
            {
                typeList = TypeList.LIST;
                isRelevant = true;
            }
            else if (!string.IsNullOrEmpty(instruction.DomElementType) && !string.IsNullOrEmpty(instruction.DomElementTagName) && instruction.DomElementType.ToLowerInvariant() == "radio" && instruction.DomElementTagName.ToLowerInvariant() == "input")
            {
                // A radio input without a value attribute is not treated as a list, since
                // GetRadioXpath keys the match on @value.
                if (instructionAttributes != null && instructionAttributes.Find(a => a.Name.ToLower() == "value") != null)
                {
                    typeList = TypeList.RADIO;
                    isRelevant = true;
                }
            }
            return isRelevant;
        }

        public void GetCorrectXpath()
        {
            // Any selected value other than "Input" becomes the element text that the sibling and
            // radio XPaths match against.
            if (instruction.SelectedValue != "Input")
            {
                instruction.OrigDomElementXpath = instruction.DomElementXpath;
                instruction.DomElementText = instruction.SelectedValue;
            }
            // Every branch saves the current XPath in OrigDomElementXpath before replacing it, so
            // the recorded path stays available.
            if (typeList == TypeList.CHANGE_BY_RULE)
            {
                instruction.OrigDomElementXpath = instruction.DomElementXpath;
                instruction.DomElementXpath = ConcatSiblingXpath(ruleObject.PartialXpathForFindSibling);
            }
            else if (typeList == TypeList.LIST)
            {
                instruction.OrigDomElementXpath = instruction.DomElementXpath;
                instruction.DomElementXpath = GetSiblingXpath("ul");
            }
            else
            {
                instruction.OrigDomElementXpath = instruction.DomElementXpath;
                instruction.DomElementXpath = GetRadioXpath();
            }
        }

        public string GetSiblingXpath(string parent)
        {
            // LastIndexOf matches the parent name as plain text, so a later step whose tag
            // contains "ul" would also be taken as the cut point.
            int indexofElement = instruction.DomElementXpath.LastIndexOf(parent);
            var substring = instruction.DomElementXpath.Substring(0, indexofElement + parent.Length);
            var editableTextParam = getEditableTextParam(instruction);
            // The literal is wrapped in the quote kind it does not contain; a value holding both
            // kinds still yields an unbalanced literal.
            var quote = editableTextParam.IndexOf('"') > -1 ? '\'' : '"';
            // Both sides pass through translate with A-Z to a-z, so the match ignores ASCII case
            // only.
            return $"{substring}//{instruction.DomElementTagName}[translate(string(),'ABCDEFGHIJKLMNOPQRSTUVWXYZ','abcdefghijklmnopqrstuvwxyz')=translate({quote}{editableTextParam}{quote},'ABCDEFGHIJKLMNOPQRSTUVWXYZ','abcdefghijklmnopqrstuvwxyz')]";
        }

        /// <summary>
        /// This function returns the Xpath with out the Parent Name
        ///     For Example: instruction.DomElementXpath - /html/body/form/main/div[2]/div/div/div/div[2]/div/div/div/div/ul/li[61]
        ///                  parent - ul
        ///                  Return - li[61]
        /// </summary>
        public string GetElementXPathWithoutParent(string parent)
        {
            int indexofElement = instruction.DomElementXpath.LastIndexOf(parent);
            var element = instruction.DomElementXpath.Substring(indexofElement + parent.Length);
            // Drops the first three characters after the parent name, which assumes the parent has
            // a one-digit index such as "[2]".
            if (element.First() == '[') { element = element.Substring(3); }
            return element;
        }

        private string ConcatSiblingXpath(string parentXpath)
        {
            var domElementText = instruction.DomElementText;
            if (string.IsNullOrEmpty(domElementText))
            {
                // With no recorded text, the value of the "lbl1" variable is used, or an empty
                // string when that variable is absent.
                domElementText = instruction.Variables.FirstOrDefault(x => x.Name == "lbl1")?.Value ?? "";
            }
            var quote = domElementText.IndexOf('"') > -1 ? '\'' : '"';
            // Only the element side is lowered in XPath; the literal is lowered in C# with
            // ToLower, which can differ from translate outside A-Z.
            return $"{instruction.DomElementXpath}{parentXpath}//{instruction.DomElementTagName}[translate(string(),'ABCDEFGHIJKLMNOPQRSTUVWXYZ','abcdefghijklmnopqrstuvwxyz')={quote}{domElementText.ToLower()}{quote}]";
        }

        private string GetRadioXpath()
        {
            var elementName = "";
            var domElementText = instruction.DomElementText;

            // Throws when DomElementText is null, because IndexOf is called on it directly.
            var quote = domElementText.IndexOf('"') > -1 ? '\'' : '"';
            if (instructionAttributes.Find(a => a.Name.ToLower() == "value") != null)
            {
                // Assumes a radio with a value attribute also has a name attribute; without one,
                // Find returns null and .Value throws.
                elementName = instructionAttributes.Find(a => a.Name.ToLower() == "name").Value;
                return $"//input[@type='radio' and @name='{elementName}' and @value={quote}{domElementText}{quote}]";
            }
            else
            {
                return instruction.DomElementXpath;
            }
        }

        /// <summary>
        /// Fix Element Type For Relevant Elements
        /// </summary>
        public List<string> GetRelevantAttrForTagName(string elementType)
        {
            var attrListRelevantForTag = new List<string>();
            if (!string.IsNullOrEmpty(elementType))
            {
                elementType = elementType.ToLower();
                if (elementType == "a")
                { attrListRelevantForTag.Add("href"); }
                else if (elementType == "img")
                { attrListRelevantForTag.Add("title"); }
            }
            return attrListRelevantForTag;
        }

        public bool FixXpath()
        {
            bool isUseLibery = false;
            //fixing wrong element type svg to be img
            if (instruction.DomElementXpath != null && instruction.DomElementXpath.Contains("/svg"))
            {
                //in some cases svg xpath is nested. the script select the nested svg instead of img tag.
                //this section cut all the nested svg xpath.
                var xPath = instruction.DomElementXpath;
                // Cuts at the first "svg" and also drops the '/' before it, so the XPath ends at
                // the element that holds the svg.
                instruction.DomElementXpath = xPath.Substring(0, xPath.IndexOf("svg") - 1);
                //Changing font-awesome tag to image
                int start = instruction.DomElementXpath.LastIndexOf('/') + 1;
                // The tag name is taken between the last '/' and the last '[' of the last step, or
                // the end of the XPath when that step carries no index.
                int end = instruction.DomElementXpath.LastIndexOf('[');
                if (end < start) { end = instruction.DomElementXpath.Length; }
                if (instruction.DomElementXpath != "") { instruction.DomElementTagName = instruction.DomElementXpath.Substring(start, end - start); }
                isUseLibery = true;
            }
            return isUseLibery;
        }

        public void printSelectorsToLog(List<WebSelector> selectorsList)
        {
            foreach (var selector in selectorsList)
                printSelectorToLog(selector);
        }

        private void printSelectorToLog(WebSelector selector)
        {
        }

        /// <summary>
        /// Converts the XPath-run selectors whose value is an XPath expression into CSS selectors.
        /// </summary>
        public void ConvertFromXpathToCssSelectors(List<WebSelector> selectors, string selectedValue)
        {
            foreach (var selector in selectors)
            {
                // Only selectors that are meant to run as XPath and whose value has an XPath
                // marker are converted.
                var isXpath = LooksLikeXPath(selector.Value);
                if (selector.MustBeRunWith == MustBeRunWith.XPath && isXpath)
                {
                    ConvertXpathToCssSelector(selector, selectedValue);
                }
            }
        }

        /// <summary>
        /// Determines whether a selector value is an XPath expression.
        /// </summary>
        /// <remarks>
        /// Only unambiguous markers of XPath count: the '@' attribute sigil, an absolute '/'
        /// or relative './' path, the axis form ("axis::" with no space before the double
        /// colon) and XPath core functions.
        /// </remarks>
        public static bool LooksLikeXPath(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            var trimmed = value.TrimStart();
            if (trimmed.Length == 0)
            {
                return false;
            }

            // '@' anywhere counts as XPath, so a CSS value holding '@' inside a quoted attribute
            // value is also treated as XPath.
            if (trimmed.StartsWith("/") || trimmed.StartsWith("./") || trimmed.Contains("@"))
            {
                return true;
            }

            // XPath 1.0 axis syntax always carries a double colon directly after the axis
            // name, while the CSS pseudo element such as ' ::after' carries a space in
            // between - so requiring the colons to touch keeps the two markups apart.
            string[] axisMarkers = { "ancestor-or-self::", "ancestor::", "attribute::", "child::", "descendant-or-self::", "descendant::", "following-sibling::", "following::", "namespace::", "parent::", "preceding-sibling::", "preceding::", "self::" };
            foreach (var axisMarker in axisMarkers)
            {
                if (trimmed.Contains(axisMarker))
                {
                    return true;
                }
            }

            // XPath 1.0 core functions. 'not(' and 'contains(' are checked separately below,
            // since a ':'-prefixed form of them is a CSS pseudo class.
            string[] xpathFunctions =
            {
                "text()", "normalize-space(", "string(", "starts-with(", "local-name(",
                "translate(", "position()", "last()"
            };
            foreach (var xpathFunction in xpathFunctions)
            {
                if (trimmed.Contains(xpathFunction))
                {
                    return true;
                }
            }

            // "not(" and "contains(" are checked last, because ":not(" is also a CSS pseudo class.
            return ContainsXPathFunctionNotShadowedByCssPseudoClass(trimmed, "not(")
                   || ContainsXPathFunctionNotShadowedByCssPseudoClass(trimmed, "contains(");
        }

        /// <summary>
        /// True only when a functionCall occurrence is not simultaneously a CSS pseudo-class
        /// name, i.e. it is not ':'-prefixed.
        /// </summary>
        private static bool ContainsXPathFunctionNotShadowedByCssPseudoClass(string trimmed, string functionCall)
        {
            // Checks each occurrence in turn, so "a:not(b) and not(c)" still counts through its
            // second occurrence.
            for (int index = 0; (index = trimmed.IndexOf(functionCall, index, StringComparison.Ordinal)) >= 0; index += functionCall.Length)
            {
                if (index == 0 || trimmed[index - 1] != ':')
                {
                    return true;
                }
            }
            return false;
        }

        private void ConvertXpathToCssSelector(WebSelector selector, string selectedValue)
        {
            var cssSelector = selector.Value;
            // "@attr='v' and @b='w'" becomes "attr='v'][b='w'", which splits one XPath predicate
            // into separate CSS attribute brackets.
            cssSelector = cssSelector.Replace("@", "").Replace(" and ", "][");

            // When the selector holds the editable text placeholder, the placeholder is the value to look for.
            if (selector.Value.Contains("!%EditableText%!"))
            {
                // The search value is replaced here, but the original selectedValue is still used
                // below when TextCondition is built.
                selectedValue = "!%EditableText%!";
            }
            // The value gets the same rewrites as the selector so that it can still be found
            // inside the converted text.
            var nonEditableCssValue = selectedValue.Replace("@", "").Replace(" and ", "][");

            //The contatins(,) code snippet is not part of the css syntex. In this section we are checking if the value has this syntex and changing it to the valid syntex of css
            var matches = Regex.Matches(cssSelector, @"contains\(([^)\]]*), ([^)\]]*)\)");
            foreach (Match match in matches)
            {
                if (match.Groups.Count > 0)
                {
                    cssSelector = cssSelector.Replace(match.Groups[0].Value, match.Groups[1].Value + "*=" + match.Groups[2].Value);
                    nonEditableCssValue = nonEditableCssValue.Replace(match.Groups[0].Value, match.Groups[1].Value + "*=" + match.Groups[2].Value);
                }
            }

            //in some cases xpath built with href Attr , for example href="done", should be removed from css selector, since it may include LinkId and can't be identified when 
            //preforming Cross browser script run. In addition, in some cases the value differ between different browser when does not somply to the determinied convantion.
            //if href not exsits in the value there is not effect on the result. 
            Match hrefMatch = Regex.Match(cssSelector, @"\[href\*=[^\]]*\]");
            if (hrefMatch.Success)
            {
                // The href condition is removed before the path separators are rewritten and put
                // back at the end, so the '/' characters inside the URL are not changed to " > ".
                cssSelector = cssSelector.Replace(hrefMatch.Value, "");
            }

            // "//" is replaced before "/", otherwise a descendant step would become " >  > ".
            cssSelector = cssSelector.Replace("//", " ").Replace("/", " > ");
            cssSelector = Regex.Replace(cssSelector, @"^ > ", "");
            nonEditableCssValue = nonEditableCssValue.Replace("//", " ").Replace("/", " > ");
            // Index predicates such as "[3]" become ":nth-of-type(3)"; the value string is kept in
            // step with the selector.
            matches = Regex.Matches(cssSelector, @"\[(\d*)\]");
            foreach (Match match in matches)
            {
                if (match.Groups.Count > 0)
                {
                    cssSelector = cssSelector.Replace(match.Groups[0].Value, ":nth-of-type(" + match.Groups[1].Value + ")");
                    nonEditableCssValue = nonEditableCssValue.Replace(match.Groups[0].Value, ":nth-of-type(" + match.Groups[1].Value + ")");
                }
            }

            var textPattern = string.Empty;
            if (cssSelector.Contains("text()"))
            {
                textPattern = "text()";
            }
            else if (cssSelector.Contains("string()"))
            {
                textPattern = "string()";
                // string() predicates were built against lowered text, so the value is lowered to
                // match them.
                nonEditableCssValue = nonEditableCssValue.ToLower();
            }
            if (!string.IsNullOrEmpty(textPattern))
            {
                // All regex metacharacters in the value are escaped so the value can sit inside
                // the regex below.
                var escapedCssValue = Regex.Escape(nonEditableCssValue);
                var matche_text = Regex.Match(cssSelector, $"\\[.*{textPattern}.*{escapedCssValue}[^\\[]*\\]");
                if (matche_text.Success && !string.IsNullOrEmpty(nonEditableCssValue))
                {
                    // The text predicate moves into TextCondition, which is checked as an XPath
                    // condition after the CSS lookup, and the raw value is put back in place of
                    // the escaped one.
                    selector.TextCondition = matche_text.Value.Replace(nonEditableCssValue, selectedValue);
                    cssSelector = cssSelector.Replace(matche_text.Value, "");
                }
            }

            if (hrefMatch.Success)
            {
                cssSelector = cssSelector + hrefMatch.Value;
            }

            selector.Value = cssSelector;
            // Marks the result as CSS with an XPath condition, so a second call does not convert
            // it again.
            selector.MustBeRunWith = MustBeRunWith.CssSelectorsWithXpathCondition;
        }

        public string getEditableTextParam(PlayableScriptWebInstruction instruction)
        {
            var editableTextParam = "";

            if (!string.IsNullOrEmpty(instruction.DomElementText))
            {
                editableTextParam = instruction.DomElementText;
                var variable = instruction.Variables.FirstOrDefault(x => x.Name == "selectedValue" || x.Name == "fieldName");
                // When the instruction has a "selectedValue" or "fieldName" variable, the
                // placeholder is used instead of the recorded text, so the value can be set at
                // replay time.
                if (variable != null) { editableTextParam = "!%EditableText%!"; }
            }

            return editableTextParam;
        }

        /// <summary>
        /// Get only Relevant classes , default is not including classes with 'highlight' word and 'clicked-spy' classes
        /// </summary>
        /// <returns></returns>
        public string GetOnlyRelevantClasses(HtmlAttribute classAttr)
        {
            string[] irrelevantClasses = { "highlight", "clicked-spy" };
            string[] exludeClasses = { "highlight-recording" };

            // A missing rule means no extra exclusions; the built-in lists below still apply.
            var excludeClassesList = ruleObject?.ClassesToExcludeFromSelector ?? new List<string>();
            string relevantClasses = "";
            if (classAttr != null)
            {
                // Splitting on single spaces leaves empty entries for repeated spaces; these are
                // appended as extra spaces, and only the outer ones are trimmed.
                var classesArray = classAttr.Value.Split(' ');
                foreach (string eClass in classesArray)
                {
                    // Classes with the capture prefix are skipped as well.
                    if (!eClass.ToLower().Contains("hover") && !irrelevantClasses.Contains(eClass) && !exludeClasses.Contains(eClass) && !excludeClassesList.Contains(eClass)
                        && !eClass.StartsWith(CyvovelCaptureClassPrefix, StringComparison.OrdinalIgnoreCase))
                    {
                        relevantClasses = relevantClasses + " " + eClass;
                    }
                }
                relevantClasses = relevantClasses.Trim();

                return relevantClasses;
            }
            return string.Empty;

        }
    }
}
