namespace TelraVan.Player.ScriptRunResult;

/// <summary>
/// The result of a whole script run.
/// </summary>
public class ScriptRunResult
{
}
