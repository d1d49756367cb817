/*
 * Asks the AI prompt service for a value and returns it as the instruction's actual value. Execute
 * checks the parameter type and validity, then wraps the instruction's query with a defaults block
 * naming the engine date format, sends it as a value request, and maps the response's error code
 * to an error or an OK result. The raw response is attached to the result either way.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Cyvovel.Infra;
using Cyvovel.Infra.Data.Enums;
using Cyvovel.Infra.ExpressionResolver.Cyvovel;
using Cyvovel.Infra.Interfaces;
using Cyvovel.Infra.Utils;
using CyvovelAI.Interfaces;
using CyvovelAI.Models;
using CyvovelAI.Utils;
using TelraVan.Interfaces;
using TelraVan.Player;
using TelraVan.Player.PlayableScript;

namespace PlayerLogic.Commands
{
    /// <summary>
    /// Query, _systemSettings and _aiPromptService are inherited from AiBaseCommand; this class
    /// adds how the prompt is built and how the response becomes a result.
    /// </summary>
    public class CreateValueAiCommand : AiBaseCommand
    {
        public CreateValueAiCommand(
            PlayableScriptCommandInstruction instruction,
            IAiService aiService,
            IAiPromptService aiPromptService,
            IInstructionVariableHelper instructionVariableHelper,
            IVariablesStringFormatter variablesStringFormatter
        ) : base(instruction, aiService, aiPromptService, instructionVariableHelper, variablesStringFormatter)
        {
        }

        public override async Task<InstructionExecutePluginResult> Execute(
            CommandParams commandParams,
            CancellationToken token)
        {
            if (commandParams is not CreateValueAiCommandParams createAiValueCommandParams)
            {
                return InstructionExecutePluginResult.BuildErrorResult("Invalid CreateAIValue command parameters", ErrorCodes.WebPlayerCreateValueAiCommandInvalidParameters);
            }
            // Cancellation is checked after each local step, before the AI request; the request
            // itself is given the token.
            TokenUtils.ThrowIfCancellationRequested(token);

            if (createAiValueCommandParams.HasInvalidParameters)
            {
                return InstructionExecutePluginResult.BuildErrorResult(createAiValueCommandParams.ErrorMessage, ErrorCodes.WebPlayerCreateValueAiCommandInvalidParameters);
            }
            TokenUtils.ThrowIfCancellationRequested(token);

            var enhancedQuery = GetEnhancedQuery(
                Query,
                _systemSettings,
                out var hasValidSettings,
                out var errorMessage);
            // A date format setting that fails to resolve or apply stops the command before any AI
            // request is sent.
            if (!hasValidSettings)
            {
                return InstructionExecutePluginResult.BuildErrorResult(
                    errorMessage,
                    ErrorCodes.WebPlayerCreateValueAiCommandInvalidParameters);
            }
            TokenUtils.ThrowIfCancellationRequested(token);

            var aiResponse = await _aiPromptService.AskWithPromptAsync(
                AiRequestType.Value,
                enhancedQuery,
                "Set value to parameter",
                token);

            // A non-Ok error code gives an error built from the response's message, or an empty
            // message when it is null; otherwise the response text, with null turned into an empty
            // string, becomes ActualValue.
            var result = aiResponse.ErrorCode != AiErrorCode.Ok
                ? InstructionExecutePluginResult.BuildErrorResult(
                    aiResponse.ErrorMessage ?? string.Empty,
                    AiExtensions.GetErrorCode(aiResponse))
                : new InstructionExecutePluginResult(InstructionRunStatus.OK)
                {
                    ActualValue = aiResponse.Response ?? string.Empty
                };
            // Set after the branch, so the unmodified response, which can be null, is kept on both
            // error and success results.
            result.AiRawResponse = aiResponse.Response;

            return result;
        }

        private const string DefaultsBlockFormat =
            "<defaults>\r\n- Date format, when the result is a date: '{0}' (Example: {1})\r\n</defaults>";

        private const string UserRequestBlockFormat =
            "<user_request>\r\n{0}\r\n</user_request>";

        /// <summary>
        /// Example: if the engine date format resolves to yyyy-MM-dd, the sample becomes 1999-12-31
        /// and the prompt is a defaults block naming both, a newline, then the query inside
        /// user_request tags. Any exception while resolving or applying the format sets
        /// hasValidSettings to false, passes back the exception message and returns an empty query.
        /// </summary>
        private static string GetEnhancedQuery(
            string query,
            ISystemSettings systemSettings,
            out bool hasValidSettings,
            out string errorMessage)
        {
            try
            {
                var dateFormat = ExpressionDateUtils.TryGetEngineDateFormat(systemSettings?.DateFormat);
                var dateFormatSample = DateFormatSample.ToString(dateFormat);

                hasValidSettings = true;
                errorMessage = string.Empty;
                return string.Format(DefaultsBlockFormat, dateFormat, dateFormatSample)
                    + Environment.NewLine
                    + string.Format(UserRequestBlockFormat, query);
            }
            catch (Exception exception)
            {
                hasValidSettings = false;
                errorMessage = exception.Message;
                return string.Empty;
            }
        }

        /// <summary>
        /// A fixed date, so the sample shown in the prompt is the same on every run; each read
        /// creates a new value.
        /// </summary>
        private static DateTime DateFormatSample => new(1999, 12, 31);
    }
}
