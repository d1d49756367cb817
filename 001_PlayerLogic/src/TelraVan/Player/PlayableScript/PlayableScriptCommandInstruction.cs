using Newtonsoft.Json;
using TelraVan.Player.Commands;

namespace TelraVan.Player.PlayableScript;

/// <summary>
/// A command instruction (wait, evaluate, validate, API call, ...); CommandType names the command.
/// </summary>
public class PlayableScriptCommandInstruction : PlayableScriptBaseInstruction
{
    public string CommandType { get; set; }

    /// <summary>
    /// Throws when CommandType names no known command.
    /// </summary>
    [JsonIgnore]
    public CommandTypes CommandTypeAsEnum => Enum.Parse<CommandTypes>(CommandType);
}
