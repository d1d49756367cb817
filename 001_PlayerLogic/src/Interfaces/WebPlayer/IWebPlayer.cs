using TelraVan.Player;
using TelraVan.Player.PlayableScript;
using PlayerLogic.WebPlayer.Selenium;
using PlayerLogic.WebPlayer.WebSelectors;

namespace PlayerLogic.Interfaces.WebPlayer;

/// <summary>
/// Plays single web instructions and serves the highlight, clear and location capture requests that
/// come in apart from full playback.
/// </summary>
public interface IWebPlayer
{
    /// <summary>
    /// Parameters defaults to null, so implementations must cope with a missing list.
    /// </summary>
    Task<WebInstructionPlayerResult> ExecuteInstruction(PlayableScriptWebInstruction webInstruction, InstructionConfiguration instructionConfiguration, CancellationToken token, List<ParameterDetails> parameters = null);

    /// <summary>
    /// This method do the same logic as GetElementsByText but on a selector.
    /// This selector already known the text that it need to highlight or the locator.
    /// </summary>
    Task<HighlightElementByLocatorRunResult> HighlightElementsByLocator(PlayableScriptWebInstruction webInstruction,
        WebSelector selector, CancellationToken token);

    /// <summary>
    /// This method do the search text
    /// after the run it returns HighlightElementByLocatorResult 
    /// that tell what there were any locows found etc.
    /// see HighlightElementByLocatorResult for more documentation on the returned result
    /// </summary>
    Task<HighlightElementByLocatorRunResult> HighlightElementsByLocators(PlayableScriptWebInstruction webInstruction,
        CancellationToken token);

    /// <summary>
    /// This method do the ClearHighlights method in ExecuteInstruction
    /// need to extract it out in order to be called also from api call requests
    /// </summary>
    Task ClearHighlights(PlayableScriptWebInstruction webInstruction, CancellationToken token);

    /// <summary>
    /// Returns the element location in the form ClickAtRecordedLocationAsync later replays as a
    /// percentage of the element's size.
    /// </summary>
    Task<ElementLocationData> CaptureElementLocation(PlayableScriptWebInstruction webInstruction, CancellationToken token);

    /// <summary>
    /// The parameter name is spelled as declared; named-argument callers must use this exact
    /// spelling.
    /// </summary>
    void Stop(bool isImmidiate = false);

    /// <summary>
    /// Returns an untyped snapshot, so callers must know the concrete shape to read it.
    /// </summary>
    object GetStateInfo();
}
