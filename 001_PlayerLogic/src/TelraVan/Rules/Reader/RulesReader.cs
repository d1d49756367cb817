using Newtonsoft.Json;
using NLog;
using TelraVan.WebRecorder.Context;
using WebRecorder.Common.Context;

namespace TelraVan.Rules.Reader;

/// <summary>
/// Reads the rules data file shipped beside the player (Rules/Rules.json, a list of rules files)
/// and registers each rules file in the recorder context by application.
/// </summary>
public class RulesReader : IRulesReader
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    private static readonly string RulesFilePath = Path.Combine(AppContext.BaseDirectory, "Rules", "Rules.json");

    public Dictionary<string, RuleObject> GetRulesDictionary()
    {
        var rulesFiles = JsonConvert.DeserializeObject<List<RulesFile>>(File.ReadAllText(RulesFilePath));
        var rulesById = new Dictionary<string, RuleObject>();
        foreach (RulesFile rulesFile in rulesFiles)
        {
            WebRecorderContext.CurrentContext.RuleFiles[rulesFile.Application] = rulesFile;
            foreach (RuleObject rule in rulesFile.Rules)
            {
                rulesById[rule.RuleId] = rule;
            }
        }

        Logger.Info("Read {0} rules of {1} applications from {2}", rulesById.Count, rulesFiles.Count, RulesFilePath);
        return rulesById;
    }
}
