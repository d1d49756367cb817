using TelraVan.Player.FeatureFlags;

namespace Cyvovel.Infra.IoC;

public interface IFeatureFlagService
{
    bool IsEnabled(Feature feature);
}
