using System.Globalization;

namespace Cyvovel.Infra.PlayerData;

/// <summary>
/// A date format of the SAP user profile, such as "DD.MM.YYYY", and its .NET pattern.
/// </summary>
public class SapDateFormat
{
    public SapDateFormat(string name, string pattern)
    {
        Name = name;
        Pattern = pattern;
    }

    /// <summary>
    /// The format as SAP names it.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// The same format as a .NET custom date pattern.
    /// </summary>
    public string Pattern { get; }

    public DateTime ConvertStringToDate(string value)
    {
        return DateTime.ParseExact(value.Trim(), Pattern, CultureInfo.InvariantCulture);
    }

    public string ConvertDateToSapString(DateTime date)
    {
        return date.ToString(Pattern, CultureInfo.InvariantCulture);
    }
}
