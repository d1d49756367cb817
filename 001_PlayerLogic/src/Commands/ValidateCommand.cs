/*
 * Turns an already evaluated boolean expression into an instruction result, after rejecting the
 * wrong parameter type or parameters flagged invalid.
 */
using TelraVan.Player;
using Cyvovel.Infra;
using Cyvovel.Infra.Data.Enums;
using Cyvovel.Gui.Common.Localization;

namespace PlayerLogic.Commands
{
    public class ValidateCommand : BaseCommand
    {
        public override async Task<InstructionExecutePluginResult> Execute(CommandParams commandParams, CancellationToken token)
        {
            if (commandParams is not ValidateCommandParams cmdParams)
            {
                return InstructionExecutePluginResult.BuildErrorResult("Invalid Validate command parameters", ErrorCodes.CommandValidateInvalidExpression);
            }

            TokenUtils.ThrowIfCancellationRequested(token);

            // The expression value decides the outcome, and the evaluated-as-false message and
            // code are supplied for the false case.
            var result = cmdParams.HasInvalidParameters
                ? InstructionExecutePluginResult.BuildErrorResult(cmdParams.ErrorMessage, ErrorCodes.CommandValidateInvalidExpression)
                : InstructionExecutePluginResult.BuildResult(
                    cmdParams.Expression,
                    CyvovelStrings.ExpressionEvaluatedAsFalse,
                    ErrorCodes.CommandValidateExpressionEvaluatedAsFalse);

            // No asynchronous work happens here; the result is only wrapped in a completed task.
            return await Task.FromResult(result);
        }
    }
}
