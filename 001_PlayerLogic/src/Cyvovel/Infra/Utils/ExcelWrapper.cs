using ClosedXML.Excel;
using Cyvovel.Infra.Data.Enums;
using Cyvovel.Infra.Interfaces;
using Cyvovel.Infra.Model;

namespace Cyvovel.Infra.Utils;

public sealed class ExcelWrapper : IExcelWrapper, IDisposable
{
    private XLWorkbook _workbook;
    private IXLWorksheet _worksheet;
    private string _path;

    public ExcelResult Open(string path, string sheetName, bool create)
    {
        if (!File.Exists(path) && !create)
        {
            return ExcelResult.Fail($"The Excel file '{path}' does not exist", ErrorCodes.InvalidArgument);
        }

        try
        {
            _workbook = File.Exists(path) ? new XLWorkbook(path) : new XLWorkbook();
        }
        catch (Exception ex)
        {
            return ExcelResult.Fail($"The Excel file '{path}' could not be opened: {ex.Message}", ErrorCodes.GeneralError);
        }

        _path = path;
        if (string.IsNullOrEmpty(sheetName))
        {
            _worksheet = _workbook.Worksheets.FirstOrDefault() ?? (create ? _workbook.AddWorksheet() : null);
        }
        else if (!_workbook.TryGetWorksheet(sheetName, out _worksheet) && create)
        {
            _worksheet = _workbook.AddWorksheet(sheetName);
        }

        return _worksheet != null
            ? ExcelResult.Ok()
            : ExcelResult.Fail($"The sheet '{sheetName}' does not exist in '{path}'", ErrorCodes.InvalidArgument);
    }

    public ExcelResult<bool> ValidateCellValue(string cell, string expectedValue, bool ignoreCase)
    {
        if (!XLHelper.IsValidA1Address(cell))
        {
            return ExcelResult<bool>.Fail($"'{cell}' is not a cell address", ErrorCodes.InvalidArgument);
        }

        var actualValue = _worksheet.Cell(cell).GetFormattedString();
        var comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        return ExcelResult<bool>.Ok(string.Equals(actualValue, expectedValue ?? string.Empty, comparison));
    }

    public ExcelResult<string> ReadCellValue(string cell)
    {
        if (!XLHelper.IsValidA1Address(cell))
        {
            return ExcelResult<string>.Fail($"'{cell}' is not a cell address", ErrorCodes.InvalidArgument);
        }

        return ExcelResult<string>.Ok(_worksheet.Cell(cell).GetFormattedString());
    }

    public ExcelResult WriteCellValue(string cell, string value)
    {
        if (!XLHelper.IsValidA1Address(cell))
        {
            return ExcelResult.Fail($"'{cell}' is not a cell address", ErrorCodes.InvalidArgument);
        }

        _worksheet.Cell(cell).SetValue(value ?? string.Empty);
        try
        {
            _workbook.SaveAs(_path);
        }
        catch (IOException ex)
        {
            return ExcelResult.Fail($"The Excel file '{_path}' could not be saved: {ex.Message}", ErrorCodes.GeneralError);
        }

        return ExcelResult.Ok();
    }

    public void Dispose()
    {
        _workbook?.Dispose();
    }
}
