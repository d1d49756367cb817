namespace TelraVan.Player.PlayableScript;

/// <summary>
/// What a cookie instruction does with its cookie; read from the instruction's variable.
/// </summary>
public enum CookieActionType
{
    Create,
    Get,
    Update,
    Delete,
    Verify
}
