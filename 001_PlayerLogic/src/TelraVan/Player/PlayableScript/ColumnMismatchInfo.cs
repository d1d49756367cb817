namespace TelraVan.Player.PlayableScript;

/// <summary>
/// A column whose value in the played row differs from the recorded one.
/// </summary>
public class ColumnMismatchInfo
{
    public string ColumnName { get; set; }
    public string RecordedValue { get; set; }
    public string CurrentValue { get; set; }
}
