using TelraVan.Interfaces.Player;
using TelraVan.Player.PlayableScript;

namespace PlayerLogic.Commands;

public class PopupCommandParams : CommandParams
{
    public string Title { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// Set by the factory from the command type, not from a script variable.
    /// </summary>
    public PopupType Type { get; set; }

    public PopupCommandParams(IPlayParameters playParameters, IEnumerable<PlayableScriptVariable> variables) : base(playParameters, variables)
    {
    }
}
