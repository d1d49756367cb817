namespace WebRecorder.Common.Context;

public static class StringExtensions
{
    public static string RemoveNewLines(this string text)
    {
        return text.Replace("\r", string.Empty).Replace("\n", string.Empty);
    }

    /// <summary>
    /// Whether one of the steps of the XPath is a ul element, e.g. "/html/body/ul/li[2]".
    /// </summary>
    public static bool IsInUlElement(this string xpath)
    {
        return xpath.Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Any(step => step.Split('[')[0].Trim().Equals("ul", StringComparison.OrdinalIgnoreCase));
    }
}
