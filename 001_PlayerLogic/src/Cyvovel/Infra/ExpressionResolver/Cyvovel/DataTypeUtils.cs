using System.Globalization;

namespace Cyvovel.Infra.ExpressionResolver.Cyvovel;

public static class DataTypeUtils
{
    /// <summary>
    /// True for a numeric value, or for text that reads as a number in the invariant culture. The number is
    /// returned as it is, or as a long (whole numbers) or double parsed from the text.
    /// </summary>
    public static bool IsNumber(object value, out dynamic number)
    {
        switch (value)
        {
            case byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal:
                number = value;
                return true;
            case string text when long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var whole):
                number = whole;
                return true;
            case string text when double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var real):
                number = real;
                return true;
            default:
                number = null;
                return false;
        }
    }

    /// <summary>
    /// True for a bool, or for the text "true" or "false" in any case.
    /// </summary>
    public static bool IsBoolean(object value, out bool result)
    {
        switch (value)
        {
            case bool flag:
                result = flag;
                return true;
            case string text when bool.TryParse(text, out var parsed):
                result = parsed;
                return true;
            default:
                result = false;
                return false;
        }
    }
}
