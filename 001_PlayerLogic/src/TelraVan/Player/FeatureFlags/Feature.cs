namespace TelraVan.Player.FeatureFlags;

/// <summary>
/// Features that a feature flag turns on or off.
/// </summary>
public enum Feature
{
    AutomationMode
}
