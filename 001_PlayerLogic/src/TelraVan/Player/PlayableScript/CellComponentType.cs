/*
 * Component kinds in a table cell; unknown, the first member, is the default.
 */
namespace TelraVan.Player.PlayableScript;

public enum CellComponentType
{
    unknown,
    Link,
    button,
    checkGrid
}
