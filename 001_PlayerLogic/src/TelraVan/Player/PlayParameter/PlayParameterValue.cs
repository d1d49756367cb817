namespace TelraVan.Player.PlayParameter;

/// <summary>
/// The value of a run parameter; a value stored with a date format is a date.
/// </summary>
public class PlayParameterValue
{
    public string Value { get; set; }
    public string Format { get; set; }
    public bool IsDate => !string.IsNullOrEmpty(Format);
}
