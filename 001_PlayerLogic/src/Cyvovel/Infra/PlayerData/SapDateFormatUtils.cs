namespace Cyvovel.Infra.PlayerData;

public static class SapDateFormatUtils
{
    /// <summary>
    /// The Gregorian date formats a SAP user profile offers.
    /// </summary>
    private static readonly SapDateFormat[] Formats =
    {
        new("DD.MM.YYYY", "dd.MM.yyyy"),
        new("MM/DD/YYYY", "MM/dd/yyyy"),
        new("MM-DD-YYYY", "MM-dd-yyyy"),
        new("YYYY.MM.DD", "yyyy.MM.dd"),
        new("YYYY/MM/DD", "yyyy/MM/dd"),
        new("YYYY-MM-DD", "yyyy-MM-dd")
    };

    /// <summary>
    /// The format with that name, compared without regard to case, or null when there is none.
    /// </summary>
    public static SapDateFormat GetFormatByName(string name)
    {
        return Formats.FirstOrDefault(format => string.Equals(format.Name, name?.Trim(), StringComparison.OrdinalIgnoreCase));
    }
}
