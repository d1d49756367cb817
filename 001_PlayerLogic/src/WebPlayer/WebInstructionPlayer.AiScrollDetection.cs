/*
 * Recovers instructions whose element could not be found, and holds helpers for that work.
 * TryAiScrollDetection runs in this order: check that AI is enabled, choose a target word, switch
 * into the instruction's frame or shadow DOM, ask the AI whether scrolling is needed, scroll the
 * container found at the AI's coordinates, fall back to an AI-found scrollbar near a visible
 * anchor word, and then replay the instruction. A successful replay is returned as Required, with
 * a generated scroll instruction to insert before it. GetRecordingScreenshot supplies the recorded
 * screenshot, downloading it from a URL and caching it on the instruction.
 * TryTableInstructionHealing picks the order of healing steps from the locator statuses, and
 * IsRecordedElementText compares a value against the recorded element text.
 */
using NLog;
using NLog.Targets;
using OpenQA.Selenium.Chrome;
using OpenQA.Selenium.Support.UI;
using Cyvovel.Infra.Data.Enums;
using Cyvovel.Infra.Interfaces;
using Cyvovel.Infra.Log;
using Cyvovel.Infra.Utils;
using Cyvovel.Infra.Utils.Http;
using TelraVan.Player;
using TelraVan.Player.PlayableScript;
using TelraVan.Utils;
using TelraVan.WebRecorder.Model;
using PlayerLogic.Interfaces.WebPlayer;
using PlayerLogic.WebPlayer.WebSelectors;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using IWebElement = OpenQA.Selenium.IWebElement;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace PlayerLogic.WebPlayer
{
    public partial class WebInstructionPlayer
    {
        #region AI Scroll Detection

        /// <summary>
        /// AI-driven scroll detection. Called when regular element finding fails.
        /// Takes current + recording screenshots, asks AI to detect if scroll is needed.
        /// If AI says yes: scrolls the detected container toward the target word, falling back
        /// to an AI-discovered scrollbar around the visible anchor word.
        /// On success, re-plays the original instruction.
        /// </summary>
        private async Task<WebInstructionPlayerResult?> TryAiScrollDetection(
            PlayableScriptWebInstruction webInstruction,
            IWebAutomationIntegrator webAutomationIntegrator,
            InstructionConfiguration instructionConfiguration,
            string currentScreenshot,
            string recordingScreenshot,
            CancellationToken token)
        {
            // OperationCanceledException is rethrown so that cancellation reaches the caller. Any
            // other failure is logged and turned into null, the same result as "no scroll
            // recovery".
            try
            {
                // Returns before any browser or timer state is changed.
                if (!instructionAndUserAndSettingsHasAIEnabled(webInstruction, instructionConfiguration))
                {
                    logger.Info(LogCyvovelContext.Player, "[AiScroll] AI is not enabled for this instruction, skipping scroll detection");
                    return null;
                }

                // Get target word from selectedValue variable or element text
                var selectedValueVar = webInstruction.Variables?.FirstOrDefault(v => v.Name == "selectedValue");
                // A non-empty selectedValue variable wins over the recorded element text. For
                // example, selectedValue "March" with DomElementText "Jan" gives "March". The word
                // may still be null or empty here, because the AI can supply one later.
                var targetWord = !string.IsNullOrEmpty(selectedValueVar?.FinalValue)
                    ? selectedValueVar.FinalValue
                    : webInstruction.DomElementText;

                // The AI query compares the current screenshot against this recording, so without
                // it there is nothing to detect. The method returns before the execution timer is
                // restarted.
                if (string.IsNullOrEmpty(recordingScreenshot))
                {
                    return null;
                }

                logger.Info(LogCyvovelContext.Player, $"[AiScroll] Starting — target='{targetWord ?? "(AI will extract)"}'");
                // RestartExecution restarts the execution window for this instruction uid. Every
                // later call in this block uses the returned token, not the caller's token.
                token = instructionExecuteManager.RestartExecution(webInstruction.Uid, 60000);

                // Temporarily switch to embedded frame/shadow-DOM for AI analysis
                webAutomationIntegrator.SwitchToDefaultContent();
                // When embedded documents are recorded, copies of their DomData entries and an
                // empty dictionary are passed to the switch. Otherwise the regular frame switch
                // for the instruction is used.
                if (webInstruction.EmbeddedDocumentsList != null && webInstruction.EmbeddedDocumentsList.Count > 0)
                {
                    var embeddedDocsCopy = webInstruction.EmbeddedDocumentsList
                        .Select(d => new DomData(d.Type, d.Value, d.XPath)).ToList();
                    await webAutomationIntegrator.SwitchToShadowDomAndFrame(
                        embeddedDocsCopy, new Dictionary<Guid, bool>(), webAutomationIntegrator);
                }
                else
                {
                    await SwitchToFrame(webInstruction, webAutomationIntegrator, token);
                }

                // Ask the AI whether scrolling is needed to reach the target.
                var scrollInfo = await webInstructionAiPlayer.DetectScrollNeededAsync(
                    webInstruction, currentScreenshot, recordingScreenshot, targetWord ?? "", null, token);

                // A null answer means the AI judged that scrolling would not help. An indication
                // is queued and the default DOM is restored before returning.
                if (scrollInfo == null)
                {
                    InstructionIndicationQueue.Enqueue(new InstructionIndication(webInstruction.Uid, "Scroll is not needed (detected by AI)"));
                    SwitchToDefaultWebDom(webInstruction, webAutomationIntegrator);
                    return null;
                }
                else
                {
                    InstructionIndicationQueue.Enqueue(new InstructionIndication(webInstruction.Uid, $"Scroll is needed (detected by AI)"));
                    // The target word is resolved again. selectedValue still has top priority,
                    // then the AI-extracted word, and otherwise the element text chosen earlier
                    // stays. For example, an empty selectedValue, DomElementText "Item" and AI
                    // word "Row 42" give "Row 42".
                    if (!string.IsNullOrEmpty(selectedValueVar?.FinalValue))
                    {
                        targetWord = selectedValueVar.FinalValue;
                    }
                    else if (!string.IsNullOrEmpty(scrollInfo.TargetWord))
                    {
                        targetWord = scrollInfo.TargetWord;
                        logger.Info(LogCyvovelContext.Player, $"[AiScroll] AI extracted target word: '{targetWord}'");
                    }

                    if (string.IsNullOrEmpty(targetWord))
                    {
                        logger.Warn(LogCyvovelContext.Player, $"[AiScroll] No target word available");
                        SwitchToDefaultWebDom(webInstruction, webAutomationIntegrator);
                        return null;
                    }
                }

                // Resolve container from AI coordinates.
                logger.Info(LogCyvovelContext.Player,
                    $"[AiScroll] Resolving container from point ({scrollInfo.ScrollContainerX}, {scrollInfo.ScrollContainerY})");
                // The null-forgiving .Value calls assume the AI returned both coordinates whenever
                // it returned a result. If either is null, the exception goes to the outer catch,
                // which logs it and returns null.
                var resolvedXpath = ResolveScrollContainerXpath(
                    webAutomationIntegrator, scrollInfo.ScrollContainerX!.Value, scrollInfo.ScrollContainerY!.Value);
                IElementWrapper? scrolledElement = null;

                if (string.IsNullOrEmpty(resolvedXpath))
                {
                    logger.Warn(LogCyvovelContext.Player,
                        "[AiScroll] Could not resolve container from coordinates — skipping native scroll, will try AI scrollbar");
                }
                else
                {
                    // The resolved XPath is written back into scrollInfo, so the anchor fallback
                    // and BuildScrollInstruction use this container and not the one the AI first
                    // guessed.
                    scrollInfo.ScrollContainerXpath = resolvedXpath;
                    logger.Info(LogCyvovelContext.Player,
                        $"[AiScroll] Scrolling '{scrollInfo.ScrollContainerXpath}' ({scrollInfo.Direction})");

                    // Log the container's opening markup for diagnostics.
                    try
                    {
                        // This block only logs diagnostics. The empty catch keeps a failed lookup
                        // or attribute read from stopping the scroll.
                        var containers = webAutomationIntegrator.FindElementsByXPath(scrollInfo.ScrollContainerXpath);
                        if (containers.Count > 0)
                        {
                            var containerHtml = containers[0].GetAttribute("outerHTML");
                            // Only the first 200 characters of the container's outer HTML are
                            // logged, to keep the log line short.
                            if (containerHtml?.Length > 200)
                            {
                                containerHtml = containerHtml.Substring(0, 200);
                            }
                            logger.Info(LogCyvovelContext.Player, $"[AiScroll] Container tag: {containerHtml}");
                        }
                    }
                    catch { }

                    InstructionIndicationQueue.Enqueue(new InstructionIndication(webInstruction.Uid, $"Scrolling..."));

                    // Scrolling stops after at most 20 scroll steps per direction. A null result
                    // means the target word never appeared in the container.
                    scrolledElement = await RuleDrivenPreparation.ScrollToValueAsync(
                        scrollInfo.ScrollContainerXpath, scrollInfo.TargetWordXpathTemplate,
                        targetWord!, scrollInfo.Direction ?? "vertical",
                        webAutomationIntegrator, token,
                        maxScrollsPerDirection: 20);
                }

                string? scrollbarHandleXpath = null;
                string? scrollbarTrackXpath = null;
                // Starts as the native container, which may be only the AI's original XPath when
                // resolution failed. It is replaced only when scrollbar discovery names another
                // container.
                string? effectiveContainerXpath = scrollInfo.ScrollContainerXpath;

                // When native scrolling did not reach the target, re-identify the scroll area
                // from the visible anchor word and retry with an AI-discovered scrollbar.
                bool containerUnverified = scrolledElement == null
                    && !string.IsNullOrEmpty(scrollInfo.VisibleAnchorWord);
                // This covers two cases: the container could not be resolved, so no native scroll
                // ran, or the native scroll ran but missed the target. Both need an anchor word
                // from the AI, and without one the method goes straight to the not-found exit.
                if (containerUnverified)
                {
                    logger.Info(LogCyvovelContext.Player, 
                        $"[AiScroll] Native scroll failed, identifying scroll area from anchor word '{scrollInfo.VisibleAnchorWord}'");
                    try
                    {
                        // Collects candidate HTML chunks around the anchor word. The AI then picks
                        // the chunk that matches the instruction text and the current screenshot.
                        var wordsAndHtml = webInstructionAiPlayer.GetOptionalHtmlsForScroll(scrollInfo.VisibleAnchorWord, webAutomationIntegrator);
                        if (wordsAndHtml.htmlsArray == null || wordsAndHtml.htmlsArray.Length == 0)
                        {
                            logger.Info(LogCyvovelContext.Player, "[AiScroll] No HTML chunks found for anchor word");
                        }
                        else
                        {
                            logger.Info(LogCyvovelContext.Player, $"[AiScroll] Built {wordsAndHtml.htmlsArray.Length} HTML chunk(s) around anchor word");
                            int selectedIndex = await webInstructionAiPlayer.SelectCorrectHtmlChunkAsync(
                                wordsAndHtml, webInstruction.DisplayText ?? "", currentScreenshot, token);
                            // The AI-chosen index is used directly. An index outside the array
                            // throws, and the catch below logs it as a failed discovery.
                            string selectedHtml = wordsAndHtml.htmlsArray[selectedIndex];
                            logger.Info(LogCyvovelContext.Player, $"[AiScroll] Selected chunk #{selectedIndex}, length={selectedHtml.Length}");
                            
                            // The selected chunk is trimmed before it is sent to the
                            // scrollbar-finding AI call. Both lengths are logged.
                            string trimmedHtml = WebInstructionAIPlayer.TrimHtmlForScrollbarDiscovery(selectedHtml);
                            logger.Info(LogCyvovelContext.Player, $"[AiScroll] Trimmed HTML from {selectedHtml.Length} to {trimmedHtml.Length} chars");
                            var scrollBarResult = await webInstructionAiPlayer.FindScrollbarAsync(
                                trimmedHtml,
                                scrollInfo.Direction ?? "vertical", token);
                                ScrollDetectionAiResponse? scrollBarExtract = scrollBarResult;
                            // A scrollbar handle XPath is required. The track may be null, and a
                            // null track is passed through as is.
                            if (scrollBarExtract != null &&
                                !string.IsNullOrEmpty(scrollBarExtract.ScrollbarHandleXpath))
                            {
                                // Use the discovered scrollbar handle, track and container.
                                scrollbarHandleXpath = scrollBarExtract.ScrollbarHandleXpath;
                                scrollbarTrackXpath = scrollBarExtract.ScrollbarTrackXpath;
                                // Falls back to the native container when the AI did not name one.
                                var newContainer = scrollBarExtract.ScrollContainerXpath ?? scrollInfo.ScrollContainerXpath;
                                effectiveContainerXpath = newContainer;
                                logger.Info(LogCyvovelContext.Player,
                                    $"[AiScroll] AI found scrollbar: handle={scrollbarHandleXpath}, track={scrollbarTrackXpath ?? "none"}, container={newContainer}");

                                InstructionIndicationQueue.Enqueue(new InstructionIndication(webInstruction.Uid, "Scrolling..."));

                                // Scroll toward the target using the discovered handle and track.
                                scrolledElement = await RuleDrivenPreparation.ScrollToValueAsync(
                                    newContainer, scrollInfo.TargetWordXpathTemplate,
                                    targetWord!, scrollInfo.Direction ?? "vertical",
                                    webAutomationIntegrator, token,
                                    scrollbarHandleXpath: scrollbarHandleXpath,
                                    scrollbarTrackXpath: scrollbarTrackXpath);
                            }
                            else
                            {
                                logger.Info(LogCyvovelContext.Player, "[AiScroll] AI could not find scrollbar in selected chunk");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed discovery is logged only. Control goes on to the
                        // scrolledElement check, which then sees null.
                        logger.Warn(ex, LogCyvovelContext.Player, "[AiScroll] Scroll area discovery failed");
                    }
                }

                // Neither scrolling path found the target, so the default DOM is restored and no
                // recovery is reported.
                if (scrolledElement == null)
                {
                    SwitchToDefaultWebDom(webInstruction, webAutomationIntegrator);
                    logger.Info(LogCyvovelContext.Player, $"[AiScroll] Target not found after scrolling");
                    return null;
                }
                logger.Info(LogCyvovelContext.Player, $"[AiScroll] Target found after scrolling, replaying instruction");
                SwitchToDefaultWebDom(webInstruction, webAutomationIntegrator);
                // Scrolling used up part of the earlier window, so a new window and token are
                // taken for the replay.
                token = instructionExecuteManager.RestartExecution(webInstruction.Uid, 60000);
                WebInstructionPlayerResult? scrollFoundResult = await TryPlayInstruction(webInstruction, webAutomationIntegrator, instructionConfiguration, true, token);
                // Only a successful replay is changed. It becomes Required with
                // InstructionRequiredError and carries the scroll instruction that reproduces the
                // scroll. A failed or null replay result is returned unchanged.
                if (scrollFoundResult != null && scrollFoundResult.Status == InstructionRunStatus.Success)
                {
                    scrollFoundResult.Status = InstructionRunStatus.Required;
                    scrollFoundResult.ErrorCode = ErrorCodes.InstructionRequiredError;
                    scrollFoundResult.InstructionToInsertBefore = BuildScrollInstruction(
                        webInstruction, scrollInfo, targetWord!, scrollbarHandleXpath, scrollbarTrackXpath, effectiveContainerXpath);
                }
                return scrollFoundResult;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                logger.Error(ex, LogCyvovelContext.Player, $"[AiScroll] Failed");
                return null;
            }
        }

        /// <summary>
        /// Builds the SCROLL instruction that is inserted before the interrupted instruction.
        /// Carries the learned scroll facts: container, target word, template,
        /// direction, scrollbar handle/track.
        /// </summary>
        private static PlayableScriptWebInstruction BuildScrollInstruction(
            PlayableScriptWebInstruction originalInstruction, ScrollDetectionAiResponse scrollInfo,
            string targetWord, string? scrollbarHandleXpath, string? scrollbarTrackXpath,
            string? effectiveContainerXpath)
        {
            // Prefers the container from scrollbar discovery or coordinate resolution over the
            // AI's original XPath. The direction defaults to vertical, as it does during playback.
            var container = effectiveContainerXpath ?? scrollInfo.ScrollContainerXpath;
            var direction = scrollInfo.Direction ?? "vertical";
            // Builds an enabled, executable web scroll-move instruction with a new Guid uid. It
            // reuses the original instruction's embedded documents list so that it runs in the
            // same frame or shadow DOM. The target word is also exposed as the editable variable
            // scrollTargetText.
            return new PlayableScriptWebInstruction
            {
                Uid = Guid.NewGuid().ToString(),
                Enabled = true,
                IsExecutable = true,
                SubType = PlayableScriptInstructionSubType.WebScroll,
                ActionType = PlayableScriptWebActionType.WebScrollMove,
                DisplayText = $"Scroll to '{targetWord}'",
                EmbeddedDocumentsList = originalInstruction.EmbeddedDocumentsList,
                ScrollContainerXpath = container,
                ScrollTargetWord = targetWord,
                ScrollTargetWordXpathTemplate = scrollInfo.TargetWordXpathTemplate,
                ScrollDirection = direction,
                ScrollbarHandleXpath = scrollbarHandleXpath,
                ScrollbarTrackXpath = scrollbarTrackXpath,
                ScrollContainerType = "element",
                ScrollTargetType = "text",
                Variables = new List<PlayableScriptVariable>
                {
                    new() { Name = "scrollTargetText", Value = targetWord, Editable = true }
                }
            };
        }

        /// <summary>
        /// Returns the recording screenshot as base64, or null. A download from ScreenshotUrl is
        /// tried first. If that is not possible, the screenshot already stored on the instruction
        /// is used.
        /// </summary>
        private async Task<string?> GetRecordingScreenshot(PlayableScriptWebInstruction webInstruction, CancellationToken token = default)
        {
            if (!string.IsNullOrEmpty(webInstruction.ScreenshotUrl))
            {
                try
                {
                    // The third argument is null and the cancellation token is passed through. A
                    // cancelled download raises an exception, and the catch below logs it before
                    // the fallback runs.
                    using var response = await _httpClientWrapper.GetAsync(webInstruction.ScreenshotUrl, null, token);
                    if (response.IsSuccessStatusCode)
                    {
                        // The body is read without the cancellation token. On success, the base64
                        // text overwrites the instruction's stored Screenshot, so later callers
                        // reading Screenshot get the downloaded image.
                        var bytes = await response.Content.ReadAsByteArrayAsync();
                        var recordingScreenshot = Convert.ToBase64String(bytes);
                        webInstruction.Screenshot = recordingScreenshot;
                        return recordingScreenshot;
                    }
                    else
                    {
                        // An unsuccessful status is only logged, and control falls through to the
                        // stored screenshot.
                        logger.Warn(LogCyvovelContext.Player, $"Failed to fetch recording screenshot from URL. Status: {response.StatusCode}");
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, LogCyvovelContext.Player, $"Error fetching recording screenshot from URL");
                }
            }

            // An empty stored screenshot counts as missing, so the method returns null and not an
            // empty string.
            if (!string.IsNullOrEmpty(webInstruction.Screenshot))
            {
                return webInstruction.Screenshot;
            }
            return null;
        }
        #endregion

        #region Table healing cascade

        /// <summary>
        /// Chooses the order of the healing attempts from why the locators failed, and returns the
        /// first non-null result. It returns null when every attempt returns null.
        /// </summary>
        private async Task<WebInstructionPlayerResult?> TryTableInstructionHealing(
            PlayableScriptWebInstruction webInstruction,
            InstructionConfiguration instructionConfiguration,
            IWebAutomationIntegrator webAutomationIntegrator,
            WebInstructionPlayerResult result,
            CancellationToken token)
        {
            WebInstructionPlayerResult? tableRowResult;
            // When any locator failed inside a scrolled, paginated, popup or form-field list, a
            // shadow DOM, an iframe or tabs sharing a DOM, only table fallback healing is tried.
            // Null LocatorRunStatuses take the else branch.
            if (result.LocatorRunStatuses != null && (result.LocatorRunStatuses.Values.Contains(FindElementResultStatus.NotFoundInScrolledTable)
                                                      || result.LocatorRunStatuses.Values.Contains(FindElementResultStatus.NotFoundInPaginatedTable)
                                                      || result.LocatorRunStatuses.Values.Contains(FindElementResultStatus.NotFoundInShadowDom)
                                                      || result.LocatorRunStatuses.Values.Contains(FindElementResultStatus.NotFoundInvScrollablePopupList)
                                                      || result.LocatorRunStatuses.Values.Contains(FindElementResultStatus.NotFoundInMultipleTabsSameDom)
                                                      || result.LocatorRunStatuses.Values.Contains(FindElementResultStatus.NotFoundInIframe)
                                                      || result.LocatorRunStatuses.Values.Contains(FindElementResultStatus.NotFoundInFormFieldList)))
            {
                tableRowResult = await TryTableFallbackHealing(
                    webInstruction, instructionConfiguration, webAutomationIntegrator, result, token);
                if (tableRowResult != null)
                {
                    return tableRowResult;
                }
            }
            else
            {
                // For other failures, AI locator healing is tried first, and table fallback
                // healing runs only when it returns null.
                WebInstructionPlayerResult? simpleResult =
                    await TryAiLocatorHealing(webInstruction, instructionConfiguration, webAutomationIntegrator, result, token);
                if (simpleResult != null)
                {
                    return simpleResult;
                }

                var tableFallbackResult = await TryTableFallbackHealing(
                    webInstruction, instructionConfiguration, webAutomationIntegrator, result, token);
                if (tableFallbackResult != null)
                {
                    return tableFallbackResult;
                }
            }
            return null;
        }
        #endregion

        /// <summary>
        /// True when value matches the recorded DomElementText or SelectedValue, ignoring case,
        /// after CollapseText has been applied to both sides. A recorded text that collapses to
        /// empty is skipped, so it never matches.
        /// </summary>
        private static bool IsRecordedElementText(PlayableScriptWebInstruction webInstruction, string value)
        {
            string? normalizedValue = CollapseText(value);
            return new[] { webInstruction.DomElementText, webInstruction.SelectedValue }
                .Select(CollapseText)
                .Any(text => text.Length > 0 &&
                             string.Equals(text, normalizedValue, StringComparison.OrdinalIgnoreCase));
        }
    }
}
