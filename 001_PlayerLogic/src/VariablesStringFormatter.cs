/*
 * Replaces each "{Name}" placeholder in a text with that variable's final value. A date format can
 * be given, and values that parse exactly in it are rewritten in the current culture's short date
 * pattern. Variables are applied in list order, so a placeholder that appears inside an earlier
 * variable's value is also replaced by a later one.
 */
using TelraVan.Player.PlayableScript;
using PlayerLogic.Interfaces;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace PlayerLogic
{
    public class VariablesStringFormatter : IVariablesStringFormatter
    {
        /// <summary>
        /// When the text after replacement is exactly this marker, an empty string is returned in
        /// its place.
        /// </summary>
        public static readonly string BLANK = "[blank]";

        public string FormatWithFinalValue(string variablesText, List<PlayableScriptVariable> variables)
        {
            return FormatWithFinalValue(variablesText, variables, null);
        }

        public string FormatWithFinalValue(string variablesText, List<PlayableScriptVariable> variables, string dateFormat)
        {
            if (variables != null && variablesText != null)
            {
                foreach (PlayableScriptVariable variable in variables)
                {
                    // A null final value replaces the placeholder with an empty string.
                    var finalValue = variable.FinalValue ?? string.Empty;
                    finalValue = GetFormatSafeValue(finalValue, dateFormat);
                    variablesText = variablesText.Replace(GetVariableNameWithParenthesis(variable), finalValue);
                }

                // The comparison is ordinal and case-sensitive, so a differently cased marker, or
                // the marker surrounded by other text, is returned unchanged.
                if (!variablesText.Equals(BLANK))
                {
                    return variablesText;
                }

                return "";
            }

            // A null list or null text is returned as given, without the blank check.
            return variablesText;
        }

        private string GetFormatSafeValue(string variable, string format)
        {
            // The null provider means the current culture is used for parsing; values that do not
            // match the format exactly pass through unchanged.
            if (variable != null && format != null && DateTime.TryParseExact(variable, format, null, DateTimeStyles.None, out var dateTime))
            {
                string shortDatePattern = CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern;
                return dateTime.ToString(shortDatePattern);
            }
            return variable;
        }

        private string GetVariableNameWithParenthesis(PlayableScriptVariable variable)
        {
            return "{" + variable.Name + "}";
        }
    }
}
