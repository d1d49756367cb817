/*
 * Reads a value from an already located web element for a capture instruction, and every result
 * has Passed status. If the rule has text selectors, the texts of matching sub-elements are
 * joined. Otherwise, if it has attribute selectors, attributes are read from sub-elements or from
 * the element itself. Otherwise the element's own text is taken, falling back in turn to its
 * value, textContent, innerText and outerText, and finally to src for img tags. The web
 * instruction argument is not read.
 */
using Cyvovel.Infra.Data.Enums;
using TelraVan.Player;
using TelraVan.Player.PlayableScript;
using PlayerLogic.Interfaces.WebPlayer;
using System.Linq;
using System.Text;
using WebRecorder.Common.Context;

namespace PlayerLogic.WebPlayer
{
    /// <summary>
    /// Defines the capture element instruction player class.
    /// </summary>
    public class CaptureElementInstructionPlayer : ICaptureElementInstructionPlayer
    {
        /// <summary>
        /// Plays the specified web instruction using the specified element.
        /// </summary>
        /// <param name="webInstruction">The web instruction.</param>
        /// <param name="elementWrapper">The element wrapper.</param>
        /// <param name="rule">The rule.</param>
        /// <returns>A CaptureElementInstructionPlayerResult.</returns>
        public CaptureElementInstructionPlayerResult Play(PlayableScriptWebInstruction webInstruction, IElementWrapper elementWrapper, RuleObject? rule)
        {            
            var result = new CaptureElementInstructionPlayerResult(InstructionRunStatus.Passed);
            // A null rule or empty lists fall through. Text selectors take precedence, and when
            // both lists are present the attribute selectors are ignored.
            if (rule?.CaptureData?.TextSelectorForCapture?.Count > 0)
            {
                return CalculateCaptureValueByTextSelectors(elementWrapper, rule, result);
            }

            if (rule?.CaptureData?.AttributeSelectorsForCapture?.Count > 0)
            {
                return CalculateCaptureValueByAttributeSelectors(elementWrapper, rule, result);
            }

            // Each fallback below runs only while the value is still null or empty.
            result.CaptureValue = elementWrapper.Text;

            if (string.IsNullOrEmpty(result.CaptureValue))
            {
                result.CaptureValue = elementWrapper.GetAttribute("value");
            }

            if (string.IsNullOrEmpty(result.CaptureValue))
            {
                // All four attributes and the tag name are read even when textContent turns out to
                // be the one used.
                var textContent = elementWrapper.GetAttribute("textContent");
                var innerText = elementWrapper.GetAttribute("innerText");
                var outerText = elementWrapper.GetAttribute("outerText");
                var src = elementWrapper.GetAttribute("src");

                var tagName = elementWrapper.TagName;

                if (!string.IsNullOrEmpty(textContent))
                {
                    result.CaptureValue = textContent;
                }
                else if (!string.IsNullOrEmpty(innerText))
                {
                    result.CaptureValue = innerText;
                }
                else if (!string.IsNullOrEmpty(outerText))
                {
                    result.CaptureValue = outerText;
                }

                // The tag name must be exactly lowercase "img".
                if (string.IsNullOrEmpty(result.CaptureValue) && !string.IsNullOrEmpty(src) && tagName == "img")
                {
                    result.CaptureValue = src;
                }
            }

            return result;
        }

        /// <summary>
        /// Calculates the capture value by attribute selectors using the specified element.
        /// </summary>
        /// <param name="elementWrapper">The element wrapper.</param>
        /// <param name="rule">The rule.</param>
        /// <param name="result">The result.</param>
        /// <returns>A CaptureElementInstructionPlayerResult.</returns>
        public CaptureElementInstructionPlayerResult CalculateCaptureValueByAttributeSelectors(IElementWrapper elementWrapper, RuleObject rule, CaptureElementInstructionPlayerResult result)
        {
            // Each entry has the form path/@attribute; "//div/span/@title" gives the attribute
            // "title" (the text after the last '@') and the selector "//div/span". A later
            // non-empty value overwrites an earlier one, and an empty value keeps the previous
            // one.
            foreach (var attributeSelector in rule.CaptureData!.AttributeSelectorsForCapture!)
            {
                var element = elementWrapper;
                var attributeName = attributeSelector.Split('@').Last();
                // Replace removes every occurrence of "/@name", not only the trailing one.
                var selector = attributeSelector.Replace("/@" + attributeName, string.Empty);

                // Count() counts characters. For "/@title" the selector is empty, so the attribute
                // is read from the passed element itself.
                if (selector.Count() > 2)
                {
                    // Only the first match is used, and a selector with no match is skipped.
                    var elements = element.FindElements(selector);

                    if (elements.Count == 0)
                    {
                        continue;
                    }

                    element = elements[0];
                }

                var captureValue = element.GetAttribute(attributeName);

                result.CaptureValue = string.IsNullOrEmpty(captureValue) ? result.CaptureValue : captureValue;
            }

            return result;
        }

        /// <summary>
        /// Calculates the capture value by text selectors using the specified element.
        /// </summary>
        /// <param name="elementWrapper">The element wrapper.</param>
        /// <param name="rule">The rule.</param>
        /// <param name="result">The result.</param>
        /// <returns>A CaptureElementInstructionPlayerResult.</returns>
        public CaptureElementInstructionPlayerResult CalculateCaptureValueByTextSelectors(IElementWrapper elementWrapper, RuleObject rule, CaptureElementInstructionPlayerResult result)
        {
            // Each selector's joined text replaces the previous one, so the last selector decides
            // the value, even when it matched nothing and leaves an empty string.
            foreach (var textSelector in rule.CaptureData!.TextSelectorForCapture!)
            {
                var elements = elementWrapper.FindElements(textSelector);

                StringBuilder sb = new StringBuilder();

                foreach (var element in elements)
                {
                    var innerText = element.GetAttribute("innerText");
                    var outerText = element.GetAttribute("outerText");
                    var textContent = element.GetAttribute("textContent");

                    // A separator is added only after existing text and when this element has some
                    // text, so texts "A", "" and "B" give "A, B".
                    if (!string.IsNullOrEmpty(sb.ToString()) && (!string.IsNullOrEmpty(textContent) || !string.IsNullOrEmpty(outerText) || !string.IsNullOrEmpty(innerText)))
                    {
                        sb.Append(", ");
                    }

                    // The order here is textContent, then outerText, then innerText.
                    if (!string.IsNullOrEmpty(textContent))
                    {
                        sb.Append(textContent);
                    }
                    else if (!string.IsNullOrEmpty(outerText))
                    {
                        sb.Append(outerText);
                    }
                    else if (!string.IsNullOrEmpty(innerText))
                    {
                        sb.Append(innerText);
                    }
                }

                result.CaptureValue = sb.ToString();
            }

            return result;
        }
    }
}
