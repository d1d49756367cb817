namespace Cyvovel.Infra.Data.Enums;

public enum TextConditionStatus
{
    NotDefined,
    Found,
    Matched,
    NotApplied,
    NotFound,
    NotMatched
}
