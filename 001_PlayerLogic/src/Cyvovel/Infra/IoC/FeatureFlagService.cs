using Cyvovel.Infra.Interfaces;
using TelraVan.Player.FeatureFlags;

namespace Cyvovel.Infra.IoC;

/// <summary>
/// A feature is enabled when the player settings list its name in Features (case-insensitive).
/// </summary>
public class FeatureFlagService : IFeatureFlagService
{
    private readonly IPlayerSettingsProvider _playerSettingsProvider;

    public FeatureFlagService(IPlayerSettingsProvider playerSettingsProvider)
    {
        _playerSettingsProvider = playerSettingsProvider;
    }

    public bool IsEnabled(Feature feature)
    {
        var features = _playerSettingsProvider.GetSettings().Features;
        return features != null && features.Contains(feature.ToString(), StringComparer.OrdinalIgnoreCase);
    }
}
