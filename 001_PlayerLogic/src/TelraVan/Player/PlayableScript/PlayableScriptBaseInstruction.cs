using Cyvovel.Infra.Interfaces;
using CyvovelAI.Models;
using Newtonsoft.Json;

namespace TelraVan.Player.PlayableScript;

/// <summary>
/// One instruction of a recorded script, as read from the script's JSON.
/// </summary>
public class PlayableScriptBaseInstruction : PlayableInstructionBaseData
{
    public string Uid { get; set; }
    public int Number { get; set; }
    public PlayableScriptInstructionType Type { get; set; }
    public string DisplayText { get; set; }
    public string OriginalText { get; set; }
    public string ActualValue { get; set; }
    public bool Enabled { get; set; }
    public bool IsHidden { get; set; }
    public bool IsConverted { get; set; }
    public bool IsAssignToParameter { get; set; }
    public bool IsDateExtendedCheck { get; set; }
    public int TimeoutSeconds { get; set; }
    public List<PlayableScriptVariable> Variables { get; set; }
    public IDictionary<string, string> CyvovelVariables { get; set; }
    public AiRequestParameters AiSettings { get; set; }

    /// <summary>
    /// The system settings (date and time formats) the run applies; given by the host, not read
    /// from the script.
    /// </summary>
    [JsonIgnore]
    public ISystemSettings Settings { get; set; }

    /// <summary>
    /// Only system message instructions are system messages.
    /// </summary>
    public virtual bool IsSystemMessage => false;

    /// <summary>
    /// The timeout in milliseconds; 0 when no positive timeout was recorded.
    /// </summary>
    public int GetTimeout()
    {
        return TimeoutSeconds <= 0 ? 0 : TimeoutSeconds * 1000;
    }

    /// <summary>
    /// The instruction as JSON, with its runtime type's properties.
    /// </summary>
    public string Serialize()
    {
        return JsonConvert.SerializeObject(this);
    }
}
