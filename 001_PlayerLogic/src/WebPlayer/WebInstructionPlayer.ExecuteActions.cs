/*
 * Runs one recorded web instruction against the browser through an automation integrator, captures
 * a screenshot of the action, and supplies the helpers that playback uses around that step.
 * Execute first works out the target element's page position, including iframe offsets, and
 * focuses the driver window. It then hands the action to a per-call WebActionExecutor chosen by
 * ActionType, with each case getting a screenshot through the same three-step fallback chain.
 * Afterwards it may draw a border around the element, press rule-driven Tab keys, and give focus
 * back to the window that had it before. HandleExecuteJavaScript runs a script held in an
 * instruction variable and turns its outcome into a pass or fail result. The remaining helpers put
 * variable values into rule locators, put a placeholder in selectors, wait for network idle and
 * log iteration errors; they share the class's rules dictionary and logger.
 */
using HtmlAgilityPack;
using Newtonsoft.Json;
using OpenQA.Selenium;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using TelraVan;
using TelraVan.Interfaces;
using TelraVan.Player;
using TelraVan.Player.PlayableScript;
using TelraVan.Utils;
using PlayerLogic.Interfaces.Utils;
using PlayerLogic.Interfaces.WebPlayer;
using PlayerLogic.WebPlayer.WebSelectors;
using WebRecorder.Common.Context;
using WebInstructionPlayerResult = TelraVan.Player.WebInstructionPlayerResult;
using Cyvovel.Infra.Log;
using Cyvovel.Infra.Data.Enums;
using Cyvovel.Infra.Model;

namespace PlayerLogic.WebPlayer
{
    public partial class WebInstructionPlayer
    {
        private static readonly string[] SeleniumSpecialKeys = new[] { "pageup", "pagedown", "arrowup", "arrowdown", "arrowleft", "arrowright" };
        private static readonly JsonSerializerOptions _jsonSerializerOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = true
        };

        /// <summary>
        /// Returns a pair of (screenshot, error message). The error message is only filled by the
        /// mouse and drag cases and stays empty for all others. An ActionType that no case matches
        /// performs no action and produces an empty screenshot, but the rule Tab presses and the
        /// focus restore below still run.
        /// </summary>
        private async Task<Tuple<string, string>> Execute(bool shouldTakeScreenshots, PlayableScriptWebInstruction webInstruction, IWebAutomationIntegrator webAutomationIntegrator, IElementWrapper elementWrapper, CancellationToken token)
        {
            string screenshot = string.Empty;
            string errorMsg = "";
            // A fresh executor is built on each call, bound to this instruction, its element and
            // the shared event simulator.
            var actionExecutor = new WebActionExecutor(webAutomationIntegrator, elementWrapper, webInstruction, webRecorderEventSimulator);

            // These stay at 0,0 when there is no element, and that later turns off the border
            // drawing.
            int elementLocationX = 0;
            int elementLocationY = 0;

            Size elementSize = new Size();

            if (elementWrapper != null)
            {
                // Calculate element location with iframe adjustment
                var iframeLocations = webAutomationIntegrator.GetIframeLocations();
                var elementPosition = elementWrapper.GetLocation();
                // The offsets of every frame returned by GetIframeLocations are added to the
                // element's own location. For example, an element at (10,20) with frame offsets
                // (100,50) and (5,5) ends up at (115,75).
                elementLocationX = elementPosition.X + iframeLocations.Sum(location => location.X);
                elementLocationY = elementPosition.Y + iframeLocations.Sum(location => location.Y);
                elementSize = elementWrapper.GetSize();
            }

            // Returns the handle of the window to give focus back to at the end. nint.Zero means
            // there is nothing to restore.
            nint playerHwndtoFocusBack = webAutomationIntegrator.FocusOnWebDriverWindowAndSetZoomTo100();

            switch (webInstruction.ActionType)
            {
                case PlayableScriptWebActionType.Input:

                    // Screenshot fallback chain used by every case: the extension capture first,
                    // then TakeScreenshot, then a window capture. TakeScreenshot returns empty
                    // when screenshots are turned off, so the window capture still runs in that
                    // case and a screenshot can exist even when shouldTakeScreenshots is false.
                    screenshot = await ScreenshotFromExtension(webAutomationIntegrator);

                    if (string.IsNullOrEmpty(screenshot))
                    {
                        screenshot = await TakeScreenshot(webInstruction, webAutomationIntegrator, token, shouldTakeScreenshots);
                    }

                    if (string.IsNullOrEmpty(screenshot))
                    {
                        screenshot = webAutomationIntegrator.GetScreenshotViaWindowCapture();
                    }

                    // Typing happens only after the screenshot, so the image shows the field
                    // before the value is entered.
                    await actionExecutor.EnterValue(webInstruction, token);

                    break;

                case PlayableScriptWebActionType.PressKey:

                    // The key text comes from the first source that is present: SendKeys when not
                    // empty, then DomElementText, which is checked only for null so an empty
                    // string is still used, then the "input" variable, then the "selectedValue"
                    // variable. When none is present, no key is pressed, but the screenshot is
                    // still taken.
                    if (!string.IsNullOrEmpty(webInstruction.SendKeys))
                    {
                        await actionExecutor.PressKey(webInstruction, webInstruction.SendKeys, token);

                    }
                    else if (webInstruction.DomElementText != null)
                    {
                        await actionExecutor.PressKey(webInstruction, webInstruction.DomElementText, token);
                    }
                    else if (webInstruction.Variables.FirstOrDefault(x => x.Name == "input") != null)
                    {
                        await actionExecutor.PressKey(webInstruction, webInstruction.Variables.FirstOrDefault(x => x.Name == "input")!.Value, token);
                    }
                    else if (webInstruction.Variables.FirstOrDefault(x => x.Name == "selectedValue") != null)
                    {
                        await actionExecutor.PressKey(webInstruction, webInstruction.Variables.FirstOrDefault(x => x.Name == "selectedValue")!.Value, token);
                    }

                    // Unlike the Input case, this screenshot is taken after the key press, so it
                    // shows the result of the press.
                    screenshot = await ScreenshotFromExtension(webAutomationIntegrator);

                    if (string.IsNullOrEmpty(screenshot))
                    {
                        screenshot = await TakeScreenshot(webInstruction, webAutomationIntegrator, token, shouldTakeScreenshots);
                    }

                    if (string.IsNullOrEmpty(screenshot))
                    {
                        screenshot = webAutomationIntegrator.GetScreenshotViaWindowCapture();
                    }

                    break;

                case PlayableScriptWebActionType.PressSimpleKey:

                    screenshot = await ScreenshotFromExtension(webAutomationIntegrator);

                    if (string.IsNullOrEmpty(screenshot))
                    {
                        screenshot = await TakeScreenshot(webInstruction, webAutomationIntegrator, token, shouldTakeScreenshots);
                    }

                    if (string.IsNullOrEmpty(screenshot))
                    {
                        screenshot = webAutomationIntegrator.GetScreenshotViaWindowCapture();
                    }

                    // SendKeys is passed as it is, with none of the PressKey fallbacks, and the
                    // screenshot is taken before the key is sent.
                    await actionExecutor.PressSpecialKey(webInstruction.SendKeys, token);

                    break;

                case PlayableScriptWebActionType.MouseAction:
                case PlayableScriptWebActionType.Click:
                case PlayableScriptWebActionType.LEFT_CLICK:
                case PlayableScriptWebActionType.DoubleClick:

                    screenshot = await ScreenshotFromExtension(webAutomationIntegrator);

                    if (string.IsNullOrEmpty(screenshot))
                    {
                        screenshot = await TakeScreenshot(webInstruction, webAutomationIntegrator, token, shouldTakeScreenshots);
                    }

                    if (string.IsNullOrEmpty(screenshot))
                    {
                        screenshot = webAutomationIntegrator.GetScreenshotViaWindowCapture();
                    }

                    // Mouse actions are captured before they run, so the screenshot shows the page
                    // as it was before the click. PlayMouseAction's return value becomes the error
                    // message.
                    errorMsg = await actionExecutor.PlayMouseAction(webInstruction, token);

                    break;

                case PlayableScriptWebActionType.Select:
                    // The "selectedCode" variable is optional; when it is missing, null is passed
                    // as the code.
                    var el = webInstruction.Variables.FirstOrDefault(v => v.Name == "selectedCode");
                    // Selection is not awaited and completes before the screenshot, so the image
                    // shows the selected value.
                    actionExecutor.SelectElement(webInstruction.SelectedValue, el?.Value);

                    screenshot = await ScreenshotFromExtension(webAutomationIntegrator);

                    if (string.IsNullOrEmpty(screenshot))
                    {
                        screenshot = await TakeScreenshot(webInstruction, webAutomationIntegrator, token, shouldTakeScreenshots);
                    }

                    if (string.IsNullOrEmpty(screenshot))
                    {
                        screenshot = webAutomationIntegrator.GetScreenshotViaWindowCapture();
                    }

                    break;
                case PlayableScriptWebActionType.Refresh:

                    screenshot = await ScreenshotFromExtension(webAutomationIntegrator);

                    if (string.IsNullOrEmpty(screenshot))
                    {
                        screenshot = await TakeScreenshot(webInstruction, webAutomationIntegrator, token, shouldTakeScreenshots);
                    }

                    if (string.IsNullOrEmpty(screenshot))
                    {
                        screenshot = webAutomationIntegrator.GetScreenshotViaWindowCapture();
                    }

                    // The page is reloaded only after capture, so the screenshot shows the page
                    // before the refresh.
                    actionExecutor.RefreshPage();
                    break;
                case PlayableScriptWebActionType.MouseHover:

                    screenshot = await ScreenshotFromExtension(webAutomationIntegrator);

                    if (string.IsNullOrEmpty(screenshot))
                    {
                        screenshot = await TakeScreenshot(webInstruction, webAutomationIntegrator, token, shouldTakeScreenshots);
                    }

                    if (string.IsNullOrEmpty(screenshot))
                    {
                        screenshot = webAutomationIntegrator.GetScreenshotViaWindowCapture();
                    }

                    errorMsg = await actionExecutor.PlayMouseAction(webInstruction, token);
                    break;
                case PlayableScriptWebActionType.DragScrollElementInDirection:
                case PlayableScriptWebActionType.Drag:
                case PlayableScriptWebActionType.DragAndDrop:
                    // Drag actions run first, so the screenshot shows where the drag left the
                    // page.
                    errorMsg = await actionExecutor.PlayMouseAction(webInstruction, token);
                    screenshot = await ScreenshotFromExtension(webAutomationIntegrator);

                    if (string.IsNullOrEmpty(screenshot))
                    {
                        screenshot = await TakeScreenshot(webInstruction, webAutomationIntegrator, token, shouldTakeScreenshots);
                    }

                    if (string.IsNullOrEmpty(screenshot))
                    {
                        screenshot = webAutomationIntegrator.GetScreenshotViaWindowCapture();
                    }

                    break;
            }

            // The log records only whether a screenshot exists, never its content.
            logger.Info(LogCyvovelContext.Player, $"Action screenshot for instruction {webInstruction.Uid}, action={webInstruction.ActionType}: {(string.IsNullOrEmpty(screenshot) ? "empty" : "captured")}");

            if (!string.IsNullOrEmpty(screenshot))
            {
                // The border is drawn only when the computed position is not (0,0). An element
                // with no wrapper, or one sitting exactly at the page origin, gets no border.
                if (elementLocationX != 0 || elementLocationY != 0)
                {
                    screenshot = DrawBorderOnElement(screenshot, elementLocationX, elementLocationY, elementSize, webAutomationIntegrator);
                }
            }

            if (webInstruction.RuleId != null)
            {
                // A RuleId that is not in rules leaves ruleObject null, which skips the Tab
                // presses.
                rules.TryGetValue(webInstruction.RuleId, out RuleObject ruleObject);
                if (ruleObject != null && ruleObject.FocusOutTabsAfterInput > 0)
                {
                    // Sends FocusOutTabsAfterInput Tab presses to the body, so a value of 2 sends
                    // two Tabs. The wait for the page to be ready follows only when at least one
                    // Tab was sent.
                    for (int i = 1; i <= ruleObject.FocusOutTabsAfterInput; i++)
                        actionExecutor.SendTabToBody();
                    webAutomationIntegrator.WaitForPageToBeReady(webInstruction.ConfirmPageLoadByJs, webInstruction.TimeoutSeconds);
                }
            }

            if (playerHwndtoFocusBack != nint.Zero)
            {
                // Gives focus back to the window that had it before
                // FocusOnWebDriverWindowAndSetZoomTo100 took it.
                webAutomationIntegrator.SetFocusToHwnd(playerHwndtoFocusBack);
            }

            return new Tuple<string, string>(screenshot, errorMsg);
        }

        private void FormatVariables(PlayableScriptWebInstruction webInstruction)
        {
            // FixPasswordField runs first, so any change it makes to the instruction is in place
            // before the values are formatted.
            FixPasswordField(webInstruction);
            webInstruction.DomElementText = variablesStringFormatter.FormatWithFinalValue(webInstruction.DomElementText, webInstruction.Variables, webInstruction.DateFormat);
            // SelectedValue is formatted with the same variables but without the instruction's
            // DateFormat, unlike DomElementText.
            webInstruction.SelectedValue = variablesStringFormatter.FormatWithFinalValue(webInstruction.SelectedValue, webInstruction.Variables);
        }

        /// <summary>
        /// Returns the screenshot string or string.Empty, and never throws from the capture itself.
        /// Any exception from GetScreenshot, including a cancellation, is logged and turned into an
        /// empty result, so callers move on to their next fallback.
        /// </summary>
        public async Task<string> TakeScreenshot(PlayableScriptWebInstruction webInstruction, IWebAutomationIntegrator webAutomationIntegrator, CancellationToken? token, bool shouldTakeScreenshot, bool saveLocally = true)
        {
            // Capture goes ahead when the caller asks for it or when LocalScreenshotsUtil reports
            // its backdoor is on. Otherwise the method returns empty at once, without touching the
            // browser.
            if (!shouldTakeScreenshot && !LocalScreenshotsUtil.IsBackdoorOn())
            {
                return string.Empty;
            }

            string screenshot = null;
            try
            {
                logger.Info(LogCyvovelContext.Player, "Calling getScreenshot for instruction with uid: " + webInstruction.Uid);
                screenshot = await webAutomationIntegrator.GetScreenshot(token);
            }
            catch (Exception e)
            {
                logger.Error(e, LogCyvovelContext.Player, "Error taking screenshot");
            }

            if (string.IsNullOrEmpty(screenshot))
            {
                logger.Info(LogCyvovelContext.Player, "Instruction is empty for instruction with uid: " + webInstruction.Uid);
                // Return empty to indicate failure - callers already handle fallback to window capture
                return string.Empty;
            }
            logger.Info(LogCyvovelContext.Player, "Returning screenshot");
            return screenshot;
        }

        /// <summary>
        /// Runs the script in the "JSScript" variable and maps the outcome to a result. A missing
        /// or empty script executes nothing and returns Passed. A null result, a successful run
        /// with a null payload, or any other exception all give Failed with
        /// ExecuteScriptErrorMessage. A payload marked as an AI code error gives Failed with that
        /// message and CodeCreatedByAIReturnsError. A reported failure gives Failed with the
        /// helper's error detail. On Passed, CyvovelVariables is passed back in the result.
        /// </summary>
        private WebInstructionPlayerResult HandleExecuteJavaScript(
    PlayableScriptWebInstruction webInstruction,
    IWebAutomationIntegrator webAutomationIntegrator,
    CancellationToken token)
        {
            try
            {
                var originalScript = _instructionVariableHelper.GetVariableValue(webInstruction, "JSScript");
                if (!string.IsNullOrEmpty(originalScript))
                {
                    // A script wrapped as an immediately invoked function is reduced to its body
                    // before it is handed to ExecuteCyvovelScript.
                    originalScript = UnwrapIIFE(originalScript);

                    var result = webAutomationIntegrator.ExecuteCyvovelScript(
                        originalScript,
                        webInstruction.TimeoutSeconds,
                        token,
                        webInstruction.CyvovelVariables);

                    if (result == null)
                    {
                        logger.Error(LogCyvovelContext.Player, "Script execution failed: no result was returned");
                        return new WebInstructionPlayerResult(
                            InstructionRunStatus.Failed,
                            ExecuteScriptErrorMessage,
                            ErrorCodes.ExecuteScriptReturnedNoValues);
                    }

                    // Check if script execution was successful
                    if (_cyvovelJavascriptHelper.IsScriptExecutedSuccessfully(result))
                    {
                        // Only successful runs are inspected further; the payload must be present
                        // and must not carry the AI error marker.
                        var scriptResult = _cyvovelJavascriptHelper.GetScriptExecutionResult(result);

                        // Check if result is null for successful execution (might indicate timeout or async issue)
                        if (scriptResult == null)
                        {
                            logger.Error(LogCyvovelContext.Player, "Script execution was successful but no result was returned");
                            return new WebInstructionPlayerResult(
                                InstructionRunStatus.Failed,
                                ExecuteScriptErrorMessage,
                                ErrorCodes.ExecuteScriptReturnedNoValues);
                        }

                        // Check if the returned result comes from Cyvovel Scripts 
                        if (IsCodeAiFailed(scriptResult, out var cyvovelError))
                        {
                            logger.Error(LogCyvovelContext.Player, $"Script execution failed (AI code): {cyvovelError}");
                            return new WebInstructionPlayerResult(
                                InstructionRunStatus.Failed,
                                cyvovelError,
                                ErrorCodes.CodeCreatedByAIReturnsError);
                        }
                    }
                    else
                    {
                        // When the helper gives no error detail, the generic
                        // ExecuteScriptErrorMessage is used in its place.
                        var errorDetail = _cyvovelJavascriptHelper.GetScriptExecutionError(result);
                        logger.Error(LogCyvovelContext.Player, $"Script execution failed: {errorDetail}");
                        return new WebInstructionPlayerResult(
                            InstructionRunStatus.Failed,
                            errorDetail ?? ExecuteScriptErrorMessage,
                            ErrorCodes.ExecuteScriptReturnedNoValues);
                    }
                }

                // On success the instruction's CyvovelVariables are passed back in the result.
                return new WebInstructionPlayerResult(InstructionRunStatus.Passed)
                {
                    CyvovelVariables = webInstruction.CyvovelVariables
                };
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown rather than turned into a Failed result, so the
                // caller's token stops playback.
                throw;
            }
            catch (Exception e)
            {
                logger.Error(e, LogCyvovelContext.Player, ExecuteScriptErrorMessage);
            }
            return new WebInstructionPlayerResult(
                InstructionRunStatus.Failed,
                ExecuteScriptErrorMessage,
                ErrorCodes.ExecuteScriptReturnedNoValues);
        }

        /// <summary>
        /// Unwraps only text that, after trimming, starts with "(() =&gt;" or "(function" and ends
        /// with ")();". It returns what lies between the first '{' and the last '}', trimmed. For
        /// example, "(() =&gt; { return 1; })();" becomes "return 1;". An arrow function without
        /// braces, or any other shape, comes back as the original, untrimmed script.
        /// </summary>
        private static string UnwrapIIFE(string script)
        {
            string trimmed = script.Trim();

            // Check if it's an IIFE pattern
            if ((trimmed.StartsWith("(() =>") || trimmed.StartsWith("(function")) && trimmed.EndsWith(")();"))
            {
                int firstBrace = trimmed.IndexOf('{');
                int lastBrace = trimmed.LastIndexOf('}');

                if (firstBrace >= 0 && lastBrace > firstBrace)
                {
                    // The start index is one past the first brace and the length stops just before
                    // the last brace, so both braces are left out.
                    return trimmed.Substring(firstBrace + 1, lastBrace - firstBrace - 1).Trim();
                }
            }

            return script; // Return original if not IIFE
        }

        /// <summary>
        /// Reports an error only when the dictionary is not empty, has both "resultCreatedCodeByAI"
        /// and "message", and the first key's value prints exactly as "error" (case-sensitive). The
        /// message text is copied out in that case, and a null message leaves errorMessage empty.
        /// </summary>
        private static bool IsCodeAiFailed(IDictionary<string, object> result, out string errorMessage)
        {
            errorMessage = string.Empty;

            bool isError = result != null && result.Any() &&
                result.ContainsKey("resultCreatedCodeByAI") && result.ContainsKey("message") &&
                result["resultCreatedCodeByAI"].ToString() == "error";

            if (isError && result != null && result.TryGetValue("message", out var msg))
            {
                errorMessage = msg?.ToString() ?? errorMessage;
            }

            return isError;
        }

        private void SetFocusOnElementBeforeInstruction(PlayableScriptWebInstruction webInstruction)
        {
            RuleObject ruleObject;
            // A null RuleId is looked up as "", which finds nothing unless a rule is stored under
            // the empty key.
            rules.TryGetValue(webInstruction.RuleId ?? "", out ruleObject);
            if (ruleObject != null && ruleObject.ElementToFocusBeforeOn != null)
            {
                // Each "{name}" placeholder in the rule's locator is replaced by that variable's
                // Value. For example, "//tr[@id='{row}']" with row = 7 becomes "//tr[@id='7']".
                // Variables must be a List at runtime, because of the cast below. Variables are
                // applied in list order, so a value that itself holds "{other}" can be replaced
                // again by a later variable.
                string locator = ruleObject.ElementToFocusBeforeOn;
                ((List<PlayableScriptVariable>)webInstruction.Variables).ForEach(variable =>
                {
                    var tmp = new StringBuilder();
                    tmp.Append('{').Append(variable.Name).Append('}');
                    if (locator.Contains(tmp.ToString()))
                    {
                        locator = locator.Replace(tmp.ToString(), variable.Value);
                    }
                });
                // Only the instruction's copy is written; the rule's template locator stays
                // unchanged for later instructions.
                webInstruction.ElementToFocusBeforeOn = locator;
            }
        }

        private void SetClickOnElementBeforeInstruction(PlayableScriptWebInstruction webInstruction)
        {
            RuleObject ruleObject;
            rules.TryGetValue(webInstruction.RuleId ?? "", out ruleObject);
            if (ruleObject != null && ruleObject.ElementToClickBeforeOn != null)
            {
                // Same placeholder substitution as the focus rule, applied to the click-before
                // locator.
                string locator = ruleObject.ElementToClickBeforeOn;
                ((List<PlayableScriptVariable>)webInstruction.Variables).ForEach(variable =>
                {
                    var tmp = new StringBuilder();
                    tmp.Append('{').Append(variable.Name).Append('}');
                    if (locator.Contains(tmp.ToString()))
                    {
                        locator = locator.Replace(tmp.ToString(), variable.Value);
                    }
                });

                webInstruction.ElementToClickBeforeOn = locator;
            }
        }

        private bool ShouldOverrideActualXPath(PlayableScriptWebInstruction webInstruction)
        {
            // Every subtype except PasswordField allows its XPath to be overridden.
            return webInstruction.SubType != PlayableScriptInstructionSubType.PasswordField;
        }

        private void NormalizeSelectorsWithEditableText(IHealedWebSelectorInfo healedWebSelectorInfo,
            WebSelector selectorSuggestedByAI, PlayableScriptWebInstruction webInstruction)
        {
            // Rewrites selectors in place, so every later use of these objects sees the
            // placeholder.
            if (webInstruction?.Variables == null)
            {
                return;
            }

            var selectedValueVariable = webInstruction.Variables.FirstOrDefault(v => v.Name == "selectedValue");

            // The empty check also matters because string.Replace throws on an empty search value.
            if (selectedValueVariable != null && !string.IsNullOrEmpty(selectedValueVariable.FinalValue))
            {
                string editableTextReplacer = "!%EditableText%!";

                if (healedWebSelectorInfo != null && healedWebSelectorInfo.Selector != null)
                {
                    // Every occurrence of the selected value's FinalValue is replaced by the
                    // placeholder. For example, with FinalValue "Paris", "//li[text()='Paris']"
                    // becomes "//li[text()='!%EditableText%!']".
                    healedWebSelectorInfo.Selector = healedWebSelectorInfo.Selector.Replace(selectedValueVariable.FinalValue, editableTextReplacer);
                }

                if (selectorSuggestedByAI?.Value != null)
                {
                    selectorSuggestedByAI.Value = selectorSuggestedByAI.Value.Replace(selectedValueVariable.FinalValue, editableTextReplacer);
                }

                if (webInstruction.Selectors != null && webInstruction.Selectors.Count > 0)
                {
                    // Only the first selector in the instruction's list is rewritten; any others
                    // keep the literal value.
                    if (webInstruction.Selectors[0]?.Value != null)
                    {
                        webInstruction.Selectors[0].Value = webInstruction.Selectors[0].Value
                            .Replace(selectedValueVariable.FinalValue, editableTextReplacer);
                    }
                }
            }
        }

        /// <summary>
        /// Runs when the garbage collector finalizes the player. It closes the indication queue to
        /// new items and then blocks the finalizer thread until the queue's worker thread finishes.
        /// </summary>
        ~WebInstructionPlayer()
        {
            InstructionIndicationQueue.CompleteAdding();
            InstructionIndicationQueue.WaitForThreadToFinish();
        }

        private async Task WaitForNetworkIdleIfSupportedAsync(
            IWebAutomationIntegrator webAutomationIntegrator,
            int waitTime, WaitTimeMode waitTimeMode)
        {
            // Only Enabled_AndFailIfNetworkNotReady makes a network that does not settle fail the
            // instruction; every other mode logs and carries on.
            var failIfNetworkNotReady = waitTimeMode == WaitTimeMode.Enabled_AndFailIfNetworkNotReady;
            try
            {
                logger.Info(LogCyvovelContext.Player, $"Attempting to wait for network idle (max {waitTime} seconds, mode: {waitTimeMode}, failIfNotReady: {failIfNetworkNotReady})...");
                await webAutomationIntegrator.WaitForNetworkIdleAsync(waitTime, failIfNetworkNotReady);
            }
            catch (TimeoutException ex)
            {
                if (failIfNetworkNotReady)
                {
                    var errorMessage = $"Network did not become idle within {waitTime} seconds.";
                    logger.Error(ex, LogCyvovelContext.Player, errorMessage);
                    // A timeout in fail mode is rethrown as a UserDisplayedException carrying a
                    // readable message and the original exception.
                    throw new Cyvovel.Infra.Api.UserDisplayedException(errorMessage, ex);
                }
                logger.Warn(ex, LogCyvovelContext.Player, $"Network did not become idle within {waitTime} seconds. Continuing with execution anyway.");
            }
            catch (Exception ex)
            {
                if (failIfNetworkNotReady)
                {
                    logger.Error(ex, LogCyvovelContext.Player, $"Error while waiting for network idle. Instruction will fail.");
                    // Other errors in fail mode are rethrown as they are; in every other mode they
                    // are only logged.
                    throw;
                }
                logger.Error(ex, LogCyvovelContext.Player, $"Error while waiting for network idle. Continuing with execution.");
            }
        }

        private void LogIterationErrors(Dictionary<int, IterationResult> errorMap, string instructionUid)
        {
            if (errorMap == null || errorMap.Count == 0)
            {
                return;
            }
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"Playback iteration errors for instruction {instructionUid}:");
            // Entries are written in ascending iteration order whatever order the dictionary holds
            // them in, so keys 3 and 1 log #1 before #3. A null or empty map writes nothing.
            foreach (var kvp in errorMap.OrderBy(x => x.Key))
            {
                sb.AppendLine($"  Iteration #{kvp.Key}: {kvp.Value}");
            }
            logger.Info(LogCyvovelContext.Player, sb.ToString());
        }

        private static readonly HashSet<string> NonEditableInputTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "button", "submit", "reset", "checkbox", "radio",
            "file", "image", "hidden", "color", "range"
        };

        private static readonly HashSet<string> TextEditableRoles = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "textbox", "searchbox", "combobox", "spinbutton"
        };

        // General helper for collapsing whitespace
        internal static string CollapseText(string text)
        {
            // Splitting with a null separator breaks on any whitespace character, and dropping
            // empty entries removes runs of it. For example, "  a \n  b " becomes "a b", and null
            // becomes "".
            return string.Join(" ", (text ?? string.Empty).Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
        }

        //CSS custom properties (e.g. --dialog-prop: ...) are recorder noise, not user-controllable styling
        internal static bool IsCustomCssVariable(ElementPropertyInfo p)
            => p.Origin == "CSS" && p.Name.StartsWith('-');

    }
}
