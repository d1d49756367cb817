namespace TelraVan.Player.PlayableScript;

public enum ToolType
{
    Win32
}
