/*
 * Answers a user's question about a local file with an AI model and stores the answer in a script
 * variable. Execute checks the parameters through HasValidParameters, then builds a request from
 * the registered CaptureValueFromFileAi prompt and the instruction's AI settings. It sends the
 * query text, followed by the file content and MIME type, to IAiPromptService, and on success
 * writes the response under ParamName. The variables live in this class's own field taken from the
 * instruction, since the base class is built without them, and the updated dictionary is kept for
 * later calls on the same instance.
 */
using NLog;
using Cyvovel.Infra;
using Cyvovel.Infra.Data.Enums;
using Cyvovel.Infra.Utils;
using CyvovelAI.Interfaces;
using CyvovelAI.Models;
using CyvovelAI.Prompts.Utils;
using CyvovelAI.Utils;
using TelraVan.Player;
using TelraVan.Player.PlayableScript;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace PlayerLogic.Commands
{
    /// <summary>
    /// Command for capturing a value from a file using AI.
    /// This command reads a file and uses AI to extract specific information,
    /// which is then stored in a cyvovel variable.
    /// </summary>
    public class CaptureValueFromFileAiCommand : BaseCommand
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly AiRequestParameters _aiSettings;
        private readonly IAiPromptService _aiPromptService;
        /// <summary>
        /// Starts as the instruction's dictionary; Execute may replace it with a new one.
        /// </summary>
        private IDictionary<string, string> cyvovelVariables;

        public CaptureValueFromFileAiCommand(
            PlayableScriptCommandInstruction instruction, IAiPromptService aiPromptService)
        {
            _aiSettings = instruction.AiSettings;
            _aiPromptService = aiPromptService;
            cyvovelVariables = instruction.CyvovelVariables;
        }

        public override async Task<InstructionExecutePluginResult> Execute(
            CommandParams commandParams, CancellationToken token)
        {
            if (commandParams is not CaptureValueFromFileAiCommandParams captureFileValueCmdParams)
            {
                return InstructionExecutePluginResult.BuildErrorResult(
                                                      "Invalid CaptureValueFromFileAi command parameters",
                                                      ErrorCodes.CaptureValueFromFileAiCommandError);
            }

            TokenUtils.ThrowIfCancellationRequested(token);
            // Runs before any file access, so a malformed path is rejected before MimeTypeHelper
            // or the file load see it.
            if (!HasValidParameters(captureFileValueCmdParams, out var errorResult))
            {
                return errorResult;
            }

            TokenUtils.ThrowIfCancellationRequested(token);
            var prompt = PromptRegistry.GetPrompt(AiRequestType.CaptureValueFromFileAi);
            var aiRequestParameters = _aiSettings.GetAiSettings(prompt);
            string mimeType = MimeTypeHelper.GetMimeType(captureFileValueCmdParams.FilePath);
            // The query text comes first; the file, once loaded, follows it in the same message
            // list.
            var userMessages = new List<AiMessageContent>
            {
                AiMessageContent.Text(captureFileValueCmdParams.Query)
            };

            // A failed load returns the loader's own message as an execution error, and no AI call
            // is made.
            var (loadSuccess, fileContent, errorMessage) =
                await AiFileUtils.LoadFileContentAsync(captureFileValueCmdParams.FilePath, token);
            if (loadSuccess)
            {
                userMessages.Add(
                    AiMessageContent.File(
                        fileContent,
                        mimeType,
                        captureFileValueCmdParams.FilePath));
            }
            else
            {
                return InstructionExecutePluginResult.BuildErrorResult(errorMessage, 
                                                      ErrorCodes.CaptureValueFromFileAiExecutionError);
            }

            TokenUtils.ThrowIfCancellationRequested(token);
            // The token, max tokens, model type, model and temperature all come from the settings
            // resolved against the registered prompt.
            var aiResponse = await _aiPromptService.AskWithPromptAsync(
                                 AiRequestType.CaptureValueFromFileAi,
                                 userMessages,
                                 aiRequestParameters.MaxTokens,
                                 aiRequestParameters.AiType,
                                 aiRequestParameters.Model,
                                 aiRequestParameters.Temperature,
                                 additionalData: "Analyze file with AI",
                                 cancellationToken: token,
                                 tags: ["file-analysis", "capture"]);

            if (aiResponse.ErrorCode == AiErrorCode.NoError)
            {
                // A non-empty incoming dictionary is updated in place; a null or empty one is
                // replaced by a new dictionary, so an empty instruction dictionary is never
                // written to.
                var variables = cyvovelVariables is { Count: > 0 }
                                    ? cyvovelVariables
                                    : new Dictionary<string, string>();
                variables[captureFileValueCmdParams.ParamName] = aiResponse.Response;
                // Kept in the field so a later Execute on this instance starts from the updated
                // variables.
                cyvovelVariables = variables;

                InstructionExecutePluginResult instructionExecutePluginResult =
                    new InstructionExecutePluginResult(InstructionRunStatus.Passed)
                    {
                        CyvovelVariables = cyvovelVariables,
                        AiRawResponse = aiResponse.Response
                    };
                return instructionExecutePluginResult;
            }

            // The AI's own message takes priority over the default text, and the raw response is
            // still returned with the error.
            errorMessage = !string.IsNullOrEmpty(aiResponse.ErrorMessage)
                               ? aiResponse.ErrorMessage
                               : "Error capturing value from file";
            return InstructionExecutePluginResult.BuildErrorResult(
                errorMessage, ErrorCodes.CaptureValueFromFileAiExecutionError,
                aiRawResponse: aiResponse.Response);
        }


        /// <summary>
        /// Three checks run in order and stop at the first failure: the params' own validation,
        /// whether Path.GetFullPath accepts the path, and AiFileUtils.IsValidFile. Only argument,
        /// not-supported and path-too-long exceptions are caught; any other exception from
        /// GetFullPath propagates. NotNullWhen(false) tells callers that errorResult is set
        /// whenever false is returned.
        /// </summary>
        private static bool HasValidParameters(
            CaptureValueFromFileAiCommandParams captureFileValueCmdParams,
            [NotNullWhen(false)] out InstructionExecutePluginResult errorResult)
        {
            errorResult = null;
            if (captureFileValueCmdParams.HasInvalidParameters)
            {
                errorResult = InstructionExecutePluginResult.BuildErrorResult(
                    captureFileValueCmdParams.ErrorMessage, ErrorCodes.CaptureValueFromFileAiCommandError);
                return false;
            }

            try
            {
                _ = Path.GetFullPath(captureFileValueCmdParams.FilePath);
            }
            catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
            {
                Logger.Error(e, "Invalid file path " + captureFileValueCmdParams.FilePath);
                errorResult = InstructionExecutePluginResult.BuildErrorResult(
                    "Invalid file path", ErrorCodes.CaptureValueFromFileAiCommandError);
                return false;
            }

            if (!AiFileUtils.IsValidFile(captureFileValueCmdParams.FilePath, out string errorMessage))
            {
                errorResult = InstructionExecutePluginResult.BuildErrorResult(
                    errorMessage, ErrorCodes.CaptureValueFromFileAiCommandError);
                return false;
            }

            return true;
        }
    }
}
