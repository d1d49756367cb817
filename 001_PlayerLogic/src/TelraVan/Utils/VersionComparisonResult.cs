namespace TelraVan.Utils;

/// <summary>
/// Where the first version stands against the second. Newer and Match are other names of Greater
/// and Equal.
/// </summary>
public enum VersionComparisonResult
{
    Less,
    Equal,
    Greater,
    Newer = Greater,
    Match = Equal
}
