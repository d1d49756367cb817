/*
 * Routes each instruction to the IPlayerPlugin registered for the type that IPluginTypeCalculator
 * gives it, and forwards the run's lifecycle calls to the plugins. Script-level calls (PreScript,
 * Init, PostScript) reach only plugins of the types the caller passes. Step-level calls (PostStep,
 * PreActivity, PreExpected) reach every plugin in the dictionary.
 */
using PlayerLogic.Interfaces;
using PlayerLogic.Interfaces.PlayerPlugins;
using TelraVan.Player;
using TelraVan.Player.PlayableScript;

namespace PlayScript;

/// <summary>
/// Plays each instruction through the plugin its plugin type names and passes the script, step and
/// instruction boundaries on to the plugins. An instruction whose plugin type has no plugin in this
/// program gets an error result.
/// </summary>
public class PlayRunner : IPlayRunner
{
    private readonly IPluginTypeCalculator pluginTypeCalculator;
    /// <summary>
    /// Types missing from this map get an error result in Execute and are silently skipped by the
    /// script-level hooks.
    /// </summary>
    private readonly IDictionary<PlayableScriptPluginType, IPlayerPlugin> plugins;

    public PlayRunner(IPluginTypeCalculator pluginTypeCalculator, IDictionary<PlayableScriptPluginType, IPlayerPlugin> plugins)
    {
        this.pluginTypeCalculator = pluginTypeCalculator;
        this.plugins = plugins;
    }

    public async Task<InstructionExecutePluginResult> Execute(PlayableScriptBaseInstruction instruction, InstructionConfiguration instructionConfiguration, CancellationToken token, bool skipPreExecuteWork = false, List<ParameterDetails> parameters = null)
    {
        // A cancelled token throws OperationCanceledException before the type is calculated; no
        // result is returned.
        token.ThrowIfCancellationRequested();
        var pluginType = pluginTypeCalculator.Calculate(instruction);
        if (!plugins.TryGetValue(pluginType, out var plugin))
        {
            return InstructionExecutePluginResult.BuildErrorResult($"No player plugin plays {pluginType} instructions");
        }

        // The pre-execute work is the plugin's hook for the first instruction of a step's activity.
        if (!skipPreExecuteWork && instruction is PlayableScriptWebInstruction { ParentStep.Activity: [var first, ..] } && first == instruction)
        {
            plugin.PreExecuteForTheFirstTimeInStepActivity(instruction);
        }

        return await plugin.Execute(instruction, instructionConfiguration, token, parameters);
    }

    public void PreScript(HashSet<PlayableScriptPluginType> pluginTypes, object data, int instructionNumber)
    {
        foreach (var plugin in PluginsOf(pluginTypes))
        {
            plugin.PreScript(data, instructionNumber);
        }
    }

    public async Task Init(HashSet<PlayableScriptPluginType> pluginTypes, CancellationToken token)
    {
        // Plugins are initialised one after another in the set's enumeration order. A throwing
        // Init stops the plugins after it from being initialised.
        foreach (var plugin in PluginsOf(pluginTypes))
        {
            await plugin.Init(token);
        }
    }

    public void PostScript(HashSet<PlayableScriptPluginType> pluginTypes)
    {
        foreach (var plugin in PluginsOf(pluginTypes))
        {
            plugin.PostScript();
        }
    }

    public void PostStep(PlayableScriptStep step)
    {
        foreach (var plugin in plugins.Values)
        {
            plugin.PostStep(step);
        }
    }

    public void PreActivity(PlayableScriptStep step)
    {
        foreach (var plugin in plugins.Values)
        {
            plugin.PreActivity(step);
        }
    }

    public void PreExpected(PlayableScriptStep step)
    {
        foreach (var plugin in plugins.Values)
        {
            plugin.PreExpected(step);
        }
    }

    private IEnumerable<IPlayerPlugin> PluginsOf(HashSet<PlayableScriptPluginType> pluginTypes)
    {
        // Deferred: the filter runs as the caller's foreach enumerates. A requested type with no
        // plugin yields nothing, not an error.
        return pluginTypes.Where(plugins.ContainsKey).Select(pluginType => plugins[pluginType]);
    }
}
