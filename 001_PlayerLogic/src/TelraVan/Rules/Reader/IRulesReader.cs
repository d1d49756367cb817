using WebRecorder.Common.Context;

namespace TelraVan.Rules.Reader;

public interface IRulesReader
{
    /// <summary>
    /// Every rule of the rules files, by rule id.
    /// </summary>
    Dictionary<string, RuleObject> GetRulesDictionary();
}
