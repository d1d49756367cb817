using NLog;
using Cyvovel.Infra.Config;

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
        string text = BackdoorConfig.GetPropertyValue(OptionsFilePath, optionName);
        if (text == null)
        {
            return defaultValue;
        }

        if (int.TryParse(text.Trim(), out int value))
        {
            logger.Info($"Option {optionName} read from {OptionsFilePath}: {value}");
            return value;
        }

        logger.Warn($"Option {optionName} in {OptionsFilePath} is not a whole number: {text}");
        return defaultValue;
    }
}
