using Cyvovel.Infra.Model;

namespace Cyvovel.Infra.Interfaces;

/// <summary>
/// Reads and writes the cells of one sheet of an Excel workbook. <see cref="Open"/> comes first;
/// cells are addressed like "B3".
/// </summary>
public interface IExcelWrapper
{
    /// <summary>
    /// Opens the workbook and its sheet (the first sheet when no name is given). With <paramref name="create"/>
    /// a missing workbook or sheet is created; without it that is a failure.
    /// </summary>
    ExcelResult Open(string path, string sheetName, bool create);

    /// <summary>
    /// Whether the cell shows <paramref name="expectedValue"/>.
    /// </summary>
    ExcelResult<bool> ValidateCellValue(string cell, string expectedValue, bool ignoreCase);

    /// <summary>
    /// The text the cell shows.
    /// </summary>
    ExcelResult<string> ReadCellValue(string cell);

    /// <summary>
    /// Writes the value into the cell and saves the workbook.
    /// </summary>
    ExcelResult WriteCellValue(string cell, string value);
}
