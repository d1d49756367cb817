/*
 * Adds AI-assisted helpers to the web instruction player for self-healing selectors and for scroll
 * handling. The self-healing method works in two AI calls. First it gets a target word from the
 * screenshot and the instruction, falling back to text extraction. Then it picks and shrinks
 * candidate HTML chunks and sends them in a combined request, whose JSON yields an XPath, an
 * improved instruction and healed-selector info. The scroll methods send iframe HTML, and
 * screenshots where needed, to the prompt service and parse a ScrollDetectionAiResponse, returning
 * null whenever the result can't be used. Static HtmlAgilityPack helpers strip scripts, styles,
 * comments, attributes and surplus table rows to make HTML smaller. SelectCorrectHtmlChunkAsync
 * asks the AI for a chunk index and clamps it to the array.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using HtmlAgilityPack;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Cyvovel.Infra.Log;
using CyvovelAI.Interfaces;
using CyvovelAI.Models;
using CyvovelAI.Models.DomBasedRequests;
using TelraVan.Interfaces;
using TelraVan.Player.PlayableScript;
using TelraVan.WebRecorder.Model;
using PlayerLogic.Interfaces.WebPlayer;
using PlayerLogic.Utils;
using PlayerLogic.WebPlayer.WebSelectors;

namespace PlayerLogic.WebPlayer;

public partial class WebInstructionAIPlayer : InstructionAIPlayer
{
    /// <summary>
    /// Returns either a filled DomBasedResponse with healed-selector info, or a DomBasedResponse
    /// carrying only Error with null info; every failure path, including cancellation caught by the
    /// general handler, takes the second form rather than throwing.
    /// </summary>
    public async Task<(DomBasedResponse, IHealedWebSelectorInfo?)> GetInstructionXpathWithImprovedCombinedProcessing(
        PlayableScriptWebInstruction webInstruction,
        string screenshot,
        CancellationToken token)
    {
        try
        {
            var stopwatch = Stopwatch.StartNew();
            logger.Info(LogCyvovelContext.RunnerV3, "Starting 2-call improved AI processing for XPath generation");

            // The integrator is used later both to collect candidate HTML chunks and to read the
            // live DOM when no chunks are found.
            var webAutomationIntegrator = await webAutomationIntegratorsRepository.GetIntegrator(webInstruction, true, token);

            // Prepare instruction text with variables replaced for both calls
            var instructionText = webInstruction.DisplayText;
            // Each "{Name}" placeholder is replaced by the variable's value, so "Click {btn}" with
            // btn = "Save" becomes "Click Save"; variables with a null value leave their
            // placeholder in the text.
            foreach (var variable in webInstruction.Variables)
            {
                if (variable.Value != null)
                {
                    instructionText = instructionText.Replace($"{{{variable.Name}}}", variable.Value);
                }
            }

            // CALL 1: Quick target word extraction from screenshot and instruction
            logger.Info(LogCyvovelContext.RunnerV3, "Making first AI call to get target word from screenshot and sentence");
            
            // The instruction is wrapped in the Sentence delimiters, followed by the screenshot as
            // a second content part.
            var inputForFirstCall = $"Input:\r\n<<<Sentence\r\n{instructionText}\r\nSentence>>>";
            
            var firstCallContent = new List<AiMessageContent>
            {
                AiMessageContent.Text(inputForFirstCall),
                AiMessageContent.Screenshot(screenshot)
            };
            
            var firstResponse = await aiPromptService.AskWithPromptAsync(
                AiRequestType.DomKeywordExtraction,
                firstCallContent,
                "Self healing",
                token,
                new List<string> { "keyword-extraction", "combined-processing" });
            
            var aiResponse = firstResponse;
            // A null response becomes an empty string so that it falls into the text-extraction
            // fallback below.
            string targetWord = aiResponse.Response ?? "";
            
            // Handle case where AI cannot find target word from screenshot - fallback to text extraction
            if (string.IsNullOrEmpty(targetWord) || targetWord.ToLower().Contains("not found"))
            {
                logger.Warn(LogCyvovelContext.RunnerV3, "First AI call failed to find target word, trying text extraction as fallback");
                // The fallback works on the variable-substituted instruction text alone; if it
                // also yields nothing, the method returns before any HTML work or second AI call.
                targetWord = ExtractTargetWordFromInstruction(instructionText);
                
                if (string.IsNullOrEmpty(targetWord))
                {
                    return (new DomBasedResponse { Error = "Unable to extract target word for HTML processing" }, null);
                }
            }
            
            // This figure also includes the integrator lookup and variable replacement, because
            // the stopwatch started before them.
            var firstCallTime = stopwatch.ElapsedMilliseconds;
            logger.Info(LogCyvovelContext.RunnerV3, $"Target word from first AI call: '{targetWord}' (took {firstCallTime}ms)");

            // Get candidate HTML chunks
            var actionType = webInstruction.ActionType.ToString();
            // The flag for table data is true only when the instruction carries TableData; chunks
            // are searched by the instruction, action type and target word.
            var wordsAndHtml = GetOptionalHtmls(instructionText, actionType, targetWord, 
                webAutomationIntegrator, null, webInstruction.TableData != null, true);
            
            // Extract the raw HTML from chunks
            string sanitizedHtml = "";
            if (wordsAndHtml?.htmlsArray != null && wordsAndHtml.htmlsArray.Length > 0)
            {
                // Prefer a single chunk that mentions a popup or modal; otherwise combine chunks.
                if (wordsAndHtml.htmlsArray.Length > 1)
                {
                    // A chunk mentioning popup or modal is used alone only when exactly one such
                    // chunk exists; with zero or several, for example two chunks containing
                    // "modal", selection falls through to the target-word filter.
                    var popupChunks = wordsAndHtml.htmlsArray
                        .Where(s => s.Contains("popup", StringComparison.OrdinalIgnoreCase)
                            || s.Contains("modal", StringComparison.OrdinalIgnoreCase))
                        .ToArray();

                    if (popupChunks.Length == 1)
                    {
                        sanitizedHtml = popupChunks[0];
                        logger.Info(LogCyvovelContext.RunnerV3, $"Using single popup/modal chunk: {sanitizedHtml.Length} characters");
                    }
                    else
                    {
                        var containingChunks = wordsAndHtml.htmlsArray
                            .Where(chunk => chunk.Contains(targetWord, StringComparison.OrdinalIgnoreCase))
                            .ToArray();

                        if (containingChunks.Length > 0)
                        {
                            // Chunks that contain the target word (case-insensitive) are joined
                            // with an HTML comment marker, so the boundaries stay visible in the
                            // combined markup.
                            sanitizedHtml = string.Join("\n<!-- NEXT HTML CHUNK -->\n", containingChunks);
                            logger.Info(LogCyvovelContext.RunnerV3, $"Combined {containingChunks.Length} HTML chunks containing target word: {sanitizedHtml.Length} total characters");
                        }
                        else
                        {
                            sanitizedHtml = string.Join("\n<!-- NEXT HTML CHUNK -->\n", wordsAndHtml.htmlsArray);
                            logger.Info(LogCyvovelContext.RunnerV3, $"No chunks contain target word, combined all {wordsAndHtml.htmlsArray.Length} chunks: {sanitizedHtml.Length} total characters");
                        }
                    }
                }
                else
                {
                    sanitizedHtml = wordsAndHtml.htmlsArray[0];
                    logger.Info(LogCyvovelContext.RunnerV3, $"Using single HTML chunk: {sanitizedHtml.Length} characters");
                }
                
                // Add Cyvovel event attribute
                sanitizedHtml = AddCyvovelEventAttribute(sanitizedHtml);
                // Measured after the event attribute is added, so the logged reduction covers only
                // OptimizeHtmlForAI.
                var sizeBeforeOptimization = sanitizedHtml.Length;
                logger.Info(LogCyvovelContext.RunnerV3, $"HTML size before optimization: {sizeBeforeOptimization} characters");
                
                // Reduce HTML size for the AI call
                sanitizedHtml = OptimizeHtmlForAI(sanitizedHtml, targetWord);
                logger.Info(LogCyvovelContext.RunnerV3, $"Final HTML size: {sanitizedHtml.Length} characters (reduced by {sizeBeforeOptimization - sanitizedHtml.Length} characters)");
            }
            else
            {
                // Fallback to minimal sanitization of the current DOM when no chunks were found
                logger.Warn(LogCyvovelContext.RunnerV3, "Old sanitization approach found no HTML chunks, falling back to minimal sanitization");
                // When the DOM dictionary has no "currentDom" key, an empty string goes through
                // minimal sanitization and optimization.
                var domWithScreenshot = webAutomationIntegrator.GetCurrentDOM(true);
                var fallbackHtml = domWithScreenshot.ContainsKey("currentDom") ? domWithScreenshot["currentDom"] : "";
                sanitizedHtml = MinimalSanitizeHtml(fallbackHtml);
                sanitizedHtml = OptimizeHtmlForAI(sanitizedHtml, targetWord);
            }
            
            // HTML time is total elapsed time minus the time recorded after the first call, so it
            // includes chunk gathering, attribute addition and optimization.
            var htmlProcessingTime = stopwatch.ElapsedMilliseconds - firstCallTime;
            logger.Info(LogCyvovelContext.RunnerV3, $"HTML processing completed in {htmlProcessingTime}ms");

            // CALL 2: Combined processing with optimized HTML
            logger.Info(LogCyvovelContext.RunnerV3, "Making second AI call with optimized HTML for combined processing");
            
            var request = new AiGetXpathWithImprovedCombinedProcessingRequest("placeholder", false, webInstruction.AiSettings)
            {
                InstructionText = instructionText,
                ActionType = webInstruction.ActionType.ToString(),
                SanitizedHtml = sanitizedHtml,
                TargetWord = targetWord,
                FeatureName = "Self healing"
            };
            // QueryFormat receives four positional arguments in the order action type,
            // instruction, HTML, target word; changing that order changes what each placeholder in
            // the format receives.
            request.Query = string.Format(request.QueryFormat, 
                request.ActionType, request.InstructionText, request.SanitizedHtml, request.TargetWord);

            // Debug: Check if HTML contains the target word
            if (!string.IsNullOrEmpty(targetWord))
            {
                // Only logged; whether the HTML contains the word does not change the request.
                var containsTargetWord = sanitizedHtml.Contains(targetWord, StringComparison.OrdinalIgnoreCase);
                logger.Info(LogCyvovelContext.RunnerV3, $"HTML contains target word '{targetWord}': {containsTargetWord}");
            }

            var beforeSecondCall = stopwatch.ElapsedMilliseconds;
            // The second call's duration is timed separately from the stopwatch total so that it
            // can be reported on its own.
            var secondResponse = await aiService.AskAsync(request, token, instructionExecuteManager);
            var secondCallTime = stopwatch.ElapsedMilliseconds - beforeSecondCall;

            // A non-success code and an empty body are both failures; a missing ErrorMessage falls
            // back to a generic text.
            if (secondResponse.ErrorCode != AiErrorCode.Success || string.IsNullOrEmpty(secondResponse.Response))
            {
                return (new DomBasedResponse { Error = secondResponse.ErrorMessage ?? "AI request failed" }, null);
            }

            // Parse combined response
            var combinedResponse = JsonConvert.DeserializeObject<AiImprovedCombinedProcessingResponse>(secondResponse.Response);
            
            // Malformed JSON throws and ends in the outer catch; this branch handles a body that
            // parses to null.
            if (combinedResponse == null)
            {
                return (new DomBasedResponse { Error = "Failed to parse AI response" }, null);
            }

            // Check if the response contains an error
            if (!string.IsNullOrEmpty(combinedResponse.Error))
            {
                // An error reported inside the AI's JSON is passed through unchanged as the
                // response error.
                return (new DomBasedResponse { Error = combinedResponse.Error }, null);
            }

            // Convert to DomBasedResponse
            var domBasedResponse = new DomBasedResponse
            {
                Xpath = combinedResponse.Xpath,
                ImprovedPrompt = combinedResponse.ImprovedInstruction,
                ActionType = combinedResponse.ActionType
            };

            // This extra awaited call comes after parsing, so if it throws, the outer catch
            // discards the already parsed XPath.
            var autName = await GetAutNameAsync(webInstruction, screenshot, token);
            // The stored HTML is exactly what the second call saw, and the token counts come from
            // the second call only.
            var healedWebSelectorInfo = new HealedWebSelectorInfo(
                combinedResponse.Xpath,
                SelectorType.XPath.ToString(),
                sanitizedHtml,
                null,
                autName,
                secondResponse.TotalInputTokens,
                secondResponse.TotalOutputTokens,
                MustBeRunWith.ImmediatelyAfterWebInstruction.ToString());

            var totalTime = stopwatch.ElapsedMilliseconds;
            // Success is logged only after both the response and the healed-selector info have
            // been built.
            logger.Info(LogCyvovelContext.RunnerV3, $"2-call improved AI processing completed successfully. XPath: {combinedResponse.Xpath}");
            logger.Info(LogCyvovelContext.RunnerV3, $"Performance breakdown - First call: {firstCallTime}ms, HTML processing: {htmlProcessingTime}ms, Second call: {secondCallTime}ms, Total: {totalTime}ms");

            return (domBasedResponse, healedWebSelectorInfo);
        }
        catch (Exception ex)
        {
            // Any exception, including one from deserialization or the AUT name lookup, is logged
            // and turned into a generic error result.
            logger.Error(ex, LogCyvovelContext.RunnerV3, "Error in 2-call improved AI processing");
            return (new DomBasedResponse { Error = "Internal error during AI processing" }, null);
        }
    }

    /// <summary>
    /// Returns null for empty HTML, an empty AI response, a null parse result or a result without a
    /// scrollbar handle XPath; cancellation propagates, and other exceptions become null.
    /// </summary>
    public async Task<ScrollDetectionAiResponse?> FindScrollbarAsync(
        string? iframeHtml, string direction, CancellationToken token)
    {
        try
        {
            if (string.IsNullOrEmpty(iframeHtml)) return null;

            // Use full iframe HTML (NOT trimmed — trimming breaks XPath indices)
            var htmlContent = $"<<<html\r\n{iframeHtml}\r\nhtml>>>\r\n\r\n<<<direction\r\n{direction}\r\ndirection>>>";
            // Only text is sent here, with no screenshot; the direction string goes into its own
            // delimited block unchanged.
            var messages = new List<AiMessageContent> { AiMessageContent.Text(htmlContent) };

            var response = await aiPromptService.AskWithPromptAsync(
                AiRequestType.FindScrollbar,
                messages,
                "Scroll detection",
                token,
                new List<string> { "find-scrollbar" });

            if (string.IsNullOrEmpty(response?.Response))
            {
                logger.Info(LogCyvovelContext.RunnerV3, $"[AiScroll] Empty FindScrollbar response");
                return null;
            }

            logger.Info(LogCyvovelContext.RunnerV3, $"[AiScroll] FindScrollbar AI: {response.Response}");

            // XPaths are sanitized before the validity check, so the check below sees the
            // sanitized handle XPath.
            var result = JsonConvert.DeserializeObject<ScrollDetectionAiResponse>(response.Response);
            result?.SanitizeXpaths();

            // Only the handle XPath is required; a result whose container XPath is null is still
            // returned.
            if (result == null || string.IsNullOrEmpty(result.ScrollbarHandleXpath))
            {
                logger.Info(LogCyvovelContext.RunnerV3, $"[AiScroll] No scrollbar found in HTML");
                return null;
            }

            logger.Info(LogCyvovelContext.RunnerV3,
                $"[AiScroll] AI returned ScrollContainerXpath: {result.ScrollContainerXpath ?? "null"}");

            return result;
        }
        catch (OperationCanceledException)
        {
            // Rethrown so callers can stop on cancellation; this clause must come before the
            // general catch, because OperationCanceledException is also an Exception.
            throw;
        }
        catch (Exception ex)
        {
            logger.Error(ex, LogCyvovelContext.RunnerV3, $"[AiScroll] FindScrollbar failed");
            return null;
        }
    }

    /// <summary>
    /// Asks the AI, from the recording-time and current screenshots, whether scrolling is needed to
    /// reach the target. A detection is returned only when it says scrolling is needed and gives
    /// container coordinates plus a target XPath template.
    /// </summary>
    public async Task<ScrollDetectionAiResponse?> DetectScrollNeededAsync(
        PlayableScriptWebInstruction webInstruction,
        string currentScreenshot,
        string recordingScreenshot,
        string? targetWord,
        string? iframeHtml,
        CancellationToken token)
    {
        try
        {
            // Both screenshots are required; without either, no AI call is made.
            if (string.IsNullOrEmpty(currentScreenshot) || string.IsNullOrEmpty(recordingScreenshot))
                return null;

            var displayText = webInstruction.DisplayText ?? string.Empty;
            // A null target word interpolates as empty text, and null HTML is replaced by an empty
            // string, so the three delimited blocks are always present.
            var promptText =
                $"<<<targetText\r\n{targetWord}\r\ntargetText>>>\r\n\r\n" +
                $"<<<instruction\r\n{displayText}\r\ninstruction>>>\r\n\r\n" +
                $"<<<html\r\n{iframeHtml ?? ""}\r\nhtml>>>";

            // The recording screenshot comes before the current one; swapping them changes which
            // image the prompt sees as the reference.
            var messages = new List<AiMessageContent>
            {
                AiMessageContent.Text(promptText),
                AiMessageContent.Screenshot(recordingScreenshot),
                AiMessageContent.Screenshot(currentScreenshot)
            };

            var response = await aiPromptService.AskWithPromptAsync(
                AiRequestType.DetectScrollNeeded,
                messages,
                "Scroll detection",
                token,
                new List<string> { "detect-scroll-needed" });

            if (string.IsNullOrEmpty(response?.Response))
            {
                logger.Info(LogCyvovelContext.RunnerV3, $"[AiScroll] Empty AI response");
                return null;
            }

            logger.Info(LogCyvovelContext.RunnerV3, $"[AiScroll] AI: {response.Response}");
            var detection = JsonConvert.DeserializeObject<ScrollDetectionAiResponse>(response.Response);
            detection?.SanitizeXpaths();

            // The explanation is logged even when no scroll is needed, and is null-safe if parsing
            // produced nothing.
            if (detection == null || !detection.NeedsScroll)
            {
                logger.Info(LogCyvovelContext.RunnerV3, $"[AiScroll] No scroll needed: {detection?.Explanation}");
                return null;
            }

            // Validate required fields for a usable scroll result
            if (!detection.ScrollContainerX.HasValue
                || !detection.ScrollContainerY.HasValue
                || string.IsNullOrEmpty(detection.TargetWordXpathTemplate))
            {
                logger.Warn(LogCyvovelContext.RunnerV3, $"[AiScroll] Missing container coordinates or template XPath");
                return null;
            }

            return detection;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            logger.Error(ex, LogCyvovelContext.RunnerV3, $"[AiScroll] Failed");
            return null;
        }
    }

    /// <summary>
    /// Returns the trimmed markup, or the input unchanged if loading or trimming throws.
    /// </summary>
    public static string TrimHtmlForScrollbarDiscovery(string html)
    {
        try
        {
            var doc = new HtmlDocument();
            doc.LoadHtml(html);

            // Remove script, style, and comment nodes
            var scripts = doc.DocumentNode.SelectNodes("//script");
            // HtmlAgilityPack's SelectNodes returns null when nothing matches, so each removal
            // loop falls back to an empty sequence.
            foreach (var s in scripts ?? Enumerable.Empty<HtmlNode>())
                s.Remove();

            var styles = doc.DocumentNode.SelectNodes("//style");
            foreach (var s in styles ?? Enumerable.Empty<HtmlNode>())
                s.Remove();

            var comments = doc.DocumentNode.SelectNodes("//comment()");
            foreach (var c in comments ?? Enumerable.Empty<HtmlNode>())
                c.Remove();

            // Table rows are trimmed last, after script, style and comment nodes are gone, keeping
            // at most three ordinary rows per tbody.
            TrimTableRowsPreservingScroll(doc.DocumentNode, maxRowsPerTbody: 3);
            return doc.DocumentNode.OuterHtml;
        }
        catch
        {
            return html;
        }
    }

    /// <summary>
    /// Keeps only id, class, role, cyvovel-word and aria-* attributes on all elements.
    /// </summary>
    private static void StripAllAttributesExceptWhitelist(HtmlNode root)
    {
        // Names are lowercased before comparison, so "ID" or "Aria-Label" are kept just like their
        // lowercase forms.
        var keep = new HashSet<string> { "id", "class", "role", "cyvovel-word" };
        var all = root.SelectNodes("//*");
        if (all == null) return;

        foreach (var node in all)
        {
            if (!node.HasAttributes) continue;
            // Iterating backwards keeps RemoveAt from shifting the indices of attributes not yet
            // visited.
            for (int i = node.Attributes.Count - 1; i >= 0; i--)
            {
                var attr = node.Attributes[i].Name.ToLower();
                if (!keep.Contains(attr) && !attr.StartsWith("aria-"))
                    node.Attributes.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Removes only the listed attributes from every element carrying them, leaving all other
    /// attributes in place.
    /// </summary>
    private static void SanitizeVerboseAttributes(HtmlNode root)
    {
        var verboseAttrs = new[] { "style", "data-sap-ls-style", "lsdata", "lsevents" };
        foreach (var attr in verboseAttrs)
        {
            // One document-wide XPath query per attribute name finds the elements carrying it; a
            // null result means none do.
            var nodes = root.SelectNodes($"//*[@{attr}]");
            if (nodes == null) continue;
            foreach (var node in nodes)
                node.Attributes.Remove(attr);
        }
    }

    /// <summary>
    /// Keeps max <paramref name="maxRowsPerTbody"/> rows per tbody, always preserving rows that contain scroll elements.
    /// </summary>
    private static void TrimTableRowsPreservingScroll(HtmlNode root, int maxRowsPerTbody)
    {
        // XPath contains() is case-sensitive, which is why both "scroll"/"Scrollbar"/"scrollbar"
        // and "scb"/"SCB" variants are tested.
        var scrollExpr = "//*[contains(@class,'scroll') or contains(@id,'scroll') or @role='scrollbar' or contains(@class,'SCB')]";
        var tbodies = root.SelectNodes("//tbody");
        if (tbodies == null) return;

        foreach (var tbody in tbodies)
        {
            var rows = tbody.SelectNodes("./tr");
            // Only direct tr children are counted, and a tbody with no more rows than the limit is
            // left untouched.
            if (rows == null || rows.Count <= maxRowsPerTbody) continue;

            // Only rows without scroll elements count toward the limit, and rows with them are
            // always kept. With 5 rows, a limit of 3 and row 2 holding a scrollbar, rows 0, 1 and
            // 3 fill the quota, row 2 stays and row 4 is removed.
            int kept = 0;
            for (int i = 0; i < rows.Count; i++)
            {
                // The second expression starts with ".//", so it looks only at descendants of the
                // current row.
                var hasScroll = rows[i].SelectNodes(scrollExpr) != null
                    || rows[i].SelectNodes(".//*[contains(@id,'scb') or contains(@id,'SCB') or contains(@class,'Scrollbar') or contains(@class,'scrollbar')]") != null;

                if (!hasScroll)
                {
                    if (kept >= maxRowsPerTbody)
                        rows[i].Remove();
                    else
                        kept++;
                }
            }
        }
    }

    /// <summary>
    /// Returns 0 without any AI call when there is no array or at most one chunk. Otherwise the
    /// AI's plain-integer reply is used, and any failure, including cancellation, falls back to 0.
    /// </summary>
    public async Task<int> SelectCorrectHtmlChunkAsync(WordAndHtmls wordsAndHtml, string instructionText, string screenshot, CancellationToken token)
    {
        if (wordsAndHtml.htmlsArray == null || wordsAndHtml.htmlsArray.Length <= 1)
        {
            return 0;
        }

        try
        {
            // The chunks are sent as the pre-joined htmlsAsString, not as the array, with the
            // instruction in a Sentence block ahead of them.
            var htmlsContent = $"Input:\r\n<<<Sentence\r\n{instructionText}\r\nSentence>>>\r\n\r\n<<<Htmls\r\n{wordsAndHtml.htmlsAsString}\r\nHtmls>>>";
            
            var content = new List<AiMessageContent>
            {
                AiMessageContent.Text(htmlsContent),
                AiMessageContent.Screenshot(screenshot)
            };
            
            var response = await aiPromptService.AskWithPromptAsync(
                AiRequestType.GetHtmls,
                content,
                "Scroll detection",
                token,
                new List<string> { "html-selection" });

            // The whole reply must parse as an integer; any extra text makes TryParse fail and the
            // method use chunk 0.
            if (!string.IsNullOrEmpty(response?.Response) && int.TryParse(response.Response, out int selectedIndex))
            {
                logger.Info(LogCyvovelContext.RunnerV3, $"[AiScroll] AI selected chunk #{selectedIndex}");
                // An index past the end is clamped to the last chunk, so a reply of 7 with 3
                // chunks gives 2.
                return Math.Min(selectedIndex, wordsAndHtml.htmlsArray.Length - 1);
            }
        }
        catch (Exception ex)
        {
            // Logged only as a warning, because the method still returns a usable default index.
            logger.Warn(ex, LogCyvovelContext.RunnerV3, $"[AiScroll] Chunk selection AI call failed");
        }

        logger.Info(LogCyvovelContext.RunnerV3, $"[AiScroll] Could not determine correct chunk, using chunk 0");
        return 0;
    }
}
