namespace TelraVan.Interfaces;

public interface IUserAiAccessLevel
{
    /// <summary>
    /// Whether the user may use every AI feature of the player.
    /// </summary>
    bool HasFullAccess { get; }
}
