namespace TelraVan.Player.PlayableScript;

public enum ValidateElementPropertyType
{
    HTML,
    CSS
}
