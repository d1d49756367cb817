/*
 * Turns web instructions, screenshots and page HTML into AI prompts, and parses the replies into
 * click coordinates, rewritten sentences, target words, JavaScript code or XPath selectors. In the
 * XPath path, CreateXpathSelectorWithAIFromLocatorEditing takes a screenshot from the Chrome or
 * Edge integrator and hands it to CreateXpathSelectorWithAINotDuringRecording. That method
 * preprocesses the instruction and cuts the DOM down to candidate fragments. It has the AI pick
 * one when there are several, tags it and builds the selector from it. It can rewrite the
 * instruction's EmbeddedDocumentsList and switches the integrator's frame context. Most AI and
 * parsing errors are logged and turned into null, empty or fallback values.
 */
using HtmlAgilityPack;
using NLog;
using Newtonsoft.Json.Linq;
using Cyvovel.Infra.Log;
using CyvovelAI.Interfaces;
using CyvovelAI.Models;
using CyvovelAI.Models.DomBasedRequests;
using TelraVan;
using TelraVan.Interfaces;
using TelraVan.Player;
using TelraVan.Player.PlayableScript;
using TelraVan.WebRecorder.Model;
using PlayerLogic.Interfaces.WebPlayer;
using PlayerLogic.WebPlayer.WebSelectors;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WebRecorder.Common.Context;

namespace PlayerLogic.WebPlayer
{
    public partial class WebInstructionAIPlayer : InstructionAIPlayer
    {
        /// <summary>
        /// Returns one of three outcomes. A direct click point has NeedsHoverTrigger false and zero
        /// trigger coordinates. A hidden element gets X and Y of zero, the point to click first in
        /// TriggerX and TriggerY, and the flag true. Anything else gives null. For example, a reply
        /// of {"status":"OK","x":300,"y":210} yields (300, 210, 0, 0, false).
        /// </summary>
        public async Task<(int X, int Y, int TriggerX, int TriggerY, bool NeedsHoverTrigger)?> GetClickCoordinatesForConvertedPlayer2ByScreenshots(
            PlayableScriptWebInstruction webInstruction, string recordingScreenshot, string playbackScreenshot,
            CancellationToken token)
        {
            // The instruction's screenshot_reference variable goes into the prompt; when it is
            // absent, the prompt carries the word unknown instead.
            var screenshotReference = webInstruction.Variables?.FirstOrDefault(v => v.Name == "screenshot_reference")?.Value;
            var instructionText = webInstruction.DisplayText;

            // Both images are needed for the comparison, so a missing one returns null before any
            // AI request is made.
            if (string.IsNullOrEmpty(recordingScreenshot) || string.IsNullOrEmpty(playbackScreenshot))
            {
                return null;
            }

            try
            {
                // The <<<Name and Name>>> markers wrap each input block so the AI can tell the
                // reference number apart from the instruction text.
                var prompt = $"Input:\r\n<<<Indication Number\r\n{screenshotReference ?? "unknown"}\r\nIndication Number>>>\r\n<<<Instruction Text\r\n{instructionText}\r\nInstruction Text>>>";

                // The order matters: the recording-time screenshot is sent before the playback
                // screenshot.
                var aiInput = new List<AiMessageContent>
                {
                    AiMessageContent.Text(prompt),
                    AiMessageContent.Screenshot(recordingScreenshot),
                    AiMessageContent.Screenshot(playbackScreenshot)
                };

                var response = await aiPromptService.AskWithPromptAsync(AiRequestType.CoordinateGenerationFromScreenshots, aiInput, "Self healing", token, new List<string>(2) { "screenshot-healing", "converted-from-player2" });

                if (string.IsNullOrEmpty(response.Response))
                {
                    logger.Info(LogCyvovelContext.AiGeneral, "AI returned empty response for ConvertedFromPlayer2 screenshot healing");
                    return null;
                }

                // A reply that is not a JSON object makes Parse throw, and the catch below turns
                // that into null.
                var obj = Newtonsoft.Json.Linq.JObject.Parse(response.Response);
                var status = obj["status"]?.ToString() ?? string.Empty;

                if (status == "FAILURE")
                {
                    logger.Info(LogCyvovelContext.AiGeneral, $"ConvertedFromPlayer2 screenshot healing failed: {obj["reasoning"]}");
                    return null;
                }

                if (status == "ELEMENT_HIDDEN")
                {
                    // Missing pre-click fields default to 0, so (0, 0) counts as no trigger. For
                    // example, pre_click_x 120 and pre_click_y 40 give (0, 0, 120, 40, true).
                    var preClickX = obj["pre_click_x"]?.Value<int>() ?? 0;
                    var preClickY = obj["pre_click_y"]?.Value<int>() ?? 0;
                    if (preClickX == 0 && preClickY == 0)
                    {
                        logger.Info(LogCyvovelContext.AiGeneral, "ConvertedFromPlayer2 screenshot healing returned ELEMENT_HIDDEN but no pre-click coordinates");
                        return null;
                    }

                    logger.Info(LogCyvovelContext.AiGeneral, $"ConvertedFromPlayer2 screenshot healing: element hidden, pre-click trigger at ({preClickX}, {preClickY})");
                    return (0, 0, preClickX, preClickY, true);
                }

                // Every status other than FAILURE and ELEMENT_HIDDEN ends up here, an empty one
                // included. A non-integer x or y throws inside Value<int> and is caught below.
                var x = obj["x"]?.Value<int>() ?? 0;
                var y = obj["y"]?.Value<int>() ?? 0;

                // A zero pair is treated as no point found, so a click at the exact origin is
                // never returned.
                if (x == 0 && y == 0)
                {
                    logger.Info(LogCyvovelContext.AiGeneral, "ConvertedFromPlayer2 screenshot healing returned zero coordinates");
                    return null;
                }

                logger.Info(LogCyvovelContext.AiGeneral, $"ConvertedFromPlayer2 screenshot healing found click point: ({x}, {y})");
                return (x, y, 0, 0, false);
            }
            catch (Exception ex)
            {
                logger.Error(ex, LogCyvovelContext.AiGeneral, "Error executing AI request for ConvertedFromPlayer2 screenshot healing");
                return null;
            }
        }

        /// <summary>
        /// Asks the AI to rewrite the sentence using the screenshot, and returns the rewrite only
        /// if it passes the checks below; in every other case the caller gets the original
        /// userPrompt back.
        /// </summary>
        private async Task<string> GetExecuteCodeImprovedPromptByAI(string userPrompt, string screenshot, CancellationToken token)
        {
            var prompt = $"Input:\r\n<<<Sentence\r\n{userPrompt}\r\nSentence>>>";

            var aiRequestContent = new List<AiMessageContent>
            {
                AiMessageContent.Text(prompt),
                AiMessageContent.Screenshot(screenshot)
            };

            try
            {
                string improvedPrompt = string.Empty;
                var aiResponse = await aiPromptService.AskWithPromptAsync(AiRequestType.ImproveUserPromptToGenerateJavaScriptCode, aiRequestContent, "Improve user prompt to generate JavaScript code", token, new List<string>(2) { "instruction-improvement", "prompt-improvement" });

                try
                {
                    // A null response becomes an empty string, and the acceptance check below then
                    // falls back to the original prompt.
                    improvedPrompt = aiResponse?.Response ?? string.Empty;
                    logger.Info(LogCyvovelContext.AiGeneral, "Improved prompt (based on screenshot and instruction's text): " + improvedPrompt);
                    if (userPrompt.ToLower() != improvedPrompt.ToLower())
                    {
                        logger.Info(LogCyvovelContext.AiGeneral, $"Improved prompt based on screenshot, length: {improvedPrompt.Length} characters");
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, LogCyvovelContext.AiGeneral, "Error when trying to improve prompt, invalid AI respone");
                }
                // A rewrite is rejected when it is empty, when it opens with one of the AI's
                // refusal phrases, or when it equals the original ignoring case. Each of these
                // returns userPrompt.
                if (!string.IsNullOrEmpty(improvedPrompt) &&
                    !improvedPrompt.ToLower().StartsWith("nothing to improve") &&
                    !improvedPrompt.ToLower().StartsWith("not sure i can improve") &&
                    userPrompt.ToLower() != improvedPrompt.ToLower())
                {
                    return improvedPrompt;
                }

            }
            catch (Exception ex)
            {
                logger.Error(ex, LogCyvovelContext.AiGeneral, "General error when trying improve sentence");
            }

            return userPrompt;
        }

        /// <summary>
        /// Fills ImprovePromptAndWord from a JSON reply with improvedSentence, wordForElement and
        /// actionType. actionType is only logged. When no word comes out of that reply, a second
        /// text-only request supplies one.
        /// </summary>
        private async Task<ImprovePromptAndWord> GetWordFromSentenceByAI(string userPrompt, string screenshot, string featureName, CancellationToken token)
        {
            ImprovePromptAndWord improvePromptAndWord = new ImprovePromptAndWord();
            AiResponse aiResponse;
            var prompt = $"Input:\r\n<<<Sentence\r\n{userPrompt}\r\nSentence>>>";

            var aiRequestContent = new List<AiMessageContent>
            {
                AiMessageContent.Text(prompt),
                AiMessageContent.Screenshot(screenshot)
            };

            try
            {
                string improvedSentence = "";
                string wordForElement = "";
                string actionType = "";

                aiResponse = await aiPromptService.AskWithPromptAsync(AiRequestType.ExtractWordFromSentence, aiRequestContent, featureName, token, new List<string>(2) { "instruction-improvement", "word-extraction" });

                try
                {
                    // The fields are read in order, and a missing key throws on ToString. Values
                    // read before the failure are kept; for example, if only actionType is
                    // missing, both the sentence and the word are still used.
                    var jsonObject = Newtonsoft.Json.Linq.JObject.Parse(aiResponse.Response);
                    improvedSentence = jsonObject["improvedSentence"].ToString();
                    wordForElement = jsonObject["wordForElement"].ToString();
                    actionType = jsonObject["actionType"].ToString();
                    logger.Info(LogCyvovelContext.AiGeneral, "type name from AI is: " + actionType);
                    logger.Info(LogCyvovelContext.AiGeneral, "Improved prompt (based on screenshot and instruction's text): " + improvedSentence);
                    logger.Info(LogCyvovelContext.AiGeneral, "Word to minimize HTML arround (based on screenshot and instruction's text): " + wordForElement);
                    logger.Info(LogCyvovelContext.AiGeneral, "Action Type (based on screenshot and instruction's text):" + actionType);
                    if (userPrompt.ToLower() != improvedSentence.ToLower())
                    {
                        logger.Info(LogCyvovelContext.AiGeneral, $"Improved prompt based on screenshot, length: {aiResponse.Response?.Length ?? 0} characters");
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, LogCyvovelContext.AiGeneral, "Error when trying to improve prompt , get action, get word, invalid AI respone");
                    // when AI sends empty response
                }
                // The sentence is accepted only if it is non-empty, is not a refusal, differs from
                // the original ignoring case, and wordForElement lacks the phrase no visible text.
                // That last check is case-sensitive, unlike the others.
                if (improvedSentence != "" &&
                   !improvedSentence.ToLower().StartsWith("nothing to improve") &&
                   !wordForElement.Contains("no visible text"
                   ) &&
                    !improvedSentence.ToLower().StartsWith("not sure i can improve") &&
                   userPrompt.ToLower() != improvedSentence.ToLower())
                {
                    improvePromptAndWord.ImprovePrompt = improvedSentence;
                }
                // After a failed parse wordForElement is still empty, so Word is set to empty
                // here, which triggers the backup request below.
                if (!wordForElement.ToLower().Contains("not found"))
                {
                    improvePromptAndWord.Word = wordForElement ?? "";
                    logger.Info(LogCyvovelContext.AiGeneral, "Field name from AI with screenshot is: " + improvePromptAndWord.Word);
                }
                else
                {
                    logger.Info(LogCyvovelContext.AiGeneral, "AI: Returning Error: Element name is not found in the sentence");
                }

            }
            catch (Exception ex)
            {
                logger.Error(ex, LogCyvovelContext.AiGeneral, "General Error when trying improve sentence, get word, get actionType");
            }


            if (string.IsNullOrEmpty(improvePromptAndWord.Word))
            {
                // The backup request sends only the original sentence, with no screenshot, and is
                // made outside the try blocks.
                var result = await aiPromptService.AskWithPromptAsync(AiRequestType.ExtractWordFromSentenceBackup, userPrompt, featureName, token, new List<string>(1) { "LocotaCreateJsCodeOrSelector" });
                improvePromptAndWord.Word = result.Response ?? string.Empty;
            }

            // The trailing colon is trimmed before the whitespace. So "Email:" becomes "Email",
            // but " Email: " becomes "Email:", because the trailing space shields the colon from
            // TrimEnd.
            improvePromptAndWord.Word = improvePromptAndWord.Word.TrimEnd(':').Trim();
            return improvePromptAndWord;
        }

        /// <summary>
        /// Chooses the generator by whether the cloned request carries a browser screenshot:
        /// without one it uses the code-or-selector path, with one the options path. The clone, not
        /// aiRequest, is what both paths receive.
        /// </summary>
        public async Task<(AiResponse aiResponse, IHealedWebSelectorInfo? healedWebSelectorInfo, List<DomData>? Iframes)> CreateJavascriptCodeWithAI(AiBaseRequest aiRequest, CancellationToken token, string word = "")
        {
            var requestToUse = AiBaseRequest.Clone(aiRequest, false);
            if (requestToUse.BasedOnBrowserScreenshot == null)
            {
                return await CreateJavascriptCodeOrSelectorWithAI(requestToUse, token, word);
            }
            else
            {
                return await CreateJavascriptCodeUsingOptionsWithAI(requestToUse, token, word);
            }
        }

        /// <summary>
        /// Sends the query as the only text message. Any exception becomes an AiResponse with a
        /// fresh Guid id, DecodingFailure and the exception message, and the healed info is null in
        /// both outcomes.
        /// </summary>
        public async Task<(AiResponse aiResponse, IHealedWebSelectorInfo? healedWebSelectorInfo)> CreateJavascriptSelectorWithAI(string query, CancellationToken token, string word = "")
        {
            try
            {
                var aiRequestContent = new List<AiMessageContent>
                {
                    AiMessageContent.Text(query)
                };
                var aiResponse = await aiPromptService.AskWithPromptAsync(AiRequestType.JavascriptSelector, aiRequestContent, "Generate locators with JavaScript", token, new List<string>(1) { "backend-initiated" });
                return (aiResponse, null);
            }
            catch (Exception ex)
            {
                logger.Error(ex, LogCyvovelContext.AiGeneral, "Error creating JavaScript selector with AI");
                var errorResponse = new AiResponse(Guid.NewGuid().ToString())
                {
                    ErrorCode = AiErrorCode.DecodingFailure,
                    ErrorMessage = ex.Message
                };
                return (errorResponse, null);
            }
        }

        public async Task<(AiResponse aiResponse, IHealedWebSelectorInfo? healedWebSelectorInfo)> CreateXpathSelectorWithAIFromLocatorEditing(
            PlayableScriptWebInstruction instruction,
            CancellationToken token,
            InstructionConfiguration? instructionConfiguration = null)
        {
            // A fresh screenshot of the current browser page is taken here, so the selector is
            // built against the page as it is now.
            var integrator = await webAutomationIntegratorsRepository.GetChromeOrEdgeIntegrator(true);
            var screenshot = await integrator.GetScreenshot(token);

            var (_, selectorAdded, healedInfo, errorCode) =
                await CreateXpathSelectorWithAINotDuringRecording(instruction, token, screenshot, instructionConfiguration);

            // Only when both the selector and the healed info are missing does this count as
            // failure. A password-field code gets its own error code and message; every other
            // failure is reported as XPathValueUnavailable.
            if (selectorAdded is null && healedInfo is null)
            {
                if (errorCode == AiErrorCode.PasswordFieldsNotSupported)
                {
                    var passwordResponse = new AiResponse(instruction.Uid)
                    {
                        Response = null,
                        ErrorCode = AiErrorCode.PasswordFieldsNotSupported,
                        ErrorMessage = "AI healing is not available for password fields"
                    };
                    logger.Error(LogCyvovelContext.AiGeneral, "Locator not generated - password field detected");
                    return (passwordResponse, null);
                }

                var errorMessage = "Locator could not be generated";
                var errorResponse = new AiResponse(instruction.Uid)
                {
                    Response = null,
                    ErrorCode = AiErrorCode.XPathValueUnavailable,
                    ErrorMessage = errorMessage
                };
                logger.Error(LogCyvovelContext.AiGeneral, errorMessage);
                return (errorResponse, null);
            }

            // Embedded documents are returned only when the list is non-empty, so callers get null
            // rather than an empty list.
            return (new AiResponse(instruction.Uid)
            {
                Response = selectorAdded?.Value,
                EmbeddedDocumentsList = instruction.EmbeddedDocumentsList?.Count > 0 ? (object?)instruction.EmbeddedDocumentsList : null
            }, healedInfo);
        }

        /// <summary>
        /// Returns the preprocessing DOM response together with the selector, the healed info and
        /// an error code. The last three are null when no candidate HTML is found or the target
        /// word is empty.
        /// </summary>
        public async Task<(DomBasedResponse, WebSelector?, IHealedWebSelectorInfo?, AiErrorCode?)> CreateXpathSelectorWithAINotDuringRecording(
            PlayableScriptWebInstruction webInstruction,
            CancellationToken token,
            string screenshot,
            InstructionConfiguration? instructionConfiguration = null)
        {
            RuleObject? rule = null;
            if (webInstruction.RuleId != null)
            {
                _rules.TryGetValue(webInstruction.RuleId, out rule);
            }

            var webAutomationIntegrator = await webAutomationIntegratorsRepository.GetChromeOrEdgeIntegrator(true);
            var getIframesForWebGui = webAutomationIntegrator.GetIframesForWebGui();

            // For a LaunchWebGui step, when the integrator asks for web GUI iframes, the embedded
            // document list is replaced by the application container frame alone, and any earlier
            // entries are dropped.
            if (getIframesForWebGui)
            {
                if (webInstruction.SubType == PlayableScriptInstructionSubType.LaunchWebGui)
                {
                    webInstruction.EmbeddedDocumentsList = new();
                    var domData = new DomData("iframe", "iframe[title=\"Application\"][class=\"sapUShellApplicationContainer\"]", "//iframe[contains(@title, \"Application\") and @class=\"sapUShellApplicationContainer\"]");
                    webInstruction.EmbeddedDocumentsList.Add(domData);
                }
            }

            var preData = await PreProcessInstructionForXpathDuringPlayback(webInstruction, screenshot, webAutomationIntegrator, token, null, instructionConfiguration);

            // An action type or instruction text missing from preprocessing falls back to the
            // instruction's own ActionType and DisplayText.
            if (preData.ActionType == null || preData.ActionType == "")
            {
                preData.ActionType = webInstruction.ActionType.ToString();
            }
            if (preData.InstructionText == null)
            {
                preData.InstructionText = webInstruction.DisplayText;
            }

            var domBasedResponse = preData.DomBasedResponse;


            // Reduce HTML from regular DOM
            string? containerTag = null;
            // Collects candidate HTML fragments around the target word from the regular DOM.
            // containerTag is still null here, and whether the instruction has table data is
            // passed along.
            var wordsAndHtml = GetOptionalHtmls(preData.InstructionText, preData.ActionType, preData.Word, webAutomationIntegrator, containerTag, webInstruction.TableData != null, true);

            if (wordsAndHtml.htmlsAsString is not null && wordsAndHtml.htmlsAsString != string.Empty && preData.Word != string.Empty)
            {
                //remove popups if exists
                string theHtml = string.Empty;
                if (wordsAndHtml.htmlsArray.Length > 1)
                {
                    // If exactly one candidate mentions popup or modal, it becomes the only
                    // candidate, on the view that an open dialog is the likely target. For
                    // example, three fragments of which one contains "modal-body" reduce to that
                    // one, so no AI selection is needed. Zero or several matches keep every
                    // candidate.
                    var popupHtmls = wordsAndHtml.htmlsArray.Where(s => s.Contains("popup", StringComparison.OrdinalIgnoreCase) ||
                                                               s.Contains("modal", StringComparison.OrdinalIgnoreCase)).ToArray();
                    if (popupHtmls.Length == 1)
                    {
                        wordsAndHtml.htmlsArray = popupHtmls;
                    }
                }

    // With several candidates the AI gets the sentence, all the fragments and the screenshot, and
    // must reply with the index of the right fragment.
    if (wordsAndHtml.htmlsArray.Length > 1)
                {
                    var prompt = $"Input:\r\n<<<Sentence\r\n{preData.InstructionText}\r\nSentence>>>\r\n\r\n<<<Htmls\r\n{wordsAndHtml.htmlsAsString}\r\nHtmls>>>";
                    var aiInput = new List<AiMessageContent>
                    {
                        AiMessageContent.Text(prompt),
                        AiMessageContent.Screenshot(screenshot)
                    };
                    var response = await aiPromptService.AskWithPromptAsync(AiRequestType.HtmlSelectionForWeb, aiInput, "Generate XPath selector", token, new List<string>(1) { "html-selection" });

                    var indexNumber = 0;

                    try
                    {
                        // The reply must be a bare integer within the array. A non-number or an
                        // out-of-range index is caught, which leaves theHtml empty, and that empty
                        // string is still passed on below.
                        indexNumber = int.Parse(response.Response);
                        theHtml = wordsAndHtml.htmlsArray[indexNumber];
                    }
                    catch (Exception)
                    {
                        logger.Info(LogCyvovelContext.AiGeneral, "Could not conclude the correct HTML");
                    }
                }
                else
                {
                    theHtml = wordsAndHtml.htmlsArray[0];
                }

                // Add an attribute so we know it was AI generated and not fixed by us.
                theHtml = AddCyvovelEventAttribute(theHtml);

                var (selectorAdded, healedWebSelectorInfo, errorCode) = await CreateXpathSelectorUsingAi(webInstruction, theHtml, true, true, false, true, containerTag, token, screenshot);

                if (selectorAdded?.Value != null)
                {
                    //In case AI decided that the xpath selector is on an iframe, try to converge it.
                    if (webInstruction.EmbeddedDocumentsList == null || webInstruction.EmbeddedDocumentsList.Count == 0)
                    {
                        // The search starts from the top-level document, so a selector that
                        // matches nothing there suggests the element sits inside an iframe. The
                        // iframe chain found for it is stored on the instruction, and the context
                        // is reset to the top-level document afterwards.
                        webAutomationIntegrator.SwitchToDefaultContent();
                        var elements = webAutomationIntegrator.FindElementsByXPath(selectorAdded.Value);
                        if (elements.Count == 0)
                        {
                            var embeddedList = await SwitchToIframeContainingXpath(selectorAdded.Value, preData.Word, webAutomationIntegrator);
                            if(embeddedList != null)
                            {
                                webInstruction.EmbeddedDocumentsList = embeddedList;
                                webAutomationIntegrator.SwitchToDefaultContent();
                            }
                        }
                    }
                }
                // The error code is passed through so that the locator-editing caller can report
                // password fields separately.
                return (domBasedResponse, selectorAdded, healedWebSelectorInfo, errorCode);
            }
            else
            {
                return (domBasedResponse, null, null, null);
            }

        }



        /// <summary>
        /// Parses the fragment and adds cyvovel-event="true" to the first top-level node; for
        /// example, &lt;button id="ok"&gt;OK&lt;/button&gt; comes back with that attribute added to
        /// the button. Empty input has no first child and is returned unchanged.
        /// </summary>
        private static string AddCyvovelEventAttribute(string html)
        {
            var doc = new HtmlAgilityPack.HtmlDocument();
            doc.LoadHtml(html);
            var element = doc.DocumentNode.FirstChild;
            element?.Attributes.Add("cyvovel-event", "true");
            return doc.DocumentNode.OuterHtml;
        }

        /// <summary>
        /// Strips whitespace, then any asterisks and colons at both ends, then whitespace again, so
        /// "* Email: " becomes "Email". If nothing is left, as with "**", the original word is
        /// returned, and null becomes an empty string.
        /// </summary>
        public static string TrimLabelMarkers(string word)
        {
            var trimmed = (word ?? string.Empty).Trim().Trim('*', ':').Trim();
            return trimmed == string.Empty ? (word ?? string.Empty) : trimmed;
        }
    }
}
