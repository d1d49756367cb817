using Cyvovel.Infra.PlayerData;
using TelraVan.Interfaces;

namespace TelraVan;

/// <summary>
/// Process-wide state of the player application; as an <see cref="IPlayerAppContext"/> it hands out
/// the same instance.
/// </summary>
public class PlayerAppContext : IPlayerAppContext
{
    private static readonly PlayerAppContext Instance = new PlayerAppContext();

    public static PlayerAppContext GetInstance()
    {
        return Instance;
    }

    PlayerAppContext IPlayerAppContext.GetInstance()
    {
        return Instance;
    }

    /// <summary>
    /// Loopback port of the application's own server; its bootstrap page counts as no page.
    /// </summary>
    public int CyvovelServerPort { get; set; }

    /// <summary>
    /// The SAP user formats loaded for the current user; null until loaded.
    /// </summary>
    public UserFormatsData CurrentUserFormats { get; set; }
}
