/*
 * Plugins an instruction can belong to: Web, Sap or Command.
 */
namespace TelraVan.Player.PlayableScript;

public enum PlayableScriptPluginType
{
    Web,
    Sap,
    Command
}
