using TelraVan.WebRecorder;

namespace PlayScript;

/// <summary>
/// The web recorder of a program that only plays: no recording runs beside the player.
/// </summary>
public class PlayOnlyWebRecorder : IWebRecorder
{
    public bool IsRecording => false;
}
