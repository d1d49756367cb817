using Cyvovel.Infra.Data.Enums;

namespace Cyvovel.Infra.Model;

/// <summary>
/// Outcome of an Excel operation; a failure carries its message and error code.
/// </summary>
public class ExcelResult
{
    public bool Success { get; init; }

    public string ErrorMessage { get; init; }

    public ErrorCodes ErrorCode { get; init; }

    public static ExcelResult Ok()
    {
        return new ExcelResult { Success = true };
    }

    public static ExcelResult Fail(string errorMessage, ErrorCodes errorCode)
    {
        return new ExcelResult { ErrorMessage = errorMessage, ErrorCode = errorCode };
    }
}
