using PlayerLogic.Interfaces.PlayerPlugins;
using TelraVan.Player;
using TelraVan.Player.PlayableScript;

namespace PlayScript;

/// <summary>
/// A plugin of this program: it plays instructions and has no work at the script, step and
/// instruction boundaries unless it overrides that hook.
/// </summary>
public abstract class PlayerPlugin : IPlayerPlugin
{
    public abstract Task<InstructionExecutePluginResult> Execute(PlayableScriptBaseInstruction instruction, InstructionConfiguration instructionCfg, CancellationToken token, List<ParameterDetails> parameters = null);

    public virtual void PreScript(object data, int instructionNumber) { }

    public virtual Task Init(CancellationToken token) => Task.CompletedTask;

    public virtual void PreResumeScript() { }

    public virtual void PostScript() { }

    public virtual void PreActivity(PlayableScriptStep step) { }

    public virtual void PreExpected(PlayableScriptStep step) { }

    public virtual void PostStep(PlayableScriptStep step) { }

    public virtual void PreExecuteForTheFirstTimeInStepActivity(PlayableScriptBaseInstruction instruction) { }

    public virtual void PreExecuteForTheFirstTimeInStepExpected(PlayableScriptBaseInstruction instruction) { }
}
