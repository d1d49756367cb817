namespace TelraVan.Player;

/// <summary>
/// A named parameter value passed to an instruction run.
/// </summary>
public class ParameterDetails
{
    public string Name { get; set; }
    public string Value { get; set; }
}
