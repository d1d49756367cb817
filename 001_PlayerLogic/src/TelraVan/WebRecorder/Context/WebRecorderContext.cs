namespace TelraVan.WebRecorder.Context;

/// <summary>
/// Process-wide state of the recorder shared with the player.
/// </summary>
public class WebRecorderContext
{
    public static WebRecorderContext CurrentContext { get; } = new WebRecorderContext();

    /// <summary>
    /// The rules files read so far, by application.
    /// </summary>
    public Dictionary<string, RulesFile> RuleFiles { get; } = new Dictionary<string, RulesFile>();
}
