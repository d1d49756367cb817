using Cyvovel.Infra.Interfaces;
using Newtonsoft.Json;

namespace Cyvovel.Infra.Config;

/// <summary>
/// Reads the player settings from a JSON file on every call, so a changed file applies to the next
/// caller. Without the file the defaults of <see cref="PlayerSettings"/> apply.
/// </summary>
public class PlayerSettingsProvider : IPlayerSettingsProvider
{
    private readonly string _settingsFilePath;

    public PlayerSettingsProvider(string settingsFilePath)
    {
        _settingsFilePath = settingsFilePath;
    }

    public PlayerSettings GetSettings()
    {
        var settings = File.Exists(_settingsFilePath)
            ? JsonConvert.DeserializeObject<PlayerSettings>(File.ReadAllText(_settingsFilePath)) ?? new PlayerSettings()
            : new PlayerSettings();
        settings.Headless |= Environment.GetEnvironmentVariable("HEADLESS") is "true" or "1";
        return settings;
    }
}
