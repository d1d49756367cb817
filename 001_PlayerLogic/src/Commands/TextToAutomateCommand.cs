/*
 * Turns a free-text step, or the user's answer to an earlier prompt, into runnable PlayableScript
 * instructions. It masks the text, passes it to the Playwright helper and maps the helper's
 * outcome to an instruction result. Execute checks the parameters and derives credential flags
 * from the unmasked text. It then either stamps and serializes the converted instructions, returns
 * a wait-for-input result carrying the serialized intervention, or reports failure.
 */
using System.Text.Json;
using TelraVan.Interfaces;
using TelraVan.Player;
using TelraVan.Player.PlayableScript;
using Microsoft.Extensions.DependencyInjection;
using Cyvovel.Infra;
using Cyvovel.Infra.Data.Enums;
using System.Collections.Generic;
using System.Linq;
using CyvovelAI.Models;
using PlayerLogic.WebPlayer.ConvertVideoSmartReport.Interfaces;
using PlayerLogic.WebPlayer.ConvertVideoSmartReport.Models;
using PlayerLogic.WebPlayer.ConvertVideoSmartReport.Utils;

namespace PlayerLogic.Commands
{
    /// <summary>
    /// Converts natural language user intent into PlayableScript instructions.
    /// </summary>
    public class TextToAutomateCommand : BaseCommand
    {
        private readonly IPlaywrightHelper _playwrightHelper;
        /// <summary>
        /// The instruction being converted: its Uid and TimeoutSeconds go to the helper, and its
        /// Number, Enabled and Uid are copied onto the generated instructions.
        /// </summary>
        private readonly PlayableScriptCommandInstruction _instruction;

        public TextToAutomateCommand(IPlaywrightHelper playwrightHelper, PlayableScriptCommandInstruction instruction)
        {
            _playwrightHelper = playwrightHelper;
            _instruction = instruction;
        }

        /// <inheritdoc />
        public override async Task<InstructionExecutePluginResult> Execute(CommandParams commandParams, CancellationToken token)
        {
            if (commandParams is not TextToAutomateCommandParams textToAutomateCmdParams)
            {
                return InstructionExecutePluginResult.BuildErrorResult("Invalid TextToAutomate command parameters", ErrorCodes.CommandInvalidText);
            }

            TokenUtils.ThrowIfCancellationRequested(token);

            if (textToAutomateCmdParams.HasInvalidParameters)
            {
                return InstructionExecutePluginResult.BuildErrorResult(textToAutomateCmdParams.ErrorMessage, ErrorCodes.CommandInvalidText);
            }

            TokenUtils.ThrowIfCancellationRequested(token);

            // Mask user-provided values before sending to the LLM and create a separate masked copy for execution.
            var userAction = !string.IsNullOrEmpty(textToAutomateCmdParams.InterventionAnswer)
                                                            ? textToAutomateCmdParams.InterventionAnswer
                                                            : textToAutomateCmdParams.Text;
            // An intervention answer takes precedence over Text, and masked.Password,
            // NeedsPassword and IsPasswordAction all come from this one call.
            var masked = SensitiveValueMasker.Mask(userAction, textToAutomateCmdParams.InterventionPassword);
            // Username flags are read from the unmasked userAction, while only masked.MaskedAction
            // reaches the helper.
            var credentials = new UserActionCredentials
            {
                Password = masked.Password,
                HasUserName = UserNameDetector.HasUserName(userAction),
                NeedsUserName = UserNameDetector.NeedsUserName(userAction),
                NeedsPassword = masked.NeedsPassword
            };
            var result = await _playwrightHelper.ExecuteUserActionAsync(
                masked.MaskedAction, _instruction.Uid, _instruction.TimeoutSeconds, token, credentials);

            TokenUtils.ThrowIfCancellationRequested(token);

            switch (result.Outcome)
            {
                case UserActionOutcome.Converted:
                    // The original Text is recorded on each generated instruction even when an
                    // intervention answer was run, with the password hidden for display.
                    return new InstructionExecutePluginResult(InstructionRunStatus.Passed)
                    {
                        AiRawResponse = SetInstructionsResponse(result.ConvertedInstructions, SensitiveValueMasker.MaskForDisplay(textToAutomateCmdParams.Text, masked.Password))
                    };
                case UserActionOutcome.NeedsUserInput:
                    // A password action sends the intervention back with the unmasked userAction
                    // attached; otherwise it is serialized as is, and a null intervention becomes
                    // the JSON text null.
                    if (masked.IsPasswordAction && result.Intervention is not null)
                    {
                        result.Intervention.UserAction = userAction;
                        return BuildNeedsUserInputResult(result.Intervention);
                    }
                    return InstructionExecutePluginResult.BuildErrorResult("Waiting for user input", ErrorCodes.UserInterventionRequired, null,
                        JsonSerializer.Serialize(result.Intervention, _serializerOptions));
                default:
                    // Any other outcome is a failure, and an empty helper message falls back to a
                    // fixed text.
                    return InstructionExecutePluginResult.BuildErrorResult(
                        string.IsNullOrEmpty(result.ErrorMessage) ? "Execution failed" : result.ErrorMessage,
                        ErrorCodes.CommandFailedExecution);
            }
        }

        private static InstructionExecutePluginResult BuildNeedsUserInputResult(UserInterventionOptions intervention)
        {
            return InstructionExecutePluginResult.BuildErrorResult("Waiting for user input", ErrorCodes.UserInterventionRequired, null,
                JsonSerializer.Serialize(intervention, _serializerOptions));
        }

        /// <summary>Build serialized instructions JSON; always returns valid JSON (at minimum "[]").</summary>
        private string SetInstructionsResponse(IReadOnlyList<PlayableScriptBaseInstruction> instructions, string originalText)
        {
            if (instructions.Count == 0)
                return "[]";

            var instructionIndex = 0;
            // Example: converting instruction number 5 into three instructions numbers them 5, 6
            // and 7, and only the first takes over the converted instruction's Uid.
            foreach (var instruction in instructions)
            {
                instruction.Number = _instruction.Number + instructionIndex;
                instruction.Enabled = _instruction.Enabled;
                instruction.IsConverted = true;
                instruction.OriginalText = originalText;
                instructionIndex++;
            }

            instructions[0].Uid = _instruction.Uid;

            return "[" + string.Join(", ", instructions.Select(i => i.Serialize())) + "]";
        }

        /// <summary>
        /// As a static initializer this runs before any static member is used, so its place below
        /// the methods does not matter.
        /// </summary>
        private static readonly JsonSerializerOptions _serializerOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };
    }
}
