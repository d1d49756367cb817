namespace TelraVan.Player.PlayableScript;

/// <summary>
/// A variable of an instruction: its recorded value, and the value calculated at play time from
/// parameters and expressions.
/// </summary>
public class PlayableScriptVariable
{
    public string Name { get; set; }
    public string Value { get; set; }
    public PlayableScriptVariableType TypeAsEnum { get; set; }
    public bool IsExpression { get; set; }
    public bool IsConfirmedExpression { get; set; }
    public bool IsAssignToParameter { get; set; }
    public bool Editable { get; set; }
    public string Options { get; set; }
    public string CalculatedValue { get; set; }
    public bool IsVariableCalculated { get; set; }

    /// <summary>
    /// The calculated value once there is one (parameters replaced, expression evaluated); the
    /// recorded value otherwise.
    /// </summary>
    public string FinalValue => CalculatedValue ?? Value;
}
