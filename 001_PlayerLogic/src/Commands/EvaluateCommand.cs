/*
 * Returns the parameters' Expression as the instruction's actual value when the parameters are of
 * the evaluate type and valid; the command does no computation of its own and only passes
 * Expression through.
 */
using System.Threading;
using System.Threading.Tasks;
using Cyvovel.Infra;
using Cyvovel.Infra.Data.Enums;
using Cyvovel.Infra.Utils;
using TelraVan.Player;

namespace PlayerLogic.Commands
{
    public class EvaluateCommand : BaseCommand
    {
        public override async Task<InstructionExecutePluginResult> Execute(CommandParams commandParams, CancellationToken token)
        {
            if (commandParams is not EvaluateCommandParams evaluateCommandParams)
            {
                return InstructionExecutePluginResult.BuildErrorResult("Invalid Evaluate command parameters", ErrorCodes.CodeEvaluateInvalidCommandParameters);
            }

            TokenUtils.ThrowIfCancellationRequested(token);

            // A wrong parameter type and invalid parameters share the same error code; only the
            // message differs, and ActualValue is set only on the OK result.
            var result = evaluateCommandParams.HasInvalidParameters
                ? InstructionExecutePluginResult.BuildErrorResult(evaluateCommandParams.ErrorMessage, ErrorCodes.CodeEvaluateInvalidCommandParameters)
                : new InstructionExecutePluginResult(InstructionRunStatus.OK)
                {
                    ActualValue = evaluateCommandParams.Expression,
                };

            return await Task.FromResult(result);
        }
    }
}
