namespace TelraVan.Player.PlayableScript;

/// <summary>
/// Checks that a system message of the recorded type, defined in the application's rules file,
/// shows the recorded text.
/// </summary>
public class PlayableScriptWebSystemMessageInstruction : PlayableScriptWebInstruction
{
    public string Application { get; set; }
    public string MessageType { get; set; }

    public override bool IsSystemMessage => true;
}
