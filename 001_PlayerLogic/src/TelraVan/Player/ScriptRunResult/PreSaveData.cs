namespace TelraVan.Player.ScriptRunResult;

/// <summary>
/// What a run collected before its result is generated and saved.
/// </summary>
public class PreSaveData
{
}
