namespace TelraVan.Player.PlayableScript;

/// <summary>
/// A selector made by AI healing, with where it was made and how it played.
/// </summary>
public interface IHealedWebSelectorInfo
{
    string Selector { get; set; }
    string Aut { get; set; }
    string CreatedDuring { get; set; }
    PlayStatusType PlayStatus { get; set; }
}
