using TelraVan.Player.PlayableScript;

namespace TelraVan.Interfaces;

public interface IInstructionVariableHelper
{
    /// <summary>
    /// The value of the instruction's variable with the given name.
    /// </summary>
    string GetVariableValue(PlayableScriptBaseInstruction instruction, string variableName);
}
