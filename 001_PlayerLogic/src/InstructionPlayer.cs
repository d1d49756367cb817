using Cyvovel.Infra;
using Cyvovel.Infra.ExpressionResolver.Cyvovel;
using Cyvovel.Infra.Log;
using TelraVan.Interfaces.Player;
using TelraVan.Player;
using TelraVan.Player.Commands;
using TelraVan.Player.PlayableScript;
using TelraVan.Player.PlayParameter;
using PlayerLogic.DataTypes;
using PlayerLogic.Interfaces;

namespace PlayerLogic;

/// <summary>
/// Runs one instruction: it resolves variables, delegates to the play runner, then records the
/// actual value and any assigned parameter.
/// </summary>
public class InstructionPlayer : IInstructionPlayer
{
    private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
    private readonly IPlayRunner playRunner;
    private readonly IVariablesResolver variablesResolver;
    private readonly IPlayParameters playParameters;

    public InstructionPlayer(IPlayRunner playRunner, IVariablesResolver variablesResolver, IPlayParameters playParameters)
    {
        this.playRunner = playRunner;
        this.variablesResolver = variablesResolver;
        this.playParameters = playParameters;
    }

    public async Task<InstructionRunCompletedResult> Play(PlayableScriptBaseInstruction instruction, CancellationToken token)
    {
        // Play always skips pre-execute work and uses a default configuration.
        var instructionPlayerResult = await Execute(instruction, new InstructionConfiguration(), token, skipPreExecuteWork: true);
        return new InstructionRunCompletedResult(instructionPlayerResult, CreateActualValuesMap(instruction));
    }

    public async Task<InstructionExecutePluginResult> Execute(PlayableScriptBaseInstruction instruction, InstructionConfiguration instructionConfiguration, CancellationToken token, bool skipPreExecuteWork = false, List<ParameterDetails>? parameters = null)
    {
        // Display text is masked when the instruction uses sensitive data.
        logger.Info(LogCyvovelContext.ExecuteWebInstruction, $"Starting to execute instruction number {instruction.Number} with Id {instruction.Uid}: {(instruction.UsingSensitiveData.GetValueOrDefault() ? Constants.SensitiveString : instruction.DisplayText)}");
        if (IsVariableResolverRequired(instruction))
        {
            EvaluationResult evaluationResult = variablesResolver.Resolve(instruction);
            // A resolve error stops the run before the play runner is called, so no value or
            // parameter is recorded.
            if (evaluationResult.Status == ExpressionResultStatus.Failed)
            {
                logger.Error(LogCyvovelContext.ExecuteWebInstruction, $"Error occurred while trying to resolve variables for instruction number {instruction.Number} with Id {instruction.Uid}:  {(instruction.UsingSensitiveData.GetValueOrDefault() ? Constants.SensitiveString : instruction.DisplayText)}");
                return InstructionExecutePluginResult.BuildErrorResult("Failed to resolve expression: " + (evaluationResult.Result ?? Cyvovel.Gui.Common.Localization.CyvovelStrings.ExpressionResolverErrorMessage));
            }
        }

        InstructionExecutePluginResult instructionExecutePluginResult = await playRunner.Execute(instruction, instructionConfiguration, token, skipPreExecuteWork, parameters);
        // Must follow the runner call, since both updates read values from its result.
        AddActualValueFromExecution(instruction, instructionExecutePluginResult.ActualValue);
        AddParameterFromExecution(instruction, instructionExecutePluginResult);
        return instructionExecutePluginResult;
    }

    /// <summary>
    /// Instructions executed from a parameter, function definitions and form definitions skip
    /// variable resolution; everything else resolves.
    /// </summary>
    private static bool IsVariableResolverRequired(PlayableScriptBaseInstruction instruction)
    {
        if (instruction is PlayableScriptWebInstruction { SubType: PlayableScriptInstructionSubType.ExecuteFromParameter })
        {
            return false;
        }

        if (instruction is PlayableScriptCommandInstruction commandInstruction)
        {
            // An unknown command type resolves too; the commands factory gives it the "no command found" result.
            return !Enum.TryParse(commandInstruction.CommandType, out CommandTypes commandType)
                || (commandType != CommandTypes.FunctionLibraryFunctionDefinition && commandType != CommandTypes.FormDefinition);
        }

        return true;
    }

    private static bool IsExpressionResolved(PlayableScriptBaseInstruction instruction)
    {
        return !String.IsNullOrEmpty(instruction.ActualValue);
    }

    private void AddActualValueFromExecution(PlayableScriptBaseInstruction instruction, string executionActualValue)
    {
        if (ShouldAddActualValueFromExecution(instruction, executionActualValue))
        {
            instruction.ActualValue = executionActualValue;
        }
    }

    private bool ShouldAddActualValueFromExecution(PlayableScriptBaseInstruction instruction, string executionActualValue)
    {
        // Overwrites only when the new value is non-empty and the instruction already holds an
        // actual value or is a system message.
        return !String.IsNullOrEmpty(executionActualValue) && (IsExpressionResolved(instruction) || instruction.IsSystemMessage);
    }

    private void AddParameterFromExecution(PlayableScriptBaseInstruction instruction, InstructionExecutePluginResult executionResult)
    {
        if (String.IsNullOrEmpty(executionResult.AssignParameterValue))
        {
            return;
        }

        // An assign-to-parameter variable takes priority over the web ParameterName. First throws
        // if the flag is set but no variable carries it.
        if (instruction.IsAssignToParameter)
        {
            PlayableScriptVariable assignmentVariable = instruction.Variables.First(static x => x.IsAssignToParameter);
            playParameters.AddParameter(assignmentVariable.Value, executionResult.AssignParameterValue, GetParameterFormat(instruction));
        }
        else if (instruction is PlayableScriptWebInstruction webInstruction && !String.IsNullOrEmpty(webInstruction.ParameterName))
        {
            playParameters.AddParameter(webInstruction.ParameterName, executionResult.AssignParameterValue, GetParameterFormat(instruction));
        }
    }

    /// <summary>
    /// Null unless the instruction requests an extended date check.
    /// </summary>
    private string GetParameterFormat(PlayableScriptBaseInstruction instruction)
    {
        PlayerDateFormatter playerDateFormatter = new PlayerDateFormatter
        {
            Instruction = instruction
        };
        return playerDateFormatter.GetDateFormatForInstruction();
    }

    private InstructionLocationToActualValueMap CreateActualValuesMap(PlayableScriptBaseInstruction instruction)
    {
        var actualValuesMap = new InstructionLocationToActualValueMap
        {
            ActualValue = instruction.ActualValue
        };
        return actualValuesMap;
    }
}
