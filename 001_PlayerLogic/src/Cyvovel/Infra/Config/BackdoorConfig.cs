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
        return int.TryParse(GetPropertyValue(filePath, propertyName)?.Trim(), out var value) ? value : defaultValue;
    }

    /// <summary>
    /// The text after "=" on the first line of the "Name=Value" file that names the property, or null
    /// when the file or the property is missing.
    /// </summary>
    public static string GetPropertyValue(string filePath, string propertyName)
    {
        if (!File.Exists(filePath))
        {
            return null;
        }

        return File.ReadAllLines(filePath)
            .Select(line => line.Split('=', 2))
            .FirstOrDefault(parts => parts.Length == 2 && parts[0].Trim().Equals(propertyName, StringComparison.OrdinalIgnoreCase))?[1];
    }
}
