namespace TelraVan.Player.PlayableScript;

/// <summary>
/// Data shared by every recorded instruction.
/// </summary>
public class PlayableInstructionBaseData
{
    /// <summary>
    /// Set when the instruction handles sensitive data; its values are then kept out of the logs.
    /// </summary>
    public bool? UsingSensitiveData { get; set; }
}
