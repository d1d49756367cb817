/*
 * Two instruction types: Web, the default, and WebAction.
 */
namespace TelraVan.Player.PlayableScript;

public enum PlayableScriptInstructionType
{
    Web,
    WebAction
}
