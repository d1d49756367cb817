using NLog;

namespace TelraVan.Utils;

/// <summary>
/// Reads optional player options from "options.txt" beside the player: one "Name=Value" per line.
/// </summary>
public static class OptionsFileReader
{
    private static readonly string OptionsFilePath = Path.Combine(AppContext.BaseDirectory, "options.txt");

    /// <summary>
    /// The whole-number value of the option, or defaultValue when the file, the option or a whole
    /// number is missing.
    /// </summary>
    public static int GetIntValue(string optionName, int defaultValue, ILogger logger)
    {
        if (!File.Exists(OptionsFilePath))
        {
            return defaultValue;
        }

        foreach (string line in File.ReadAllLines(OptionsFilePath))
        {
            string[] parts = line.Split('=', 2);
            if (parts.Length == 2 && parts[0].Trim().Equals(optionName, StringComparison.OrdinalIgnoreCase))
            {
                if (int.TryParse(parts[1].Trim(), out int value))
                {
                    logger.Info($"Option {optionName} read from {OptionsFilePath}: {value}");
                    return value;
                }

                logger.Warn($"Option {optionName} in {OptionsFilePath} is not a whole number: {parts[1]}");
                return defaultValue;
            }
        }

        return defaultValue;
    }
}
