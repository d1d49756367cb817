using PlayerLogic.Interfaces.WebPlayer;
using PlayerLogic.WebPlayer;
using TelraVan.Player;
using TelraVan.Player.PlayableScript;

namespace PlayScript;

/// <summary>
/// Plays web instructions through the web player and stops its browser when the script ends. The
/// web result becomes a plugin result; a captured value is the instruction's actual value and the
/// value its parameter is assigned.
/// </summary>
public class WebPlayerPlugin : PlayerPlugin
{
    private readonly IWebPlayer webPlayer;

    public WebPlayerPlugin(IWebPlayer webPlayer)
    {
        this.webPlayer = webPlayer;
    }

    public override async Task<InstructionExecutePluginResult> Execute(PlayableScriptBaseInstruction instruction, InstructionConfiguration instructionCfg, CancellationToken token, List<ParameterDetails> parameters = null)
    {
        var webResult = await webPlayer.ExecuteInstruction((PlayableScriptWebInstruction)instruction, instructionCfg, token, parameters);
        var result = new InstructionExecutePluginResult(webResult);
        if (webResult is CaptureElementInstructionPlayerResult captureResult)
        {
            result.ActualValue = captureResult.CaptureValue;
            result.AssignParameterValue = captureResult.CaptureValue;
        }

        return result;
    }

    public override void PostScript()
    {
        webPlayer.Stop();
    }
}
