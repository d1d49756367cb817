using TelraVan.Interfaces.Player;
using TelraVan.Player.PlayableScript;

namespace PlayerLogic.Commands;

public class ReadExcelCellCommandParams : CommandParams
{
    /// <summary>
    /// Cell is an address in SheetName of the workbook at Path; ParamName names the variable that gets its value.
    /// </summary>
    public string Cell { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public string SheetName { get; set; } = string.Empty;
    public string ParamName { get; set; } = string.Empty;

    public ReadExcelCellCommandParams(IPlayParameters playParameters, IEnumerable<PlayableScriptVariable> variables) : base(playParameters, variables)
    {
    }
}
