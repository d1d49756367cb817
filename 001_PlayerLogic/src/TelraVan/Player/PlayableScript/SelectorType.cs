namespace TelraVan.Player.PlayableScript;

public enum SelectorType
{
    XPath,
    Xpath,
    WebXPath,
    Css,
    Javascript,
    Location,
    TableCellById
}
