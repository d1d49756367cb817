namespace PlayerLogic.WebPlayer.WebSelectors
{
    /// <summary>
    /// Quotes a raw string for use inside an XPath 1.0 expression - XPath has no escape
    /// syntax, so a value holding BOTH a single and a double quote can only be built with
    /// <c>concat()</c>.
    /// </summary>
    public static class XPathLiteral
    {
        public static string Of(string value)
        {
            // Null is quoted as an empty literal, never returned as null.
            var text = value ?? string.Empty;

            if (!text.Contains('\''))
            {
                return "'" + text + "'";
            }

            if (!text.Contains('"'))
            {
                return "\"" + text + "\"";
            }

            // Both quote kinds: a concat of '-quoted pieces, interleaved with the other
            // quote - the standard XPath 1.0 idiom.
            return "concat('" + string.Join("', \"'\", '", text.Split('\'')) + "')";
        }
    }
}
