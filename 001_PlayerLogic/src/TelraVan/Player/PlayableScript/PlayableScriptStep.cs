namespace TelraVan.Player.PlayableScript;

/// <summary>
/// A step of the script, holding its instructions.
/// </summary>
public class PlayableScriptStep
{
    public int Index { get; set; }
    public List<PlayableScriptBaseInstruction> Activity { get; set; }
}
