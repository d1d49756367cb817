/*
 * Plays one recorded web instruction through a browser automation integrator and picks a path by
 * the kind of instruction: simple instructions, tab switches, navigation, alert confirmation,
 * script execution, system messages, actions with no element, and element actions retried in a
 * loop. Most paths take a screenshot and attach it to the result with a new screenshot id. The
 * retry loop calls PlayInstructionOnElement once per try and feeds back the previous result and
 * screenshot, and FinishPlayInstruction closes the loop when the tries run out.
 * RunAfterAISelectorAdded reruns an instruction through a single added selector.
 */
using System.Diagnostics;
using System.Text.Json;
using TelraVan.Player;
using Microsoft.Playwright;
using Cyvovel.Infra;
using Cyvovel.Gui.Common;
using Cyvovel.Gui.Common.Localization;
using Cyvovel.Infra.Data.Enums;
using Cyvovel.Infra.Interfaces;
using Cyvovel.Infra.Log;
using Cyvovel.Infra.Utils;
using TelraVan.Player.PlayableScript;
using TelraVan.Utils;
using TelraVan.WebRecorder.Context;
using TelraVan.WebRecorder.Model;
using NLog;
using OpenQA.Selenium;
using PlayerLogic.Interfaces.WebPlayer;
using PlayerLogic.WebPlayer.Playwright;
using PlayerLogic.WebPlayer.Selenium;

namespace PlayerLogic.WebPlayer
{
	public partial class WebInstructionPlayer
	{
		/// <summary>
		/// Returns the result of the first path that matches the instruction. Simple instructions
		/// and syntax validation are checked before any tab, frame or element work. When
		/// tryOnlyOnce is set, the element loop runs a single try and gets CancellationToken.None
		/// instead of token. In this method, parameters are passed only to the execution that needs
		/// no element.
		/// </summary>
		private async Task<WebInstructionPlayerResult> TryPlayInstruction(PlayableScriptWebInstruction webInstruction,
			IWebAutomationIntegrator webAutomationIntegrator, InstructionConfiguration instructionConfiguration,
			bool tryOnlyOnce, CancellationToken token, List<ParameterDetails> parameters = null)
		{
			this.logger.Info(LogCyvovelContext.Player, "PlayInstructionProcessTrace:: TRYPlayInstruction");
			// Check if need to switch to instruction's tab
			bool tabCouldNotBeFoundError = false;
			// Only plain web instructions switch to their recorded tab here. Navigation, tab
			// switches and script execution are left out of this step.
			if (webInstruction.Type == PlayableScriptInstructionType.Web && !webInstruction.WebNavigation && !webInstruction.IsSwitchTab && !webInstruction.IsExecuteScript)
			{
				try
				{
					this.logger.Debug(LogCyvovelContext.Player, "NavigateDebug calling SwitchToInstructionTab");
					await webAutomationIntegrator.SwitchToInstructionTab(webInstruction, webInstruction.IsOpenInNewTab, token);
					this.logger.Debug(LogCyvovelContext.Player, "NavigateDebug after SwitchToInstructionTab");
				}
				catch (NoSuchWindowException)
				{
					this.logger.Debug(LogCyvovelContext.Player, "NavigateDebug error in SwitchToInstructionTab");
					// A missing window does not stop the instruction. The flag is passed into
					// every element try as tabCouldNotBeFoundError.
					tabCouldNotBeFoundError = true;
				}
			}

			// Handle simple instruction types
			(bool handled, WebInstructionPlayerResult instructionResult) = await HandleSimpleInstruction(webInstruction, webAutomationIntegrator, instructionConfiguration, token);
			if (handled)
			{
				// A handled instruction that has no result becomes an UnHandledNotification error
				// with an empty screenshot, so this branch never returns null.
				return instructionResult ?? WebInstructionPlayerResult.BuildErrorResult(string.Empty, "Play instruction failed", ErrorCodes.UnHandledNotification);
			}

			// Validate instruction syntax
			(bool isValid, WebInstructionPlayerResult validationResult) = await ValidateInstructionSyntax(webInstruction, webAutomationIntegrator, instructionConfiguration, token);
			if (!isValid)
			{
				// An invalid instruction with no result of its own gets the same fallback error,
				// with the syntax message.
				return validationResult ?? WebInstructionPlayerResult.BuildErrorResult(string.Empty, "Invalid instruction syntax", ErrorCodes.UnHandledNotification);
			}

			// The recorded texts take their variables' values, now resolved.
			FormatVariables(webInstruction);

			// Handle tab switching
			string screenshot = string.Empty;
			if (webInstruction.IsSwitchTab)
			{
				bool tabSwitched = await webAutomationIntegrator.SwitchToTab(webInstruction);
				screenshot = await TakeScreenshot(webInstruction, webAutomationIntegrator, CancellationToken.None, instructionConfiguration.ShouldTakeScreenshots);
				if (instructionResult != null)
				{
					instructionResult.Screenshot = screenshot;
					instructionResult.ScreenshotId = Guid.NewGuid();
				}
				// The returned status depends only on tabSwitched. A matched tab gives OK, and no
				// match gives the go-to-tab error code.
				if (tabSwitched)
				{
					return new WebInstructionPlayerResult(InstructionRunStatus.OK);
				}

				return new WebInstructionPlayerResult(InstructionRunStatus.Error, "Could not find tab — by title", ErrorCodes.InstructionFailureGoToTabBeforeNavigation);
			}

			// Handle web navigation
			if (webInstruction.WebNavigation)
			{
				// Navigation that opens a new tab queues a SWITCHING_TAB_AUTO indication for the
				// instruction's Uid before the switch.
				if (webInstruction.IsOpenInNewTab)
				{
					this.InstructionIndicationQueue.Enqueue(new InstructionIndication(webInstruction.Uid, $"SWITCHING_TAB_AUTO"));
				}

				this.logger.Debug(LogCyvovelContext.Player, "NavigateDebug before switchToTab");
				bool tabSwitched = await webAutomationIntegrator.SwitchToTab(webInstruction);
				this.logger.Debug(LogCyvovelContext.Player, "NavigateDebug before HandleWebNavigation");
				instructionResult = await HandleWebNavigation(webInstruction, webAutomationIntegrator, instructionConfiguration, token);
				this.logger.Debug(LogCyvovelContext.Player, "NavigateDebug after HandleWebNavigation");
				// When SwitchToTab reports no match, the integrator's current record tab id is set
				// to the instruction's RecordingTabId after navigation.
				if (!tabSwitched)
				{
					await webAutomationIntegrator.SetCurrentRecordTabId(webInstruction.RecordingTabId);
				}

				webAutomationIntegrator.CloseAlertDialog();
				// First waits for document.readyState to be 'complete'. When CheckPageLoad is set,
				// it then also waits for a header, or an element whose class, href or src contains
				// "Logo" or "logo". Each wait is given TimeoutSeconds.
				webAutomationIntegrator.WaitForPageToBeReady("document.readyState === 'complete'", webInstruction.TimeoutSeconds);
				if (webInstruction.CheckPageLoad)
				{
					webAutomationIntegrator.WaitForPageToBeReady("!!document.querySelector('body header, body [class*=\"Logo\"], body [href*=\"Logo\"], body [src*=\"Logo\"], body [class*=\"logo\"], body[href*=\"logo\"], body [src*=\"logo\"]')", webInstruction.TimeoutSeconds);
				}

				string screenshot2 = await TakeScreenshot(webInstruction, webAutomationIntegrator, CancellationToken.None, instructionConfiguration.ShouldTakeScreenshots);
				if (instructionResult != null)
				{
					instructionResult.Screenshot = screenshot2;
					instructionResult.ScreenshotId = Guid.NewGuid();
				}

				// A null navigation result becomes an Error result built from the screenshot
				// string.
				return instructionResult ?? new WebInstructionPlayerResult(InstructionRunStatus.Error, screenshot2);
			}

			// Handle confirm alert instruction
			if (webInstruction.IsConfirmInstruction)
			{
				// The alert confirmation runs synchronously, and its screenshot is taken
				// afterwards so that it shows the page after the dialog is handled.
				instructionResult = HandleConfirmInstruction(webInstruction, webAutomationIntegrator);
				string screenshot3 = await TakeScreenshot(webInstruction, webAutomationIntegrator, CancellationToken.None, instructionConfiguration.ShouldTakeScreenshots);
				if (instructionResult != null)
				{
					instructionResult.Screenshot = screenshot3;
					instructionResult.ScreenshotId = Guid.NewGuid();
				}

				return instructionResult ?? new WebInstructionPlayerResult(InstructionRunStatus.Error, screenshot3);
			}

			// The shadow DOM state is reset before the frame switch, so SwitchToFrame starts from
			// the top-level document. The indication is queued only when there are embedded
			// documents.
			webAutomationIntegrator.ResetShadowDom();
			if (webInstruction.EmbeddedDocumentsList != null && webInstruction.EmbeddedDocumentsList.Count > 0)
			{
				this.InstructionIndicationQueue.Enqueue(new InstructionIndication(webInstruction.Uid, $"SWITCHING_TO_IFRAME"));
			}

			await SwitchToFrame(webInstruction, webAutomationIntegrator, token);

			// Handle execute script
			if (webInstruction.IsExecuteScript)
			{
				bool takeScreenshots = instructionConfiguration.ShouldTakeScreenshots;
				// The option must match the exact text "Before execution". Any other value,
				// including null, moves the screenshot to after the script runs. When screenshots
				// are off, screenshot keeps the empty string set earlier.
				bool screenshotBeforeExecution = webInstruction.CurrentScreenshotOption == "Before execution";
				if (webInstruction.EmbeddedDocumentsList != null && webInstruction.EmbeddedDocumentsList.Count > 0)
				{
					// For scripts in embedded documents, a second integrator from the repository
					// is switched through the shadow DOMs and frames. It gets one DomData built
					// from each entry's type, value and XPath, plus an empty dictionary.
					IWebAutomationIntegrator instrationIntegrator = await webAutomationIntegratorsRepository.GetIntegrator(webInstruction, true, token);
					List<DomData> embedded = webInstruction.EmbeddedDocumentsList
						.Select(d => new DomData(d.Type, d.Value, d.XPath))
						.ToList();
					await instrationIntegrator.SwitchToShadowDomAndFrame(embedded, new Dictionary<Guid, bool>(), instrationIntegrator);
				}

				if (takeScreenshots && screenshotBeforeExecution)
				{
					screenshot = await TakeScreenshot(webInstruction, webAutomationIntegrator, CancellationToken.None, instructionConfiguration.ShouldTakeScreenshots);
				}

				// Close any alert dialogs before executing the script
				webAutomationIntegrator.CloseAlertDialog();

				// The script runs after the alert is closed. Any dialog the script itself opens is
				// left for the screenshot step and later instructions.
				instructionResult = HandleExecuteJavaScript(webInstruction, webAutomationIntegrator, token);

				if (takeScreenshots && !screenshotBeforeExecution)
				{
					screenshot = await TakeScreenshot(webInstruction, webAutomationIntegrator, CancellationToken.None, instructionConfiguration.ShouldTakeScreenshots);
				}

				if (instructionResult != null)
				{
					instructionResult.Screenshot = screenshot;
					instructionResult.ScreenshotId = Guid.NewGuid();
				}

				// Switching back to the default DOM undoes the frame switch made above before the
				// result is returned.
				SwitchToDefaultWebDom(webInstruction, webAutomationIntegrator);
				return instructionResult ?? new WebInstructionPlayerResult(InstructionRunStatus.Error, screenshot);
			}

			// Handle system message events
			if (webInstruction.IsSystemMessage)
			{
				// The cast relies on IsSystemMessage marking a
				// PlayableScriptWebSystemMessageInstruction. A non-null result is returned as it
				// is, and no screenshot is attached here.
				instructionResult = await ExecuteWebSystemMessageInstruction((PlayableScriptWebSystemMessageInstruction)webInstruction, webAutomationIntegrator, instructionConfiguration, token);
				if (instructionResult != null)
				{
					return instructionResult;
				}

				screenshot = await TakeScreenshot(webInstruction, webAutomationIntegrator, CancellationToken.None, instructionConfiguration.ShouldTakeScreenshots);
				return new WebInstructionPlayerResult(InstructionRunStatus.Error, screenshot);
			}

			// Enter instructions converted from Player2 are sent to the active element without searching for an element
			if (webInstruction.ConvertedFromPlayer2 && webInstruction.ActionType == PlayableScriptWebActionType.PressKey && webInstruction.SubType == PlayableScriptInstructionSubType.KeyPressEnter)
			{
				this.logger.Info(LogCyvovelContext.Player, "ConvertedFromPlayer2 OPERATION ENTER: skipping element search, sending Return key to active element");
				// Return goes to whichever element has focus. OK is reported without checking the
				// effect and without a screenshot.
				webAutomationIntegrator.SendKeysToActiveElement(Keys.Return);
				this.logger.Info(LogCyvovelContext.Player, "ConvertedFromPlayer2 OPERATION ENTER: Return key sent successfully");
				return new WebInstructionPlayerResult(InstructionRunStatus.OK);
			}

			// No element HTML, no table data and a real action type means there is nothing to
			// locate. With no subtype or a Click subtype this is an ElementNotFound error, and
			// other subtypes run without an element.
			if (string.IsNullOrEmpty(webInstruction.DomElementHtml) && webInstruction.TableData == null && webInstruction.ActionType != PlayableScriptWebActionType.None)
			{
				if (!webInstruction.SubType.HasValue || webInstruction.SubType == PlayableScriptInstructionSubType.Click)
				{
					screenshot = await TakeScreenshot(webInstruction, webAutomationIntegrator, CancellationToken.None, instructionConfiguration.ShouldTakeScreenshots);
					return WebInstructionPlayerResult.BuildErrorResult(screenshot, "Element not found - no selectors available for this instruction", ErrorCodes.ElementNotFound);
				}

				// Execute web instruction that needs no element
				await WaitForNetworkIdleBeforeExecutionAsync(webInstruction, webAutomationIntegrator);
				try
				{
					webAutomationIntegrator.CloseAlertDialog();
					// The alert is closed first. Execution gets CancellationToken.None, so this
					// step does not follow token.
					instructionResult = await ExecuteWebInstructionWithoutElement(webInstruction, webAutomationIntegrator, instructionConfiguration, CancellationToken.None, parameters);
					screenshot = await TakeScreenshot(webInstruction, webAutomationIntegrator, CancellationToken.None, instructionConfiguration.ShouldTakeScreenshots);
					if (instructionResult != null)
					{
						instructionResult.Screenshot = screenshot;
						instructionResult.ScreenshotId = Guid.NewGuid();
					}

					return instructionResult;
				}
				catch (StaleElementReferenceException)
				{
					// If execution throws, instructionResult may still hold the value from
					// HandleSimpleInstruction. FinishPlayInstruction adds a screenshot only to a
					// non-null failed result.
					return await FinishPlayInstruction(webInstruction, webAutomationIntegrator, instructionConfiguration, instructionResult);
				}
			}

			// Execute web instruction
			Dictionary<int, IterationResult> errorMap = new Dictionary<int, IterationResult>();
			// The loop leaves early only when a try reports finished. Otherwise it runs up to 1000
			// tries, or one try with no cancellation token when tryOnlyOnce is set.
			var maxTries = 1000;
			var tokenToPass = token;
			if (tryOnlyOnce)
            {
				maxTries = 1;
				tokenToPass = CancellationToken.None;
			}

			// When waiting for network idle restarted execution, the manager issues a new token
			// with a limit of TimeoutSeconds*1000 ms (30 seconds gives 30000). Both token and
			// tokenToPass take it. With tryOnlyOnce the restart is ignored.
			bool restartedExecution = await WaitForNetworkIdleBeforeExecutionAsync(webInstruction, webAutomationIntegrator);
			if (restartedExecution && !tryOnlyOnce)
			{
				token = instructionExecuteManager.RestartExecution(webInstruction.Uid, webInstruction.TimeoutSeconds * 1000);
				tokenToPass = token;
			}

			// takeScreenshotBefore is true only when ElementLocationData is null. It is passed
			// unchanged to every try, together with the initial screenshot.
			bool takeScreenshotBefore = webInstruction.ElementLocationData == null;
			// The last argument, true, forces the capture whenever screenshots are enabled.
			// Otherwise the initial screenshot is empty, and the log line reports "empty".
			string initialScreenshot = instructionConfiguration.ShouldTakeScreenshots
				? await TakeScreenshot(webInstruction, webAutomationIntegrator, CancellationToken.None, true)
				: string.Empty;
			this.logger.Info(LogCyvovelContext.Player, $"Initial screenshot (Selenium) for instruction {webInstruction.Uid}: {(string.IsNullOrEmpty(initialScreenshot) ? "empty" : "captured")}");

			bool isTableActionType = webInstruction.TableData != null;
			// AI healing is offered only when AI is enabled for the instruction, the user and the
			// settings, no variable carries the URL-for-display name, and the instruction is not a
			// tab switch.
			bool instrIsAiWaitingForParameter = instructionAndUserAndSettingsHasAIEnabled(webInstruction, instructionConfiguration) &&
												!webInstruction.Variables.Any(p => p.Name == RulesConst.URL_FOR_DISPLAY_PARAMETER) &&
												!webInstruction.IsSwitchTab;
			((SeleniumElementFinder)this.elementFinder).IsAiHealingAvailable = instrIsAiWaitingForParameter;
            // The same flag is also set on the finder for this integrator when FinderFor returns a
            // Playwright finder, so both finders agree.
            if (FinderFor(webAutomationIntegrator) is PlaywrightElementFinder playwrightElementFinder)
            {
				playwrightElementFinder.IsAiHealingAvailable = instrIsAiWaitingForParameter;
			}
			for (int iteration = 1; iteration <= maxTries; iteration++)
			{
				if (isTableActionType)
				{
					// Every try queues one searching indication. ByKeyColumn and ByRowNumber have
					// their own codes, and any other strategy maps to matching values.
					string findRowStrategyIndication = webInstruction.TableData.FindRowStrategy switch
					{
						FindRowStrategy.ByKeyColumn => "FINDING_TABLE_BY_KEY_COLUMN",
						FindRowStrategy.ByRowNumber => "FINDING_TABLE_BY_ROW_NUMBER",
						_ => "FINDING_TABLE_BY_MATCHING_VALUES",
					};
					this.InstructionIndicationQueue.Enqueue(new InstructionIndication(webInstruction.Uid, findRowStrategyIndication));
				}
				else
				{
					this.InstructionIndicationQueue.Enqueue(new InstructionIndication(webInstruction.Uid, $"FINDING_ELEMENT"));
				}

				// Fires only on the fourth try, so it is queued at most once. It needs AI enabled
				// and the same URL and tab-switch checks as above. It produces, for example,
				// "SKIP_TO_AI_AVAILABLE:FINDING_ELEMENT".
				if (iteration == 4 && instructionAndUserAndSettingsHasAIEnabled(webInstruction, instructionConfiguration))
				{
					bool tableSkipFirstRetry = !webInstruction.Variables.Any(p => p.Name == RulesConst.URL_FOR_DISPLAY_PARAMETER) &&
												!webInstruction.IsSwitchTab; 
					if (tableSkipFirstRetry)
					{
						string indication = isTableActionType
							? webInstruction.TableData.FindRowStrategy switch
							{
								FindRowStrategy.ByKeyColumn => "FINDING_TABLE_BY_KEY_COLUMN",
								FindRowStrategy.ByRowNumber => "FINDING_TABLE_BY_ROW_NUMBER",
								_ => "FINDING_TABLE_BY_MATCHING_VALUES",
							}
							: "FINDING_ELEMENT";
						this.InstructionIndicationQueue.Enqueue(new InstructionIndication(webInstruction.Uid, "SKIP_TO_AI_AVAILABLE:" + indication));
					}
				}

				(bool finished, WebInstructionPlayerResult resultFromIteration, string newScreenshot) = await PlayInstructionOnElement(iteration, tokenToPass, screenshot, instructionResult, webInstruction, webAutomationIntegrator, instructionConfiguration, tabCouldNotBeFoundError, errorMap, takeScreenshotBefore, initialScreenshot);
				instructionResult = resultFromIteration;
				screenshot = newScreenshot;
				if (finished)
				{
					return instructionResult;
				}

				// The default DOM is restored between tries, so the next try starts outside any
				// frame entered in this one.
				SwitchToDefaultWebDom(webInstruction, webAutomationIntegrator);
			}

			// Once every try has run without finishing, the errors collected in errorMap by try
			// number are logged before the final result is built.
			LogIterationErrors(errorMap, webInstruction.Uid);

			return await FinishPlayInstruction(webInstruction, webAutomationIntegrator, instructionConfiguration, instructionResult);
		}

		/// <summary>
		/// Called when the tries run out and after a stale element with no element to act on. It
		/// returns instructionResult itself, which may be null.
		/// </summary>
		private async Task<WebInstructionPlayerResult> FinishPlayInstruction(PlayableScriptWebInstruction webInstruction,
			IWebAutomationIntegrator webAutomationIntegrator, InstructionConfiguration instructionConfiguration,
			WebInstructionPlayerResult instructionResult)
		{
			this.logger.Info(LogCyvovelContext.Player, "PlayInstructionProcessTrace:: Finished successfully element found on time:");

			// Enqueue "taking screenshot" indication when screenshots are enabled (final screenshot)
			if (instructionConfiguration.ShouldTakeScreenshots)
			{
				this.InstructionIndicationQueue.Enqueue(new InstructionIndication(webInstruction.Uid, $"TAKING_SCREENSHOT"));
			}

			// The TAKING_SCREENSHOT indication and the capture both depend on
			// ShouldTakeScreenshots. An empty screenshot never replaces the stored one.
			string screenshot = instructionConfiguration.ShouldTakeScreenshots ? await TakeScreenshot(webInstruction, webAutomationIntegrator, CancellationToken.None, instructionConfiguration.ShouldTakeScreenshots) : string.Empty;
			// The final screenshot replaces the stored one only for failed results; OK and Succeeded
			// (healed) results keep the screenshot taken during execution.
			if (instructionResult != null && instructionResult.Status != InstructionRunStatus.OK && instructionResult.Status != InstructionRunStatus.Succeeded && !string.IsNullOrEmpty(screenshot))
			{
				instructionResult.Screenshot = screenshot;
				instructionResult.ScreenshotId = Guid.NewGuid();
			}

			return instructionResult;
		}

        /// <summary>
        /// Finds the element through the added selector only (onlyActualSelector), optionally
        /// taking the first of several matches. CheckElementAlreadyInState may then change the find
        /// status before anything runs.
        /// </summary>
        public async Task<WebInstructionPlayerResult> RunAfterAISelectorAdded(Guid addedSelectorId, PlayableScriptWebInstruction webInstruction, IWebAutomationIntegrator webAutomationIntegrator,
            InstructionConfiguration instructionConfiguration, CancellationToken token, List<ParameterDetails> parameters = null, bool? takeFirstInCaseOfMultipleResults = false)
        {
            WebInstructionPlayerResult instructionResult = null;
            string screenshot = string.Empty;
            // FindElement is called before the try, so the handler below covers only the state
            // check, the execution and the screenshot.
            FindElementResult findElementResult = await FindElement(webInstruction, webAutomationIntegrator, token, addedSelectorIdToSelect: addedSelectorId, onlyActualSelector: true,
                takeFirstInCaseOfMultipleResults: takeFirstInCaseOfMultipleResults);

            try
            {
                findElementResult = CheckElementAlreadyInState(webInstruction, findElementResult, webAutomationIntegrator);

                if (findElementResult.Status == FindElementResultStatus.Found)
                {
                    webAutomationIntegrator.CloseAlertDialog();
                    instructionResult = await ExecuteWebInstruction(webInstruction, webAutomationIntegrator, findElementResult.ElementFound, instructionConfiguration, CancellationToken.None);
                    // The locator, text condition and embedded document statuses, the messages and
                    // the matched XPath are copied from the find onto the execution result.
                    instructionResult.LocatorRunStatuses = findElementResult.LocatorRunStatuses;
                    instructionResult.TextConditionStatuses = findElementResult.TextConditionStatuses;
                    instructionResult.EmbeddedDocumentsListRunStatuses = findElementResult.EmbeddedDocumentsListRunStatuses;
                    instructionResult.LocatorMessages = findElementResult.LocatorMessages;
                    instructionResult.ActualXpath = findElementResult.ActualXpath;
                    // A success through an added selector is reported as Succeeded, with the
                    // added locator in the message, so the result shows the instruction now
                    // depends on a new locator.
                    if (instructionResult.Status != InstructionRunStatus.Error)
                    {
                        instructionResult.Status = InstructionRunStatus.Succeeded;
                        instructionResult.ErrorMessage = "Locator added: " + findElementResult.ActualXpath;
                        // Here ErrorMessage carries the added locator, for example "Locator added:
                        // //button[1]", even though the status is a success.
                        instructionResult.ErrorCode = ErrorCodes.InstructionChanged;
                    }

                    return instructionResult;
                }
                else
                {
                    screenshot = await TakeScreenshot(webInstruction, webAutomationIntegrator, CancellationToken.None, instructionConfiguration.ShouldTakeScreenshots);
                    // A find that did not reach Found is converted into a player result, which
                    // gets a fresh screenshot and id.
                    instructionResult = ConvertFindElementResultToPlayerResult(findElementResult);
                    instructionResult.Screenshot = screenshot;
                    instructionResult.ScreenshotId = Guid.NewGuid();

                    return instructionResult;
                }
            }
            catch (StaleElementReferenceException ex)
            {
                // A stale element is logged and falls through to the UnHandledException error
                // result built below.
                this.logger.Error(ex, LogCyvovelContext.Player, $"Failed to execute Web Instruction");
            }

            // The error result takes a new screenshot, because any state captured before the
            // exception is not kept.
            screenshot = await TakeScreenshot(webInstruction, webAutomationIntegrator, CancellationToken.None, instructionConfiguration.ShouldTakeScreenshots);
            instructionResult = WebInstructionPlayerResult.BuildErrorResult(screenshot, CyvovelStrings.PlayerInstructionRunUnhandledException, ErrorCodes.UnHandledException);
            return instructionResult;
        }

        /// <summary>
        /// Public entry point for callers that hold only the instruction. token may be null and is
        /// passed to GetIntegrator as it is.
        /// </summary>
        public async Task ResetShadowDomAndFrame(PlayableScriptWebInstruction webInstruction, CancellationToken? token)
		{
            // The shadow DOM reset acts on the integrator currently bound to this instruction.
            IWebAutomationIntegrator webAutomationIntegrator = await this.webAutomationIntegratorsRepository.GetIntegrator(webInstruction, true, token);
            webAutomationIntegrator.ResetShadowDom();
        }

    }
}
