/*
 * Holds the cell reference, expected value, file path and sheet name, all empty rather than null
 * by default. The comparison is case-insensitive unless IgnoreCase is cleared.
 */
using TelraVan.Interfaces.Player;
using TelraVan.Player.PlayableScript;

namespace PlayerLogic.Commands
{

    public class ValidateExcelCellCommandParams : CommandParams
    {
        public string Cell { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
        public bool IgnoreCase { get; set; } = true;
        public string Path { get; set; } = string.Empty;
        public string SheetName { get; set; } = string.Empty;

        public ValidateExcelCellCommandParams(
            IPlayParameters playParameters,
            IEnumerable<PlayableScriptVariable> variables)
            : base(playParameters, variables)
        {
        }
    }
}
