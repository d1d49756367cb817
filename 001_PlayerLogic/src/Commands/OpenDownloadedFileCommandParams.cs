using TelraVan.Interfaces.Player;
using TelraVan.Player.PlayableScript;

namespace PlayerLogic.Commands;

public class OpenDownloadedFileCommandParams : CommandParams
{
    public string Folder { get; set; } = string.Empty;
    public string ParamName { get; set; } = string.Empty;

    public OpenDownloadedFileCommandParams(IPlayParameters playParameters, IEnumerable<PlayableScriptVariable> variables) : base(playParameters, variables)
    {
    }
}
