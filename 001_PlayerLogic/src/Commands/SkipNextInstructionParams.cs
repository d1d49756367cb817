using TelraVan.Interfaces.Player;
using TelraVan.Player.PlayableScript;

namespace PlayerLogic.Commands;

public class SkipNextInstructionParams : CommandParams
{
    /// <summary>
    /// The already evaluated condition; a step without it always skips.
    /// </summary>
    public bool Expression { get; set; } = true;

    public SkipNextInstructionParams(IPlayParameters playParameters, IEnumerable<PlayableScriptVariable> variables) : base(playParameters, variables)
    {
    }
}
