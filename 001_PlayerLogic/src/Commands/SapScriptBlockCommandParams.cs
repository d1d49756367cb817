using TelraVan.Interfaces.Player;
using TelraVan.Player.PlayableScript;

namespace PlayerLogic.Commands;

public class SapScriptBlockCommandParams : CommandParams
{
    /// <summary>
    /// The SAP GUI Scripting (VBScript) lines to run.
    /// </summary>
    public string Script { get; set; } = string.Empty;

    public SapScriptBlockCommandParams(IPlayParameters playParameters, IEnumerable<PlayableScriptVariable> variables) : base(playParameters, variables)
    {
    }
}
