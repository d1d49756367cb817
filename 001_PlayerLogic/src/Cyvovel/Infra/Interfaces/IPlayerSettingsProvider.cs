using Cyvovel.Infra.Config;

namespace Cyvovel.Infra.Interfaces;

public interface IPlayerSettingsProvider
{
    PlayerSettings GetSettings();
}
