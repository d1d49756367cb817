namespace Cyvovel.Infra.Data.Enums;

public enum InstructionRunStatus
{
    Unknown,
    Blocked,
    Changed,
    Error,
    Failed,
    Failure,
    NeedsUserAction,
    OK,
    PartiallySuccessful,
    Pass,
    Passed,
    Passed_Warning_EndOnTimeOut,
    RanSuccessfuly,
    Required,
    Succeeded,
    Success,
    Warning
}
