/*
 * Prepares and runs AI-driven web instructions using page content and screenshots. One path
 * handles a value-extraction instruction. Its Query is first sent to the prompt service, and the
 * reply becomes the prompt of a DOM extraction request. The extracted text is then stored as a
 * variable named by ParamName. The other path pre-processes an instruction before a DOM-based
 * step. It sends the sentence and a screenshot to the AI and reads back an improved sentence, a
 * word to search around and an action type. It may rewrite the caller's instruction object. It
 * then returns a PreProcessData whose ReturnDomBasedRequestAndStop flag says whether the caller
 * should stop with the attached DomBasedResponse.
 */
using System.Text.Json;
using System.Collections;
using System.Net.Http;
using OpenQA.Selenium;
using OpenQA.Selenium.Support.Extensions;
using OpenQA.Selenium.Support.UI;
using System.Threading.Tasks;
using Microsoft.Playwright;
using Cyvovel.Infra.Log;
using TelraVan.Player;
using Cyvovel.Infra.Data.Enums;
using CyvovelAI.Interfaces;
using CyvovelAI.Models;
using TelraVan.Player.PlayableScript;
using WebRecorder.Common.Context;
using PlayerLogic.Interfaces.WebPlayer;
using Cyvovel.Infra.Log;
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;
using CyvovelAI.Utils;
using CyvovelAI.Models.DomBasedRequests;
using System.Drawing.Drawing2D;
using PlayerLogic.Utils;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Playwright;
using System.IO;
using NLog;
using System.Collections.Generic;

namespace PlayerLogic.WebPlayer;

public partial class WebInstructionAIPlayer : InstructionAIPlayer
{
    /// <summary>
    /// Extracts a value from the current page with two AI calls and returns it in CyvovelVariables
    /// under the ParamName value. Missing inputs, empty AI answers, AI errors and exceptions each
    /// produce an Error result instead of throwing.
    /// </summary>
    public async System.Threading.Tasks.Task<WebInstructionPlayerResult> ExecuteExtractValueDomInstruction(
        PlayableScriptWebInstruction webInstruction,
        IWebAutomationIntegrator webAutomationIntegrator,
        CancellationToken token, InstructionConfiguration instructionConfiguration = null)
    {
        // This call sits outside the try block, so an exception thrown by GetCurrentDOM reaches
        // the caller instead of becoming the error result at the end.
        Dictionary<string, string> dom = webAutomationIntegrator.GetCurrentDOM(true);

        try
        {
            // ParamName becomes the variable key for the result; a null or empty value stops the
            // method before any AI call.
            var paramNameVariable = _instructionVariableHelper.GetVariableValue(webInstruction, "ParamName");

            if (string.IsNullOrEmpty(paramNameVariable))
                return new WebInstructionPlayerResult(InstructionRunStatus.Error, "Parameter name is empty", ErrorCodes.GeneralError);

            var query = _instructionVariableHelper.GetVariableValue(webInstruction, "Query");


            if (string.IsNullOrEmpty(query))
                return new WebInstructionPlayerResult(InstructionRunStatus.Error, "Query is empty", ErrorCodes.GeneralError);


            // The feature tag travels with the raw query, and the reply's Response text becomes
            // the engineered prompt of the second request.
            var feature = new List<string>(1) { "ZallanoExtractValueDom" };

            AiResponse airesult = await aiPromptService.AskWithPromptAsync(
                AiRequestType.AIPrompt,
                query,
                "AI Prompt",
                token,feature,
                0
                );

            // A null reply or null Response becomes an empty prompt, so the extraction request is
            // still built and sent.
            var engineeredPromptV1 = airesult?.Response ?? string.Empty;
            var anAiExtractValueFromDomRequest = new AiExtractValueFromDomRequest(engineeredPromptV1, false, webInstruction.AiSettings);
            anAiExtractValueFromDomRequest.Id = webInstruction.Uid;
            anAiExtractValueFromDomRequest.Query = query;
            anAiExtractValueFromDomRequest.FeatureName = "AI Prompt";

            // Runs before AskAsync, so whatever it sets on the request with the integrator is part
            // of what gets sent.
            SetMinimizedHtmlForAi(anAiExtractValueFromDomRequest, null, webAutomationIntegrator, true);
            var aiResultV2 = await aiService.AskAsync(anAiExtractValueFromDomRequest, token, instructionExecuteManager);

            // There are three outcomes. A reply with no error and non-empty text succeeds. A reply
            // with no error but empty text gives AiExtractedNoValue. Any AI error passes through
            // its message and code. The raw response is attached in every case.
            if (aiResultV2.ErrorCode == AiErrorCode.None)
            {
                if (!string.IsNullOrEmpty(aiResultV2.Response))
                {
                    // When the instruction already has a variable dictionary, that same dictionary
                    // is written to and returned. An existing key is overwritten; for example,
                    // ParamName "price" and reply "42" set variables["price"] = "42".
                    IDictionary<string, string> variables = webInstruction.CyvovelVariables ?? new Dictionary<string, string>();
                    variables[paramNameVariable] = aiResultV2.Response;
                    return new WebInstructionPlayerResult(InstructionRunStatus.Succeeded)
                    {
                        CyvovelVariables = variables,
                        AiRawResponse = aiResultV2.Response,
                    };
                }
                return new WebInstructionPlayerResult(InstructionRunStatus.Error,
                    "AI could not locate the expected value on screen",
                    ErrorCodes.AiExtractedNoValue)
                { AiRawResponse = aiResultV2.Response };
            }
            return new WebInstructionPlayerResult(InstructionRunStatus.Error,
                aiResultV2.ErrorMessage ?? string.Empty,
                aiResultV2.GetErrorCode())
            { AiRawResponse = aiResultV2.Response };
        }
        catch (Exception e)
        {
            // Any exception in the try block, including cancellation through the token, is only
            // logged here. The method then falls through to the AiServiceUnavailable result below,
            // whatever step failed.
            logger.Error(e, LogCyvovelContext.Execute, "Error retrieving DOM");
        }

        return new WebInstructionPlayerResult(InstructionRunStatus.Error,
            "Could not read the page structure — AI healing cannot proceed",
            ErrorCodes.AiServiceUnavailable);
    }
    /// <summary>
    /// Builds the inputs for a DOM-based AI step: final instruction text, search word, action type
    /// and container tag. Every early exit sets ReturnDomBasedRequestAndStop to true, with
    /// DomBasedResponse holding either an error or an action that needs no element search.
    /// </summary>
    private async Task<PreProcessData> PreProcessInstruction(
        PlayableScriptWebInstruction webInstruction,
        string screenshot,
        IWebAutomationIntegrator webAutomationIntegrator,
        CancellationToken token, RuleObject rule, InstructionConfiguration instructionConfiguration = null
        )
    {
        // Clears the AI log of the previous instruction before any new request is made.
        clearAILastInstructionLog();
        PreProcessData preProcessData = new PreProcessData();
        // The same file name is reused, so each call overwrites the previous screenshot in the log
        // folder.
        string screenshotPath = Path.Combine(logFolderPath, "screenshot.jpg");

        // Only this exact JPEG data-URL prefix is stripped. Any other prefix makes
        // Convert.FromBase64String throw, and because this line is outside any try, the exception
        // reaches the caller.
        await File.WriteAllBytesAsync(screenshotPath, Convert.FromBase64String(screenshot.Replace("data:image/jpeg;base64,", "")), token);

        String instructionText = webInstruction.DisplayText;
        var domBasedResponse = new DomBasedResponse();
        // Every path that reaches the final return either replaces this initial value or returns
        // early, so it is never the stored word.
        string word = "abcdefghijklmnopqrstuvwxyz";
        string actionType = "";
        string containerTag = "";
        string wordFromFallbackInstruction = "";
        string AIPromptOrInstructionFallback = "";
        bool shouldSetActionTypeForFallback = false;
        // AI prompts (ExecuteDom) and the key, enter-value and click actions go through the
        // screenshot-based AI analysis. Any other instruction must supply SelectedValue, which is
        // used directly as the search word.
        if (webInstruction.SubType == PlayableScriptInstructionSubType.ExecuteDom || webInstruction.ActionType == PlayableScriptWebActionType.KeyHitByCharCodes || webInstruction.ActionType == PlayableScriptWebActionType.KeyHitByChar || webInstruction.ActionType == PlayableScriptWebActionType.KeyHit || webInstruction.ActionType == PlayableScriptWebActionType.EnterValue || webInstruction.ActionType == PlayableScriptWebActionType.Click)
        {
            if (webInstruction.SubType == PlayableScriptInstructionSubType.ExecuteDom)
            {
                AIPromptOrInstructionFallback = "AIPrompt";
                logger.Info(LogCyvovelContext.Execute, "It's AI Prompt.");
                // For an AI prompt, the sentence is the Query variable, or empty when that
                // variable is absent.
                instructionText = webInstruction.Variables.Find(v => v.Name == "Query")?.Value ?? "";

            }
            else
            {
                AIPromptOrInstructionFallback = "InstructionFallback";
                logger.Info(LogCyvovelContext.Execute, "It's Fallback.");
                if (webInstruction.ActionType == PlayableScriptWebActionType.KeyHit || webInstruction.ActionType == PlayableScriptWebActionType.KeyHitByChar || webInstruction.ActionType == PlayableScriptWebActionType.KeyHitByCharCodes)
                {
                    // Only key-hit fallbacks let the AI's action type rewrite the instruction
                    // later. Click and EnterValue fallbacks keep their recorded action type.
                    shouldSetActionTypeForFallback |= true;
                }
                instructionText = webInstruction.DisplayText;
                // Each variable fills its {Name} placeholder in the display text, and fieldName or
                // labelName also provides the fallback search word, with the last match winning.
                // For example, "Click {fieldName}" with fieldName = "Email" becomes "Click Email",
                // and the fallback word becomes "Email".
                foreach (var variable in webInstruction.Variables)
                {
                    if (variable.Name == "fieldName" || variable.Name == "labelName")
                    {
                        wordFromFallbackInstruction = variable.Value;
                        logger.Info(LogCyvovelContext.Execute, "Word to minimize HTML arround (based on  Instruction fieldName variable): " + wordFromFallbackInstruction);
                    }
                    if (variable.Value != null)
                    {
                        instructionText = instructionText.Replace("{" + variable.Name + "}", variable.Value.ToString());
                    }
                }
            }
            // Keeps the pre-AI text so that later comparisons can tell whether the AI or the
            // keyword rewrites changed it.
            var origText = instructionText;
            string content;

            AiRequestType askType;
            // With a rule, the rule text is added in its own block and a different request type is
            // used. The reply is then also expected to carry containerTag.
            if (rule != null)
            {
                askType = AiRequestType.AIPromptWithImageAndRule;
                content = $"Input:\r\n<<<Sentence\r\n{instructionText}\r\nSentence>>>\r\n\r\n<<<Rule\r\n{rule}\r\nRule>>>";
            }
            else
            {
                askType = AiRequestType.AIPromptWithImage;
                content = $"Input:\r\n<<<Sentence\r\n" + instructionText + $"\r\nSentence>>>";
            }

            var messageContents = new List<AiMessageContent> { AiMessageContent.Text(content), AiMessageContent.Screenshot(screenshot) };

            try
            {
                var improvedSentence = string.Empty;
                var improvedSentenceProposal = string.Empty;
                var wordForElement = string.Empty;
                actionType = string.Empty;
                var runCloseFeatureName = "instruction-improvement";

                AiResponse aiResultScreenshot = await aiPromptService.AskWithPromptAsync(askType, messageContents, "Generate XPath selector", token, [runCloseFeatureName, rule != null ? "with-rule" : "no-rule"]);

                // With no reply, wordForElement stays empty. The word can then only come from
                // fieldName or labelName, or the method stops with "Element name is not found in
                // the sentence."
                if (aiResultScreenshot == null || aiResultScreenshot.Response == null)
                {
                    improvedSentence = webInstruction.DisplayText;
                }
                else
                {
                    preProcessData.AiRawResponse = aiResultScreenshot.Response;
                    // A reply that is not JSON, or has no improvedSentence key, throws here. The
                    // outer catch handles it and returns a stop with an AI error.
                    var jObj = JObject.Parse(aiResultScreenshot.Response);
                    improvedSentenceProposal = jObj["improvedSentence"].ToString();
                }
                if (aiResultScreenshot != null && aiResultScreenshot.Response != null)
                {
                    try
                    {
                        // A proposal is accepted only if it is non-empty and not a refusal phrase
                        // ("nothing to improve", "no visible text", "not sure i can improve"). It
                        // must also differ from the original text, ignoring case.
                        var addImprovedSentence = improvedSentenceProposal != "" && !improvedSentenceProposal.ToLower().StartsWith("nothing to improve") && !improvedSentenceProposal.Contains("no visible text") && !improvedSentenceProposal.ToLower().StartsWith("not sure i can improve") && origText.ToLower() != improvedSentenceProposal.ToLower();
                        var aiResponseWithImproved = JObject.Parse(aiResultScreenshot.Response);
                        if (addImprovedSentence)
                        {
                            improvedSentence = improvedSentenceProposal;
                        }
                        // wordForElement and actionType are required keys, and containerTag is
                        // required only with a rule. A missing key throws and reaches the inner
                        // catch, which stops pre-processing.
                        wordForElement = aiResponseWithImproved["wordForElement"].ToString();
                        actionType = aiResponseWithImproved["actionType"].ToString();
                        if (rule != null)
                        {
                            containerTag = aiResponseWithImproved["containerTag"].ToString();
                        }
                        logger.Info(LogCyvovelContext.Execute, "type name from AI is: " + actionType);
                        if (improvedSentence != "" && !improvedSentence.ToLower().StartsWith("nothing to improve") && !wordForElement.Contains("no visible text") && !improvedSentence.ToLower().StartsWith("not sure i can improve") && origText.ToLower() != improvedSentence.ToLower())
                        {
                            logger.Info(LogCyvovelContext.Execute, "Improved prompt (based on screenshot and instruction's text): " + improvedSentence);
                        }
                        logger.Info(LogCyvovelContext.Execute, "Word to minimize HTML arround (based on screenshot and instruction's text): " + wordForElement);
                        if (addImprovedSentence && origText.ToLower() != improvedSentence.ToLower())
                            logger.Info(LogCyvovelContext.Execute, $"Improved prompt based on screenshot, length: {aiResultScreenshot?.Response?.Length ?? 0} characters");
                    }
                    catch (Exception e)
                    {
                        logger.Error(e, LogCyvovelContext.Execute, "Error when trying to improve prompt , get action, get word, invalid AI respone");
                        domBasedResponse.Error = "Failed to get a valid response from the Ai";
                        preProcessData.DomBasedResponse = domBasedResponse;
                        preProcessData.ReturnDomBasedRequestAndStop = true;
                        return preProcessData;
                    }
                }
                else if (webInstruction.ActionType == PlayableScriptWebActionType.EnterValue && webInstruction.DisplayText.ToLower().StartsWith("enter") || AIPromptOrInstructionFallback == "AIPrompt" && webInstruction.DisplayText.ToLower().StartsWith("enter"))
                {
                    actionType = $"Enter value: {webInstruction.DomElementText}";
                }
                else if (webInstruction.ActionType == PlayableScriptWebActionType.KeyHitByChar || webInstruction.ActionType == PlayableScriptWebActionType.KeyHitByCharCodes || webInstruction.ActionType == PlayableScriptWebActionType.KeyHit || webInstruction.DisplayText.ToLower().StartsWith("press"))
                {
                    actionType = $"Hit Key: {webInstruction.SendKeys}";
                }
                else if (webInstruction.ActionType == PlayableScriptWebActionType.SelectCombo || webInstruction.DisplayText.ToLower().StartsWith("select"))
                {
                    actionType = "Select";
                }
                else
                {
                    actionType = "Click";
                }
                // The improved sentence replaces the instruction text only when it passes the same
                // refusal and equality filters used for the log above.
                if (improvedSentence != "" && !improvedSentence.ToLower().StartsWith("nothing to improve") && !wordForElement.Contains("no visible text") && !improvedSentence.ToLower().StartsWith("not sure i can improve") && origText.ToLower() != improvedSentence.ToLower())
                {
                    instructionText = improvedSentence;
                }
                // The word comes first from the AI's wordForElement, then from the instruction's
                // fieldName or labelName. When neither is usable, pre-processing stops with an
                // error.
                if (!string.IsNullOrEmpty(wordForElement) && !wordForElement.Contains("no visible text") && !improvedSentence.ToLower().StartsWith("not sure i can improve") && wordForElement.ToLower() != "not found" && origText.ToLower() != improvedSentence.ToLower())
                {
                    word = wordForElement;
                    logger.Info(LogCyvovelContext.Execute, "Field name from AI with screenshot is (by AI): " + word);
                }
                else if (wordFromFallbackInstruction != "")
                {
                    word = wordFromFallbackInstruction;
                    logger.Info(LogCyvovelContext.Execute, "Setting word to be based on the fieldName attribute: " + word);
                }
                else
                {
                    domBasedResponse.Error = "Element name is not found in the sentence.";
                    preProcessData.DomBasedResponse = domBasedResponse;
                    preProcessData.ReturnDomBasedRequestAndStop = true;
                    return preProcessData;
                }
            }
            catch (Exception e)
            {
                logger.Error(e, LogCyvovelContext.Execute, "General Error when trying improve sentence, get word, get actionType");
                domBasedResponse.Error = "Failed to get a valid response from the Ai";
                preProcessData.DomBasedResponse = domBasedResponse;
                preProcessData.ReturnDomBasedRequestAndStop = true;
                return preProcessData;
            }
            // Leading "select" or "choose" becomes "Click", keeping the rest; for example, "Select
            // Country list" becomes "Click Country list".
            if (instructionText.StartsWith("select", StringComparison.OrdinalIgnoreCase))
            {
                instructionText = "Click" + instructionText.Substring("select".Length);
            }
            if (instructionText.StartsWith("choose", StringComparison.OrdinalIgnoreCase))
            {
                instructionText = "Click" + instructionText.Substring("choose".Length);
            }

            //Special case: converting words from list to either list or dropdown to allow matches for some reason where only list or only dropdown is used in the site but the instruction describes it differently
            if (instructionText.Contains("list", StringComparison.OrdinalIgnoreCase) && !instructionText.Contains("list or dropdown", StringComparison.OrdinalIgnoreCase))
            {
                // Regex.Replace changes every case-insensitive occurrence, including ones inside
                // longer words; "Click Country list" becomes "Click Country list or dropdown".
                instructionText = System.Text.RegularExpressions.Regex.Replace(instructionText, "list", "list or dropdown", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }

            //Special case: converting words from dropdown to either list or dropdown to allow matches for some reason where only list or only dropdown is used in the site but the instruction describes it differently
            if (instructionText.Contains("dropdown", StringComparison.OrdinalIgnoreCase) && !instructionText.Contains("list or dropdown", StringComparison.OrdinalIgnoreCase))
            {
                // After the list rewrite, the text already contains "list or dropdown", so a
                // sentence with both words gets only the first rewrite.
                instructionText = System.Text.RegularExpressions.Regex.Replace(instructionText, "dropdown", "list or dropdown", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }


            // The comparison is ordinal and case-sensitive, so ImprovedPrompt is set when any AI
            // or keyword rewrite changed the text.
            if (!origText.Equals(instructionText))
            {
                logger.Info(LogCyvovelContext.Execute, "Improved prompt after some adjustmets (non UI): " + instructionText);
                domBasedResponse.ImprovedPrompt = instructionText;
            }
            // A word starting with "not found" triggers a second AI request that has only the
            // final sentence and no screenshot. A null Response from it leaves the word empty.
            if (word.ToLower().StartsWith("not found"))
            {
                logger.Info(LogCyvovelContext.Execute, "Try get word from sentence since word from screenshot not found");
                var featureGetWordFromSentence = "ZallanoWebPlayImmidiateXpathFallback";
                AiResponse aiResultNoScreenshot = await aiPromptService.AskWithPromptAsync(
                    AiRequestType.AIPrompt,
                    instructionText,
                    "AI Prompt",
                    token,
                    [featureGetWordFromSentence],
                    0);

                word = aiResultNoScreenshot.Response ?? "";
                logger.Info(LogCyvovelContext.Execute, "Field name from AI without screenshot is: " + word);
            }
            // For AI prompts and key-hit fallbacks, the AI's action type rewrites the caller's
            // instruction object itself. Click and Select map to Click. Enter value and Hit Key
            // set the text to type or the keys to send. OpenURL turns the instruction into a
            // navigation whose URL is the search word.
            if ((AIPromptOrInstructionFallback == "AIPrompt" | shouldSetActionTypeForFallback ))
            {
                if (actionType.Equals("Click") || actionType.Equals("Select"))
                {
                    logger.Info(LogCyvovelContext.Execute, "Setting instruction Action Type to Click ");
                    webInstruction.ActionType = PlayableScriptWebActionType.Click;
                    domBasedResponse.ActionType = "Click";
                }
                else if (actionType.Contains("Enter value:", StringComparison.OrdinalIgnoreCase))
                {

                    logger.Info(LogCyvovelContext.Execute, "Setting instruction Action Type to EnterValue");

                    string substringToRemove = "Enter value:";
                    // The text after the label is the value to type; for example, "Enter value:
                    // John" gives "John".
                    string resultText = actionType.Substring(substringToRemove.Length).Trim();
                    webInstruction.ActionType = PlayableScriptWebActionType.EnterValue;
                    webInstruction.DomElementText = resultText;
                    domBasedResponse.ActionType = "EnterValue";
                }
                else if (actionType.Contains("Hit Key:"))
                {
                    // A key hit needs no element, so pre-processing stops here and the
                    // DomBasedResponse carries the KeyHitNoElement action.
                    logger.Info(LogCyvovelContext.Execute, "Setting instruction Action Type to Hit Key (no element)");
                    string substringToRemove = "Hit Key:";
                    string resultText = actionType.Substring(substringToRemove.Length).Trim();
                    webInstruction.ActionType = PlayableScriptWebActionType.KeyHit;
                    webInstruction.SendKeys = resultText;
                    domBasedResponse.ActionType = "KeyHitNoElement";
                    preProcessData.DomBasedResponse = domBasedResponse;
                    preProcessData.ReturnDomBasedRequestAndStop = true;
                    return preProcessData;
                }
                else if (actionType.Contains("OpenURL", StringComparison.OrdinalIgnoreCase))
                {
                    // This check is case-sensitive, unlike the OpenURL check above it.
                    if (actionType.Contains("NewTab"))
                        webInstruction.IsOpenInNewTab = true;
                    logger.Info(LogCyvovelContext.Execute, "Setting instruction Action Type to OpenTab");
                    webInstruction.ActionType = PlayableScriptWebActionType.NavigateURL;
                    webInstruction.WebNavigation = true;
                    // In this case the search word from the AI is taken as the navigation target,
                    // and pre-processing stops because no element search is needed.
                    webInstruction.NavigationUrl = word;
                    domBasedResponse.ActionType = "OpenUrl";
                    preProcessData.DomBasedResponse = domBasedResponse;
                    preProcessData.ReturnDomBasedRequestAndStop = true;
                    return preProcessData;
                }
                else
                {
                    logger.Error(LogCyvovelContext.Execute, "Error: Action Type was not concluded by AI");
                    // An unrecognised action type falls back to Click. Unlike the other branches,
                    // it leaves domBasedResponse.ActionType unset.
                    webInstruction.ActionType = PlayableScriptWebActionType.Click;
                }
            }
        }
        else
        {
            logger.Info(LogCyvovelContext.Execute, "AI: PlayableScriptInstructionSubType is not EXECUTE_DOM.");
            // Without SelectedValue there is no word to search around, so the method stops with an
            // error. On success, actionType and containerTag stay empty for these instructions.
            if (webInstruction.SelectedValue == null || webInstruction.SelectedValue == "")
            {
                logger.Info(LogCyvovelContext.Execute, "AI: Action type is not found in the sentence.");
                domBasedResponse.Error = "Action type is not found in the sentence";
                preProcessData.DomBasedResponse = domBasedResponse;
                preProcessData.ReturnDomBasedRequestAndStop = true;
                return preProcessData;
            }
            word = webInstruction.SelectedValue;
            logger.Info(LogCyvovelContext.Execute, "Word to minimize HTML arround (based on selectedValue only):" + word);
        }
        preProcessData.ActionType = actionType;
        preProcessData.InstructionText = instructionText;
        // The word is passed through TrimLabelMarkers before it is stored.
        preProcessData.Word = TrimLabelMarkers(word);
        preProcessData.DomBasedResponse = domBasedResponse;
        // False marks the only path that hands back a complete set of inputs instead of stopping
        // early.
        preProcessData.ReturnDomBasedRequestAndStop = false;
        preProcessData.ContainerTag = containerTag;
        return preProcessData;
    }
}
