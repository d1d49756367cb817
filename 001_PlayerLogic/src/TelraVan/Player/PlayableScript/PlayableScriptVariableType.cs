/*
 * Value types a script variable can have: String, Int or Bool.
 */
namespace TelraVan.Player.PlayableScript;

public enum PlayableScriptVariableType
{
    String,
    Int,
    Bool
}
