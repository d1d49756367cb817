using Cyvovel.Infra.PlayerData;

namespace TelraVan;

/// <summary>
/// Process-wide state of the player application.
/// </summary>
public class PlayerAppContext
{
    private static readonly PlayerAppContext Instance = new PlayerAppContext();

    public static PlayerAppContext GetInstance()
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
