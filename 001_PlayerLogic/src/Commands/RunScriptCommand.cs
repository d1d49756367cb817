using Microsoft.CodeAnalysis.Scripting;
using NLog;
using Cyvovel.Infra;
using Cyvovel.Infra.Data.Enums;
using Cyvovel.Infra.Log;
using Cyvovel.Infra.Utils.CSharp;
using TelraVan.Player;

namespace PlayerLogic.Commands;

/// <summary>
/// Runs the C# script in Code. The script sees its params as globals (e.g. Variables["name"]), and
/// the value it returns becomes the step's ActualValue.
/// </summary>
public class RunScriptCommand : BaseCommand
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    private static readonly string[] Imports = ["System", "System.IO", "System.Linq", "System.Collections.Generic"];

    public override async Task<InstructionExecutePluginResult> Execute(CommandParams commandParams, CancellationToken token)
    {
        if (commandParams is not RunScriptCommandParams cmdParams || cmdParams.HasInvalidParameters)
        {
            return InstructionExecutePluginResult.BuildErrorResult("Invalid RunScript command parameters", ErrorCodes.InvalidArgument);
        }

        TokenUtils.ThrowIfCancellationRequested(token);

        try
        {
            var (isSucceed, _, stateToString) = await new CSharpUtils().ExecuteCodeAsync(
                cmdParams.Code, cmdParams, [], Imports, token);
            TokenUtils.ThrowIfCancellationRequested(token);
            return isSucceed
                ? new InstructionExecutePluginResult(InstructionRunStatus.Passed) { ActualValue = stateToString }
                : InstructionExecutePluginResult.BuildErrorResult(stateToString, ErrorCodes.CommandFailedExecution);
        }
        catch (CompilationErrorException ex)
        {
            Logger.Error(ex, LogCyvovelContext.Player, "The script of the RunScript command does not compile");
            return InstructionExecutePluginResult.BuildErrorResult(ex.Message, ErrorCodes.CommandFailedExecution);
        }
    }
}
