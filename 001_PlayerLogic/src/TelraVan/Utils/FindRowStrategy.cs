namespace TelraVan.Utils;

/// <summary>
/// How the table player picks the recorded row in the table on play.
/// </summary>
public enum FindRowStrategy
{
    ByMatchingValues,
    ByKeyColumn,
    ByRowNumber,
    FirstRow,
    LastRow,
    BestMatchCellByValue,
    BestMatchCellByValueRegex
}
