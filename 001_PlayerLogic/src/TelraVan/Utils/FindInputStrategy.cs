namespace TelraVan.Utils;

/// <summary>
/// Where the table player reads the value of an input inside a cell.
/// </summary>
public enum FindInputStrategy
{
    ByAttribute,
    ByInnerText
}
