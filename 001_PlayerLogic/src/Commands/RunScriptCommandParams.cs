using TelraVan.Interfaces.Player;
using TelraVan.Player.PlayableScript;

namespace PlayerLogic.Commands;

public class RunScriptCommandParams : CommandParams
{
    /// <summary>
    /// The C# script to run.
    /// </summary>
    public string Code { get; set; } = string.Empty;

    public RunScriptCommandParams(IPlayParameters playParameters, IEnumerable<PlayableScriptVariable> variables) : base(playParameters, variables)
    {
    }
}
