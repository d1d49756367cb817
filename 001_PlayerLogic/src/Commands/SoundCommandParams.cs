using TelraVan.Interfaces.Player;
using TelraVan.Player.PlayableScript;

namespace PlayerLogic.Commands;

public class SoundCommandParams : CommandParams
{
    /// <summary>
    /// The sound (.wav) file to play.
    /// </summary>
    public string Path { get; set; } = string.Empty;

    public SoundCommandParams(IPlayParameters playParameters, IEnumerable<PlayableScriptVariable> variables) : base(playParameters, variables)
    {
    }
}
