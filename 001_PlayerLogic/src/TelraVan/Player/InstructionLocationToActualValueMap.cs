namespace TelraVan.Player;

/// <summary>
/// The actual value an instruction ended with.
/// </summary>
public class InstructionLocationToActualValueMap
{
    public string ActualValue { get; set; }
}
