/*
 * Asks the AI service whether the command's query holds and maps the reply to an instruction
 * result. A NoError reply is parsed case-insensitively into the true/false response enum. True
 * passes, and False gives the evaluated-as-false result. Any other parsed value, an unparseable
 * reply or a NotAllowed error gives a failed result with a fixed message. Every other AI error is
 * returned with the service's message and error code. Each AI outcome keeps the raw reply in the
 * result.
 */
using Newtonsoft.Json;
using TelraVan.Interfaces;
using TelraVan.Player;
using TelraVan.Player.PlayableScript;
using Cyvovel.Infra;
using CyvovelAI.Interfaces;
using CyvovelAI.Prompts.Utils;
using CyvovelAI.Utils;
using Cyvovel.Infra.Data.Enums;
using Cyvovel.Gui.Common.Localization;

namespace PlayerLogic.Commands
{
    public class ValidateExpressionAiCommand : AiBaseCommand
    {
        private const string AiInvalidErrorMessage = "The AI can't validate this";

        public ValidateExpressionAiCommand(
            PlayableScriptCommandInstruction instruction,
            IAiService aiService,
            IAiPromptService aiPromptService,
            IInstructionVariableHelper instructionVariableHelper,
            IVariablesStringFormatter variablesStringFormatter)
            : base(instruction, aiService, aiPromptService, instructionVariableHelper, variablesStringFormatter)
        {
        }

        public override async Task<InstructionExecutePluginResult> Execute(CommandParams commandParams, CancellationToken token)
        {
            if (commandParams is not ValidateExpressionAiCommandParams cmdParams || cmdParams.HasInvalidParameters)
            {
                return InstructionExecutePluginResult.BuildErrorResult("Invalid ValidateExpressionAI command parameters", ErrorCodes.CommandInvalidValidateExpressionAi);
            }

            TokenUtils.ThrowIfCancellationRequested(token);

            if (cmdParams.HasInvalidParameters)
            {
                return InstructionExecutePluginResult.BuildErrorResult(cmdParams.ErrorMessage, ErrorCodes.CommandInvalidValidateExpressionAi);
            }

            TokenUtils.ThrowIfCancellationRequested(token);

            // Query comes from the base class; the last argument is a label for the request.
            var aiResponse = await _aiPromptService.AskWithPromptAsync(AiRequestType.ValidateExpression, Query, "Validate expression", token);

            if (aiResponse.ErrorCode == AiErrorCode.NoError)
            {
                // Example: "TRUE" or "false" parse, while "maybe" does not. A numeric string also
                // parses even when it matches no named value, and then reaches the default branch.
                if (Enum.TryParse(aiResponse.Response, true, out AiValidateReponseType actionResult))
                {
                    switch (actionResult)
                    {
                        case AiValidateReponseType.True:
                            return new InstructionExecutePluginResult(InstructionRunStatus.Passed) { AiRawResponse = aiResponse.Response };

                        case AiValidateReponseType.False:
                            return InstructionExecutePluginResult.BuildResult(false, CyvovelStrings.ExpressionEvaluatedAsFalse, ErrorCodes.CommandValidateExpressionEvaluatedAsFalse, null, aiResponse.Response);

                        default:
                            return InstructionExecutePluginResult.BuildResult(false, AiInvalidErrorMessage, ErrorCodes.AiFailedToValidateExpression, null, aiResponse.Response);
                    }
                }
                else
                {
                    return InstructionExecutePluginResult.BuildResult(false, AiInvalidErrorMessage, ErrorCodes.AiFailedToValidateExpression, null, aiResponse.Response);
                }
            }
            else if (aiResponse.ErrorCode == AiErrorCode.NotAllowed)
            {
                // A refused request is reported like an unreadable reply, not as a service error.
                return InstructionExecutePluginResult.BuildResult(false, AiInvalidErrorMessage, ErrorCodes.AiFailedToValidateExpression, null, aiResponse.Response);
            }
            else
            {
                // A missing error message becomes an empty string so the result always carries
                // text.
                return InstructionExecutePluginResult.BuildErrorResult(aiResponse.ErrorMessage ?? string.Empty, aiResponse.GetErrorCode(), null, aiResponse.Response);
            }
        }
    }
}
