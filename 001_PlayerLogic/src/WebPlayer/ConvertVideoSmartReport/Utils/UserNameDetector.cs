using System.Text.RegularExpressions;

namespace PlayerLogic.WebPlayer.ConvertVideoSmartReport.Utils
{
    /// <summary>
    /// Finds whether a recorded action carries a user name, and whether a login action lacks one.
    ///
    /// The value is recognised from the shape of the quoted string around the user field, such as
    /// 'Enter "demo" in the UserName field' or 'UserName is "demo"'.
    /// </summary>
    public static class UserNameDetector
    {
        // The field names a user name is recognised by.
        private const string UserField = @"(?:user\s*-?\s*name|user\s*id|user|login\s*(?:name|id)|e-?mail(?:\s*address)?)";
        /// <summary>
        /// The closing quote must be the same character as the opening one, so a user name may hold
        /// the other kind of quote, as in "o'brien".
        /// </summary>
        private const string QuotedValue = @"(?<q>['""])(?<v>(?:(?!\k<q>)[^\r\n])*)\k<q>";

        private static readonly Regex UserFieldRegex = new Regex(
            @"\b" + UserField + @"\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // 'log in', 'login', 'log on', 'sign in', 'authenticate'.
        private static readonly Regex LoginVerbRegex = new Regex(
            @"\b(?:log\s*-?\s*in|login|log\s*-?\s*on|logon|sign\s*-?\s*in|authenticate)\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // A typing verb right before the user field.
        private static readonly Regex FillUserFieldRegex = new Regex(
            @"\b(?:enter|type|fill(?:\s+in)?|input|insert|set|provide|write|put)\s+(?:in\s+)?(?:the\s+|a\s+|your\s+)?" + UserField + @"\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // 'UserName is "demo"', the quoted value after the field.
        private static readonly Regex ValueAfterFieldRegex = new Regex(
            @"\b" + UserField + @"\b(?!['""])\s*(?:is|=|:|of|as|with|to)?\s*" + QuotedValue,
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // 'Enter "demo" in the UserName field', the quoted value before the field.
        private static readonly Regex ValueBeforeFieldRegex = new Regex(
            @"(?<q>['""])(?<v>(?:(?!\k<q>)[^\r\n])*)\k<q>\s+(?:in|into|to|on|for)\s+(?:the\s+)?['""]?(?:(?!(?:and|then)\b)[\w-]+\s+){0,2}?" + UserField + @"\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // 'Log in as "admin"'.
        private static readonly Regex LoginAsRegex = new Regex(
            @"\b(?:log\s*-?\s*in|login|log\s*-?\s*on|logon|sign\s*-?\s*in)\s+as\s+" + QuotedValue,
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // A quoted value that is not a user name: empty, all-asterisk masked, or the field word itself.
        private static readonly Regex NotAUserNameRegex = new Regex(
            @"^\s*(?:[\*•●]+|(?:user\s*-?\s*name|user\s*id|user|login\s*(?:name|id)|e-?mail(?:\s*address)?)|)\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Whether the action carries a real user name. An empty, all-asterisk or missing user name
        /// does not count.
        /// </summary>
        public static bool HasUserName(string userAction)
        {
            string action = userAction ?? string.Empty;
            return HasRealValue(ValueAfterFieldRegex, action)
                || HasRealValue(ValueBeforeFieldRegex, action)
                || HasRealValue(LoginAsRegex, action);
        }

        /// <summary>
        /// Whether the action fills or logs in with a user field but carries no user name. An action
        /// that never mentions a user field stays false.
        /// </summary>
        public static bool NeedsUserName(string userAction)
        {
            string action = userAction ?? string.Empty;
            // A real user name anywhere in the action settles it, even when the action also fills
            // a user field.
            if (HasUserName(action))
            {
                return false;
            }
            return FillUserFieldRegex.IsMatch(action)
                || (LoginVerbRegex.IsMatch(action) && UserFieldRegex.IsMatch(action));
        }

        private static bool HasRealValue(Regex regex, string action)
        {
            // Every match is tried, so a masked value in one place does not hide a real user name
            // in a later one.
            foreach (Match match in regex.Matches(action))
            {
                // Empty, all-asterisk and field-word values such as "username" or "email" do not
                // count, so 'Enter "" in the user field' has no user name.
                if (!NotAUserNameRegex.IsMatch(match.Groups["v"].Value))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
