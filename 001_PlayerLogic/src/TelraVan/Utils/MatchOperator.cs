namespace TelraVan.Utils;

/// <summary>
/// How a recorded cell value is compared with the value found on play.
/// </summary>
public enum MatchOperator
{
    Equal
}
