/*
 * Part of the web instruction player that tries AI-based healing after a web instruction fails
 * during playback. tryToHealPlaybackWithAI picks the stages. Capture-element instructions go
 * through a screenshot comparison and stop there. Other instructions may first get a repaired
 * iframe or shadow DOM path, and then go through table healing or AI locator healing.
 * RunWithAILocatorsFailed chains AI scroll detection, AI XPath creation and an AI fallback action.
 * RunTableInstructionFallbackWithAI replays a table instruction with AI-generated selectors. Each
 * stage posts an indication key to InstructionIndicationQueue and later clears it with an empty
 * string, and each stage swaps in a fresh token from instructionExecuteManager.RestartExecution.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using TelraVan.Utils;
using Cyvovel.Infra.Interfaces;
using Cyvovel.Infra.Log;
using Cyvovel.Infra.Data.Enums;
using Cyvovel.Infra.Utils.Http;
using TelraVan.Player;
using TelraVan.Player.PlayableScript;
using TelraVan.WebRecorder;
using TelraVan.WebRecorder.Model;
using PlayerLogic.Interfaces.WebPlayer;
using PlayerLogic.Utils;
using PlayerLogic.WebPlayer.WebSelectors;

using System;
using System.Linq;
using System.Threading;
using System.IO;
using Cyvovel.Infra.Utils;
using NLog;
using System.Drawing;
using System.Drawing.Drawing2D;
using WebRecorder.Common.Context;
using System.Runtime.CompilerServices;

namespace PlayerLogic.WebPlayer
{
    public partial class WebInstructionPlayer
    {
        /// <summary>
        /// Runs the healing stages in order and returns the first result a stage produces; when
        /// none does, it returns currResult, possibly with FailureReasonAi filled in. The token
        /// parameter is reassigned from RestartExecution at several points, so the caller's token
        /// only governs work done before the first restart.
        /// </summary>
        private async Task<WebInstructionPlayerResult> tryToHealPlaybackWithAI(
            WebInstructionPlayerResult currResult,
            PlayableScriptWebInstruction webInstruction,
            InstructionConfiguration instructionConfiguration,
            CancellationToken token,
            IWebAutomationIntegrator webAutomationIntegrator,
            List<ParameterDetails> parameters = null)
        {
            try
            {
                // Check if this is a capture element instruction - try AI capture first
                if ((webInstruction.SubType == PlayableScriptInstructionSubType.CaptureElement
                     || webInstruction is PlayableScriptWebCaptureElementInstruction))
                {
                    // First try back to previous AI method - screenshot comparison
                    logger.Info(LogCyvovelContext.Web, "Attempting AI capture with screenshot comparison");
                    // Every exit from this capture branch later enqueues an empty indication for
                    // the same Uid, which clears this message.
                    InstructionIndicationQueue.Enqueue(new InstructionIndication(webInstruction.Uid, "AI.INDICATION.CAPTURE_SCREENSHOT_COMPARE"));
                    // The fresh 60_000 token covers the AI comparison. The screenshot below is
                    // taken with CancellationToken.None, so the restarted limit does not cut it
                    // short.
                    token = instructionExecuteManager.RestartExecution(webInstruction.Uid, 60_000);
                    string playbackScreenshot = await TakeScreenshot(webInstruction, webAutomationIntegrator, CancellationToken.None, true);
                    string recordingScreenshot = null;
                    // The recording screenshot comes from ScreenshotUrl when one is set. A
                    // non-success status or any exception during download falls back to
                    // webInstruction.Screenshot. With no URL, Screenshot is used directly.
                    if (!string.IsNullOrEmpty(webInstruction.ScreenshotUrl))
                    {
                        logger.Info(LogCyvovelContext.Web, "Fetching recording screenshot from URL");
                        try
                        {
                            using (var response = await _httpClientWrapper.GetAsync(webInstruction.ScreenshotUrl))
                            {
                                if (response.IsSuccessStatusCode)
                                {
                                    // The downloaded bytes are turned into base64 text, the same
                                    // string form that is passed to the comparison alongside
                                    // playbackScreenshot.
                                    recordingScreenshot = Convert.ToBase64String(await response.Content.ReadAsByteArrayAsync());
                                    logger.Info(LogCyvovelContext.Web, "Successfully fetched recording screenshot from URL");
                                }
                                else
                                {
                                    logger.Error(LogCyvovelContext.Web, $"Failed to fetch recording screenshot from URL. Status code: {response.StatusCode}");
                                    recordingScreenshot = webInstruction.Screenshot; // Fallback
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.Error(ex, LogCyvovelContext.Web, "Error fetching screenshot from URL, falling back to instruction.Screenshot");
                            recordingScreenshot = webInstruction.Screenshot; // Fallback
                        }
                    }
                    else
                    {
                        logger.Info(LogCyvovelContext.Web, "No screenshot URL provided, using instruction.Screenshot");
                        recordingScreenshot = webInstruction.Screenshot;
                    }

                    // Both screenshots must be non-empty. If either is missing, no AI call is made
                    // and currResult is returned unchanged.
                    if (!string.IsNullOrEmpty(playbackScreenshot) && !string.IsNullOrEmpty(recordingScreenshot))
                    {
                        var aiCaptureResult = await webInstructionAiPlayer.GetCaptureValueByComparingScreenshots(webInstruction, recordingScreenshot, playbackScreenshot, token);

                        // For VALIDATE_ELEMENT_EXISTS, the AI value is kept only when
                        // IsRecordedElementText accepts it as the recorded element's text.
                        // Otherwise it is nulled, which sends control to the branch that returns
                        // the original error.
                        if (!string.IsNullOrEmpty(aiCaptureResult)
                            && webInstruction.CommandType == "VALIDATE_ELEMENT_EXISTS"
                            && !IsRecordedElementText(webInstruction, aiCaptureResult))
                        {
                            logger.Info(LogCyvovelContext.Web, "AI screenshot comparison returned '" + aiCaptureResult + "', which is not the text of the element to validate");
                            aiCaptureResult = null;
                        }

                        if (!string.IsNullOrEmpty(aiCaptureResult))
                        {
                            logger.Info(LogCyvovelContext.Web, "Successfully captured value using AI screenshot comparison: " + aiCaptureResult);

                            // A successful capture is reported as Succeeded with the AI capture
                            // code, the captured value and the playback screenshot under a newly
                            // generated ScreenshotId.
                            var result = new CaptureElementInstructionPlayerResult(InstructionRunStatus.Succeeded)
                            {
                                CaptureValue = aiCaptureResult,
                                ErrorCode = ErrorCodes.AICaptureValueFound,
                                ErrorMessage = "Captured using AI screenshot comparison",
                                Screenshot = playbackScreenshot,
                                ScreenshotId = Guid.NewGuid()
                            };

                            // Clear execution message after capture completes
                            InstructionIndicationQueue.Enqueue(new InstructionIndication(webInstruction.Uid, string.Empty));
                            return result;
                        }
                        else
                        {
                            // AI couldn't help determine the capture value, so return original error
                            logger.Info(LogCyvovelContext.Web, "AI screenshot comparison did not return a capture value, returning original error without further AI healing attempts");

                            // Clear execution message
                            InstructionIndicationQueue.Enqueue(new InstructionIndication(webInstruction.Uid, string.Empty));
                            // An empty AI answer ends healing for capture instructions; the iframe
                            // and locator stages below are never tried for them.
                            return currResult;
                        }
                    }
                    else
                    {
                        logger.Warn(LogCyvovelContext.Web, $"Missing screenshots for comparison - Recording: {!string.IsNullOrEmpty(recordingScreenshot)}, Playback: {!string.IsNullOrEmpty(playbackScreenshot)}. Returning original error without AI healing.");

                        // Clear execution message
                        InstructionIndicationQueue.Enqueue(new InstructionIndication(webInstruction.Uid, string.Empty));
                        return currResult;
                    }
                }

                // Check if this is an iframe/shadow DOM not found error
                bool isIframeNotFound = currResult.ErrorCode == ErrorCodes.CouldNotSwitchIntoIframeOrShadowDom
                                        || (currResult.ErrorMessage?.StartsWith("Could not switch into the iframe or Shadow DOM") ?? false);
                // The iframe stage is considered for two cases. The first is a direct failure to
                // switch into an iframe or shadow DOM, matched by error code or by message prefix.
                // The second is a failure to locate the element inside the recorded embedded
                // documents.
                bool isEmbeddedDocumentsList = webInstruction.EmbeddedDocumentsList != null && webInstruction.EmbeddedDocumentsList.Count > 0;
                // True only when embedded documents exist and at least one locator status is
                // NotFound or NotSearched. A null LocatorRunStatuses makes the comparison false.
                bool isElementNotFoundInEmbeddedIframe = isEmbeddedDocumentsList && currResult.LocatorRunStatuses?.Values.Any(s => s == FindElementResultStatus.NotFound || s == FindElementResultStatus.NotSearched) == true;
                // IframeHealingAttempted gates the stage. It is set while a healed path is being
                // replayed, which keeps the replay from re-entering this stage for the same
                // instruction.
                bool shouldHealIframeShadowDom = (isIframeNotFound || (currResult.WasIframeWorkarroundUsed && isElementNotFoundInEmbeddedIframe)) && !webInstruction.IframeHealingAttempted;

                if (shouldHealIframeShadowDom)
                {
                    // Restart execution with appropriate timeout for AI healing
                    token = instructionExecuteManager.RestartExecution(webInstruction.Uid, Math.Max(1_000_000, 15_000));
                    // The restart just above uses Math.Max(1_000_000, 15_000), which evaluates to
                    // 1_000_000, far longer than the 60_000 used by the other stages.
                    logger.Info($"Attempting AI iframe/shadow DOM healing (iframeNotFound={isIframeNotFound}, elementNotLocated={isElementNotFoundInEmbeddedIframe})");
                    InstructionIndicationQueue.Enqueue(new InstructionIndication(webInstruction.Uid, "AI.INDICATION.IFRAME_HEALING"));

                    string iframeScreenshotBase64 = await TakeScreenshot(webInstruction, webAutomationIntegrator, CancellationToken.None, true);

                    // Healing counts as found only when the returned list is non-null and
                    // failureReason is empty. An empty list is still valid and means the main
                    // document.
                    var (healedDomData, failureReason) = await webInstructionAiPlayer.HealIframeShadowDomNotFound(webInstruction, iframeScreenshotBase64, webAutomationIntegrator, token);

                    if (healedDomData != null && string.IsNullOrEmpty(failureReason))
                    {
                        // The old list is kept in PreviousEmbeddedDocumentsList so it can be
                        // restored if replaying with the healed path does not reach a usable
                        // result.
                        webInstruction.PreviousEmbeddedDocumentsList = webInstruction.EmbeddedDocumentsList;
                        webInstruction.EmbeddedDocumentsList = healedDomData;
                        webInstruction.IframeHealingAttempted = true;

                        // For example, healed entries with values "frameA" and "frameB" give
                        // "frameA > frameB", which is reused in the log and in the result
                        // messages.
                        string healedPathDescription = healedDomData.Count > 0
                            ? string.Join(" > ", healedDomData.Select(d => d.Value))
                            : "(main document - no iframes)";

                        logger.Info("Applying healed iframe hierarchy: " + healedPathDescription);
                        // The replay starts from the default DOM so TryPlayInstruction does not
                        // begin inside whatever frame the failed attempt left active.
                        SwitchToDefaultWebDom(webInstruction, webAutomationIntegrator);
                        var healedResult = await TryPlayInstruction(webInstruction, webAutomationIntegrator, instructionConfiguration, true, token, parameters);

                        // Only Passed counts here. It is promoted to Succeeded, the healing flags
                        // are reset, and the modified instruction is returned through
                        // InstructionToUpdate.
                        if (healedResult.Status == InstructionRunStatus.Passed)
                        {
                            // Iframe/shadow DOM healing succeeded AND locator found — full success
                            healedResult.Status = InstructionRunStatus.Succeeded;
                            healedResult.ErrorCode = ErrorCodes.AIIframeHealingSucceeded;
                            healedResult.ErrorMessage = "Healed iframe path: " + healedPathDescription;
                            webInstruction.IframeHealingAttempted = false;
                            webInstruction.PreviousEmbeddedDocumentsList = null;
                            healedResult.InstructionToUpdate = webInstruction;
                            logger.Info("AI iframe healing successful");
                            InstructionIndicationQueue.Enqueue(new InstructionIndication(webInstruction.Uid, string.Empty));
                            return healedResult;
                        }
                        else
                        {
                            // Path found but locator not found inside iframe — try combined healing
                            var iframeCombinedResult = new WebInstructionPlayerResult(InstructionRunStatus.Failed);
                            logger.Info("AI iframe healing found path but locator failed, attempting AI locator healing");
                            // Table instructions go to table healing with the original currResult.
                            // Others go to RunWithAILocatorsFailed with the result of the
                            // healed-path replay.
                            if (webInstruction.TableData != null)
                            {
                                var tableResult = await TryTableInstructionHealing(webInstruction, instructionConfiguration, webAutomationIntegrator, currResult, token);
                                iframeCombinedResult = tableResult;
                            }
                            else
                            {
                                // User cancellation is checked before a new stage starts, and a
                                // fresh 60_000 token is taken for locator healing.
                                instructionExecuteManager.CancelExecutionIfUserRequested(webInstruction.Uid);
                                token = instructionExecuteManager.RestartExecution(webInstruction.Uid, 60_000);
                                var aiLocatorsFailedResult = await RunWithAILocatorsFailed(webInstruction, instructionConfiguration, webAutomationIntegrator, healedResult, token);
                                iframeCombinedResult = aiLocatorsFailedResult;
                            }

                            // If both iframe healing and locator healing succeeded, use that
                            if (iframeCombinedResult != null && iframeCombinedResult.Status == InstructionRunStatus.Succeeded)
                            {
                                iframeCombinedResult.ErrorCode = ErrorCodes.AIIframeHealingSucceeded;
                                iframeCombinedResult.ErrorMessage = "Healed iframe path: " + healedPathDescription + " + AI locator healing";
                                webInstruction.IframeHealingAttempted = false;
                                webInstruction.PreviousEmbeddedDocumentsList = null;
                                iframeCombinedResult.InstructionToUpdate = webInstruction;
                                logger.Info("AI iframe + locator healing successful");
                                InstructionIndicationQueue.Enqueue(new InstructionIndication(webInstruction.Uid, string.Empty));
                                return iframeCombinedResult;
                            }

                            // Iframe found, but locator healing failed — continue to step 3 with better context
                            logger.Warn("AI iframe healing found path but locator healing also failed");
                            // Both attempts failed, so the original embedded document list is
                            // restored and the reason recorded. IframeHealingAttempted stays true,
                            // so this stage will not run again for this instruction, and control
                            // falls through to the general healing below.
                            currResult.FailureReasonAi = "Iframe healing path found but locator healing failed: " + healedResult.ErrorMessage;
                            webInstruction.EmbeddedDocumentsList = webInstruction.PreviousEmbeddedDocumentsList;
                            webInstruction.PreviousEmbeddedDocumentsList = null;
                        }
                    }
                    else
                    {
                        // When no iframe path is found, healing stops here and returns currResult
                        // with the reason, without trying locator healing.
                        logger.Warn("AI iframe healing failed: " + failureReason);
                        currResult.FailureReasonAi = "Iframe healing failed: " + failureReason;
                        return currResult;
                    }

                    // Clear execution message before continuing to remaining steps
                    SwitchToDefaultWebDom(webInstruction, webAutomationIntegrator);
                    // Before the general stage, the DOM context is reset and the iframe indication
                    // is cleared.
                    InstructionIndicationQueue.Enqueue(new InstructionIndication(webInstruction.Uid, string.Empty));
                }

                // This is the final stage. A null result from either helper means no healing
                // result, in which case the original currResult is returned.
                if (webInstruction.TableData != null)
                {
                    var tableHealingResult = await TryTableInstructionHealing(webInstruction, instructionConfiguration, webAutomationIntegrator, currResult, token);
                    if (tableHealingResult != null) return tableHealingResult;
                }
                else
                {
                    var aiLocatorHealingResult = await TryAiLocatorHealing(webInstruction, instructionConfiguration, webAutomationIntegrator, currResult, token);
                    if (aiLocatorHealingResult != null)
                    {
                        return aiLocatorHealingResult;
                    }
                }
                
                return currResult;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns true only for CloseBrowser instructions. As a side effect, it stops the Chrome
        /// or Edge integrator when one exists, has a web driver and its browser is still open.
        /// </summary>
        private bool ShouldHandleCloseBrowser(PlayableScriptWebInstruction webInstruction)
        {
            var shouldHandleCloseBrowser = webInstruction.SubType == PlayableScriptInstructionSubType.CloseBrowser;
            if (shouldHandleCloseBrowser)
            {
                var robotIE = webAutomationIntegratorsRepository.GetChromeOrEdgeIntegratorWithoutStarting();
                if (robotIE != null && robotIE.DoesWebDriverExist() && robotIE.IsBrowserClosed() == false)
                {
                    robotIE.Stop(false);
                }
            }
            return shouldHandleCloseBrowser;
        }

        /// <summary>
        /// Tries AI scroll detection, then AI XPath creation, then the AI fallback action, and
        /// returns the first Succeeded result. If all fail, it returns the XPath-stage result
        /// rather than the fallback result.
        /// </summary>
        private async Task<WebInstructionPlayerResult> RunWithAILocatorsFailed(
            PlayableScriptWebInstruction webInstruction,
            InstructionConfiguration instructionConfiguration,
            IWebAutomationIntegrator webAutomationIntegrator,
            WebInstructionPlayerResult result,
            CancellationToken token)
        {
            // An exact DisplayText of "Click on element" returns the incoming result untouched and
            // skips every AI step below.
            if (webInstruction.DisplayText == "Click on element") return result;

            token = instructionExecuteManager.RestartExecution(webInstruction.Uid, 60_000);

            // This single playback screenshot is passed to the scroll, XPath and fallback steps,
            // so all three work from the same capture.
            string playbackScreenshot = await TakeScreenshot(webInstruction, webAutomationIntegrator, CancellationToken.None, true, true);

            // Step 1: Try AI scroll detection first (single pass, fastest)
            var recordingScreenshot = await GetRecordingScreenshot(webInstruction, CancellationToken.None);
            // Scroll detection needs a recording screenshot to compare against, so it is skipped
            // when none is available.
            if (!string.IsNullOrEmpty(recordingScreenshot))
            {
                var scrollResult = await TryAiScrollDetection(webInstruction, webAutomationIntegrator, instructionConfiguration, playbackScreenshot, recordingScreenshot, token);
                // Only a Succeeded scroll result ends the chain; null or any other status moves on
                // to XPath creation.
                if (scrollResult != null && scrollResult.Status == InstructionRunStatus.Succeeded)
                {
                    return scrollResult;
                }
            }

            // Step 2: Try sibling validation to find alternative XPath elements
            logger.Info(LogCyvovelContext.Web, "Start Create Xpath selector by AI");
            InstructionIndicationQueue.Enqueue(new InstructionIndication(webInstruction.Uid, "AI.INDICATION.XPATH"));
            // Math.Max(60_000, 15_000) evaluates to 60_000, the same limit used for the other
            // stages.
            token = instructionExecuteManager.RestartExecution(webInstruction.Uid, Math.Max(60_000, 15_000));
            WebInstructionPlayerResult aiXpathInstructionResult = await CreateXpathSelectorAndExecuteDuringPlay(webInstruction, webAutomationIntegrator, instructionConfiguration, token, playbackScreenshot);
            logger.Info(LogCyvovelContext.Web, $"Finish Create Xpath selector by AI with status: {aiXpathInstructionResult.Status}");

            if (aiXpathInstructionResult.Status == InstructionRunStatus.Succeeded)
            {
                return aiXpathInstructionResult;
            }

            // After the XPath stage, user cancellation is checked and a new 60_000 token is
            // issued. The fallback call itself still receives CancellationToken.None.
            instructionExecuteManager.CancelExecutionIfUserRequested(webInstruction.Uid);
            token = instructionExecuteManager.RestartExecution(webInstruction.Uid, 60_000);

            // Step 3: Try AI Fallback (Click Anchor / Click at Position) — reuses the playback screenshot
            InstructionIndicationQueue.Enqueue(new InstructionIndication(webInstruction.Uid, "AI.INDICATION.FALLBACK"));
            logger.Info(LogCyvovelContext.Web, "Start try run instruction on fallback by AI");
            // The AI fallback runs only for non-table instructions. Table instructions go straight
            // to cleanup and return the XPath-stage result.
            if (webInstruction.TableData == null)
            {
                result = await ExecuteAIPromptActionOrAIFallback(webInstruction, webAutomationIntegrator,
                    instructionConfiguration, CancellationToken.None, true, playbackScreenshot);
                logger.Info(LogCyvovelContext.Web, $"Finish run instruction on fallback by AI with status: {result.Status}");

                // Healed selector info from the XPath stage is appended to the fallback result.
                // The reasons are joined with " | ", skipping empty ones; for example, an XPath
                // reason "A", an empty fallback reason and an error "B" give "A | B".
                MergeHealedWebSelectorInfoLists(result, aiXpathInstructionResult);
                result.FailureReasonAi = string.Join(" | ", new[] { aiXpathInstructionResult.FailureReasonAi, result.FailureReasonAi, result.ErrorMessage }.Where(s => !string.IsNullOrEmpty(s)));

                if (result.Status == InstructionRunStatus.Succeeded)
                {
                    return result;
                }
            }

            // This cleanup runs only on the final failing path. Earlier successful returns leave
            // the DOM context and the indication as they are.
            SwitchToDefaultWebDom(webInstruction, webAutomationIntegrator);
            InstructionIndicationQueue.Enqueue(new InstructionIndication(webInstruction.Uid, string.Empty));

            // Both XPath healing and AI Fallback failed
            return aiXpathInstructionResult;
        }

        /// <summary>
        /// AI healing for a table-cell instruction whose static locator no longer resolved.
        /// Falls through with a failed result when healing produces nothing usable.
        /// </summary>
        private async Task<WebInstructionPlayerResult> RunTableInstructionFallbackWithAI(
            PlayableScriptWebInstruction webInstruction,
            InstructionConfiguration instructionConfiguration,
            IWebAutomationIntegrator webAutomationIntegrator,
            WebInstructionPlayerResult originalResult,
            CancellationToken token)
        {
            // The finally block always resets the DOM context and clears the indication, on
            // success, on failure and after an exception. Exceptions are turned into a Failed
            // result instead of propagating.
            try
            {
                logger.Info(LogCyvovelContext.Web, "Starting AI table healing process");
                InstructionIndicationQueue.Enqueue(new InstructionIndication(webInstruction.Uid, "AI.INDICATION.TABLE_FALLBACK"));

                string playbackScreenshot = await TakeScreenshot(webInstruction, webAutomationIntegrator, CancellationToken.None, true);

                // Returns the selectors for the inner element, a failure reason, and optional
                // selectors for clicking the containing cell first.
                var (healedSelectors, failureReason, clickCellSelectors) = await webInstructionAiPlayer.HealTableCellNotFound(webInstruction, playbackScreenshot, webAutomationIntegrator, token);

                // Any of a null list, an empty list or a non-empty reason ends healing. With a
                // null reason, ErrorMessage gets the default text while FailureReasonAi becomes
                // just "Table healing failed: ".
                if (healedSelectors == null || healedSelectors.Count == 0 || !string.IsNullOrEmpty(failureReason))
                {
                    logger.Warn(LogCyvovelContext.Web, "AI table healing failed: " + failureReason);
                    return new WebInstructionPlayerResult(InstructionRunStatus.Failed)
                    {
                        ErrorMessage    = failureReason ?? "AI table healing failed",
                        FailureReasonAi = "Table healing failed: " + failureReason
                    };
                }

                // Only the first healed selector's value is logged and later reported as
                // ActualXpath, even though every healed selector is added to the instruction.
                var healedXpath = healedSelectors[0].Value;
                logger.Info(LogCyvovelContext.Web, "AI table healing generated XPath: " + healedXpath);


                // The edits below go through tempInstruction. Clearing TableData and TableRowData
                // makes it run as a normal, non-table instruction.
                var tempInstruction = webInstruction.Clone();
                tempInstruction.TableData    = null;
                tempInstruction.TableRowData = null;

                // Add healed selector directly to the cloned instruction
                // This completely replaces the original table selector
                tempInstruction.Selectors = new List<WebSelector>();

                // Two-step execution for table healing:
                // 1. Click on cell first (if available)
                // 2. Then click on inner element
                if (clickCellSelectors != null && clickCellSelectors.Count > 0)
                {
                    logger.Info(LogCyvovelContext.Web, "Clicking cell first before interacting with inner element. Cell XPath: " + clickCellSelectors[0].Value);
                    
                    // The action type is held here, forced to LeftClick for the cell click, and
                    // restored further down before the inner-element action runs.
                    var tempActionType = webInstruction.ActionType;
                    tempInstruction.ActionType = PlayableScriptWebActionType.LeftClick;
                    
                    // Add cell selector to the instruction
                    tempInstruction.Selectors.AddRange(clickCellSelectors);

                    // The cell click is run with the first cell selector's Id. Its outcome is only
                    // logged, and execution continues to the inner element either way.
                    var clickCellResult = await RunAfterAISelectorAdded(
                        clickCellSelectors[0].Id, tempInstruction, webAutomationIntegrator, instructionConfiguration, token, null, true);
                    
                    if (clickCellResult.Status != InstructionRunStatus.Succeeded && 
                        clickCellResult.Status != InstructionRunStatus.Passed)
                    {
                        logger.Warn(LogCyvovelContext.Web, "Failed to click cell before interacting with inner element: " + clickCellResult.ErrorMessage);
                        // Continue to inner element anyway - it might work
                    }
                    else
                    {
                        logger.Info(LogCyvovelContext.Web, "Successfully clicked cell, now proceeding to interact with inner element");
                    }
                    
                    tempInstruction.ActionType = tempActionType;
                }

                // Replace selectors with healed table selector
                // This ensures ONLY the healed selector is used, not any original locators
                tempInstruction.Selectors = new List<WebSelector>();
                // The selector list is rebuilt so the cell selectors from the first step are not
                // used for the inner-element action.
                tempInstruction.Selectors.AddRange(healedSelectors);
                
                logger.Info(LogCyvovelContext.Web, "Executing healed table selector as normal instruction (not as table)");
                
                // Runs the inner-element action with the first healed selector's Id on the
                // cleared-table copy.
                var result = await RunAfterAISelectorAdded(
                    healedSelectors[0].Id, tempInstruction, webAutomationIntegrator, instructionConfiguration, token, null, true);

                // Both Passed and Succeeded are normalised to Succeeded, with the AI-locator code
                // and a message that carries the healed XPath.
                if (result.Status == InstructionRunStatus.Succeeded ||
                    result.Status == InstructionRunStatus.Passed)
                {
                    result.Status       = InstructionRunStatus.Succeeded;
                    result.ErrorCode    = ErrorCodes.aiFallbackSuccessfulWithAiLocator;
                    result.ActualXpath  = healedXpath;
                    result.ErrorMessage = "Used a one time locator found by AI: " + result.ActualXpath;
                    logger.Info(LogCyvovelContext.Web, "AI table healing successful - instruction executed successfully, AI locator: " + result.ActualXpath);
                }
                else
                {
                    // On failure the status from RunAfterAISelectorAdded is kept, and only
                    // FailureReasonAi is added.
                    logger.Warn(LogCyvovelContext.Web, "AI table healing generated XPath but execution failed: " + result.ErrorMessage);
                    result.FailureReasonAi = "Table healing XPath found but execution failed: " + result.ErrorMessage;
                }

                return result;
            }
            catch (Exception e)
            {
                // The exception message is kept in FailureReasonAi, while ErrorMessage gets a
                // generic text.
                logger.Error(e, LogCyvovelContext.Web, "Error in AI table healing process");
                return new WebInstructionPlayerResult(InstructionRunStatus.Failed)
                {
                    ErrorMessage    = "Internal error during AI table healing",
                    FailureReasonAi = "Table healing exception: " + e.Message
                };
            }
            finally
            {
                SwitchToDefaultWebDom(webInstruction, webAutomationIntegrator); // Ensure we reset iframe context after healing process
                InstructionIndicationQueue.Enqueue(new InstructionIndication(webInstruction.Uid, string.Empty)); // Clear execution message
            }
        }

        /// <summary>
        /// Appends rest's healed selector entries after target's own. It does nothing when target,
        /// target's list or rest is null.
        /// </summary>
        private static void MergeHealedWebSelectorInfoLists(WebInstructionPlayerResult target, WebInstructionPlayerResult rest)
        {
            if (target?.HealedWebSelectorInfoList == null || rest == null)
            {
                return;
            }

            foreach (var h in rest.HealedWebSelectorInfoList)
            {
                target.HealedWebSelectorInfoList.Add(h);
            }
        }

        /// <summary>
        /// Returns the player's own queue instance, the one the healing stages enqueue indications
        /// on.
        /// </summary>
        public WebEntityQueue<InstructionIndication> GetInstructionIndicationQueue()
        {
            return InstructionIndicationQueue;
        }

        /// <summary>
        /// Stops the integrators first and then writes the AI summary log.
        /// </summary>
        public void Stop(bool isImmidiate)
        {
            webAutomationIntegratorsRepository.Stop(isImmidiate);
            webInstructionAiPlayer.LogAiSummary();
        }

        /// <summary>
        /// Keeps the rules here and also passes the same dictionary to elementFinder, so both use
        /// one rule set.
        /// </summary>
        public void SetRules(Dictionary<string, WebRecorder.Common.Context.RuleObject> rules)
        {
            this.rules = rules; 
            elementFinder.SetRules(rules);
        }

        /// <summary>
        /// Get browser screenshot from browser extension.
        /// This method does NOT take screenshots from WebDriver - only from extension.
        /// </summary>
        /// <param name="webAutomationIntegrator">Web automation integrator to check if browser extension is required</param>
        /// <returns>Screenshot as Base64 string, or empty string if extension is not required</returns>
        private Task<string> ScreenshotFromExtension(IWebAutomationIntegrator webAutomationIntegrator)
        {
            // This method takes screenshot only from browser's extension (not from WebDriver),
            // unless the browser's integrator does not require it.
            if (webAutomationIntegrator == null || webAutomationIntegrator.RequiresBrowserExtension)
            {
                // The extension is used when no integrator is given or when the integrator
                // requires the browser extension. Otherwise an already completed task with an
                // empty string is returned and no screenshot is taken.
                return _chromeEventHandlerHelper.GetScreenshotFromExtension();
            }

            return Task.FromResult(string.Empty);
        }
    }
}
