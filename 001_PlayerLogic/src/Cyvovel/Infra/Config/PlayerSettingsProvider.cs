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
        if (!File.Exists(_settingsFilePath))
        {
            return new PlayerSettings();
        }

        return JsonConvert.DeserializeObject<PlayerSettings>(File.ReadAllText(_settingsFilePath)) ?? new PlayerSettings();
    }
}
