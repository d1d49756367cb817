namespace TelraVan.Utils;

public static class MatchOperatorHelper
{
    /// <summary>
    /// Compares a recorded value with a current one by the operator; Equal is an exact, case
    /// sensitive comparison.
    /// </summary>
    public static bool MatchValues(string recorded, string current, MatchOperator op)
    {
        return op switch
        {
            MatchOperator.Equal => string.Equals(recorded, current, StringComparison.Ordinal),
            _ => throw new ArgumentOutOfRangeException(nameof(op), op, "Unknown match operator")
        };
    }
}
