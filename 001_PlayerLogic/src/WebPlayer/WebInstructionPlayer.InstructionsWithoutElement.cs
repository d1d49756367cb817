/*
 * Runs web instructions that need no target element: cookie and tab-title capture, screenshot or
 * DOM validation and value extraction handed to the AI player, and AI prompt actions that can be
 * split into several single-step actions. It also chains rules. UpdateInstructionFromNextRule
 * swaps an instruction's rule ID, embedded documents and selectors for those of the rule named by
 * NewDesignRuleId. The first such call, with isFirstUpdate, snapshots the original state into
 * fields that UndoUpdateInstruction later writes back. CreateJsSelectorAndExecute asks the AI for
 * a JavaScript selector, enters the instruction's shadow DOM and frames, runs the selector and
 * records selector-healing info on the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using WebRecorder.Common.Context;
using PlayerLogic.WebPlayer.WebSelectors;
using PlayerLogic.Interfaces.WebPlayer;
using TelraVan.Player;
using TelraVan.Interfaces;
using Cyvovel.Infra.Interfaces;
using TelraVan.Player.PlayableScript;
using Cyvovel.Infra.Log;
using Cyvovel.Infra.Data.Enums;
using CyvovelAI.Models;
using CyvovelAI.Interfaces;
using TelraVan.WebRecorder.Model;
using Cyvovel.Infra;


namespace PlayerLogic.WebPlayer
{
    /// <summary>
    /// Handles execution of web instructions and web block steps
    /// </summary>
    public partial class WebInstructionPlayer
    {
        /// <summary>
        /// Copies of each variable's Value, taken on the first rule update. They are copied because
        /// the variable objects' Value can be overwritten later, for example by label translation
        /// in GetDomListFromRule. UndoUpdateInstruction writes them back by index.
        /// </summary>
        private List<string> firstVariableValues;

        // Execute CaptureTabTitle instruction
        private WebInstructionPlayerResult ExecuteCaptureTabTitleInstruction(PlayableScriptWebInstruction webInstruction,
            IWebAutomationIntegrator webAutomationIntegrator)
        {
            // A null title is the only failure case here and maps to CouldNotFindTheTabByTabTitle;
            // an empty but non-null title is still stored.
            var tabData = webAutomationIntegrator.GetCurrentTabTitle();
            // When the instruction already has a variable dictionary, the title is added to that
            // same dictionary, so earlier captured variables remain in the result.
            var updatedCyvovelVariables = webInstruction.CyvovelVariables ?? new Dictionary<string, string>();
            if (tabData != null)
            {
                // The name to store the title under comes from the instruction's "CaptureTabTitle"
                // variable, not from the title itself.
                var variableName = _instructionVariableHelper.GetVariableValue(webInstruction, "CaptureTabTitle");

                if (!string.IsNullOrEmpty(variableName))
                {
                    // An existing entry with the same name is overwritten, not duplicated.
                    updatedCyvovelVariables[variableName] = tabData;
                    return new WebInstructionPlayerResult(InstructionRunStatus.Passed)
                    {
                        CyvovelVariables = updatedCyvovelVariables
                    };
                }
                else
                {
                    return new WebInstructionPlayerResult(InstructionRunStatus.Failed,
                        errorMessage: "Parameter name is empty",
                        errorCode: ErrorCodes.GeneralUnknownError);
                }
            }
            else
            {
                return new WebInstructionPlayerResult(InstructionRunStatus.Failed,
                    errorMessage: "Could not find tab — by title",
                    errorCode: ErrorCodes.CouldNotFindTheTabByTabTitle);
            }
        }

        /// <summary>
        /// Update the instruction selectors and embedded documents list from the next rule.
        /// will return if instruction changed or no
        /// In case of update instruction 
        /// will add the selectors from the next rule to the beginning/end of the instruction selectors
        /// </summary>
        private bool UpdateInstructionFromNextRule(
            PlayableScriptWebInstruction webInstruction,
            RuleObject currentRule,
            bool isFirstUpdate = false)
        {
            // Returns true only when a next rule was found and applied; both missing-rule branches
            // log and fall through to return false with the instruction unchanged.
            logger.Debug(LogCyvovelContext.Play, $"UpdateInstructionFromNextRule called for rule {currentRule.RuleId}");

            // Check if the rule has a next rule ID specified
            if (!string.IsNullOrEmpty(currentRule.NewDesignRuleId))
            {
                // Try to get the next rule from the rules dictionary
                if (rules.TryGetValue(currentRule.NewDesignRuleId, out var nextRule))
                {
                    // Store the first rule and its properties before any updates
                    if (isFirstUpdate)
                    {
                        // Snapshot for UndoUpdateInstruction. Selectors are copied with ToList
                        // because the live list is extended in place below; the embedded documents
                        // list is later replaced, not edited, so keeping its reference is enough.
                        firstRuleId = webInstruction.RuleId;
                        firstEmbeddedDocumentsList = webInstruction.EmbeddedDocumentsList;
                        firstSelectors = webInstruction.Selectors?.ToList();
                        firstVariables = webInstruction.Variables;
                        firstVariableValues = webInstruction.Variables?.Select(v => v.Value).ToList();
                    }

                    logger.Info(LogCyvovelContext.Play, $"Found next rule: {nextRule.RuleId}, updating instruction");

                    // Save the recorded rule ID before updating to the new one
                    if (string.IsNullOrEmpty(webInstruction.RecordedRuleId))
                    {
                        // Set only once, so across a chain of rules A to B to C, RecordedRuleId
                        // and PreviousEmbeddedDocumentsList keep A's values while RuleId moves on.
                        webInstruction.RecordedRuleId = webInstruction.RuleId;
                        webInstruction.PreviousEmbeddedDocumentsList = webInstruction.EmbeddedDocumentsList;
                    }

                    // Update the instruction's rule ID and embedded documents list with the new rule
                    webInstruction.RuleId = nextRule.RuleId;
                    // The old embedded documents are discarded and replaced by the list built from
                    // the next rule, which is empty if that rule has no DomList.
                    webInstruction.EmbeddedDocumentsList = GetDomListFromRule(webInstruction, nextRule);

                    // Add the next rule's selectors to the instruction   
                    var newSelectors = _webSelectorBuilder.BuildSelectorsFromRule(webInstruction, out bool _, MustBeRunWith.RunBeforeEditLogic);
                    //if PutRuleSelectorsLast is set to false, we will prepend the new selectors to the existing ones
                    //otherwise we will append them to the end of the existing selectors
                    if (!nextRule.PutRuleSelectorsLast)
                    {
                        // Selectors accumulate across chained updates: each call adds the next
                        // rule's selectors and keeps all earlier ones.
                        webInstruction.Selectors.InsertRange(0, newSelectors);
                    }
                    else
                    {
                        webInstruction.Selectors.AddRange(newSelectors);
                    }

                    // Tells the caller the instruction now reflects nextRule.
                    return true;
                }
                else
                {
                    // A dangling NewDesignRuleId is only logged; the caller gets false and the
                    // instruction stays as it was.
                    logger.Warn(LogCyvovelContext.Play, $"Next rule {currentRule.NewDesignRuleId} not found in rules dictionary");
                }
            }
            else
            {
                logger.Debug(LogCyvovelContext.Play, $"No next rule specified for rule {currentRule.RuleId}");
            }
            return false;
        }
        /// <summary>
        /// Resets the instruction's rule ID and embedded documents list to the original values
        /// captured before any rule updates were applied.If no rule updates were applied, nothing happens.
        /// </summary>
        private void UndoUpdateInstruction(PlayableScriptWebInstruction webInstruction)
        {
            // Only reset if we're updating from rules and have the original values stored
            if (!string.IsNullOrEmpty(firstRuleId))
            {
                // firstRuleId is non-empty only after an update with isFirstUpdate, so without
                // that call this method leaves the instruction untouched.
                webInstruction.RuleId = firstRuleId;
                webInstruction.EmbeddedDocumentsList = firstEmbeddedDocumentsList;
                webInstruction.Selectors = firstSelectors;
                webInstruction.Variables = firstVariables;
                if (firstVariables != null && firstVariableValues != null)
                {
                    // Bounded by both counts so lists of different lengths cannot throw. The
                    // original values are written back into the restored variable objects, undoing
                    // in-place changes such as label translation.
                    for (int i = 0; i < firstVariables.Count && i < firstVariableValues.Count; i++)
                    {
                        firstVariables[i].Value = firstVariableValues[i];
                    }
                }
            }
        }

        /// <summary>
        /// Build embedded documents list from rule's DomList (only static items) and resolve variables into a new list.
        /// This is used when a rule has its own DomList specification.
        /// </summary>
        private List<DomData> GetDomListFromRule(PlayableScriptWebInstruction webInstruction, RuleObject rule)
        {
            // With no DomList the result is an empty list, which the caller stores as the
            // instruction's embedded documents.
            var resultList = new List<DomData>();

            if (rule.DomList == null || !rule.DomList.Any())
            {
                return resultList;
            }

            // Handle conversation label translations first
            foreach (var rDomData in rule.DomList.Where(r => r.IsStatic))
            {
                try
                {
                    // Each variable whose value is a key in ConversationLabelTranslate is replaced
                    // in place by the mapped text. This runs once per static entry, so with
                    // {"Yes":"Sí"} a "Yes" variable becomes "Sí" on the first pass. Later passes
                    // change it again only if "Sí" is itself a key.
                    foreach (var variable in webInstruction.Variables)
                    {
                        if (rule.ConversationLabelTranslate != null && rule.ConversationLabelTranslate.ContainsKey(variable.Value))
                        {
                            variable.Value = rule.ConversationLabelTranslate.First(r => r.Key == variable.Value).Value;
                        }
                    }

                    // The helper returns two strings: index 0 is the entry's value and index 1 its
                    // XPath, each with variables substituted.
                    var replacedResult = Utils.VariableReplacementHelper.ReplaceVariablesInStrings(webInstruction.Variables, rDomData.Value, rDomData.Xpath);
                    var replacedValue = replacedResult[0];
                    var replacedXpath = replacedResult[1];

                    // Only add non-target components to the embedded documents list
                    // Target components are handled through selectors, not DOM iteration
                    if (!rDomData.IsTargetComponent)
                    {
                        // Every added entry gets the type "shadowDom", whatever kind of entry it
                        // came from.
                        resultList.Add(new DomData("shadowDom", replacedValue, replacedXpath));
                    }
                }
                catch (Exception ex)
                {
                    // A failing entry is logged and dropped; the remaining entries are still
                    // processed.
                    logger.Error(ex, LogCyvovelContext.Play, $"Failed to build DomData from rule DomList, Value: {rDomData.Value}, Xpath: {rDomData.Xpath}");
                }
            }
            return resultList;
        }

        private bool CheckIfElementExistsOnCurrentSite(
            string elementToFind,
            IWebAutomationIntegrator webAutomationIntegrator)
        {
            // True when the XPath matches at least one element in the current page context.
            return webAutomationIntegrator.FindElementsByXPath(elementToFind).Any();
        }
        private async Task<WebInstructionPlayerResult> TryExecuteWebInstructionWithSubTypeWithoutElement(PlayableScriptWebInstruction webInstruction, IWebAutomationIntegrator webAutomationIntegrator, InstructionConfiguration instructionConfiguration, CancellationToken token, List<ParameterDetails> parameters = null)
        {
            // Only these subtypes are handled here; any other subtype falls to the default branch
            // and fails.
            switch (webInstruction.SubType)
            {
                case PlayableScriptInstructionSubType.Cookie:
                    return ExecuteCookieInstruction(webInstruction, webAutomationIntegrator);
                case PlayableScriptInstructionSubType.CaptureTabTitle:
                    return ExecuteCaptureTabTitleInstruction(webInstruction, webAutomationIntegrator);
                case PlayableScriptInstructionSubType.CaptureScreenshot:
                    // The saved screenshot file name is handed to the AI player, which judges
                    // whether the screenshot passes the instruction's validation.
                    var fileName = await TakeScreenshot(webInstruction, webAutomationIntegrator, token, true, false);

                    // The AI player's result is returned as is, with no further checks here.
                    return await webInstructionAiPlayer.ExecuteValidateScreenshotInstruction(webInstruction, fileName, token);
                case PlayableScriptInstructionSubType.CaptureDom:
                    // DOM validation works on the live page through the integrator rather than on
                    // a screenshot.
                    return await webInstructionAiPlayer.ExecuteValidateDomInstruction(webInstruction, webAutomationIntegrator, token, instructionConfiguration);
                case PlayableScriptInstructionSubType.ExtractValueScreenshot:
                    var fileNameItem = await TakeScreenshot(webInstruction, webAutomationIntegrator, token, true, false);

                    // Extraction from the screenshot is done entirely by the AI player.
                    return await webInstructionAiPlayer.ExecuteExtractValueScreenshotInstruction(webInstruction, fileNameItem, token);
                case PlayableScriptInstructionSubType.ExtractValueDom:
                    return await webInstructionAiPlayer.ExecuteExtractValueDomInstruction(webInstruction, webAutomationIntegrator, token, instructionConfiguration);
                case PlayableScriptInstructionSubType.AiPromptAction:
                    // Handle ambiguous prompts that need multi-step execution
                    var screenshot = await TakeScreenshot(webInstruction, webAutomationIntegrator, token, true, true);
                    // This path always asks the AI for click coordinates on the screenshot, unlike
                    // the single-step branch below.
                    return await ExecuteAIPromptActionOrAIFallback(webInstruction, webAutomationIntegrator, instructionConfiguration, token, false, screenshot, true, parameters);
                // The AI first splits the prompt into single-step actions, and the count picks the
                // path: more than one runs them in sequence, exactly one runs as a normal prompt
                // action without the screenshot option, and zero fails.
                case PlayableScriptInstructionSubType.AIPromptInfoRetriever:
                    // Handle ambiguous prompts that need multi-step execution
                    var (singleStepActions, aiRawResponse) = await ExtractStepsWithAiAsync(webInstruction, webAutomationIntegrator, token, true, parameters);

                    // These actions are run through ExecuteMultiStepActionWithAI, which may stop
                    // early at a "Next" marker.
                    if (singleStepActions.Count > 1)
                    {
                        // Handle ambiguous prompts that need multi-step execution
                        return await this.ExecuteMultiStepActionWithAI(webInstruction, webAutomationIntegrator, instructionConfiguration, singleStepActions, token);
                    }
                    else if (singleStepActions.Count == 1)
                    {
                        // If it's not ambiguous handle it like a regular ai prompt action
                        var screenShot = await TakeScreenshot(webInstruction, webAutomationIntegrator, token, true, true);
                        // A fresh screenshot is taken for the single action even though one was
                        // taken during extraction.
                        return await ExecuteAIPromptActionOrAIFallback(webInstruction, webAutomationIntegrator, instructionConfiguration, token, false, screenShot, runWithScreenshot: false, parameters);
                    }
                    else
                    {
                        // When the AI returned no actions, its raw reply becomes the error message
                        // so the user sees why; the fixed text is used only when the reply is
                        // empty.
                        var displayAiResponse = !string.IsNullOrEmpty(aiRawResponse) ? aiRawResponse : "AI didn't generate any actions from the given prompt";

                        return new WebInstructionPlayerResult(InstructionRunStatus.Failed,
                            errorMessage: displayAiResponse,
                            errorCode: ErrorCodes.GeneralUnknownError)
                        {
                            AiRawResponse = aiRawResponse
                        };
                    }
                default:
                    // Any subtype not listed above ends here as a failure.
                    return new WebInstructionPlayerResult(InstructionRunStatus.Failed, errorMessage: "Unknown instruction", errorCode: ErrorCodes.GeneralUnknownError);
            }
        }

         public async Task<(List<string>, string)> ExtractStepsWithAiAsync(PlayableScriptWebInstruction webInstruction, IWebAutomationIntegrator webAutomationIntegrator, CancellationToken token, bool shouldTakeScreenshots, List<ParameterDetails> parameters = null)
        {
            // The screenshot uses CancellationToken.None, so the caller's token only reaches the
            // AI call below.
            var screenshot = await TakeScreenshot(webInstruction, webAutomationIntegrator, CancellationToken.None, shouldTakeScreenshots ,true);
            var parameterDict = new Dictionary<string, string>();
            // Parameters are flattened by name; with duplicate names the last value wins.
            if (parameters != null)
            {
                foreach (var param in parameters)
                {
                    parameterDict[param.Name] = param.Value;
                }
            }
            return await webInstructionAiPlayer.GetSingleStepActionsFromAI(webInstruction, screenshot, parameterDict, token);
        }

        public async Task<WebInstructionPlayerResult> ExecuteMultiStepActionWithAI(PlayableScriptWebInstruction webInstruction, IWebAutomationIntegrator webAutomationIntegrator,
            InstructionConfiguration instructionConfiguration, List<string> singleStepActions, CancellationToken token)
        {
            WebInstructionPlayerResult instructionResult = null;
            foreach (var action in singleStepActions)
            {
                // Checked before every action, so a user stop request takes effect between steps.
                instructionExecuteManager.CancelExecutionIfUserRequested(webInstruction.Uid);
                // "Next" ends the loop and returns the result of the last action run. With ["Click
                // Login", "Next", "Type x"], only "Click Login" runs and its result is returned.
                // If "Next" comes first, the result is null.
                if (action.Trim().Equals("Next", StringComparison.OrdinalIgnoreCase))
                {
                    logger.Info(LogCyvovelContext.Play, "AI indicated that additional steps are required.");
                    return instructionResult; // Stop here and return to the regular execution path
                }
                else
                {
                    // Each action runs on a clone whose display text and "Query" variable are set
                    // to that action's text, so the AI acts on one step at a time.
                    var singleStepInstruction = webInstruction.Clone();
                    singleStepInstruction.DisplayText = action;

                    var actionVariable = singleStepInstruction.Variables.Find(v => v.Name == "Query");
                    actionVariable.Value = action;
                    // A new screenshot is taken before every action so each step sees the page as
                    // the previous step left it.
                    var screenshot = await TakeScreenshot(webInstruction, webAutomationIntegrator, CancellationToken.None, true, true);
                    instructionResult = await ExecuteAIPromptActionOrAIFallback(singleStepInstruction, webAutomationIntegrator, instructionConfiguration, token, false, screenshot, runWithScreenshot: false);

                    // Only Passed and Passed_Warning_EndOnTimeOut let the loop continue; any other
                    // status is returned at once. An empty action list returns null.
                    if (instructionResult.Status != InstructionRunStatus.Passed && instructionResult.Status != InstructionRunStatus.Passed_Warning_EndOnTimeOut)
                    {
                        // Stop executing further actions if one fails
                        return instructionResult;
                    }
                }
            }

            // After a full run, this is the result of the last action.
            return instructionResult;
        }

        private async Task<WebInstructionPlayerResult> CreateJsSelectorAndExecute(PlayableScriptWebInstruction webInstruction, IWebAutomationIntegrator webAutomationIntegrator, InstructionConfiguration instructionConfiguration, CancellationToken token)
        {
            WebInstructionPlayerResult instructionResult = null;
            IHealedWebSelectorInfo healedWebSelectorInfo = null;
            FindElementResult findElementResult;
            try
            {
                // Each occurrence of a variable's name in the display text is replaced by its
                // value. For example, "Click item" with item = "Save" becomes "Click Save". A
                // variable named "fieldName" also supplies the field name sent to the AI.
                var displayText = webInstruction.DisplayText;
                var fieldName = "";
                foreach (var variable in webInstruction.Variables)
                {
                    if (variable.Value != null)
                    {
                        displayText = displayText.Replace(variable.Name ?? "", variable.Value.ToString());
                        if (variable.Name == "fieldName")
                        {
                            fieldName = variable.Value;
                        }

                    }
                }                

                // The AI returns the JavaScript selector text and the healing info that describes
                // it.
                var (aiResponse, _healedWebSelectorInfo) = await webInstructionAiPlayer.CreateJavascriptSelectorWithAI(displayText, token, fieldName);

                healedWebSelectorInfo = _healedWebSelectorInfo;

                // When the AI reports an error, no JavaScript is run. The result is an
                // ElementNotFound failure with a screenshot, a new screenshot ID and the AI's
                // response as the failure reason.
                if (aiResponse.ErrorCode != AiErrorCode.None)
                {
                    findElementResult = new FindElementResult(FindElementResultStatus.FailedGeneral, null, null, "");
                    var screenshot = await TakeScreenshot(webInstruction, webAutomationIntegrator, CancellationToken.None, instructionConfiguration.ShouldTakeScreenshots ,  true);

                    instructionResult = ConvertFindElementResultToPlayerResult(findElementResult);
                    instructionResult.ErrorCode = ErrorCodes.ElementNotFound;
                    instructionResult.ErrorMessage = aiResponse.ErrorMessage ?? ElementNotFoundByAi;
                    instructionResult.Screenshot = screenshot;
                    instructionResult.ScreenshotId = Guid.NewGuid();
                    instructionResult.FailureReasonAi = ", JS Failure: " + aiResponse.Response;

                    // The failed attempt is still recorded in the healing list, marked as created
                    // during play and failed.
                    if (healedWebSelectorInfo != null)
                    {
                        // For failed JS generation, still try to get AUT name from current screenshot
                        healedWebSelectorInfo.Aut = await webInstructionAiPlayer.GetAutNameAsync(webInstruction, screenshot, token);

                        healedWebSelectorInfo.CreatedDuring = "play";
                        healedWebSelectorInfo.PlayStatus = PlayStatusType.Failed;
                        instructionResult.HealedWebSelectorInfoList.Add(healedWebSelectorInfo);
                    }

                    return instructionResult;
                }

                // Copies of the embedded documents are passed in, so the frame and shadow-DOM
                // switch works on new DomData objects. switchedFrames collects which frames were
                // entered.
                var switchedFrames = new Dictionary<Guid, bool>();
                var embeddedDocuments = webInstruction.EmbeddedDocumentsList
                    .Select(domData => new DomData(domData.Type, domData.Value, domData.XPath))
                    .ToList();
                await webAutomationIntegrator.SwitchToShadowDomAndFrame(embeddedDocuments, switchedFrames, webAutomationIntegrator);

                logger.Info(LogCyvovelContext.Play, $"JavaScript selector: {aiResponse.Response ?? string.Empty}");
                // The script runs in the context reached by the switch above; a null response is
                // run as an empty script.
                var elements = FinderFor(webAutomationIntegrator).GetElementsByJavaScript(aiResponse.Response ?? "", webAutomationIntegrator);

                // ExecuteAiFoundElements performs the instruction's own action on the elements the
                // script found. If the elements are found but the action fails, it reports
                // ElementFoundByAIButFailedTheOriginalAction.
                instructionResult = await ExecuteAiFoundElements(elements, webInstruction, aiResponse.Response, aiResponse.ErrorMessage, ErrorCodes.ElementFoundByAIButFailedTheOriginalAction, webAutomationIntegrator, instructionConfiguration, token);

                // The healing info starts as Success and is downgraded below when no element was
                // found or the action failed.
                if (healedWebSelectorInfo != null)
                {
                    healedWebSelectorInfo.Aut = await webInstructionAiPlayer.GetAutNameAsync(webInstruction, instructionResult.Screenshot, token);

                    healedWebSelectorInfo.CreatedDuring = "play";
                    healedWebSelectorInfo.PlayStatus = PlayStatusType.Success;

                    if (!elements.Any() || instructionResult.Status == InstructionRunStatus.Failed)
                    {
                        logger.Info(LogCyvovelContext.Play,"Js selector failed to find elements or to run");                        
                        // The stored selector gets a "FAILED: " prefix so failed selectors can be
                        // told apart in the healing list.
                        healedWebSelectorInfo.Selector = "FAILED: " + healedWebSelectorInfo.Selector;
                        healedWebSelectorInfo.PlayStatus = PlayStatusType.Failed;

                        // Only a response starting with "**" is copied into FailureReasonAi as the
                        // JavaScript failure reason.
                        if (aiResponse.Response != null && aiResponse.Response.StartsWith("**"))
                        {
                            instructionResult.FailureReasonAi = ", JS Failure: " + aiResponse.Response;
                        }
                    }

                    instructionResult.HealedWebSelectorInfoList.Add(healedWebSelectorInfo);
                }
                logger.Info(LogCyvovelContext.Play, "After execute JavaScript selector");

                return instructionResult;
            }
            catch (Exception ex)
            {
                // Any exception in the steps above ends here and becomes an ElementNotFound
                // failure with a screenshot. Unlike the AI-error branch, no error message or AI
                // failure reason is set.
                logger.Error(ex, LogCyvovelContext.Play, "Error finding an AI Js Locator");

                findElementResult = new FindElementResult(FindElementResultStatus.FailedGeneral, null, null, "");

                var screenshot = await TakeScreenshot(webInstruction, webAutomationIntegrator, CancellationToken.None, instructionConfiguration.ShouldTakeScreenshots, true);

                instructionResult = ConvertFindElementResultToPlayerResult(findElementResult);
                instructionResult.ErrorCode = ErrorCodes.ElementNotFound;

                instructionResult.Screenshot = screenshot;
                instructionResult.ScreenshotId = Guid.NewGuid();

                // Healing info is added only if the AI call returned before the exception, marked
                // failed and without an application name or creation stage.
                if (healedWebSelectorInfo != null)
                {
                    healedWebSelectorInfo.PlayStatus = PlayStatusType.Failed;
                    instructionResult.HealedWebSelectorInfoList.Add(healedWebSelectorInfo);
                }

                return instructionResult;
            }
        }
    }
}
