/*
 * Sends a query together with the contents of a local file to the AI and turns the true/false
 * reply into an instruction result. First HasValidParameters rejects flagged parameters, malformed
 * paths and files that AiFileUtils deems unusable, in that order. Next the analyze-file prompt's
 * settings are merged with the instruction's AI settings. The query text goes first and the loaded
 * file, tagged with a MIME type from its path, second. The reply is mapped the same way as in
 * ValidateExpressionAiCommand. A failed file load ends the run before any AI call.
 */
using NLog;
using Newtonsoft.Json;
using TelraVan.Interfaces;
using TelraVan.Player;
using TelraVan.Player.PlayableScript;
using Cyvovel.Infra;
using Cyvovel.Infra.Data.Enums;
using Cyvovel.Gui.Common.Localization;
using System.Diagnostics.CodeAnalysis;
using Cyvovel.Infra.Utils;
using CyvovelAI.Interfaces;
using CyvovelAI.Models;
using CyvovelAI.Prompts.Utils;
using CyvovelAI.Utils;

namespace PlayerLogic.Commands
{
    public class ValidateValueFromFileAiCommand : BaseCommand
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private const string AiInvalidErrorMessage = "The AI can't validate this";

        /// <summary>
        /// AI settings captured from the instruction at construction; GetAiSettings combines them
        /// with the prompt on each run.
        /// </summary>
        private readonly AiRequestParameters _aiSettings;
        private readonly IAiPromptService _aiPromptService;

        public ValidateValueFromFileAiCommand(
            PlayableScriptCommandInstruction instruction,
            IAiPromptService aiPromptService)
        {
            _aiSettings = instruction.AiSettings;
            _aiPromptService = aiPromptService;
        }

        public override async Task<InstructionExecutePluginResult> Execute(CommandParams commandParams, CancellationToken token)
        {
            if (commandParams is not ValidateValueFromFileAiCommandParams validateFileValueCmdParams)
            {
                return InstructionExecutePluginResult.BuildErrorResult("Invalid ValidateValueFromFileAi command parameters", ErrorCodes.AiFailedValidateFileValue);
            }

            TokenUtils.ThrowIfCancellationRequested(token);

            if (!HasValidParameters(validateFileValueCmdParams, out var validationErrorResult))
            {
                return validationErrorResult;
            }

            TokenUtils.ThrowIfCancellationRequested(token);

            var prompt = PromptRegistry.GetPrompt(AiRequestType.AnalyzeFile);

            var aiSettings = _aiSettings.GetAiSettings(prompt);

            var mimeType = MimeTypeHelper.GetMimeType(validateFileValueCmdParams.FilePath);

            // The query text must come before the file part, and the file part is added only after
            // a successful load.
            var userMessages = new List<AiMessageContent> { AiMessageContent.Text(validateFileValueCmdParams.Query) };
            var (success, content, error) = await AiFileUtils.LoadFileContentAsync(validateFileValueCmdParams.FilePath, token);

            if (success)
            {
                userMessages.Add(AiMessageContent.File(content, mimeType, validateFileValueCmdParams.FilePath));
            }
            else
            {
                // A load failure is reported with the loader's own error text.
                return InstructionExecutePluginResult.BuildErrorResult(error, ErrorCodes.AiFailedToValidateExpression);
            }

            TokenUtils.ThrowIfCancellationRequested(token);

            // Token limit, AI type, model and temperature come from the merged settings rather
            // than the service defaults; the final argument is an empty list.
            var aiResponse = await _aiPromptService.AskWithPromptAsync(AiRequestType.AnalyzeFile,
                userMessages,
                aiSettings.MaxTokens,
                aiSettings.AiType,
                aiSettings.Model,
                aiSettings.Temperature,
                "Analyze file with AI",
                token,
                new List<string>());

            if (aiResponse.ErrorCode == AiErrorCode.NoError)
            {
                // Example: "True" passes, "FALSE" gives evaluated-as-false, and "unsure" fails
                // with the fixed message.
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
                return InstructionExecutePluginResult.BuildErrorResult(aiResponse.ErrorMessage ?? string.Empty, aiResponse.GetErrorCode(), null, aiResponse.Response);
            }
        }

        /// <summary>
        /// Runs the parameter checks in order and stops at the first one that fails.
        /// NotNullWhen(false) tells the compiler that errorResult is set whenever the method
        /// returns false.
        /// </summary>
        private static bool HasValidParameters(ValidateValueFromFileAiCommandParams validateFileValueCmdParams, [NotNullWhen(false)] out InstructionExecutePluginResult errorResult)
        {
            errorResult = null;
            if (validateFileValueCmdParams.HasInvalidParameters)
            {
                errorResult = InstructionExecutePluginResult.BuildErrorResult(validateFileValueCmdParams.ErrorMessage, ErrorCodes.AiFailedValidateFileValue);
                return false;
            }

            try
            {
                // Called only to see whether the path is well formed; the resolved path is
                // discarded, and any exception outside the three filtered types propagates.
                Path.GetFullPath(validateFileValueCmdParams.FilePath);
            }
            catch(Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException)
            {
                Logger.Error(ex, "Invalid file path " + validateFileValueCmdParams.FilePath);
                errorResult = InstructionExecutePluginResult.BuildErrorResult("Invalid file path", ErrorCodes.AiFailedValidateFileValue);
                return false;
            }

            // The reason for rejecting the file comes back in warningMessage and becomes the error
            // text.
            if (!AiFileUtils.IsValidFile(validateFileValueCmdParams.FilePath, out var warningMessage))
            {
                errorResult = InstructionExecutePluginResult.BuildErrorResult(warningMessage , ErrorCodes.AiFailedValidateFileValue);
                return false;
            }

            return true;
        }
    }
}
