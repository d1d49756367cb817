using TelraVan.Interfaces;
using TelraVan.Player.PlayableScript;

namespace TelraVan.Player;

public class InstructionVariableHelper : IInstructionVariableHelper
{
    /// <summary>
    /// The final value (parameters and expressions resolved) of the variable with exactly that name;
    /// null when the instruction has no such variable.
    /// </summary>
    public string GetVariableValue(PlayableScriptBaseInstruction instruction, string variableName)
    {
        return instruction.Variables?.FirstOrDefault(variable => variable.Name == variableName)?.FinalValue;
    }
}
