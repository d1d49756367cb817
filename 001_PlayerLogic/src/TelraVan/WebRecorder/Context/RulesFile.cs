using WebRecorder.Common.Context;

namespace TelraVan.WebRecorder.Context;

/// <summary>
/// The rules and system messages of one application.
/// </summary>
public class RulesFile
{
    public string Application { get; set; }
    public List<RuleObject> Rules { get; set; }
    public List<SystemMessages> SystemMessages { get; set; }
}
