namespace TelraVan.Player;

/// <summary>
/// A played instruction's result together with the actual value it ended with.
/// </summary>
public class InstructionRunCompletedResult
{
    public InstructionRunCompletedResult(InstructionExecutePluginResult executionResult,
        InstructionLocationToActualValueMap actualValuesMap)
    {
        ExecutionResult = executionResult;
        ActualValuesMap = actualValuesMap;
    }

    public InstructionExecutePluginResult ExecutionResult { get; }
    public InstructionLocationToActualValueMap ActualValuesMap { get; }
}
