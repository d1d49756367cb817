/*
 * Holds the cell reference, value, workbook path and sheet name that the write-cell command passes
 * to the Excel wrapper. Every field starts as an empty string.
 */
using TelraVan.Interfaces.Player;
using TelraVan.Player;
using TelraVan.Player.PlayableScript;
using System.Collections.Generic;

namespace PlayerLogic.Commands;

public class WriteExcelCellCommandParams : CommandParams
{
    public string Cell { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public string SheetName { get; set; } = string.Empty;

    public WriteExcelCellCommandParams(IPlayParameters playParameters, IEnumerable<PlayableScriptVariable> variables) : base(playParameters, variables)
    {
    }
}
