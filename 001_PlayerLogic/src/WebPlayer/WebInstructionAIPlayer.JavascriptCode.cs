/*
 * Uses AI to turn a user's request plus the live Chrome or Edge page into either an XPath selector
 * or runnable JavaScript. For the JavaScript flows, a request object is built first, then
 * minimized HTML is gathered from the browser, retried term by term if the first search finds
 * nothing, or dropped in favor of the bare prompt. ExecuteCreateJavascriptCodeAiRequest then sends
 * the prompt and cleans the reply into a single wrapped function. Every AI step is gated on
 * `_userAiAccessLevel.HasFullAccess`. SwitchToIframeContainingXpath changes which frame the
 * integrator is focused on, and later XPath lookups run against that frame.
 */
using NLog;
using Cyvovel.Infra.Log;
using CyvovelAI.Interfaces;
using CyvovelAI.Models;
using CyvovelAI.Models.DomBasedRequests;
using CyvovelAI.Prompts.Utils;
using TelraVan.WebRecorder.Model;
using PlayerLogic.WebPlayer.WebSelectors;
using System.Text.RegularExpressions;
using HtmlAgilityPack;
using System.Linq;
using TelraVan.Player.PlayableScript;
using PlayerLogic.Interfaces.WebPlayer;
using Newtonsoft.Json;
using TelraVan.Interfaces;
using OpenQA.Selenium;

namespace PlayerLogic.WebPlayer
{
    public partial class WebInstructionAIPlayer : InstructionAIPlayer
    {
        /// <summary>
        /// Returns the iframe path whose frame contains `xpath` and leaves the integrator switched
        /// into that frame, so the caller's next lookups run there. Returns null after switching
        /// back to the top document if no frame matches.
        /// </summary>
        public async Task<List<DomData>> SwitchToIframeContainingXpath(string xpath, string word, IWebAutomationIntegrator webAutomationIntegrator)
        {
            var iframes = new List<(string Xpath, List<DomData> IframePath)>();
            // The integrator fills `iframes` in place; each entry pairs a marked HTML fragment
            // with the chain of frames or shadow roots leading to it.
            webAutomationIntegrator.GetHtmlsWithMarkWordsAndIframePath(word, false, iframes);
            // Entries with an empty path belong to the top document and are skipped, so a match
            // outside any iframe is never reported here.
            foreach (var iframePath in iframes.Select(h => h.IframePath).Where(p => p.Count > 0))
            {
                // Each candidate is switched into from the top document, so a failed attempt's
                // frame focus does not carry into the next one.
                webAutomationIntegrator.SwitchToDefaultContent();
                // The path entries are rebuilt as new DomData objects, and a fresh empty
                // dictionary is passed for each attempt.
                var switched = await webAutomationIntegrator.SwitchToShadowDomAndFrame(iframePath.Select(d => new DomData(d.Type, d.Value, d.XPath)).ToList(), new Dictionary<Guid, bool>(), webAutomationIntegrator);
                if (switched && webAutomationIntegrator.FindElementsByXPath(xpath).Count > 0)
                {
                    logger.Info(LogCyvovelContext.PlayerEngine, $"AI xpath found inside iframe: {string.Join(" > ", iframePath.Select(d => d.Value))}");
                    // The integrator is deliberately left inside this frame on return.
                    return iframePath;
                }
            }
            webAutomationIntegrator.SwitchToDefaultContent();
            return null;
        }


        /// <summary>
        /// Throws when the user lacks full AI access. On success the selector is also appended to
        /// `instruction.Selectors`, which mutates the instruction.
        /// </summary>
        public async Task<(WebSelector, IHealedWebSelectorInfo, AiErrorCode?)> CreateXpathSelectorUsingAi(PlayableScriptWebInstruction instruction, string html, bool htmlReady, bool alsoForSimpleElements, bool fromRecord, bool containerTagAlreadyChecked, string containerTag, CancellationToken token, string optionalScreenshot = "")
        {
            if (!_userAiAccessLevel.HasFullAccess)
            {
                throw new Exception("AI capabilities are disabled");
            }

            logger.Info(LogCyvovelContext.PlayerEngine, $"Starting to create a robust selector using AI");
            var isClickOnElement = instruction.DisplayText.Equals("Click on element",
               StringComparison.OrdinalIgnoreCase);
            var (selector, healedWebInfo, errorCode) = await CreateXpathSelectorWithAI(instruction, html, htmlReady, alsoForSimpleElements, fromRecord, containerTagAlreadyChecked, containerTag, token, optionalScreenshot);
            if (selector?.Value != null)
            {
                // Only XPath-shaped values are accepted: a descendant path such as "//div" or a
                // parenthesized index such as "(//a)[2]". Anything else falls through to the null
                // return below.
                if (selector.Value.StartsWith("//") || selector.Value.StartsWith("("))
                {
                    if (isClickOnElement)
                    {
                        // The AI marks editable text between hashes. The non-greedy group takes
                        // the first marked span: "//button[text()='#Save#']" yields "Save".
                        var match = Regex.Match(selector.Value, @"#(.*?)#");
                        if (match.Success)
                        {
                            var extracted = match.Groups[1].Value;
                            // For generic clicks the marked text becomes the instruction's value,
                            // and the display text is kept before AI rewording is enabled.
                            instruction.SelectedValue = extracted;
                            instruction.OriginalDisplayText = instruction.DisplayText;
                            instruction.IsImproveTextUsingAI = true;
                        }
                    }
                    // Every marked span is replaced, not only the first, so the example becomes
                    // "//button[text()='!%EditableText%!']".
                    selector.Value = Regex.Replace(selector.Value, @"#(.*?)#", "!%EditableText%!");

                    if (instruction.Selectors == null)
                    {
                        instruction.Selectors = new List<WebSelector>();
                    }
                    // Appended rather than replacing existing selectors.
                    instruction.Selectors.Add(selector);

                    logger.Info(LogCyvovelContext.PlayerEngine, $"AI selector inserted: {selector.Value}");
                    return (selector, healedWebInfo, errorCode);
                }
            }

            logger.Info(LogCyvovelContext.PlayerEngine, $"Selector not created by AI: {selector?.Value}");
            // The AI's healed info and error code are still passed back so callers can report why
            // no selector was made.
            return (null, healedWebInfo, errorCode);
        }

        /// <summary>
        /// Without full access the query comes back unchanged. Otherwise a screenshot of the Chrome
        /// or Edge page is sent along with it for rewording.
        /// </summary>
        public async Task<string> ExecuteCodeImprovePromptWithAI(string query, CancellationToken token)
        {
            if (_userAiAccessLevel.HasFullAccess)
            {
                var integrator = await webAutomationIntegratorsRepository.GetChromeOrEdgeIntegrator();
                var domData = await integrator.GetScreenshot(token);
                return await GetExecuteCodeImprovedPromptByAI(query, domData, token);
            }
            return query;
        }

        /// <summary>
        /// Creates JavaScript code with AI using the request options
        /// (<see cref="AiBaseRequest.BasedOnBrowserHtml"/> / <see cref="AiBaseRequest.BasedOnBrowserScreenshot"/>).
        /// </summary>
        private async Task<(AiResponse, IHealedWebSelectorInfo, List<DomData>)> CreateJavascriptCodeUsingOptionsWithAI(AiBaseRequest request, CancellationToken token, string word = "")
        {
            logger.Info(LogCyvovelContext.PlayerEngine, "Creating JavaScript code with AI using options (based on browser HTML and/or screenshot)");

            var requestForJavascript = new AiCreateJavascriptRequest(word, false, null, request.BasedOnBrowserHtml, request.BasedOnBrowserScreenshot)
            {
                AiType = request.AiType,
                UserPrompt = request.Query,
                ActionType = request.Type.ToString(),
                FeatureName = "Generate Javascript code"
            };
            requestForJavascript.SetAiSettings(request);

            // When page HTML is not requested, the user's query is sent as-is and every HTML step
            // below is skipped.
            bool skipHtmlPipeline = !request.BasedOnBrowserHtml;
            if (skipHtmlPipeline)
            {
                requestForJavascript.Query = request.Query;
            }

            string html = null;
            Dictionary<int, List<DomData>> iframePathsByContext = null;
            var webAutomationIntegrator = await webAutomationIntegratorsRepository.GetChromeOrEdgeIntegrator();
            // First attempt: a minimized HTML built from the request's word, with a map from each
            // HTML context number to the iframe path it came from.
            if (_userAiAccessLevel.HasFullAccess && webAutomationIntegrator != null && !skipHtmlPipeline)
            {
                (html, iframePathsByContext) = SetMinimizedHtmlForAiWithIframePath(requestForJavascript, webAutomationIntegrator);
            }

            // If the first search found nothing, the query's terms are tried separately.
            if (html == null && _userAiAccessLevel.HasFullAccess && webAutomationIntegrator != null && !skipHtmlPipeline)
            {
                (html, iframePathsByContext) = await RetryHtmlSearchWithMultipleTermsWithIframePath(request.Query, requestForJavascript, webAutomationIntegrator, token);
            }

            // With no HTML found, the prompt falls back to the user's own text so the AI is still
            // asked.
            if (html == null && !skipHtmlPipeline)
            {
                requestForJavascript.Query = requestForJavascript.UserPrompt;
            }

            return await ExecuteCreateJavascriptCodeAiRequest(request, requestForJavascript, html, iframePathsByContext, token);
        }

        /// <summary>
        /// Unlike the options variant, when no `word` is given this method asks the AI to extract
        /// one, possibly rewriting `request.Query`. It also handles both the code and the selector
        /// request types.
        /// </summary>
        private async Task<(AiResponse, IHealedWebSelectorInfo, List<DomData>)> CreateJavascriptCodeOrSelectorWithAI(AiBaseRequest request, CancellationToken token, string word = "")
        {
            // Add specific features for code and selector creation
            var featureName = request.Type == AiRequestType.CreateJavascript ? "Generate Javascript code" : "Generate locators with JavaScript";
            // Placeholder only. It is replaced below unless the type is a selector request and the
            // user lacks full access, in which case this bare request with an empty query is what
            // gets sent.
            var requestForJavascript = new AiDomBasedRequest(string.Empty)
            {
                Id = Guid.NewGuid().ToString(),
                FeatureName = featureName
            };

            IWebAutomationIntegrator webAutomationIntegrator = null;
            // Skipping HTML only applies to code generation; selector requests always go through
            // the HTML pipeline when access allows.
            bool skipHtmlPipeline = request.Type == AiRequestType.CreateJavascript && !request.BasedOnBrowserHtml;

            // The integrator is fetched only here, so without full access it stays null and every
            // HTML step below is skipped.
            if (_userAiAccessLevel.HasFullAccess && !skipHtmlPipeline)
            {
                webAutomationIntegrator = await webAutomationIntegratorsRepository.GetChromeOrEdgeIntegrator();
                var screenshot = await webAutomationIntegrator.GetScreenshot(token);

                if (string.IsNullOrEmpty(word))
                {
                    var improvePromptAndWord = await GetWordFromSentenceByAI(request.Query, screenshot, featureName, token);
                    if (!string.IsNullOrEmpty(improvePromptAndWord.ImprovePrompt))
                    {
                        // Mutates the caller's request, so the rewritten query is what ends up as
                        // `UserPrompt` below.
                        request.Query = improvePromptAndWord.ImprovePrompt;
                    }
                    if (!string.IsNullOrEmpty(improvePromptAndWord.Word))
                    {
                        word = improvePromptAndWord.Word;
                    }
                }
            }

            if (request.Type == AiRequestType.CreateJavascript)
            {
                // Unlike the options variant, no screenshot flag is passed to this constructor.
                requestForJavascript = new AiCreateJavascriptRequest(word, false, null, request.BasedOnBrowserHtml)
                {
                    AiType = request.AiType,
                    UserPrompt = request.Query,
                    ActionType = request.Type.ToString(),
                    FeatureName = featureName
                };
                requestForJavascript.SetAiSettings(request);

                if (skipHtmlPipeline)
                {
                    requestForJavascript.Query = request.Query;
                }
            }
            else if (_userAiAccessLevel.HasFullAccess)
            {
                requestForJavascript = new AiCreateJavascriptSelectorRequest(word, false, null)
                {
                    AiType = request.AiType,
                    UserPrompt = request.Query,
                    ActionType = request.Type.ToString(),
                    FeatureName = featureName
                };
                requestForJavascript.SetAiSettings(request);
            }

            string html = null;
            Dictionary<int, List<DomData>> iframePathsByContext = null;

            if (_userAiAccessLevel.HasFullAccess && webAutomationIntegrator != null && !skipHtmlPipeline)
            {
                if (request.Type == AiRequestType.CreateJavascript)
                {
                    (html, iframePathsByContext) = SetMinimizedHtmlForAiWithIframePath(requestForJavascript, webAutomationIntegrator);
                }
                else
                {
                    // Selector requests get HTML without iframe mapping, so `iframePathsByContext`
                    // stays null and no context is parsed from the reply.
                    html = SetMinimizedHtmlForAi(requestForJavascript, null, webAutomationIntegrator);
                }
            }

            // If HTML filtering failed with the full query, retry with individual words
            if (html == null && request.Type == AiRequestType.CreateJavascript && _userAiAccessLevel.HasFullAccess && webAutomationIntegrator != null && !skipHtmlPipeline)
            {
                (html, iframePathsByContext) = await RetryHtmlSearchWithMultipleTermsWithIframePath(request.Query, requestForJavascript, webAutomationIntegrator, token);
            }

            // Same fallback as the options variant: send the user's prompt when no HTML could be
            // found.
            if (html == null && request.Type == AiRequestType.CreateJavascript && !skipHtmlPipeline)
            {
                requestForJavascript.Query = requestForJavascript.UserPrompt;
            }

            return await ExecuteCreateJavascriptCodeAiRequest(request, requestForJavascript, html, iframePathsByContext, token);
        }

        /// <summary>
        /// Turns the AI reply into a single IIFE string stored back on the response. It returns the
        /// iframe path the AI picked (code requests only) and, on failure, an error response
        /// instead of throwing.
        /// </summary>
        private async Task<(AiResponse, IHealedWebSelectorInfo, List<DomData>)> ExecuteCreateJavascriptCodeAiRequest(AiBaseRequest request, AiDomBasedRequest requestForJavascript, string html, Dictionary<int, List<DomData>> iframePathsByContext, CancellationToken token)
        {
            AiResponse javaScriptCodeOrSelectorByAi = null;
            IHealedWebSelectorInfo healedWebSelectorInfo = null;

            try
            {
                // Use PromptRegistry to get the appropriate prompt and model settings
                var prompt = PromptRegistry.GetPrompt(request.Type);
                var userMessages = new List<AiMessageContent>();
                // With HTML, `QueryFormat` receives the HTML as argument 0 and the user prompt as
                // argument 1; without it, the request's prepared `Query` is sent.
                var userPrompt = !string.IsNullOrEmpty(html)
                    ? string.Format(requestForJavascript.QueryFormat, html, requestForJavascript.UserPrompt)
                    : requestForJavascript.Query;

                userMessages.Add(AiMessageContent.Text(userPrompt));

                // A screenshot is attached only when explicitly requested and the browser actually
                // returns a non-empty one.
                if (request.BasedOnBrowserScreenshot == true)
                {
                    var integrator = await webAutomationIntegratorsRepository.GetChromeOrEdgeIntegrator();
                    if (integrator != null)
                    {
                        var screenshot = await integrator.GetScreenshot(token);
                        if (!string.IsNullOrEmpty(screenshot))
                        {
                            userMessages.Add(AiMessageContent.Screenshot(screenshot));
                        }
                    }
                }

                // Execute the prompt with the user messages
                javaScriptCodeOrSelectorByAi = await aiPromptService.AskWithPromptAsync(
                    request.Type,
                    userMessages,
                    requestForJavascript.MaxTokens > 0 ? requestForJavascript.MaxTokens : prompt.MaxTokens,
                    requestForJavascript.AiType,
                    !string.IsNullOrEmpty(requestForJavascript.Model) ? requestForJavascript.Model : prompt.Model,
                    requestForJavascript.Temperature,
                    "Generate Javascript code",
                    token,
                    new List<string> { "javascript-generation", request.Type == AiRequestType.CreateJavascriptSelector ? "selector" : "code" });

                logger.Info(LogCyvovelContext.PlayerEngine, $"Request Create javaScript by AI");

                // A null reply is passed through untouched, with no healed info and no iframe
                // path.
                if (javaScriptCodeOrSelectorByAi.Response == null)
                {
                    return (javaScriptCodeOrSelectorByAi, null, null);
                }

                var javaScriptCode = javaScriptCodeOrSelectorByAi.Response.Trim();
                if (javaScriptCode.Contains("```"))
                {
                    // Strips Markdown fences with any language tag: "```javascript\nreturn
                    // 1;\n```" becomes "return 1;".
                    javaScriptCode = Regex.Replace(javaScriptCode, @"```\w*\s*\n?", "").Trim();
                }

                // Parse SELECTED_CONTEXT from AI response to pick the correct HTML context's iframe path
                List<DomData> selectedIframePath = null;
                if (iframePathsByContext != null)
                {
                    logger.Info(LogCyvovelContext.PlayerEngine, $"[IframePath] iframePathsByContext has {iframePathsByContext.Count} entries: [{string.Join(", ", iframePathsByContext.Select(kv => $"CONTEXT_{kv.Key}={kv.Value.Count} items"))}]");
                    // Multiline anchors let a line such as "SELECTED_CONTEXT: 2" sit anywhere in
                    // the reply; only the first such line is used.
                    var contextMatch = Regex.Match(javaScriptCode, @"^\s*SELECTED_CONTEXT:\s*(\d+)\s*$", RegexOptions.Multiline);
                    logger.Info(LogCyvovelContext.PlayerEngine, $"[IframePath] SELECTED_CONTEXT regex match: {contextMatch.Success}, value='{(contextMatch.Success ? contextMatch.Groups[1].Value : "N/A")}'");
                    if (contextMatch.Success)
                    {
                        // The number refers to the CONTEXT_n labels given to the HTML fragments,
                        // and is used as the key into `iframePathsByContext`.
                        int selectedContext = int.Parse(contextMatch.Groups[1].Value);
                        if (iframePathsByContext.ContainsKey(selectedContext))
                        {
                            selectedIframePath = iframePathsByContext[selectedContext];
                            logger.Info(LogCyvovelContext.PlayerEngine, $"AI selected HTML CONTEXT_{selectedContext}, iframePath has {selectedIframePath.Count} entries: [{string.Join(" > ", selectedIframePath.Select(d => d.Type + ":" + d.Value))}]");
                        }
                        else
                        {
                            logger.Info(LogCyvovelContext.PlayerEngine, $"[IframePath] CONTEXT_{selectedContext} not found in dictionary!");
                        }
                        // Remove the SELECTED_CONTEXT line from the code
                        javaScriptCode = javaScriptCode.Remove(contextMatch.Index, contextMatch.Length).Trim();
                    }
                }
                else
                {
                    logger.Info(LogCyvovelContext.PlayerEngine, "[IframePath] iframePathsByContext is null");
                }

                // An IIFE reply is unwrapped to its body so it is not double-wrapped below: "(()
                // => { return 1; })();" becomes "return 1;".
                var javaScriptCodeToExecute = javaScriptCode.Trim();
                if (javaScriptCodeToExecute.StartsWith("(() =>") || javaScriptCodeToExecute.StartsWith("(function"))
                {
                    // Only a fully invoked form ending in ")();" is unwrapped; a wrapper without
                    // the trailing semicolon keeps its shell and is wrapped again.
                    if (javaScriptCodeToExecute.EndsWith(")();"))
                    {
                        var firstBrace = javaScriptCodeToExecute.IndexOf('{');
                        var lastBrace = javaScriptCodeToExecute.LastIndexOf('}');
                        // The body is taken between the first "{" and the last "}"; the check
                        // guards against replies with no braces.
                        if (firstBrace >= 0 && lastBrace > firstBrace)
                        {
                            javaScriptCode = javaScriptCodeToExecute.Substring(firstBrace + 1, lastBrace - firstBrace - 1).Trim();
                        }
                    }
                }

                var actionType = TelraVan.Player.PlayableScript.MustBeRunWith.RunJavascriptCommand.ToString();
                // Every successful reply is rewrapped as an IIFE, whether or not it was unwrapped
                // above.
                javaScriptCodeOrSelectorByAi.Response = "(() => {\n" + javaScriptCode + "\n})();";
                healedWebSelectorInfo = new HealedWebSelectorInfo(javaScriptCodeOrSelectorByAi.Response, TelraVan.Player.PlayableScript.SelectorType.Javascript.ToString(), html, null, null, javaScriptCodeOrSelectorByAi.TotalInputTokens, javaScriptCodeOrSelectorByAi.TotalOutputTokens, actionType);

                // The iframe path is only meaningful for code generation; selector replies never
                // return one.
                var iframePath = request.Type == AiRequestType.CreateJavascript ? selectedIframePath : null;
                return (javaScriptCodeOrSelectorByAi, healedWebSelectorInfo, iframePath);
            }
            catch (Exception ex)
            {
                logger.Error(ex, LogCyvovelContext.PlayerEngine, $"Error executing AI request");
                // If the AI had answered before the failure, its text is kept in the healed info,
                // prefixed with "Internal Error: ", and the response is left as is. Otherwise a
                // fresh error response is built with the request's Id.
                if (javaScriptCodeOrSelectorByAi?.Response != null)
                {
                    healedWebSelectorInfo = new HealedWebSelectorInfo("Internal Error: " + javaScriptCodeOrSelectorByAi.Response, TelraVan.Player.PlayableScript.SelectorType.Javascript.ToString(), html, null, null, javaScriptCodeOrSelectorByAi.TotalInputTokens, javaScriptCodeOrSelectorByAi.TotalOutputTokens, string.Empty);
                }
                else
                {
                    javaScriptCodeOrSelectorByAi = new AiResponse(requestForJavascript.Id)
                    {
                        ErrorCode = AiErrorCode.InternalError,
                        ErrorMessage = "Internal Error"
                    };
                }
            }

            // Both error branches reach here, always without an iframe path.
            return (javaScriptCodeOrSelectorByAi, healedWebSelectorInfo, null);
        }

        /// <summary>
        /// True for action types starting with "enter value", or exactly "KEY", ignoring case.
        /// </summary>
        private static bool IsTypingActionType(string actionType)
        {
            return !string.IsNullOrEmpty(actionType) &&
                (actionType.StartsWith("enter value", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(actionType, "KEY", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Collects HTML fragments around `word` and picks the relevant ones via GetHtmlsByWord.
        /// Any failure is logged and rethrown as a generic "Invalid DOM" exception.
        /// </summary>
        public WordAndHtmls GetOptionalHtmls(string userPrompt, string actionType, string word, IWebAutomationIntegrator webAutomationIntegrator, string containerTag, bool isTable,
            bool focusOnWindow = true)
        {
            try
            {
                // A "isTable. field:" prefix on the word forces table mode and is removed before
                // searching; "isTable. field:Name" searches for "Name".
                if (word != null && word.StartsWith("isTable. field:"))
                {
                    logger.Info(LogCyvovelContext.PlayerEngine, $"Action is in a table.");
                    isTable = true;
                    word = word.Replace("isTable. field:", "");
                }

                // Broader than `isTypingAction`: any action starting with "key", or a prompt
                // starting with "enter ", also counts as input.
                var isInInput = (!string.IsNullOrEmpty(actionType) && actionType.ToLower().StartsWith("enter value")) || actionType.ToLower().StartsWith("key") || userPrompt.ToLower().StartsWith("enter ");
                var isTypingAction = IsTypingActionType(actionType);
                var isValueHelperAction = userPrompt.ToLowerInvariant().Contains("value helper");
                var list = new List<string>();
                // The integrator fills `list` in place with HTML fragments in which the word is
                // marked.
                webAutomationIntegrator.GetHtmlsWithMarkWords(word, isInInput, list, isTypingAction);

                if (isInInput)
                {
                    logger.Info(LogCyvovelContext.PlayerEngine, $"AI: Action is in an input.");
                }

                WordAndHtmls w = GetHtmlsByWord(list, isTable, isTypingAction, isValueHelperAction, containerTag);
                // The returned word is the cleaned one, without the table prefix.
                w.word = word;
                return w;
            }
            catch (Exception ex)
            {
                logger.Error(ex, LogCyvovelContext.PlayerEngine, $"Invalid DOM");
                // The original exception is only logged; callers receive just the generic message.
                throw new Exception($"Invalid DOM");
            }
        }
    }
}
