/*
 * Runs browser actions against one located element for one playback instruction by delegating each
 * call to the web automation integrator. The element and instruction are fixed at construction.
 * Selection uses the stored instruction's flags, while the mouse, key and enter methods take an
 * instruction argument and pass that one on instead.
 */
using System.Threading;
using System.Threading.Tasks;
using NLog;
using OpenQA.Selenium.Support.UI;
using TelraVan.Player.PlayableScript;
using PlayerLogic.Interfaces.WebPlayer;
using PlayerLogic.WebPlayer.WebSelectors;

namespace PlayerLogic.WebPlayer;

public class WebActionExecutor
{
    private const int EnterKeyCode = 13;
    private static readonly Logger logger = LogManager.GetCurrentClassLogger();
    private readonly IWebAutomationIntegrator webAutomationIntegrator;
    private readonly IElementWrapper element;
    private readonly PlayableScriptWebInstruction webInstruction;

    public WebActionExecutor(IWebAutomationIntegrator webAutomationIntegrator, IElementWrapper element,
        PlayableScriptWebInstruction webInstruction, WebRecorderEventSimulator webRecorderEventSimulator )
    {
        this.webAutomationIntegrator = webAutomationIntegrator;
        this.element = element;
        this.webInstruction = webInstruction;
    }

    /// <summary>
    /// Whether the value is a pattern is decided by FoundElementRules from the stored instruction
    /// and the value. selectedCode is passed through as given, defaulting to an empty string.
    /// </summary>
    public void SelectElement(string selectedValue, string selectedCode = "")
    {
        try
        {
            webAutomationIntegrator.SelectElement(element, selectedValue, webInstruction.CtrlKeyPressed,
                webInstruction.RunByJs, selectedCode, FoundElementRules.IsPatternValue(webInstruction, selectedValue));
        }

        catch (UnexpectedTagNameException)
        {
            // Selenium raises UnexpectedTagNameException when an element is not of the expected
            // tag. Here it is swallowed and the call returns normally, unless the instruction
            // names a rule file, in which case it is rethrown to the caller.
            if (!string.IsNullOrEmpty(webInstruction.RuleFileName))
                throw;
        }

    }

    /// <summary>
    /// Uses the webInstruction parameter, which shadows the field, and returns the integrator's
    /// string result unchanged.
    /// </summary>
    public async Task<string> PlayMouseAction(PlayableScriptWebInstruction webInstruction, CancellationToken? token)
    {
        var result = await webAutomationIntegrator.PlayMouseInstruction(element, webInstruction, token);

        return result;
    }

    public void PlayMouseAction(PlayableScriptWebActionType actionType)
    {
        webAutomationIntegrator.PlayMouseActionOnElement(element, actionType);
    }

    public async Task PressSpecialKey(string textValue, CancellationToken token)
    {
        await this.webAutomationIntegrator.PressSpecialKey(this.element, textValue, token);
    }

    public async Task PressKey(PlayableScriptWebInstruction webInstruction, string textValue, CancellationToken token)
    {
        await this.webAutomationIntegrator.PressKey(webInstruction, this.element, textValue, token, true);
    }

    /// <summary>
    /// Passes no element, unlike the other actions.
    /// </summary>
    public async Task DoubleClick()
    {
        await this.webAutomationIntegrator.DoubleClick();
    }

    public async Task EnterValue(PlayableScriptWebInstruction webInstruction, CancellationToken token)
    {
        await this.webAutomationIntegrator.PressEnter(webInstruction, this.element, token);
    }

    public void RefreshPage()
    {
        this.webAutomationIntegrator.RefreshPage();
    }

    public bool didLastInstructionHaveSendKeys()
    {
        return this.webAutomationIntegrator.DidLastInstructionHadSendKeys();
    }
    internal void SendTabToBody()
    {
        webAutomationIntegrator.SendTabToBody();
    }
}
