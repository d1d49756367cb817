/*
 * Recovers an element's location when its recorded iframe path fails, by asking an AI service
 * twice: first to pull a keyword out of the instruction text and screenshot, then to choose one of
 * the page elements whose visible text matches that keyword. The method fills variable values into
 * the instruction and finds matching elements through the web automation integrator. It turns each
 * of the first ten matches into an option made of its iframe path and minimized HTML, and sends
 * these numbered options to the AI. It returns the chosen match's iframe hierarchy with a null
 * error, or null with a message; failures and exceptions come back in the tuple rather than being
 * thrown.
 */
using Newtonsoft.Json;
using CyvovelAI.Models;
using CyvovelAI.Models.DomBasedRequests;
using TelraVan.Player.PlayableScript;
using TelraVan.WebRecorder.Model;
using PlayerLogic.Interfaces.WebPlayer;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PlayerLogic.WebPlayer
{
    public partial class WebInstructionAIPlayer : InstructionAIPlayer
    {
        /// <summary>
        /// Attempts to find an element using AI when the original iframe path is not valid.
        /// Uses minimized HTML of the matching elements with the instruction and screenshot
        /// to determine the correct element location.
        /// </summary>
        /// <param name="webInstruction">The web instruction being executed</param>
        /// <param name="screenshot">Screenshot of the current page</param>
        /// <param name="webAutomationIntegrator">The web automation integrator</param>
        /// <param name="token">Cancellation token</param>
        /// <returns>Tuple with the AI-determined iframe hierarchy (or null) and error message (or null)</returns>
        public async Task<(List<DomData> iframeHierarchy, string? errorMessage)> HealIframeShadowDomNotFound(PlayableScriptWebInstruction webInstruction,
            string screenshot,
            IWebAutomationIntegrator webAutomationIntegrator,
            CancellationToken token)
        {
            try
            {
                // Healing needs full AI access; without it the method returns before any AI
                // request is made.
                if (!_userAiAccessLevel.HasFullAccess)
                {
                    logger.Warn("AI iframe healing disabled: no AI access");
                    return (null, "AI capabilities are disabled");
                }

                // When this flag is already set on the instruction, the method stops here; nothing
                // in this method sets the flag.
                if (webInstruction.IframeHealingAttempted)
                {
                    logger.Warn("AI iframe healing already attempted for this instruction");
                    return (null, "Iframe healing already attempted");
                }

                logger.Info("Starting AI iframe/shadow DOM healing");

                string displayInstruction = webInstruction.DisplayText;
                // Placeholders written as {Name} in the display text are replaced by the
                // variable's value in lower case, so "Click {btn}" with btn = "Save" becomes
                // "Click save". A variable with a null value leaves its placeholder as it is.
                foreach (var variable in webInstruction.Variables)
                {
                    // A failed replacement is logged and skipped, so the remaining variables are
                    // still applied.
                    try
                    {
                        if (variable.Value != null)
                        {
                            displayInstruction = displayInstruction.Replace("{" + variable.Name + "}",
                                variable.Value.ToLower());
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, "failed to replace label");
                    }
                }

                // Step 1: Extract the keyword/label from the instruction using AI keyword extraction
                string extractionPrompt = "Input:\r\n<<<Sentence\r\n" + displayInstruction + "\r\nSentence>>>";

                // The keyword request always sends the screenshot, together with the instruction
                // wrapped in the Sentence delimiters.
                var extractionContents = new List<AiMessageContent>
                {
                    AiMessageContent.Text(extractionPrompt),
                    AiMessageContent.Screenshot(screenshot)
                };

                // The result is cast to AiResponse, and its Response text is read as the
                // extraction output.
                var extractionResponse = (AiResponse)await aiPromptService.AskWithPromptAsync(
                    CyvovelAI.Interfaces.AiRequestType.KEYWORD_EXTRACTION_FOR_ERROR_HEALING, extractionContents, "Self healing",
                    token, new List<string> { "keyword-extraction", "iframe-healing" });

                // A missing or empty response ends healing before any search of the page.
                if (extractionResponse == null || string.IsNullOrEmpty(extractionResponse.Response))
                {
                    logger.Warn("Failed to extract keyword from instruction");
                    return (null, "Failed to extract keyword from instruction");
                }

                // Parse the response to get the word_found
                string wordToFind = "";
                // If the response is not valid JSON, the catch below uses the raw response text as
                // the keyword, after trimming whitespace and then surrounding double quotes.
                try
                {
                    var parsed = JsonConvert.DeserializeObject<KeywordExtractionResponse>(extractionResponse.Response);
                    // Valid JSON without a WordFound value ends healing here and does not fall
                    // back to the raw text.
                    if (parsed == null || string.IsNullOrEmpty(parsed.WordFound))
                    {
                        logger.Warn("Could not parse keyword from response: " + extractionResponse.Response);
                        return (null, "Could not determine target element keyword");
                    }
                    wordToFind = parsed.WordFound;
                    // A trailing colon is removed, so a label such as "Email:" is searched for as
                    // "Email".
                    if (wordToFind != null && wordToFind.EndsWith(":"))
                    {
                        wordToFind = wordToFind.Substring(0, wordToFind.Length - 1);
                    }
                }
                catch (JsonException)
                {
                    // If not JSON, use the raw response as the word to find
                    wordToFind = extractionResponse.Response.Trim().Trim('"');
                }

                // This check applies mainly to the raw-text fallback, which can trim down to an
                // empty string.
                if (string.IsNullOrEmpty(wordToFind))
                {
                    logger.Warn("Extracted keyword is empty");
                    return (null, "Could not determine target element keyword");
                }

                logger.Info($"Extracted keyword for iframe healing: {wordToFind}");

                // Step 2: Use web automation integrator to find all elements matching the text
                var findResult = await webAutomationIntegrator.FindElementsByVisibleText(wordToFind);
                // The integrator returns JSON text, and an empty string means no element was found
                // with the keyword as visible text.
                if (string.IsNullOrEmpty(findResult))
                {
                    logger.Warn("No matching elements found in page");
                    return (null, $"No matching elements found in page");
                }
                var elementsResponse = JsonConvert.DeserializeObject<ElementsByTextResponse>(findResult);
                // Null JSON, a missing Matches list and an empty list are all reported with the
                // same no-match message.
                if (elementsResponse == null || elementsResponse.Matches == null || elementsResponse.Matches.Count == 0)
                {
                    logger.Warn("No matching elements parsed from response");
                    return (null, $"No matching elements found in page");
                }

                logger.Info($"Found {elementsResponse.Matches.Count} potential matches");

                // Step 3: Build minimized HTML for up to 10 candidates
                var candidates = new List<IframeCandidate>();
                // Only the first ten matches become options, which keeps the prompt bounded; an
                // option number is the match's position in the list.
                foreach (var match in elementsResponse.Matches.Take(10))
                {
                    // Each iframe level is shown by its Value, else its XPath, else an empty
                    // string; a match with no hierarchy gets an empty path.
                    var iframePathList = match.IframeHierarchy?.Select(d => d.Value ?? d.XPath ?? "").ToList()
                        ?? new List<string>();

                    candidates.Add(new IframeCandidate
                    {
                        IframePath = iframePathList,
                        MinimizedHtml = AiHealIframeShadowDomNotFoundRequest.MinimizeHtmlForElement(match.OuterHtml),
                        ElementSelector = ""
                    });
                }

                // Step 4: Send the minimized HTML and instruction to AI to determine the correct element
                var candidateDescriptions = new StringBuilder();
                // Each option is written as an "Option i:" block, with its path levels joined by "
                // > " (for example "IframePath: frameA > frameB"), followed by its minimized HTML
                // and a blank line.
                for (int i = 0; i < candidates.Count; i++)
                {
                    candidateDescriptions.AppendLine($"Option {i}:");
                    candidateDescriptions.AppendLine($"  IframePath: {string.Join(" > ", candidates[i].IframePath)}");
                    candidateDescriptions.AppendLine($"  HTML: {candidates[i].MinimizedHtml}");
                    candidateDescriptions.AppendLine();
                }

                string prompt = $"Input:\r\n<<<INSTRUCTION\r\n{displayInstruction}\r\nINSTRUCTION>>>\r\n\r\n" +
                    $"<<<CANDIDATES\r\n{candidateDescriptions}\r\nCANDIDATES>>>";

                var contents = new List<AiMessageContent>
                {
                    AiMessageContent.Text(prompt)
                };

                // Here the screenshot is attached only when it is non-empty.
                if (!string.IsNullOrEmpty(screenshot))
                {
                    contents.Add(AiMessageContent.Screenshot(screenshot));
                }

                // The second request uses the iframe-healing request type and asks the AI to
                // choose among the numbered options.
                var aiResponse = (AiResponse)await aiPromptService.AskWithPromptAsync(
                    CyvovelAI.Interfaces.AiRequestType.IFRAME_HEALING, contents, "Self healing",
                    token, new List<string> { "iframe-healing", "shadow-dom" });

                if (aiResponse == null || string.IsNullOrEmpty(aiResponse.Response))
                {
                    logger.Warn("AI returned empty response for iframe healing");
                    return (null, "AI returned empty response");
                }

                logger.Info($"AI iframe healing response: {aiResponse.Response}");

                // Step 5: Parse AI response
                var healingResponse = JsonConvert.DeserializeObject<IframeHealingAiResponse>(aiResponse.Response);
                // SelectedIndex is checked against the full match list. A null parse, a negative
                // index or one past the end counts as no selection, and the AI's reasoning, if it
                // gave any, goes into the error message.
                if (healingResponse == null || healingResponse.SelectedIndex < 0 || healingResponse.SelectedIndex >= elementsResponse.Matches.Count)
                {
                    logger.Warn($"AI could not find matching element: {healingResponse?.Reasoning ?? "No reasoning"}");
                    return (null, $"AI could not find matching element: {healingResponse?.Reasoning ?? "No reasoning"}");
                }

                logger.Info($"AI selected option {healingResponse.SelectedIndex} with {healingResponse.Confidence} confidence: {healingResponse.Reasoning}");

                // Step 6: Return the iframe hierarchy from the selected element's IframeHierarchy list
                var selectedMatch = elementsResponse.Matches[healingResponse.SelectedIndex];
                // The value returned is the selected match's own DomData hierarchy, not the string
                // path that was shown in the prompt.
                return (selectedMatch.IframeHierarchy, null);
            }
            catch (Exception ex)
            {
                // Any exception, including a JSON error from a parse above that has no catch of
                // its own, is logged and returned as an "Internal error" message.
                logger.Error(ex, "Error in AI iframe/shadow DOM healing");
                return (null, "Internal error: " + ex.Message);
            }
        }
    }
}
