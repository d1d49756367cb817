using Cyvovel.Infra.Interfaces;
using PlayerLogic.Interfaces;
using PlayerLogic.Interfaces.WebPlayer;
using PlayerLogic.WebPlayer;
using TelraVan.Player;
using TelraVan.Player.PlayableScript;
using TelraVan.Player.Settings;
using TelraVan.WebRecorder;
using TelraVan.WebRecorder.Context;

namespace PlayScript;

/// <summary>
/// Plays web instructions through the web player and stops its browser when the script ends. The
/// web result becomes a plugin result; a captured value is the instruction's actual value and the
/// value its parameter is assigned.
/// </summary>
public class WebPlayerPlugin : PlayerPlugin
{
    private readonly IWebPlayer webPlayer;
    private readonly IInstructionExecuteManager instructionExecuteManager;
    private readonly IPlaybackEngineResolver playbackEngineResolver;
    private readonly IPlayerSettingsProvider playerSettingsProvider;
    private readonly ISeleniumWebDriversDeployer seleniumWebDriversDeployer;

    public WebPlayerPlugin(IWebPlayer webPlayer, IInstructionExecuteManager instructionExecuteManager, IPlaybackEngineResolver playbackEngineResolver,
        IPlayerSettingsProvider playerSettingsProvider, ISeleniumWebDriversDeployer seleniumWebDriversDeployer)
    {
        this.webPlayer = webPlayer;
        this.instructionExecuteManager = instructionExecuteManager;
        this.playbackEngineResolver = playbackEngineResolver;
        this.playerSettingsProvider = playerSettingsProvider;
        this.seleniumWebDriversDeployer = seleniumWebDriversDeployer;
    }

    /// <summary>
    /// A run on the Selenium engine gets the driver of the browser the settings name from the
    /// deployer, the browser extension from the ChromeExtension folder beside the program, and
    /// whether Chrome installs it through BiDi from the settings.
    /// </summary>
    public override async Task Init(CancellationToken token)
    {
        if (playbackEngineResolver.Resolve() != PlaybackEngineKind.Selenium)
        {
            return;
        }

        var settings = playerSettingsProvider.GetSettings();
        WebContext.CurrentContext.ChromeExtensionPath = Path.Combine(AppContext.BaseDirectory, "ChromeExtension");
        PlayerConfigurationData.DefaultUseBiDiChrome = settings.UseBiDiChrome;
        if (Enum.TryParse(settings.WebPlayerBrowser, true, out WebRecorderBrowserType browser) && browser == WebRecorderBrowserType.CDPEdge)
        {
            await seleniumWebDriversDeployer.InitSeleniumEdgeDriver(token);
        }
        else
        {
            await seleniumWebDriversDeployer.InitSeleniumChromeDriver(token);
        }
    }

    public override async Task<InstructionExecutePluginResult> Execute(PlayableScriptBaseInstruction instruction, InstructionConfiguration instructionCfg, CancellationToken token, List<ParameterDetails> parameters = null)
    {
        // The instruction's time budget starts here: the player looks for its element until it ends.
        var budget = instructionExecuteManager.RestartExecution(instruction.Uid, instruction.GetTimeout());
        // The settings say whether a run may heal with AI; the instruction and the user's access decide too.
        instructionCfg.UseAiFallback |= playerSettingsProvider.GetSettings().UseAiFallback;
        using var run = CancellationTokenSource.CreateLinkedTokenSource(token, budget);
        var webResult = await webPlayer.ExecuteInstruction((PlayableScriptWebInstruction)instruction, instructionCfg, run.Token, parameters);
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
