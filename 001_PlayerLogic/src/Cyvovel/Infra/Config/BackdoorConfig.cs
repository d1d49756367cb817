namespace Cyvovel.Infra.Config;

/// <summary>
/// Overrides for support and testing, read from "backdoor.txt" on the desktop: one "Name=Value" per line.
/// The file is read on every call, so a change applies at once.
/// </summary>
public static class BackdoorConfig
{
    private const string BackdoorFileName = "backdoor.txt";

    /// <summary>
    /// The whole-number value of the property, or <paramref name="defaultValue"/> when the file, the
    /// property or a whole number is missing.
    /// </summary>
    public static int GetPropertyIntValue(string propertyName, int defaultValue)
    {
        var filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), BackdoorFileName);
        if (!File.Exists(filePath))
        {
            return defaultValue;
        }

        foreach (var line in File.ReadAllLines(filePath))
        {
            var parts = line.Split('=', 2);
            if (parts.Length == 2 && parts[0].Trim().Equals(propertyName, StringComparison.OrdinalIgnoreCase))
            {
                return int.TryParse(parts[1].Trim(), out var value) ? value : defaultValue;
            }
        }

        return defaultValue;
    }
}
