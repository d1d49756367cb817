/*
 * Holds one recorded cell as settable, unvalidated properties; until set, strings are null, flags
 * false, and ComponentType is CellComponentType.unknown.
 */
using TelraVan.Utils;

namespace TelraVan.Player.PlayableScript;

/// <summary>
/// One cell of a recorded table row.
/// </summary>
public class CellData
{
    public string Header { get; set; }
    public string DisplayHeader { get; set; }
    public string Value { get; set; }
    public CellComponentType ComponentType { get; set; }
    public MatchOperator MatchOperator { get; set; }
    public string ElementInsideCellXpath { get; set; }
    public bool IsEnabled { get; set; }
    public bool IsIdCell { get; set; }
    public bool IsSelected { get; set; }
}
