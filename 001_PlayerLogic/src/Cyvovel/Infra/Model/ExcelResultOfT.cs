using Cyvovel.Infra.Data.Enums;

namespace Cyvovel.Infra.Model;

/// <summary>
/// Outcome of an Excel operation that returns <see cref="Data"/> when it succeeds.
/// </summary>
public class ExcelResult<T> : ExcelResult
{
    public T Data { get; init; }

    public static ExcelResult<T> Ok(T data)
    {
        return new ExcelResult<T> { Success = true, Data = data };
    }

    public static new ExcelResult<T> Fail(string errorMessage, ErrorCodes errorCode)
    {
        return new ExcelResult<T> { ErrorMessage = errorMessage, ErrorCode = errorCode };
    }
}
