/*
 * Runs one attempt at locating a web element and acting on it, returning a flag, the player result
 * and the screenshot to carry into the next attempt. Each call first checks the cancellation token
 * and turns an expired wait into a timeout result. Otherwise it recovers a closed tab, looks the
 * element up and branches on the find status: already in the wanted state, found but not visible
 * for converted instructions, found, or not found. Timeout, already-in-state and successful
 * outcomes return true. Failed attempts record an IterationResult in the shared errorMap under the
 * iteration number and return false. Small helpers wrap highlighting in logged try/catch blocks
 * and restore masked password input from the element's HTML.
 */
using Cyvovel.Infra.Data.Enums;
using Cyvovel.Infra.Interfaces;
using Cyvovel.Infra.Log;
using CyvovelAI;
using TelraVan.Player;
using TelraVan.Player.PlayableScript;
using TelraVan.Utils;
using NLog;
using OpenQA.Selenium;
using PlayerLogic.Interfaces.WebPlayer;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Microsoft.Playwright;
using System.Threading;
using System.Threading.Tasks;

namespace PlayerLogic.WebPlayer
{
    public partial class WebInstructionPlayer
    {
        /// <summary>
        /// Executes a playable script web action on a given element.
        /// </summary>
        /// <param name="iteration">The current number of iterations the player has to find the execution.</param>
        /// <param name="token">A cancellation token used to exit the iteration process.</param>
        /// <param name="previousScreenshot">A previous screenshot used to record execution.</param>
        /// <param name="instructionResult">The result of the web instruction found.</param>
        /// <param name="webInstruction">The web instruction to execute.</param>
        /// <param name="webAutomationIntegrator">A web automation handler used to execute any non native actions.</param>
        /// <returns>An execution result.</returns>
        private async Task<(bool, WebInstructionPlayerResult, string)> PlayInstructionOnElement(int iteration, CancellationToken token, string previousScreenshot, WebInstructionPlayerResult instructionResult, PlayableScriptWebInstruction webInstruction, IWebAutomationIntegrator webAutomationIntegrator, InstructionConfiguration instructionConfiguration, bool tabCouldNotBeFoundError, Dictionary<int, IterationResult> errorMap, bool locationDataWasMissingBeforeRun = false, string initialScreenshot = "")
        {
            // The caller's screenshot is kept unless a branch captures a newer one, so the third
            // tuple value carries the latest image forward between attempts.
            string screenshot = previousScreenshot;
            // The token is checked before any page lookup, so an attempt that starts after the
            // wait has expired does not touch the page at all.
            if (token.IsCancellationRequested)
            {
                // With no result from an earlier attempt there is nothing to report yet, so a
                // fresh timeout error result is built here.
                if (instructionResult == null)
                {
                    string screenshotSource = "action";
                    // Fallback chain: the carried screenshot, then the extension, then Selenium,
                    // then window capture, then initialScreenshot; the first non-empty one wins
                    // and its source label is logged.
                    if (string.IsNullOrEmpty(screenshot))
                    {
                        screenshot = await ScreenshotFromExtension(webAutomationIntegrator);
                        screenshotSource = "extension";
                    }
                    if (string.IsNullOrEmpty(screenshot))
                    {
                        // CancellationToken.None is passed because the loop token is already
                        // cancelled at this point.
                        screenshot = await TakeScreenshot(webInstruction, webAutomationIntegrator, CancellationToken.None, instructionConfiguration.ShouldTakeScreenshots);
                        screenshotSource = "Selenium";
                    }
                    if (string.IsNullOrEmpty(screenshot))
                    {
                        screenshot = webAutomationIntegrator.GetScreenshotViaWindowCapture();
                        screenshotSource = "WindowCapture";
                    }
                    if (string.IsNullOrEmpty(screenshot))
                    {
                        screenshot = initialScreenshot;
                        screenshotSource = "initial (Selenium)";
                    }
                    if (string.IsNullOrEmpty(screenshot))
                    {
                        // With every source empty, the timeout result is still built, just with an
                        // empty screenshot.
                        screenshotSource = "none";
                    }
                    logger.Info(LogCyvovelContext.Extern, $"Timeout screenshot for instruction {webInstruction.Uid}: source={screenshotSource}");
                    instructionResult = WebInstructionPlayerResult.BuildErrorResult(screenshot, "Network activity did not become idle within the allowed wait time.", ErrorCodes.NetworkActivityWaitTimeoutReached);
                }
                else
                {

                    // An earlier error code is cleared to NoError and its message is kept as it
                    // is.
                    if (instructionResult.ErrorCode != ErrorCodes.NoError)
                    {
                        instructionResult.ErrorCode = ErrorCodes.NoError;
                    }
                    else if (instructionResult.MismatchColumns != null)
                    {
                        // When mismatch columns exist, the existing message is kept and only
                        // marked as a timeout.
                        instructionResult.ErrorMessage += " (timeout)";
                        instructionResult.ErrorCode = ErrorCodes.NoError;
                    }
                    else if (string.IsNullOrEmpty(instructionResult.ErrorMessage) || !instructionResult.ErrorMessage.Contains("timeout"))
                    {
                        // The Contains check is case-sensitive. A message that already holds
                        // "timeout" is left unchanged, and so is the whole result in that case.
                        instructionResult.ErrorMessage = "Timeout when trying to find the element";
                        instructionResult.ErrorCode = ErrorCodes.NoError;
                    }

                }

                logger.Info(LogCyvovelContext.Extern, $"PlayInstructionProcessTrace:: Not Starting the iteration as timeout is reached");
                // True is returned even though the instruction did not run, carrying either the
                // new timeout result or the adjusted earlier one.
                return (true, instructionResult, screenshot);
            }

            // The elements in a web page may change in the lifetime of the page, so a new instruction might be required even after a refresh.
            // Therefore we need to look for elements any time a new instruction is run.
            logger.Info(LogCyvovelContext.Extern, $"PlayInstructionProcessTrace:: Before FindElement:{iteration}");

            // Tab recovery runs before the lookup so that FindElement searches a live tab; unlike
            // the later steps, it receives the loop token.
            await webAutomationIntegrator.RecoverFromClosedTab(webInstruction, token);

            // The only value that changes between attempts here is the flag, which is true only on
            // the first iteration.
            var findElementResult = await FindElement(webInstruction, webAutomationIntegrator, token, iteration == 1, null, false, false);

			logger.Info(LogCyvovelContext.Extern, $"PlayInstructionProcessTrace:: After FindElement:{iteration}");
			// A user cancellation request is checked between finding the element and acting on it.
			instructionExecuteManager.CancelExecutionIfUserRequested(webInstruction.Uid);
            try
            {
                if (findElementResult.Status == FindElementResultStatus.Found)
                {
                    // Only a Found status is re-examined; the check may turn it into one of the
                    // already-in-state statuses tested next.
                    findElementResult = CheckElementAlreadyInState(webInstruction, findElementResult, webAutomationIntegrator);
                }

				// These three statuses skip the action entirely and report the converted find
				// result as finished, without a new screenshot.
				if (findElementResult.Status == FindElementResultStatus.AlreadyInState ||
                    findElementResult.Status == FindElementResultStatus.DropdownAlreadyInState ||
                    findElementResult.Status == FindElementResultStatus.ElementWasAlreadyOpen)
				{
					logger.Info(LogCyvovelContext.Extern, $"Element already in desired state ({findElementResult.Status}), skipping action");
					InstructionIndicationQueue.Enqueue(new InstructionIndication(webInstruction.Uid, "ELEMENT_ALREADY_IN_STATE"));
					instructionResult = ConvertFindElementResultToPlayerResult(findElementResult);
					return (true, instructionResult, screenshot);
				}

				// Element not visible but candidate exists: Player2 converted instructions click the found element by coordinates directly,
				// then run enrichment and return success.
				if (findElementResult.Status == FindElementResultStatus.ElementNotVisibleButFound && webInstruction.ConvertedFromPlayer2 && !webInstruction.IsEnriched && findElementResult.ElementFound != null)
				{
					var elementForClick = findElementResult.ElementFound;
					Point loc = elementForClick.GetLocation();
					var sz = elementForClick.GetSize();
					// Clicks the element's centre using integer division. For example, location
					// (100, 40) and size (61, 20) give (130, 50).
					int cx = loc.X + sz.Width / 2;
					int cy = loc.Y + sz.Height / 2;
					webAutomationIntegrator.ClickByCoordinates(cx, cy);

					// The flag is set before the trigger fires, so later attempts on the same
					// instruction skip both enrichment paths.
					webInstruction.IsEnriched = true;
					TryFireEnrichmentTrigger(webInstruction, findElementResult.ElementFound, webAutomationIntegrator);

					instructionResult = new WebInstructionPlayerResult(InstructionRunStatus.Success, findElementResult.ElementFound);

					// Here Selenium is tried before the extension, the reverse of the failure
					// paths. The carried screenshot is replaced only when some capture succeeds.
					if (instructionConfiguration.ShouldTakeScreenshots)
					{
						var coordClickScreenshot = await TakeScreenshot(webInstruction, webAutomationIntegrator, CancellationToken.None, true);
						if (string.IsNullOrEmpty(coordClickScreenshot))
						{
							coordClickScreenshot = await ScreenshotFromExtension(webAutomationIntegrator);
						}
						if (string.IsNullOrEmpty(coordClickScreenshot))
						{
							coordClickScreenshot = webAutomationIntegrator.GetScreenshotViaWindowCapture();
						}
						if (!string.IsNullOrEmpty(coordClickScreenshot))
						{
							screenshot = coordClickScreenshot;
							instructionResult.Screenshot = screenshot;
							instructionResult.ScreenshotId = Guid.NewGuid();
						}
					}

					return (true, instructionResult, screenshot);
				}

				if (findElementResult.Status == FindElementResultStatus.Found)
                {
                    // Best-effort: a page-opened native alert must never abort the instruction.
                    webAutomationIntegrator.CloseAlertDialog();

					// Player2 converted instructions: fire the enrichment rewrite request so the server enriches this rule while still running it.
					if (webInstruction.ConvertedFromPlayer2 && !webInstruction.IsEnriched && webInstruction.ActionType != PlayableScriptWebActionType.RunScript && findElementResult.ElementFound != null)
					{
						// Setting the flag here also means the success path below does not hand
						// the instruction back for update.
						webInstruction.IsEnriched = true;
						TryFireEnrichmentTrigger(webInstruction, findElementResult.ElementFound, webAutomationIntegrator);
					}

			        // The selector is generated before the action runs, and its outcome later
			        // decides whether the instruction is returned for update.
			        bool locationSelectorGenerated = TryGenerateLocationSelector(webInstruction, findElementResult.ElementFound, webAutomationIntegrator);

			        // Capture-and-compare, investigator and capture-element instructions run
			        // without the performing-action indication.
			        if (webInstruction.SubType != PlayableScriptInstructionSubType.CaptureAndCompareElement &&
				        webInstruction.SubType != PlayableScriptInstructionSubType.PlayerInvestigator &&
				        !(webInstruction is PlayableScriptWebCaptureElementInstruction))
			        {
				        InstructionIndicationQueue.Enqueue(new InstructionIndication(webInstruction.Uid, "PERFORMING_ACTION"));
			        }

                    // CancellationToken.None lets the action finish even if the loop token expires
                    // while it runs.
                    instructionResult = await ExecuteWebInstruction(webInstruction, webAutomationIntegrator, findElementResult.ElementFound, instructionConfiguration, CancellationToken.None);

                    // The find diagnostics are copied onto the execution result so reporting sees
                    // both phases. MismatchColumns is overwritten even when the find left it null.
                    instructionResult.LocatorRunStatuses = findElementResult.LocatorRunStatuses;
                    instructionResult.TextConditionStatuses = findElementResult.TextConditionStatuses;
                    instructionResult.EmbeddedDocumentsListRunStatuses = findElementResult.EmbeddedDocumentsListRunStatuses;
                    instructionResult.LocatorMessages = findElementResult.LocatorMessages;
                    // The find's XPath replaces the execution's value only when
                    // ShouldOverrideActualXPath allows it.
                    instructionResult.ActualXpath = ShouldOverrideActualXPath(webInstruction)? findElementResult.ActualXpath : instructionResult.ActualXpath;
                    instructionResult.MismatchColumns = findElementResult.MismatchColumns;

                    // Only these three statuses count as success; any other status goes to the
                    // failure branch, which records an Execute-phase error.
                    if (instructionResult.Status is InstructionRunStatus.Success or InstructionRunStatus.Passed or InstructionRunStatus.PartiallySuccessful)
                    {
                        if(!webInstruction.IsEnriched)
                        {
                            if (findElementResult.RuleUpdated)
                            {
                                instructionResult.InstructionToUpdate = webInstruction;
                                instructionResult.RuleUpdated = findElementResult.RuleUpdated;
                            }
                            // An instruction whose location data was missing before the run and is
                            // now present is also returned for update, even if no selector was
                            // generated.
                            if (locationSelectorGenerated || (locationDataWasMissingBeforeRun && webInstruction.ElementLocationData != null))
                            {
                                instructionResult.InstructionToUpdate = webInstruction;
                            }
                        }

                        // Errors collected in earlier failed iterations are logged once the
                        // instruction finally succeeds.
                        LogIterationErrors(errorMap, webInstruction.Uid);
                        if (instructionConfiguration.ShouldTakeScreenshots && string.IsNullOrEmpty(instructionResult.Screenshot))
                        {
                            // The carried screenshot is reused, and a new capture is taken only
                            // when none exists.
                            if (string.IsNullOrEmpty(screenshot))
                            {
                                screenshot = await TakeScreenshot(webInstruction, webAutomationIntegrator, CancellationToken.None, instructionConfiguration.ShouldTakeScreenshots);
                            }
                            if (!string.IsNullOrEmpty(screenshot))
                            {
                                instructionResult.Screenshot = screenshot;
                                instructionResult.ScreenshotId = Guid.NewGuid();
                            }
                        }

                        return (true, instructionResult, screenshot);
                    }
                    else
                    {
                        // The entry for this iteration number replaces any existing one.
                        errorMap[iteration] = new IterationResult
                        {
                            Phase = "Execute",
                            Selector = findElementResult.ActualXpath,
                            ErrorMessage = instructionResult.ErrorMessage,
                            ExecuteErrorCode = instructionResult.ErrorCode
                        };
                        // This fixed pause ignores the token. Control then skips the not-found
                        // block, because the status is Found, and reaches the final false return.
                        await Task.Delay(3000);
                    }
                }
                else if (instructionResult == null || findElementResult.Status == FindElementResultStatus.NotFound || (findElementResult.MismatchColumns != null && findElementResult.MismatchColumns.Any(row => row.Value.Count == 1)) || (instructionResult.MismatchColumns != null && !instructionResult.MismatchColumns.Any(row => row.Value.Count == 1)))
                {
                    // Only NotFound discards the carried screenshot so that a fresh capture shows
                    // the current page; the other statuses that reach here keep it.
                    if (findElementResult.Status == FindElementResultStatus.NotFound) // only for NotFound, any other error we don't take a screenshot, because we might override a result
                        screenshot = string.Empty;
                    string screenshotSource = "action";
                    if (string.IsNullOrEmpty(screenshot))
                    {
                        screenshot = await ScreenshotFromExtension(webAutomationIntegrator);
                        screenshotSource = "extension";
                    }
                    if (string.IsNullOrEmpty(screenshot))
                    {
                        screenshot = await TakeScreenshot(webInstruction, webAutomationIntegrator, CancellationToken.None, instructionConfiguration.ShouldTakeScreenshots);
                        screenshotSource = "Selenium";
                    }
                    if (string.IsNullOrEmpty(screenshot))
                    {
                        screenshot = webAutomationIntegrator.GetScreenshotViaWindowCapture();
                        screenshotSource = "WindowCapture";
                    }
                    if (string.IsNullOrEmpty(screenshot))
                    {
                        screenshot = initialScreenshot;
                        screenshotSource = "initial (Selenium)";
                    }
                    if (string.IsNullOrEmpty(screenshot))
                    {
                        screenshotSource = "none";
                    }
                    logger.Info(LogCyvovelContext.Extern, $"Element not found screenshot for instruction {webInstruction.Uid}: source={screenshotSource}");
                    // The converted find result replaces any earlier one. Execution then falls
                    // through to the not-Found block below, which records the FindElement error.
                    instructionResult = ConvertFindElementResultToPlayerResult(findElementResult);
                    instructionResult.Screenshot = screenshot;
                    instructionResult.ScreenshotId = Guid.NewGuid();
                }
                else
                {
                    // Remaining case: an earlier result exists and the mismatch conditions were
                    // not met, so the earlier result is returned with its message reused.
                    instructionExecuteManager.CancelExecutionIfUserRequested(webInstruction.Uid);
                    if (tabCouldNotBeFoundError)
                    {
                        // The earlier result's message is changed in place with a tab-switch
                        // prefix.
                        instructionResult.ErrorMessage = $"Failed tab switch and {instructionResult.ErrorMessage}";
                    }
                    errorMap[iteration] = new IterationResult
                    {
                        Phase = "FindElement",
                        ErrorMessage = instructionResult.ErrorMessage,//get the error message from the instructionResult instead of findResult in flow 2
                        FindStatus = findElementResult.Status
                    };
                    logger.Info(LogCyvovelContext.Extern, $"PlayInstructionProcessTrace:: Element not found");
                    return (false, instructionResult, screenshot);
                }

                // This is reached after the NotFound-style branch; after a failed execution the
                // status is Found, so it is skipped.
                if (findElementResult.Status != FindElementResultStatus.Found)
                {
				    instructionExecuteManager.CancelExecutionIfUserRequested(webInstruction.Uid);
				    if (tabCouldNotBeFoundError)
                    {
                        instructionResult.ErrorMessage = $"Failed tab switch and {instructionResult.ErrorMessage}";
                    }
                    errorMap[iteration] = new IterationResult
                    {
                        Phase = "FindElement",
                        ErrorMessage = instructionResult.ErrorMessage,//get the error message from the instructionResult instead of findResult in flow 2
                        FindStatus = findElementResult.Status
                    };
			        logger.Info(LogCyvovelContext.Extern, $"PlayInstructionProcessTrace:: Element not found");
                }
            }
            catch (StaleElementReferenceException e)
            {
	            // A stale element from either the lookup or the action is recorded as an
	            // Execute-phase error. No screenshot is taken, and the result built so far, or the
	            // earlier one, is returned.
	            logger.Info(LogCyvovelContext.Extern, $"PlayInstructionProcessTrace:: Element Stale");
				logger.Error(e, LogCyvovelContext.Extern, $"Failed to execute Web Instruction at iteration {iteration}");
                errorMap[iteration] = new IterationResult
                {
                    Phase = "Execute",
                    ErrorMessage = "StaleElementReferenceException - element became stale"
                };
            }
            // Every failed attempt that reaches this point returns false, together with whatever
            // result and screenshot this call holds.
            return (false, instructionResult, screenshot);
        }

        /// <summary>
        /// Does nothing when either argument is null, and logs any exception instead of throwing,
        /// so a highlighting error does not end the instruction.
        /// </summary>
        private void HighlightElement(IElementWrapper elementWrapper, bool success, IWebAutomationIntegrator webAutomationIntegrator)
        {
            if (webAutomationIntegrator != null && elementWrapper != null)
            {
                try
                {
                    webAutomationIntegrator.HighlightElement(elementWrapper, success);
                }
                catch (Exception e)
                {
                    logger.Error(e, LogCyvovelContext.Extern, "Could not highlight web instruction");
                }
            }
        }

        /// <summary>
        /// Same guard as HighlightElement: a null list or integrator does nothing, an empty list is
        /// passed through, and failures are only logged.
        /// </summary>
        private void ClearHighlights(List<IElementWrapper> elements, IWebAutomationIntegrator webAutomationIntegrator)
        {
            if (webAutomationIntegrator != null && elements != null)
            {
                try
                {
                    webAutomationIntegrator.ClearHighlights(elements);
                }
                catch (Exception e)
                {
                    logger.Error(e, LogCyvovelContext.Extern, "Could not highlight web instruction");
                }
            }
        }

        /* Fetching the password from the HTML by the cyvovel-value attribute. The password is encrypted in the script and validateScript with 6 asterisks (******) */
        private void FixPasswordField(PlayableScriptWebInstruction webInstruction)
        {
            // Only instructions whose DOM element type is exactly "password" are touched.
            if (webInstruction.DomElementType != null && webInstruction.DomElementType == "password")
            {
                try
                {
                    // Each variable named "input" whose value is exactly the six-asterisk mask is
                    // replaced; all others stay unchanged.
                    foreach (PlayableScriptVariable var in webInstruction.Variables)
                    {
                        if (var.Name != null && var.Name == "input" && var.Value == "******")
                        {
                            // The value is extracted again from the same HTML for each matching
                            // variable, so every match receives the same text.
                            string passwordValueFromDomElementHtml = ExtractCyvovelValue(webInstruction.DomElementHtml);
                            var.Value = passwordValueFromDomElementHtml;
                        }
                    }
                }
                catch (Exception e)
                {
                    // A null variable list, null HTML or an out-of-range substring ends the loop
                    // here. Variables replaced before the exception keep their new values.
                    logger.Error(e, LogCyvovelContext.Extern, "Failed getting the password from the instruction domElementHtml");
                }
            }
        }

        // receives DomElementHtml and returns the string within then "cyvovel-value" attribute, e.g. logo-background
        private string ExtractCyvovelValue(string htmlElementString)
        {
            // Index just past the attribute name, its '=' and opening quote ("cyvovel-value" is 13 chars). For <span
            // cyvovel-value="abc" id="x"> this lands on the 'a'. If the attribute is absent
            // IndexOf gives -1, so the start becomes 14 and the result is unrelated text.
            int cyvovelValue = htmlElementString.IndexOf("cyvovel-value") + 15;
            // The value ends one character before the next space, which drops its closing quote.
            // In the example above, endOfValue points at the closing quote, so the substring
            // is abc.
            int endOfValue = htmlElementString.IndexOf(" ", cyvovelValue) - 1; // if "cyvovel-value" appear with other parameters after it
            // IndexOf returns -1 when no space follows, and subtracting one gives -2. For <span
            // cyvovel-value="x"> the search falls back to '>', and one before it is the closing
            // quote.
            if (endOfValue == -2) // if "cyvovel-value" is at the end of the DOM
            {
                endOfValue = htmlElementString.IndexOf(">", cyvovelValue) - 1; // e.g. <span cyvovel-value="placeholder"></span>
            }
            // The length is end minus start. If neither a space nor '>' follows the value, end
            // stays -2, the length is negative, and Substring throws ArgumentOutOfRangeException.
            return htmlElementString.Substring(cyvovelValue, endOfValue - cyvovelValue);
        }


    }

}
