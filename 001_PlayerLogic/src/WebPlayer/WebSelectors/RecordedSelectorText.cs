using System;
using System.Linq;
using System.Net;
using Cyvovel.Infra.Text;
using TelraVan.Player.PlayableScript;
using PlayerLogic.WebPlayer;

namespace PlayerLogic.WebPlayer.WebSelectors
{
    /// <summary>
    /// Resolves the editable-text placeholder that is baked into a recorded selector.
    /// The placeholder is replaced with the value taken from the recorded instruction, and the
    /// selector text is then HTML-decoded so it can be evaluated against the live DOM.
    /// </summary>
    public static class RecordedSelectorText
    {
        /// <summary>
        /// This marker must match the placeholder text written into selectors at recording time.
        /// </summary>
        public const string Placeholder = "!%EditableText%!";

        private static string SubstituteEditableValue(string selectorValue, string replacement, bool isPattern)
        {
            if (!isPattern)
                return selectorValue.Replace(Placeholder, replacement); // exact equality

            // A pattern value without wildcards still needs its escape sequences removed before it
            // can be compared as plain text.
            if (!OptionTextMatcher.HasWildcard(replacement))
                return selectorValue.Replace(Placeholder, OptionTextMatcher.Unescape(replacement));

            // Fallback keeps exact-compare semantics if the wildcard rewrite can't finish.
            return WildcardXPathRewriter.TryRewrite(selectorValue, Placeholder, replacement.Trim())
                   ?? selectorValue.Replace(Placeholder, replacement);
        }

        public static void Resolve(WebSelector selector, PlayableScriptWebInstruction instruction)
        {
            // A selector with no text has no placeholder to fill and nothing to decode, so it is
            // left unchanged.
            if (selector == null || string.IsNullOrEmpty(selector.Value))
                return;

            string editableValue = EditableValueOf(instruction);
            // A null value leaves the placeholder in place, but the selector is still decoded
            // below.
            if (editableValue != null)
            {
                // Pattern handling applies only when the found-element rules mark this value as a
                // pattern; otherwise the placeholder is replaced verbatim.
                bool isPattern = FoundElementRules.IsPatternValue(instruction, editableValue);
                selector.Value = SubstituteEditableValue(selector.Value, editableValue, isPattern);
            }
            // The recorded selector is HTML-encoded; the DOM evaluation doesn't decode it, so undo it.
            selector.Value = WebUtility.HtmlDecode(selector.Value);
        }

        /// <summary>
        /// The value to substitute for the placeholder: the recorded <c>FieldName</c> variable (unless the
        /// step changes a value or carries a <c>selectedValue</c> variable), then the instruction's
        /// <c>SelectedValue</c>, then its <c>DomElementText</c>, and finally the <c>selectedValue</c> variable.
        /// </summary>
        public static string EditableValueOf(PlayableScriptWebInstruction instruction)
        {
            if (instruction == null) return null;

            var variables = instruction.Variables ?? new System.Collections.Generic.List<PlayableScriptVariable>();
            // The selectedValue variable is matched case-insensitively, the same way FieldName is
            // looked up.
            bool hasSelectedValueVariable = variables.Any(v => v.Name.Equals("selectedValue", StringComparison.OrdinalIgnoreCase));

            // FieldName is taken first only for steps that neither change a value nor carry a
            // selectedValue variable; otherwise the recorded value or text wins over the field
            // name.
            if (!(instruction.ActionType == PlayableScriptWebActionType.ChangeValue || hasSelectedValueVariable))
            {
                var fieldName = variables.FirstOrDefault(v => string.Equals(v.Name, "FieldName", StringComparison.OrdinalIgnoreCase));
                if (fieldName != null) return fieldName.FinalValue;
            }

            // Empty strings count as absent, so the lookup falls through to the element text and
            // then the selectedValue variable.
            if (!string.IsNullOrEmpty(instruction.SelectedValue))
                return instruction.SelectedValue;

            if (!string.IsNullOrEmpty(instruction.DomElementText))
                return instruction.DomElementText;

            var variable = variables.FirstOrDefault(v => v.Name.Equals("selectedValue", StringComparison.OrdinalIgnoreCase));
            if (variable != null) return variable.FinalValue;

            return null;
        }
    }
}
