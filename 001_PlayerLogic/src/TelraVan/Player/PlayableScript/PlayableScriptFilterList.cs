namespace TelraVan.Player.PlayableScript;

/// <summary>
/// The recorded search box through which a list is filtered before its value is chosen.
/// </summary>
public class PlayableScriptFilterList
{
    public string SearchBoxXpath { get; set; }
    public bool IsPressEnterAfter { get; set; }
}
