using OpenQA.Selenium;
using Cyvovel.Gui.Common.Localization;
using Cyvovel.Infra.Data.Enums;
using Cyvovel.Infra.Interfaces;
using Cyvovel.Infra.Log;
using CyvovelAI.Interfaces;
using CyvovelAI.Models;
using CyvovelAI.Utils;
using TelraVan.Interfaces;
using TelraVan.Player;
using TelraVan.Player.PlayableScript;
using PlayerLogic.Interfaces.WebPlayer;
using System.Text.Json;

namespace PlayerLogic;

/// <summary>
/// Sends screenshots with a text query to the AI prompt service and maps each answer to a step
/// result. Every request is tagged "backend-initiated".
/// </summary>
public class InstructionAIPlayer
{
    protected const string AiInvalidResponse = "AI returned an unrecognized response — please try again";
    protected readonly IAiService aiService;
    protected readonly IAiPromptService aiPromptService;
    protected readonly IInstructionExecuteManager instructionExecuteManager;
    protected readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
    protected readonly IInstructionVariableHelper _instructionVariableHelper;
    protected readonly IVariablesStringFormatter _variablesStringFormatter;

    public InstructionAIPlayer(IInstructionVariableHelper instructionVariableHelper,
        IAiService aiService,
        IAiPromptService aiPromptService,
        IInstructionExecuteManager instructionExecuteManager,
        IVariablesStringFormatter variablesStringFormatter)
    {
        this.aiService = aiService;
        this.aiPromptService = aiPromptService;
        this.instructionExecuteManager = instructionExecuteManager;
        _instructionVariableHelper = instructionVariableHelper;
        _variablesStringFormatter = variablesStringFormatter;
    }

    /// <summary>
    /// Resolves variable placeholders against instruction.Variables before text is sent to the AI prompt.
    /// </summary>
    protected string ResolveVariables(string text, PlayableScriptBaseInstruction instruction)
    {
        return _variablesStringFormatter.FormatWithFinalValue(text, instruction?.Variables);
    }

    /// <summary>
    /// Reads a value from the screenshot and stores it under the ParamName variable. Empty
    /// ParamName or Query fails before any AI call; an empty screenshot falls through to the
    /// screenshot error.
    /// </summary>
    public async Task<WebInstructionPlayerResult> ExecuteExtractValueScreenshotInstruction(PlayableScriptWebInstruction webInstruction, string screenshot, CancellationToken token)
    {
        try
        {
            string paramName = _instructionVariableHelper.GetVariableValue(webInstruction, "ParamName");
            if (string.IsNullOrEmpty(paramName))
            {
                return new WebInstructionPlayerResult(InstructionRunStatus.Error, "Parameter name is empty", ErrorCodes.AiUnknownError);
            }

            string query = _instructionVariableHelper.GetVariableValue(webInstruction, "Query");
            if (string.IsNullOrEmpty(query))
            {
                return new WebInstructionPlayerResult(InstructionRunStatus.Error, "Query is empty", ErrorCodes.AiUnknownError);
            }

            // Placeholders are resolved only after the empty check, so a query that resolves to an
            // empty string is still sent.
            query = ResolveVariables(query, webInstruction);
            if (!string.IsNullOrEmpty(screenshot))
            {
                string text = "Input:\r\n                            <<<Query\r\n                            " + query + "\r\n                            Query>>>";
                List<AiMessageContent> aiMessage =
                [
                    AiMessageContent.Text(text),
                    AiMessageContent.Screenshot(screenshot)
                ];
                AiResponse response = await aiPromptService.AskWithPromptAsync(AiRequestType.ExtractValueFromScreenshot, aiMessage, GetFeatureName(webInstruction), token, ["backend-initiated"]);
                if (response.ErrorCode == AiErrorCode.Empty)
                {
                    if (!string.IsNullOrEmpty(response.Response))
                    {
                        // The instruction's own CyvovelVariables dictionary is written into when
                        // present, so the new value is also visible on the instruction itself.
                        IDictionary<string, string> result = webInstruction.CyvovelVariables ?? new Dictionary<string, string>();
                        result[paramName] = response.Response;
                        return new WebInstructionPlayerResult(InstructionRunStatus.Pass, screenshot) { CyvovelVariables = result, AiRawResponse = response.Response };
                    }
                    // A successful call with an empty answer counts as value not found, not as an
                    // AI failure.
                    return new WebInstructionPlayerResult(InstructionRunStatus.Error, "AI could not locate the expected value on screen", ErrorCodes.NoValueReturnedFromAi) { AiRawResponse = response.Response, Screenshot = screenshot };
                }
                return new WebInstructionPlayerResult(InstructionRunStatus.Error, response.ErrorMessage ?? string.Empty, response.GetErrorCode()) { AiRawResponse = response.Response };
            }
        }
        catch (Exception ex)
        {
            logger.Error(ex, LogCyvovelContext.ExecuteWebInstruction, "Error taking screenshot");
        }
        // Reached both for an empty screenshot and after any exception, so both report
        // ScreenshotProblem.
        return new WebInstructionPlayerResult(InstructionRunStatus.Error, "Error taking screenshot", ErrorCodes.ScreenshotProblem);
    }

    /// <summary>
    /// Asks the AI whether the Query holds on the screenshot. Only a Yes answer passes.
    /// </summary>
    public async Task<WebInstructionPlayerResult> ExecuteValidateScreenshotInstruction(PlayableScriptWebInstruction webInstruction, string screenshot, CancellationToken token)
    {
        logger.Info(LogCyvovelContext.ExecuteWebInstruction, "Staring to execute validate screenshot with AI");
        try
        {
            if (!string.IsNullOrEmpty(screenshot))
            {
                string input = _instructionVariableHelper.GetVariableValue(webInstruction, "Query");
                if (string.IsNullOrEmpty(input))
                {
                    return new WebInstructionPlayerResult(InstructionRunStatus.Error, "Query is empty", ErrorCodes.AiUnknownError);
                }

                input = ResolveVariables(input, webInstruction);
                var text = "Input:\r\n<<<Query\r\n" + input + "\r\nQuery>>>";
                List<AiMessageContent> aiMessage =
                [
                    AiMessageContent.Text(text),
                    AiMessageContent.Screenshot(screenshot)
                ];

                AiResponse response = await aiPromptService.AskWithPromptAsync(AiRequestType.Validate, aiMessage, GetFeatureName(webInstruction), token, ["backend-initiated"]);
                logger.Info(LogCyvovelContext.ExecuteWebInstruction, $"Response from AI: {response.Response}");

                if (response.ErrorCode == AiErrorCode.Empty)
                {
                    // Parsing ignores case, so "yes" and "YES" both match; text that names no enum
                    // member gives AiResponseUndetermined.
                    if (Enum.TryParse<AiValidateReponseType>(response.Response, true, out AiValidateReponseType validationResponse))
                    {
                        switch (validationResponse)
                        {
                            case AiValidateReponseType.Yes:
                                return new WebInstructionPlayerResult(InstructionRunStatus.Pass, screenshot) { AiRawResponse = response.Response };
                            
                            case AiValidateReponseType.No:
                                return new WebInstructionPlayerResult(InstructionRunStatus.Error, CyvovelStrings.ExpressionEvaluatedAsFalse, ErrorCodes.ValidationFailure)
                                {
                                    AiRawResponse = response.Response,
                                    Screenshot = screenshot
                                };

                            // Any other enum member reports the raw AI text as the error message.
                            default:
                                return new WebInstructionPlayerResult(InstructionRunStatus.Error, response.Response, response.GetErrorCode())
                                {
                                    AiRawResponse = response.Response,
                                    Screenshot = screenshot
                                };
                        }
                    }
                    else
                    {
                        return new WebInstructionPlayerResult(InstructionRunStatus.Error, AiInvalidResponse, ErrorCodes.AiResponseUndetermined) { AiRawResponse = response.Response };
                    }
                }
                else
                {
                    logger.Info(LogCyvovelContext.ExecuteWebInstruction, $"Response from AI Error Message: {response.ErrorMessage}");
                    return new WebInstructionPlayerResult(InstructionRunStatus.Error, "AI Failure", response.GetErrorCode()) { AiRawResponse = response.Response };
                }
            }
        }
        catch (Exception ex)
        {
            logger.Error(ex, LogCyvovelContext.ExecuteWebInstruction, "Error taking screenshot");
        }
        return new WebInstructionPlayerResult(InstructionRunStatus.Error, "Error taking screenshot", ErrorCodes.ScreenshotProblem);
    }

    /// <summary>
    /// Asks the AI for the next actions, one per non-empty trimmed line of the answer. Failures
    /// never throw; the actions list comes back empty or with a single error line.
    /// </summary>
    public async Task<(List<string> Actions, string AiRawResponse)> GetSingleStepActionsFromAI(PlayableScriptWebInstruction webInstruction, string screenshot, Dictionary<string, string> dataset, CancellationToken token, AiRequestType requestType = AiRequestType.Web)
    {
        var actions = new List<string>();
        var aiRawResponse = string.Empty;
        try
        {
            var resolvedDisplayText = ResolveVariables(webInstruction.DisplayText, webInstruction);
            // The dataset is sent as JSON next to the prompt so the AI can refer to its keys.
            var text = resolvedDisplayText + ". Dataset: " + JsonSerializer.Serialize(dataset);
            logger.Info(LogCyvovelContext.ExecuteWebInstruction, $"Generating actions from prompt ({requestType}): {resolvedDisplayText} | dataset keys: {string.Join(", ", dataset.Keys)}");

            List<AiMessageContent> aiMessage =
            [
                AiMessageContent.Text(text),
                AiMessageContent.Screenshot(screenshot)
            ];

            AiResponse response = await aiPromptService.AskWithPromptAsync(requestType, aiMessage, GetFeatureName(webInstruction), token, ["backend-initiated"]);

            aiRawResponse = response.Response ?? string.Empty;

            if (response.ErrorCode != AiErrorCode.Empty)
            {
                logger.Error(LogCyvovelContext.ExecuteWebInstruction, $"AI request failed: {response.ErrorCode} - {response.ErrorMessage}");
                // On an AI error, the error message takes the place of the raw response, or the
                // raw response is returned when there is no message.
                return (actions, response.ErrorMessage ?? aiRawResponse);
            }

            if (!string.IsNullOrEmpty(response.Response))
            {
                var rawActions = response.Response.Split("\n", StringSplitOptions.RemoveEmptyEntries).Select(a => a.Trim()).ToList();
                foreach (var action in rawActions)
                {
                    var outputAction = action;
                    foreach (var kv in dataset)
                    {
                        // Quoted dataset keys are swapped for their values, e.g. with {"user":
                        // "bob"}, click 'user' becomes click 'bob'. Only single-quoted matches are
                        // replaced.
                        outputAction = outputAction.Replace($"'{kv.Key}'", $"'{kv.Value}'");
                    }
                    actions.Add(outputAction);
                }
            }
            else
            {
                logger.Info(LogCyvovelContext.ExecuteWebInstruction, "AI did not generate any actions from the given prompt.");
            }
        }
        catch (Exception ex)
        {
            logger.Error(ex, LogCyvovelContext.ExecuteWebInstruction, "Error while generating single step actions from AI.");
            // The exception case returns this text as an action, so callers have to tell it apart
            // from real actions.
            actions.Add("Error while generating actions from AI.");
        }
        return (actions, aiRawResponse);
    }

    /// <summary>
    /// Determines the service feature name based on instruction type.
    /// </summary>
    private static string GetFeatureName(PlayableScriptWebInstruction webInstruction)
    {
        // Win32 tools count as SAP, as does the SAP plugin type.
        bool isSapPlugin = webInstruction.ToolType == ToolType.Win32 || webInstruction.PluginType == PlayableScriptPluginType.Sap;
        return isSapPlugin ? "AI Prompt support in SAP GUI" : "AI Prompt";
    }
}
