using System.Globalization;

namespace Cyvovel.Infra.Text;

public static class StringUtils
{
    /// <summary>
    /// Compares an actual value with an expected one by a comparison operator: "=" or "==" (also when no
    /// operator is given), "!=", "&gt;", "&gt;=", "&lt;" and "&lt;=". Two numbers are compared as numbers,
    /// any other values as ordinal text.
    /// </summary>
    public static bool CompareStringValuesWithOperator(string actual, string expected, string comparisonOperator)
    {
        int comparison = CompareValues(actual, expected);
        return (comparisonOperator ?? string.Empty).Trim() switch
        {
            "" or "=" or "==" => comparison == 0,
            "!=" => comparison != 0,
            ">" => comparison > 0,
            ">=" => comparison >= 0,
            "<" => comparison < 0,
            "<=" => comparison <= 0,
            _ => false
        };
    }

    private static int CompareValues(string actual, string expected)
    {
        if (double.TryParse(actual, NumberStyles.Float, CultureInfo.InvariantCulture, out var actualNumber)
            && double.TryParse(expected, NumberStyles.Float, CultureInfo.InvariantCulture, out var expectedNumber))
        {
            return actualNumber.CompareTo(expectedNumber);
        }

        return string.CompareOrdinal(actual, expected);
    }
}
