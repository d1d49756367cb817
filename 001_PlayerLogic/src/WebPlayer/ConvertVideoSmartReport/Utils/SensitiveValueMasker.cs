using System;
using System.Text.RegularExpressions;

namespace PlayerLogic.WebPlayer.ConvertVideoSmartReport.Utils
{
    /// <summary>
    /// Keeps a real password out of the prompt that goes to the AI.
    ///
    /// MaskedAction is what the AI sees. When a recorded action types a real password, the value is
    /// replaced with the literal token {{CYVOVEL_PASSWORD}}. Password holds the real value, which is
    /// kept apart from the masked action.
    /// </summary>
    public static class SensitiveValueMasker
    {
        public const string Placeholder = "{{CYVOVEL_PASSWORD}}";
        public const string DisplayMask = "********";

        /// <summary>
        /// Masks the password value in a password action. The known password is used when the action
        /// holds no real value of its own.
        /// </summary>
        public static MaskResult Mask(string userAction, string knownPassword)
        {
            string action = userAction ?? string.Empty;
            // An empty known password counts as none, so NeedsPassword stays true rather than
            // pairing an empty value with the placeholder.
            string password = string.IsNullOrEmpty(knownPassword) ? null : knownPassword;

            if (!IsPasswordAction(action))
            {
                return new MaskResult(action, null, false);
            }

            // The before-field shape is tried first; only when it finds nothing is the after-field
            // shape tried, and the first match is the only value replaced.
            Match match = FindPasswordValue(action);
            if (match == null)
            {
                // A password action with no quoted value to replace: tell the AI to use the placeholder
                // and hand back the known password separately.
                if (password != null)
                {
                    return new MaskResult(
                        $"{action.Replace(password, Placeholder)}{Environment.NewLine}Use the exact value '{Placeholder}' for the password field.",
                        password,
                        IsPasswordAction: true);
                }
                return new MaskResult(action, null, IsPasswordAction: true);
            }

            Group valueGroup = match.Groups["v"];
            // A quoted value that is empty, all asterisks, the word "password" or the placeholder
            // itself is not taken as the password, so the known password stands in for it.
            string passwordValue = IsRealPassword(valueGroup.Value) ? valueGroup.Value : password;

            if (passwordValue == null)
            {
                // A password action, but the value is missing or masked and no password was supplied.
                return new MaskResult(action, null, IsPasswordAction: true);
            }

            // Only the quoted text is swapped, so the quotes and the rest of the action stay as
            // recorded. For 'Type "abc" in the password field' the result is 'Type
            // "{{CYVOVEL_PASSWORD}}" in the password field'.
            string masked = action.Remove(valueGroup.Index, valueGroup.Length)
                                  .Insert(valueGroup.Index, Placeholder);

            return new MaskResult(masked, passwordValue, IsPasswordAction: true);
        }

        /// <summary>Replaces the password in the text with the display mask.</summary>
        public static string MaskForDisplay(string text, string password)
        {
            if (string.IsNullOrEmpty(password) || string.IsNullOrEmpty(text))
            {
                return text;
            }
            // Every occurrence is replaced, including inside unrelated words, because the match is
            // a plain ordinal substring.
            return text.Replace(password, DisplayMask);
        }

        internal static bool IsPasswordAction(string action)
        {
            // An action that already holds the placeholder counts as a password action even
            // without the word "password" or a fill verb.
            return action.Contains(Placeholder, StringComparison.Ordinal)
                || (PasswordWordRegex.IsMatch(action) && FillVerbRegex.IsMatch(action));
        }

        private static readonly Regex FillVerbRegex = new Regex(
            @"\b(enter|type|fill|input|insert|set|provide|write|put|use|log\s*in|login|sign\s*in)\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex PasswordWordRegex = new Regex(
            @"\bpassword\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // 'Enter "X" in the password field'. The closing quote must be the same character as the
        // opening one, so a password may hold the other kind of quote.
        private static readonly Regex ValueBeforeFieldRegex = new Regex(
            @"(?<q>['""])(?<v>(?:(?!\k<q>)[^\r\n])*)\k<q>\s+(?:in|into|to|on|for)\s+(?:the\s+)?['""]?(?:(?!(?:and|then)\b)[\w-]+\s+){0,2}?password\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// The lookahead stops a quoted field name such as 'password"' from being read as the start
        /// of the value. The word "field" may follow, as in 'Type in the password field "X"'.
        /// </summary>
        private static readonly Regex ValueAfterFieldRegex = new Regex(
            @"\bpassword\b(?!['""])(?:\s+field)?\s*(?:is|=|:|of|as|with|to)?\s*(?<q>['""])(?<v>(?:(?!\k<q>)[^\r\n])*)\k<q>",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // A quoted value that is not a password: nothing in it, an all-asterisk mask, or the word itself.
        private static readonly Regex NotAPasswordRegex = new Regex(
            @"^\s*(?:[\*•●]+|password|)\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static Match FindPasswordValue(string action)
        {
            Match afterField = ValueBeforeFieldRegex.Match(action);
            if (afterField.Success) return afterField;

            Match beforeField = ValueAfterFieldRegex.Match(action);
            return beforeField.Success ? beforeField : null;
        }

        private static bool IsRealPassword(string value)
        {
            return !string.Equals(value, Placeholder, StringComparison.Ordinal)
                && !NotAPasswordRegex.IsMatch(value);
        }

        public sealed record MaskResult(string MaskedAction, string Password, bool IsPasswordAction)
        {
            /// <summary>
            /// A password action with no password value available.
            /// </summary>
            public bool NeedsPassword => IsPasswordAction && (Password == null);
        }
    }
}
