/*
 * Prepares a failed or AI-prompt web instruction for AI-based element location during playback,
 * then asks an AI service for an XPath, for a coordinate answer, or for a value to capture.
 * PreProcessInstructionForXpathDuringPlayback chooses the word that HTML minimization centres on
 * and normalizes the instruction sentence. It can also rewrite the action type of the instruction
 * passed in, and it returns a PreProcessData whose ReturnDomBasedRequestAndStop flag tells a
 * caller to return the DomBasedResponse at once. GetInstructionImmidiateXpathWithAI runs
 * PreProcessInstruction, builds minimized HTML and sends sentence, HTML and screenshot to the AI,
 * wrapping a non-empty answer in healed selector info. The two remaining methods each make one
 * screenshot-based AI request; all four share the aiPromptService and logger fields.
 */
using CyvovelAI.Interfaces;
using CyvovelAI.Models;
using CyvovelAI.Models.DomBasedRequests;
using TelraVan.Interfaces;
using TelraVan.Player.PlayableScript;
using TelraVan.WebRecorder.Model;
using PlayerLogic.Interfaces.WebPlayer;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Cyvovel.Infra.Log;
using TelraVan;
using TelraVan.Player;

namespace PlayerLogic.WebPlayer
{

    public partial class WebInstructionAIPlayer :InstructionAIPlayer
    {
        /// <summary>
        /// Builds the PreProcessData for one instruction in several passes. It first picks the word
        /// from instruction variables, then falls back to an AI keyword request with the
        /// screenshot, then to a text-only AI request. Along the way it rewrites the sentence's
        /// select/choose/list/dropdown wording and, for AI prompts and some fallbacks, sets the
        /// instruction's action type. Every early return sets ReturnDomBasedRequestAndStop to true;
        /// only the final return sets it to false and fills Word, ActionType and InstructionText.
        /// </summary>
        private async Task<PreProcessData> PreProcessInstructionForXpathDuringPlayback(PlayableScriptWebInstruction webInstruction, string screenshot, IWebAutomationIntegrator webAutomationIntegrator, CancellationToken token, WebRecorder.Common.Context.RuleObject rule, InstructionConfiguration instructionConfiguration = null)
        {
            clearAILastInstructionLog();
            PreProcessData preProcessData = new PreProcessData();

            // The screenshot is written as screenshot.jpg under logFolderPath, replacing any
            // earlier file of that name. Only the JPEG data-URL prefix is stripped, so any other
            // prefix stays in the string handed to the base64 decoder.
            string screenshotFilePath = Path.Combine(logFolderPath, "screenshot.jpg");
            File.WriteAllBytes(screenshotFilePath, Convert.FromBase64String(screenshot.Replace("data:image/jpeg;base64,", "")));
            // instructionText starts as the display text and is reassigned in both branches of the
            // fallback block below.
            string instructionText = webInstruction.DisplayText;
            DomBasedResponse domBasedResponse = new DomBasedResponse();
            // actionType is assigned only when the first keyword request returns no response text;
            // in every other path it stays empty into the action-type rewrite further down.
            string actionType = "";
            string containerTag = "";
            string theWord = "";
            string AIPromptOrInstructionFallback = "";
            // Set only for GO_TO_URL, HIT_ENTER and KEY_HIT fallbacks, so that the action-type
            // rewrite also runs for them and not only for AI prompts.
            bool shouldSetActionTypeForFallback = false;
            {
                // Based on parameters pass AI the rest of the data
                if (webInstruction.ActionType == PlayableScriptWebActionType.LEFT_CLICK && webInstruction.DisplayText.ToLower().StartsWith("enter"))
                {
                    // This changes the caller's instruction object, not a local copy. Both types
                    // are in the fallback list, so the branch taken does not change, but later
                    // checks that exclude or test SEND_KEYS now see the new type.
                    webInstruction.ActionType = PlayableScriptWebActionType.SEND_KEYS;
                }

                // This is a Fallback Action
                if (webInstruction.SubType == PlayableScriptInstructionSubType.AI_PROMT ||
                    webInstruction.ActionType == PlayableScriptWebActionType.SEND_KEYS ||
                    webInstruction.ActionType == PlayableScriptWebActionType.GO_TO_URL ||
                    webInstruction.ActionType == PlayableScriptWebActionType.HIT_ENTER ||
                    webInstruction.ActionType == PlayableScriptWebActionType.KEY_HIT ||
                    webInstruction.ActionType == PlayableScriptWebActionType.LEFT_CLICK)
                {
                    // The AI_PROMT subtype wins over the action type, so an AI prompt with a
                    // LEFT_CLICK type still takes this branch.
                    if (webInstruction.SubType == PlayableScriptInstructionSubType.AI_PROMT)
                    {
                        AIPromptOrInstructionFallback = "AIPrompt";
                        logger.Info(LogCyvovelContext.Player, $"It's AI Prompt.");
                        // For AI prompts the sentence is the Query variable, or an empty string
                        // when no such variable exists. theWord stays empty here, so an AI prompt
                        // always reaches the keyword request below.
                        instructionText = webInstruction.Variables.Find(v => v.Name == "Query")?.Value ?? "";
                    }
                    else
                    {
                        AIPromptOrInstructionFallback = "InstructionFallback";
                        logger.Info(LogCyvovelContext.Player, $"It's Fallback.");
                        if (webInstruction.ActionType == PlayableScriptWebActionType.GO_TO_URL ||
                           webInstruction.ActionType == PlayableScriptWebActionType.HIT_ENTER ||
                           webInstruction.ActionType == PlayableScriptWebActionType.KEY_HIT)
                        {
                            shouldSetActionTypeForFallback = true;
                        }
                        // Fallbacks work from the recorded display text; placeholders in it are
                        // filled in further down, and only when recorded DOM data exists.
                        instructionText = webInstruction.DisplayText;

                        bool isPressOrClickingAction = false;
                        // The prefix test ignores case, so "Click OK" and "PRESS Enter" both count
                        // as press or click actions.
                        if (webInstruction.DisplayText.ToLowerInvariant().StartsWith("click") ||
                            webInstruction.DisplayText.ToLowerInvariant().StartsWith("press"))
                        {
                            isPressOrClickingAction = true;
                        }

                        // Variable-based word selection and placeholder substitution need a
                        // recording tab id other than zero and recorded element HTML other than
                        // "<>". Otherwise the sentence keeps its raw placeholders and the word
                        // stays empty.
                        if (webInstruction.RecordingTabId != 0 && webInstruction.DomElementHtml != "<>")
                        {
                            if (!isPressOrClickingAction) // We don't need fieldName or labelName when the instruction is pressing or clicking
                            {
                                // fieldName is preferred over labelName. A variable that is
                                // present but has a null value leaves theWord null, which the
                                // emptiness check below treats like an empty word.
                                var fieldName = webInstruction.Variables.FirstOrDefault(v => v.Name == "fieldName");
                                if (fieldName != null)
                                {
                                    theWord = fieldName.Value;
                                }
                                else
                                {
                                    var labelName2 = webInstruction.Variables.FirstOrDefault(v => v.Name == "labelName");
                                    if (labelName2 != null)
                                    {
                                        theWord = labelName2.Value;
                                    }
                                }
                            }
                            // Each pass can do two things. selectedValue becomes the word only if
                            // nothing was found yet and the action is not SEND_KEYS. Every
                            // variable with a value also fills its "{Name}" placeholder; for
                            // example "Enter {fieldName}" with fieldName = "Email" becomes "Enter
                            // Email".
                            foreach (PlayableScriptVariable variable in webInstruction.Variables)
                            {
                                if (theWord == "" && variable.Name == "selectedValue" && webInstruction.ActionType != PlayableScriptWebActionType.SEND_KEYS)
                                {
                                    theWord = variable.Value;
                                    logger.Info(LogCyvovelContext.Player, $"Word to minimize HTML arround (based on  Instruction fieldName variable): {theWord}");
                                }

                                if (variable.Value != null)
                                {
                                    instructionText = instructionText.Replace($"{{{variable.Name}}}", variable.Value.ToString());
                                }
                            }
                            // Case we are Pressing or Clicking, we need to extract the fieldName from the instructionText and find it on the screenshot, so we can DOM MinimizeQuery on that area of screenshot
                            if (isPressOrClickingAction)
                            {
                                // For click and press actions fieldName is read after the loop, so
                                // it overrides a selectedValue that the loop may have chosen.
                                var fieldName = webInstruction.Variables.FirstOrDefault(v => v.Name == "fieldName");
                                if (fieldName != null)
                                {
                                    theWord = fieldName.Value;
                                }
                            }
                        }
                    }

                    // With no word yet, the AI is asked to pick one from the sentence and the
                    // screenshot. AI prompts and fallbacks without recorded DOM data always reach
                    // this point.
                    if (theWord == null || theWord == "")
                    {
                        // Maintain instructionText before replacements, to be given to AI with screenshot, which better identify what element we are trying to click.
                        string userPrompt = $"Input:\r\n" + $"<<<Sentence\r\n{instructionText}\r\nSentence>>>";
                        // The content list holds the sentence first and the screenshot second.
                        List<AiMessageContent> content = new() { AiMessageContent.Text(userPrompt), AiMessageContent.Screenshot(screenshot) };

                        try
                        {
                            // Tagged as keyword extraction; a null response or null response text
                            // skips parsing and derives the action type from the instruction
                            // instead.
                            AiResponse? aiResponse = await aiPromptService.AskWithPromptAsync(
                                AiRequestType.KeywordExtraction,
                                content,
                                "Generate XPath selector",
                                token,
                                ["keyword-extraction"]);

                            if (aiResponse != null && aiResponse.Response != null)
                            {
                                try
                                {
                                    var responseLogic2 = JObject.Parse(aiResponse.Response);
                                    // The answer is expected to be JSON with success, wordFound
                                    // and explanation fields. Invalid JSON or a missing success or
                                    // wordFound field throws here; the catch below turns that into
                                    // a stop with an AI error.
                                    if (string.Equals(responseLogic2["success"].ToString(), "true", StringComparison.OrdinalIgnoreCase))
                                    {
                                        theWord = responseLogic2["wordFound"].ToString();
                                        logger.Info(LogCyvovelContext.Player, $"Word to minimize HTML arround (based on screenshot and instruction's text): {theWord}");
                                        logger.Info(LogCyvovelContext.Player, $"Explanation for the word: {responseLogic2["explanation"]?.ToString()}");
                                    }
                                    else
                                    {
                                        // When the AI reports no success, the method waits 300 ms,
                                        // takes a fresh screenshot and asks once more with a retry
                                        // tag. If the retry also fails, theWord keeps its current
                                        // value.
                                        await Task.Delay(300);
                                        var screenShot2 = await webAutomationIntegrator.GetScreenshot(token);
                                        content = new() { AiMessageContent.Text(userPrompt), AiMessageContent.Screenshot(screenShot2) };
                                        aiResponse = await aiPromptService.AskWithPromptAsync(
                                        AiRequestType.KeywordExtraction,
                                        content,
                                        "Generate XPath selector",
                                        token,
                                        ["keyword-extraction", "retry"]);

                                        if (aiResponse != null && aiResponse.Response != null)
                                        {
                                            try
                                            {
                                                var retryJObject = JObject.Parse(aiResponse.Response);
                                                // Same JSON contract as the first attempt; a failure
                                                // here is only logged and the word stays unset.
                                                if (string.Equals(retryJObject["success"].ToString(), "true", StringComparison.OrdinalIgnoreCase))
                                                {
                                                    theWord = retryJObject["wordFound"].ToString();
                                                    logger.Info(LogCyvovelContext.Player, $"Word to minimize HTML arround (based on screenshot and instruction's text): {theWord}");
                                                    logger.Info(LogCyvovelContext.Player, $"Explanation for the word: {retryJObject["explanation"]?.ToString()}");
                                                }
                                                else
                                                {
                                                    logger.Info(LogCyvovelContext.Player, $"Could not find the word: {retryJObject["explanation"]?.ToString()}");
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                logger.Error(ex, LogCyvovelContext.Player, $"Error when trying to improve prompt , get action, get word, invalid AI respone");
                                                // A retry answer that cannot be read stops
                                                // processing and reports that the AI gave no valid
                                                // response.
                                                domBasedResponse.Error = "Failed to get a valid response from the Ai";
                                                preProcessData.DomBasedResponse = domBasedResponse;
                                                preProcessData.ReturnDomBasedRequestAndStop = true;
                                                return preProcessData;
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    logger.Error(ex, LogCyvovelContext.Player, $"Error when trying to improve prompt , get action, get word, invalid AI respone");
                                    domBasedResponse.Error = "Failed to get a valid response from the Ai";
                                    preProcessData.DomBasedResponse = domBasedResponse;
                                    preProcessData.ReturnDomBasedRequestAndStop = true;
                                    return preProcessData;
                                }
                            }
                            else
                            {
                                // Reached only when the first keyword request produced no response
                                // text. && binds tighter than ||, so either a SEND_KEYS or an AI
                                // prompt whose display text starts with "enter" yields "Enter
                                // value: " followed by the recorded element text.
                                if ((webInstruction.ActionType == PlayableScriptWebActionType.SEND_KEYS &&
                                    webInstruction.DisplayText.ToLower().StartsWith("enter")) ||
                                    AIPromptOrInstructionFallback == "AIPrompt" && webInstruction.DisplayText.ToLower().StartsWith("enter"))
                                {
                                    actionType = $"Enter value: {webInstruction.DomElementText}";
                                }
                                else if (webInstruction.ActionType == PlayableScriptWebActionType.GO_TO_URL ||
                                    webInstruction.ActionType == PlayableScriptWebActionType.KEY_HIT ||
                                    webInstruction.ActionType == PlayableScriptWebActionType.HIT_ENTER ||
                                    webInstruction.DisplayText.ToLower().StartsWith("press"))
                                {
                                    // Navigation and key actions, or text starting with "press",
                                    // give "Hit Key: " plus the instruction's SendKeys. For
                                    // example SendKeys "Enter" gives "Hit Key: Enter".
                                    actionType = $"Hit Key: {webInstruction.SendKeys}";
                                }
                                else if (webInstruction.ActionType == PlayableScriptWebActionType.SELECT_DROPDOWN ||
                                    webInstruction.DisplayText.ToLower().StartsWith("select"))
                                {
                                    // Dropdown selections are named "Select", and everything else
                                    // is "Click". The rewrite block below maps both of these to a
                                    // left click.
                                    actionType = "Select";
                                }
                                else
                                {
                                    actionType = "Click";
                                }
                            }

                            // This is the actual purpose of this IF
                            if (theWord != "")
                            {
                                theWord = theWord;
                                logger.Info(LogCyvovelContext.Player, $"Setting word to be based on the fieldName attribute: {theWord}");
                            }
                            else if (theWord.ToLower() != "not found")
                            {
                                theWord = theWord ?? "";
                                logger.Info(LogCyvovelContext.Player, $"Field name from AI with screenshot is: {theWord}");
                            }
                            else
                            {
                                domBasedResponse.Error = "Element name is not found in the sentence.";
                                preProcessData.DomBasedResponse = domBasedResponse;
                                preProcessData.ReturnDomBasedRequestAndStop = true;
                                return preProcessData;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Unlike the parse failures above, this path stops without setting an
                            // Error on the returned response.
                            logger.Error(ex, LogCyvovelContext.Player, $"General Error when trying improve sentence, get word, get actionType");
                            preProcessData.DomBasedResponse = domBasedResponse;
                            preProcessData.ReturnDomBasedRequestAndStop = true;
                            return preProcessData;
                        }
                    }

                    // "Select Country from list" becomes "Click Country from list" here. The list
                    // step below then turns it into "Click Country from list or dropdown", and the
                    // dropdown step is skipped because the phrase is already present.
                    if (instructionText.StartsWith("select", StringComparison.OrdinalIgnoreCase))
                    {
                        // Replace "select" with "click"
                        instructionText = "Click" + instructionText.Substring("select".Length);
                    }

                    if (instructionText.StartsWith("choose", StringComparison.OrdinalIgnoreCase))
                    {
                        // Replace "choose" with "click"
                        instructionText = "Click" + instructionText.Substring("choose".Length);
                    }

                    // Regex.Replace changes every case-insensitive match of "list", including
                    // matches inside longer words, and always inserts the lowercase phrase.
                    if (instructionText.Contains("list", StringComparison.OrdinalIgnoreCase) &&
                        !instructionText.Contains("list or dropdown", StringComparison.OrdinalIgnoreCase))
                    {
                        // Replace standalone "list" with "list or dropdown"
                        instructionText = Regex.Replace(instructionText, "list", "list or dropdown", RegexOptions.IgnoreCase);
                    }

                    if (instructionText.Contains("dropdown", StringComparison.OrdinalIgnoreCase) &&
                        !instructionText.Contains("list or dropdown", StringComparison.OrdinalIgnoreCase))
                    {
                        // Replace "dropdown" with "list or dropdown"
                        instructionText = Regex.Replace(instructionText, "dropdown", "list or dropdown", RegexOptions.IgnoreCase);
                    }

                    // A last attempt from the sentence alone is made when the word is still empty
                    // or starts with "not found".
                    if (String.IsNullOrEmpty(theWord) || theWord.ToLower().StartsWith("not found"))
                    {
                        logger.Info(LogCyvovelContext.Player, $"Try get word from sentence since word from screenshot not found");
                        if (webInstruction.RecordingTabId != 0 && webInstruction.DomElementHtml != "<>")
                        {
                            // Apparently AI does need quotes to identify the exacte element...
                            // So we keep it with quotes
                            Regex.Replace(instructionText, "'([^']*)'", "$1");
                        }
                        // This request sits outside any try block, so an exception from it
                        // propagates to the caller. Its response text, or an empty string when
                        // that is null, becomes the word as returned.
                        AiResponse aiResponse = await aiPromptService.AskWithPromptAsync(
                            AiRequestType.GetAction, 
                            instructionText, 
                            "Generate XPath selector",
                            token,
                            ["LocotaWebPlayAddXpathLocator"]);
                        theWord = aiResponse.Response ?? string.Empty;
                        logger.Info(LogCyvovelContext.Player, $"Field name from AI without screenshot is: {theWord}");
                    }

                    // Regardless of using AI or Instruction Fallback, we want to set current action type for WebActionExecutor
                    if (AIPromptOrInstructionFallback == "AIPrompt" || shouldSetActionTypeForFallback)
                    {
                        if (actionType.Equals("Click") || actionType.Equals("Select"))
                        {
                            logger.Info(LogCyvovelContext.Player, $"Setting instruction Action Type to Click ");
                            // "Click" and "Select" both become a left click on the element found
                            // later; the response reports "Click".
                            webInstruction.ActionType = PlayableScriptWebActionType.LEFT_CLICK;
                            domBasedResponse.ActionType = "Click";
                        }
                        else if (actionType.Contains("Enter value:", StringComparison.OrdinalIgnoreCase) == true)
                        {
                            logger.Info(LogCyvovelContext.Player, $"Setting instruction Action Type to EnterValue");
                            string textToRemove = "Enter value:";
                            // The value follows the fixed prefix written earlier; "Enter value:
                            // john" gives "john", which becomes the text to type.
                            string theWord2 = actionType.Substring(textToRemove.Length).Trim();
                            webInstruction.ActionType = PlayableScriptWebActionType.SEND_KEYS;
                            webInstruction.DomElementText = theWord2;
                            domBasedResponse.ActionType = "EnterValue";
                        }
                        else if (actionType.Contains("Hit Key:"))
                        {
                            logger.Info(LogCyvovelContext.Player, $"Setting instruction Action Type to Hit Key (no element)");
                            string textToRemove = "Hit Key:";
                            string theKeyToHit = actionType.Substring(textToRemove.Length).Trim();
                            webInstruction.ActionType = PlayableScriptWebActionType.KEY_HIT;
                            webInstruction.SendKeys = theKeyToHit;
                            domBasedResponse.ActionType = "KeyHitNoElement";
                            preProcessData.DomBasedResponse = domBasedResponse;
                            preProcessData.ReturnDomBasedRequestAndStop = true;
                            return preProcessData;
                        }
                        else if (actionType.Contains("OpenURL", StringComparison.OrdinalIgnoreCase))
                        {
                            if (actionType.Contains("NewTab"))
                            {
                                webInstruction.IsOpenInNewTab = true;
                            }
                            logger.Info(LogCyvovelContext.Player, $"Setting instruction Action Type to OpenTab");
                            webInstruction.ActionType = PlayableScriptWebActionType.GO_TO_URL;
                            webInstruction.WebNavigation = true;
                            webInstruction.NavigationUrl = theWord;
                            domBasedResponse.ActionType = "OpenUrl";
                            preProcessData.DomBasedResponse = domBasedResponse;
                            preProcessData.ReturnDomBasedRequestAndStop = true;
                            return preProcessData;
                        }
                        else
                        {
                            logger.Error(LogCyvovelContext.Player, $"Error: Action Type was not concluded by AI");
                            // Without a recognized action type the instruction is treated as a
                            // left click, and the response's ActionType is left unset.
                            webInstruction.ActionType = PlayableScriptWebActionType.LEFT_CLICK;
                        }
                    }

                } // End of Fallback subtype.
                else // This is not a Fallback Action
                {
                    logger.Info(LogCyvovelContext.Player, $"AI: PlayableScriptInstructionSubType is not EXECUTE_DOM.");
                    // Instructions outside the fallback list must carry a selected value, which
                    // then serves directly as the word. An empty or null value stops processing
                    // with an error.
                    if (webInstruction.SelectedValue == null || webInstruction.SelectedValue == "")
                    {
                        logger.Info(LogCyvovelContext.Player, "AI: Action type is not found in the sentence.");
                        domBasedResponse.Error = "Action type is not found in the sentence";
                        preProcessData.DomBasedResponse = domBasedResponse;
                        preProcessData.ReturnDomBasedRequestAndStop = true;
                        return preProcessData;
                    }
                    theWord = webInstruction.SelectedValue;
                    logger.Info(LogCyvovelContext.Player, $"Word to minimize HTML arround (based on selectedValue only):{theWord}");
                }



            }

            preProcessData.ActionType = actionType;
            preProcessData.InstructionText = instructionText;
            // The word passes through TrimLabelMarkers before it is stored; the action type and
            // sentence are stored as they are.
            preProcessData.Word = TrimLabelMarkers(theWord);
            preProcessData.DomBasedResponse = domBasedResponse;
            preProcessData.ReturnDomBasedRequestAndStop = false;
            preProcessData.ContainerTag = containerTag;
            return preProcessData;
        }

        /// <summary>
        /// Generates an XPath selector using AI based on the user's instruction and, optionally, a screenshot of the user's intended action on WebLocoteAuto (Is in use when the instruction fails).
        /// </summary>
        /// <param name="webInstruction">The user's instruction.</param>
        /// <param name="screenshot">A screenshot of the user's intention in WebLocoteAuto. Can be null.</param>
        /// <returns>The response holding the XPath or an error, the healed selector info when the AI answered, and the raw AI response.</returns>
        public async Task<(DomBasedResponse? domBasedResponse, IHealedWebSelectorInfo? healedSelectorInfo, string aiRawResponse)> GetInstructionImmidiateXpathWithAI(PlayableScriptWebInstruction webInstruction, string screenshot, CancellationToken token, InstructionConfiguration instructionConfiguration = null)
        {
            // The integrator is fetched once and used both for preprocessing and for building the
            // minimized HTML.
            IWebAutomationIntegrator webAutomationIntegrator = await webAutomationIntegratorsRepository.GetIntegrator(webInstruction, true, token);
            string aiRawResponse = null;
            // Preprocessing gets a null rule. When it asks to stop, its response is returned as it
            // is, with no healed selector info.
            PreProcessData preProcessData = await PreProcessInstruction(webInstruction, screenshot, webAutomationIntegrator, token, null, instructionConfiguration);
            // The preprocessing raw response is returned unless the XPath request below replaces
            // it.
            aiRawResponse = preProcessData.AiRawResponse;
            DomBasedResponse? domBasedResponse = preProcessData.DomBasedResponse;
            if (preProcessData.ReturnDomBasedRequestAndStop)
            {
                return (domBasedResponse, null, aiRawResponse);
            }

            string theWord = preProcessData.Word;
            string actionType = preProcessData.ActionType;
            string instructionText = preProcessData.InstructionText;
            // The chosen word is put on the response before any XPath work, so callers see it on
            // every later return path.
            domBasedResponse.Word = theWord;

            // The request object exists only to carry the word, sentence and action type into HTML
            // minimization. The prompt below reads tempRequest.Query after that call, while the
            // returned html becomes the healed selector's source HTML.
            AiGetDomXpathFallbackRequest tempRequest = new (theWord, false, webInstruction.AiSettings)
            {
                UserPrompt = instructionText,
                ActionType = actionType,
                FeatureName = "AI Prompt"
            };

            // containerTag stays null here; it goes both to minimization and to the healed
            // selector info.
            string containerTag = null;

            string? html = SetMinimizedHtmlForAi(tempRequest, containerTag, webAutomationIntegrator, true);
            // The AUT name is fetched before the html check, even when no HTML was produced.
            string? autName = await GetAutNameAsync(webInstruction, screenshot, token);

            if (html != null)
            {
                try
                {
                    // The prompt places the sentence block before the HTML block, and the
                    // screenshot follows as a second content item.
                    string userPrompt = $"Input:\r\n" +
                                        $"<<<Sentence\r\n{instructionText}\r\nSentence>>>\r\n\r\n" +
                                        $"<<<Htmls\r\n{tempRequest.Query}\r\nHtmls>>>";
                    List<AiMessageContent> content = new() { AiMessageContent.Text(userPrompt), AiMessageContent.Screenshot(screenshot) };
                    AiResponse aiResponse = await aiPromptService.AskWithPromptAsync(
                        AiRequestType.XpathGeneration, 
                        content, 
                        featureName: "AI Prompt",
                        token,
                        ["xpath-generation", "fallback"]);
                    aiRawResponse = aiResponse.Response;

                    if (!string.IsNullOrEmpty(aiResponse.Response))
                    {
                        // Healed selector info is built for any non-empty answer, including a "not
                        // found" answer. It records the raw answer, the source HTML and the input
                        // and output token counts.
                        IHealedWebSelectorInfo healedSelectorInfo = new HealedWebSelectorInfo(
                            aiResponse.Response,
                            selectorType: SelectorType.Xpath.ToString(),
                            sourceHtml: html,
                            elementContainerTag: containerTag,
                            autName,
                            aiResponse.TotalInputTokens,
                            aiResponse.TotalOutputTokens,
                            mustBeRunWith: MustBeRunWith.Window.ToString()
                            );

                        if (!aiResponse.Response.StartsWith("not found", StringComparison.OrdinalIgnoreCase))
                        {
                            // Backticks are trimmed from both ends, so "`//button[@id='ok']`"
                            // becomes "//button[@id='ok']". An answer made only of backticks ends
                            // up empty and is reported as an empty XPath.
                            string xpath = aiResponse.Response.Trim('`');

                            if (string.IsNullOrEmpty(xpath))
                            {
                                logger.Info(LogCyvovelContext.Player, $"Xpath from AI returned empty.");
                                domBasedResponse.Error = "xpath is empty";
                            }
                            else
                            {
                                logger.Info(LogCyvovelContext.Player, $"Xpath from AI: {xpath}");
                                domBasedResponse.Xpath = xpath;
                            }
                        }
                        else
                        {
                            logger.Info(LogCyvovelContext.Player, $"Xpath By AI Not Found");
                            domBasedResponse.Error = "Element not found by AI";
                            logger.Info(LogCyvovelContext.Player, $"AI response length: {aiResponse.Response?.Length ?? 0} characters");
                            // For a "not found" answer the healed info is still returned. It is
                            // marked as a failure created during fallback and carries the raw
                            // answer as its selector.
                            healedSelectorInfo.CreatedDuring = "fallback";
                            healedSelectorInfo.Selector = aiResponse.Response;
                            healedSelectorInfo.PlayStatus = PlayStatusType.Failure;
                        }

                        return (domBasedResponse, healedSelectorInfo, aiRawResponse);
                    }
                    else
                    {
                        // An empty answer gives an error and no healed info, unlike a "not found"
                        // answer.
                        logger.Info(LogCyvovelContext.Player, $"Xpath By AI Not Found");
                        domBasedResponse.Error = "Element not found by AI";
                        logger.Info(LogCyvovelContext.Player, $"AI response length: {aiResponse.Response?.Length ?? 0} characters");
                        return (domBasedResponse, null, aiRawResponse);
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, LogCyvovelContext.Player, $"Error executing AI request");
                    // After an exception the method falls through to the final return with no
                    // healed info and the error text "Exception".
                    domBasedResponse.Error = "Exception";
                }
            }
            else
            {
                // Without minimized HTML no XPath request is made.
                domBasedResponse.Error = "not found.";
            }
            return (domBasedResponse, null, aiRawResponse);
        }


        /// <summary>
        /// Generates a Coordinate text, and actionType using AI based on the user's instruction and, optionally, a screenshot of the user's intended action on WebLocoteAuto (Is in use when the instruction fails).
        /// Purpose: to be used as a fallback by WebLocoteAuto when xpath based execution fails.
        /// </summary>
        /// <param name="webInstruction">The user's instruction.</param>
        /// <param name="screenshot">A screenshot of the user's intention in WebLocoteAuto. Can be null.</param>
        /// <returns>A Coordinate text, and actionType using AI based on the user's instruction and, optionally, a screenshot of the user's intended action on WebLocoteAuto</returns>
        public async Task<string> GetInstructionCoordinatesByScreenshotWithAI(PlayableScriptWebInstruction webInstruction, string screenshot, CancellationToken token)
        {
            string instructionText = webInstruction.DisplayText;
            string response = string.Empty;

            // Without a screenshot no request is made and an empty string is returned.
            if (!string.IsNullOrEmpty(screenshot))
            {
                //Execute Ai to get actionType and Word
                try
                {
                    string userPrompt = $"Input:\r\n" +
                                        $"<<<Sentence\r\n{instructionText}\r\nSentence>>>";
                    List<AiMessageContent> content = new() { AiMessageContent.Text(userPrompt), AiMessageContent.Screenshot(screenshot) };
                    // The answer is returned as raw text, without parsing; reading an action type
                    // or coordinates from it is left to the caller.
                    AiResponse aiResponse = await aiPromptService.AskWithPromptAsync(
                        AiRequestType.BackendInitiated,
                        content,
                        featureName: "AI Prompt",
                        token,
                        ["backend-initiated"]);
                    response = aiResponse.Response;
                }
                catch (Exception ex)
                {
                    // Any failure is only logged, and the method then returns the empty string it
                    // started with.
                    logger.Error(ex, LogCyvovelContext.Player, $"Error executing AI request");
                }
            }
            return response;
        }

        /// <summary>
        /// Compares recording and playback screenshots to find a capture value when the original element text is missing.
        /// </summary>
        public async Task<string?> GetCaptureValueByComparingScreenshots(PlayableScriptWebInstruction webInstruction, string recordingScreenshot, string playbackScreenshot, CancellationToken token)
        {
            // Both screenshots must be non-empty; otherwise no request is made and the result is
            // null.
            if (!string.IsNullOrEmpty(recordingScreenshot) && !string.IsNullOrEmpty(playbackScreenshot))
            {
                try
                {
                    // The recording screenshot goes first and the playback screenshot second, with
                    // no text prompt.
                    List<AiMessageContent> content = new()
                    {
                        AiMessageContent.Screenshot(recordingScreenshot),
                        AiMessageContent.Screenshot(playbackScreenshot)
                    };

                    AiResponse aiResponse = await aiPromptService.AskWithPromptAsync(
                        AiRequestType.CaptureValueFromScreenshots,
                        content,
                        featureName: "Self healing",
                        token,
                        ["screenshot-comparison", "capture-value"]);

                    // The answer is expected to be JSON with status, reasoning and element_value
                    // fields.
                    if (!string.IsNullOrEmpty(aiResponse.Response))
                    {
                        var responseJson = Newtonsoft.Json.Linq.JObject.Parse(aiResponse.Response);
                        var status = responseJson["status"]?.ToString();

                        // The comparison is exact and case-sensitive. Any other status, or no
                        // status at all, falls through to returning element_value.
                        if (status == "FAILURE")
                        {
                            logger.Info(LogCyvovelContext.Player, $"Capture value not found by AI: {responseJson["reasoning"]}");
                            return null;
                        }

                        logger.Info(LogCyvovelContext.Player, $"Capture value from AI: {responseJson["element_value"]}");
                        // A missing element_value converts to null, so the caller gets null both
                        // for a failed search and for an absent value.
                        return (string?)responseJson["element_value"];
                    }
                    else
                    {
                        logger.Info(LogCyvovelContext.Player, "AI returned empty response for capture value");
                    }
                }
                catch (Exception ex)
                {
                    // JSON parse errors and request failures end here and give null.
                    logger.Error(ex, LogCyvovelContext.Player, $"Error executing AI request for capture with screenshot comparison");
                }
            }

            return null;
        }

    }
}
