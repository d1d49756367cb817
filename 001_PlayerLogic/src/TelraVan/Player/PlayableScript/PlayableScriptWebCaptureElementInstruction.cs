namespace TelraVan.Player.PlayableScript;

/// <summary>
/// A web instruction that captures the value of the element it finds.
/// </summary>
public class PlayableScriptWebCaptureElementInstruction : PlayableScriptWebInstruction
{
}
