/*
 * Plays one recorded web instruction against a browser automation integrator and turns every
 * outcome into a WebInstructionPlayerResult. PlayInstruction routes progress messages into
 * InstructionIndicationQueue, fetches the integrator and records its window state. It then runs
 * VerifyConditionsForRunningTheWebInstruction, which can end the run early, skip playback or let
 * it continue. After playback it can search other tabs for instructions converted from player 2.0
 * and can hand failures to AI healing. TryTableFallbackHealing and TryAiLocatorHealing either
 * return a succeeded AI result or copy the AI details into the failed result, and
 * ResolveScrollContainerXpath asks the page for the scrollable container at a point.
 */
using System.Diagnostics;
using System.Net.WebSockets;
using OpenQA.Selenium;
using CyvovelAI.Interfaces;
using TelraVan.Player.PlayableScript;
using TelraVan.Utils;
using PlayerLogic.DataTypes.Exceptions;
using PlayerLogic.Utils;
using PlayerLogic.Interfaces;
using PlayerLogic.WebPlayer.Selenium;
using PlayerLogic.WebPlayer.WebSelectors;
using TelraVan;
using TelraVan.Interfaces;
using TelraVan.WebRecorder.Context;
using TelraVan.WebRecorder.Model;
using TelraVan.Player;
using NLog;
using CyvovelAI;
using TelraVan.WebRecorder;
using PlayerLogic.Interfaces.Utils;
using PlayerLogic.Interfaces.WebPlayer;
using static PlayerLogic.WebPlayer.Selenium.ChromiumSeleniumIntegrator;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Cyvovel.Infra.Data.Enums;
using Cyvovel.Infra.Interfaces;
using Cyvovel.Infra.Log;
using Cyvovel.Infra.Utils.Http;
using Cyvovel.Infra;
using WebRecorder.Common.Context;

namespace PlayerLogic.WebPlayer
{
    public partial class WebInstructionPlayer
    {
        private const string ExecuteScriptErrorMessage = "Error executing script in web browser";
        private const string NotFound = "not found";
        private const string ElementNotFoundByAi = "Element not found by AI";

        /// <summary>
        /// Collaborators supplied through the constructor; the integrator repository and the
        /// execute manager are used on almost every path below, the manager owning the cancellation
        /// token for each instruction Uid.
        /// </summary>
        private readonly IWebAutomationIntegratorsRepository webAutomationIntegratorsRepository;
        private readonly IElementFinder elementFinder;
        private readonly IVariablesStringFormatter variablesStringFormatter;
        private readonly WebInstructionErrorHandler webInstructionErrorHandler;
        private readonly WebRecorderEventSimulator webRecorderEventSimulator;
        private readonly IWebSystemMessageInstructionPlayer webSystemMessageInstructionPlayer;
        private readonly ICaptureElementInstructionPlayer captureElementInstructionPlayer;
        private readonly ICookieInstructionPlayer cookieInstructionPlayer;
        private readonly IVariablesResolver variablesResolver;
        private readonly WebInstructionAIPlayer webInstructionAiPlayer;
        private readonly IInstructionExecuteManager instructionExecuteManager;
        private readonly IChromeEventHandlerHelper _chromeEventHandlerHelper;
        private readonly IInstructionVariableHelper _instructionVariableHelper;
        private readonly IUserAiAccessLevel _userAiAccessLevel;
        private readonly IWebSelectorBuilder _webSelectorBuilder;
        private readonly ICyvovelJavascriptHelper _cyvovelJavascriptHelper;
        private readonly IHttpClientWrapper _httpClientWrapper;
        private readonly LocotaGatewayClient _locotaGatewayClient;

        private Dictionary<string, RuleObject> rules;
        private string firstRuleId;
        private List<DomData> firstEmbeddedDocumentsList;
        private List<WebSelector> firstSelectors;
        private List<PlayableScriptVariable> firstVariables;

        private const string AiCoordinateHitAttribute = "data-cyvovel-ai-hit";

        private readonly Logger logger = LogManager.GetCurrentClassLogger();

        public WebInstructionPlayer(WebRecorderEventSimulator webRecorderEventSimulator,
            IWebAutomationIntegratorsRepository webAutomationIntegratorsRepository,
            IVariablesStringFormatter variablesStringFormatter,
            WebInstructionErrorHandler webInstructionErrorHandler,
            IWebSystemMessageInstructionPlayer webSystemMessageInstructionPlayer,
            ICaptureElementInstructionPlayer captureElementInstructionPlayer,
            ICookieInstructionPlayer cookieInstructionPlayer,
            IVariablesResolver variablesResolver,
            WebInstructionAIPlayer webInstructionAIPlayer,
            IInstructionExecuteManager instructionExecuteManager,
            IChromeEventHandlerHelper chromeEventHandlerHelper,
            IInstructionVariableHelper instructionVariableHelper,
            IUserAiAccessLevel userAiAccessLevel,
            IWebSelectorBuilder webSelectorBuilder,
            ICyvovelJavascriptHelper cyvovelJavascriptHelper,
            LocotaGatewayClient locotaGatewayClient,
            IHttpClientWrapper httpClientWrapper
            )
        {
            this.webRecorderEventSimulator = webRecorderEventSimulator;
            this.webAutomationIntegratorsRepository = webAutomationIntegratorsRepository;
            this.variablesStringFormatter = variablesStringFormatter;
            this.webInstructionErrorHandler = webInstructionErrorHandler;
            this.webSystemMessageInstructionPlayer = webSystemMessageInstructionPlayer;
            this.captureElementInstructionPlayer = captureElementInstructionPlayer;
            this.cookieInstructionPlayer = cookieInstructionPlayer;
            this.variablesResolver = variablesResolver;
            this.webInstructionAiPlayer = webInstructionAIPlayer;
            this.instructionExecuteManager = instructionExecuteManager;
            this._instructionVariableHelper = instructionVariableHelper;
            _chromeEventHandlerHelper = chromeEventHandlerHelper;
            _userAiAccessLevel = userAiAccessLevel;
            _webSelectorBuilder = webSelectorBuilder;
            _cyvovelJavascriptHelper = cyvovelJavascriptHelper;
            _httpClientWrapper = httpClientWrapper;
            // The finder is built here rather than injected, sharing the same execute manager, and
            // the cast a few lines down depends on it being a SeleniumElementFinder, which this
            // line guarantees.
            elementFinder = new SeleniumElementFinder(instructionExecuteManager);
            // The queue's consumer is started but not awaited, so the constructor returns while it
            // runs; every Enqueue in this class goes to this one queue.
            InstructionIndicationQueue = new WebEntityQueue<InstructionIndication>();
                InstructionIndicationQueue.ConsumeAsync();

            ((SeleniumElementFinder)elementFinder).IndicationQueue = InstructionIndicationQueue;

            _locotaGatewayClient = locotaGatewayClient;
        }

        /// <summary>
        /// The finder keeps the queue reference it was given in the constructor, so assigning a new
        /// queue here later would not reach the finder.
        /// </summary>
        public WebEntityQueue<InstructionIndication> InstructionIndicationQueue { get; set; }

        protected int GetWaitForExtentionTimeoutSeconds()
        {
            // Option "waitForExtentionConnection" with default 30; the caller uses it as a count
            // of one-second polls, so the default allows about 30 seconds for the extension to
            // connect.
            return OptionsFileReader.GetIntValue("waitForExtentionConnection", 30, logger);
        }

        public async Task<bool> WaitForExtensionConnection(IWebAutomationIntegrator webAutomationIntegrator,
            CancellationToken token, PlayableScriptWebInstruction webInstruction)
        {
            try
            {
                // Worked case: with the option at 5 and the extension connecting on the third
                // poll, the loop runs three times and returns true after about three seconds; with
                // 0 or less the loop never runs and the first reading is returned.
                var isExtensionConnected = _chromeEventHandlerHelper.GetExtensionConnectedToWebSocket();
                var retryCount = GetWaitForExtentionTimeoutSeconds();

                if (!isExtensionConnected)
                {
                    // The browser name only labels the indication message: Edge and EdgeNormal
                    // give "Edge", and any other browser type gives "Chrome".
                    var browserName = webAutomationIntegrator.BrowserType == BrowserType.Edge ||
                                      webAutomationIntegrator.BrowserType == BrowserType.EdgeNormal
                        ? "Edge"
                        : "Chrome";

                    // The "trying to connect" indication is sent only when the first check fails,
                    // so an extension that is already connected produces no message.
                    InstructionIndicationQueue.Enqueue(new InstructionIndication(webInstruction.Uid, $"TRYING_CONNECT_EXTENSION:{browserName}"));
                }

                while (!isExtensionConnected && retryCount > 0)
                {
                    await Task.Delay(1000);
                    isExtensionConnected = _chromeEventHandlerHelper.GetExtensionConnectedToWebSocket();
                    retryCount--;
                }

                if (!isExtensionConnected)
                {
                    logger.Info(LogCyvovelContext.Player, $"extension not connected to WebSocket");
                }

                return isExtensionConnected;
            }
            catch (Exception e)
            {
                // A failure while checking is logged and reported as connected, so the precheck
                // goes on as if the extension were present instead of failing the instruction.
                logger.Error(e, LogCyvovelContext.Player, "WaitForExtensionConnection ");

                return true;
            }
        }

        private async Task<WebInstructionPrecheckResult> VerifyConditionsForRunningTheWebInstruction(PlayableScriptWebInstruction webInstruction, InstructionConfiguration instructionConfiguration, CancellationToken token, List<ParameterDetails> parameters = null)
        {
            // Close-browser instructions pass immediately, before any integrator lookup or driver
            // check.
            if (ShouldHandleCloseBrowser(webInstruction))
            {
                return WebInstructionPrecheckResult.Done(new WebInstructionPlayerResult(InstructionRunStatus.Passed));
            }

            // The integrator is requested again with the same arguments PlayInstruction used, and
            // every check below runs on this instance.
            var webAutomationIntegrator = await webAutomationIntegratorsRepository.GetIntegrator(
                webInstruction, true, token);

            // A missing integrator or driver ends the run with a fatal error result and an empty
            // screenshot path.
            if (webAutomationIntegrator == null || !webAutomationIntegrator.DoesWebDriverExist())
            {
                return WebInstructionPrecheckResult.Done(WebInstructionPlayerResult.BuildErrorResult(
                    string.Empty,
                    "Selenium driver has crashed", ErrorCodes.WebPlayerFatalError));
            }

            if (webAutomationIntegrator.IsBrowserClosed())
            {
                return WebInstructionPrecheckResult.Done(WebInstructionPlayerResult.BuildErrorResult(
                    string.Empty,
                    "Web automation browser not found", ErrorCodes.WebAutomationBrowserNotFound));
            }

            // Only integrators that need the browser extension wait for it; the && stops the wait
            // from running for any other integrator.
            if (webAutomationIntegrator.RequiresBrowserExtension &&
                !await WaitForExtensionConnection(webAutomationIntegrator, token, webInstruction))
            {
                logger.Info($@"Detected that Extention not connected.");
                // Runs started from the agent get an error result, while any other run gets
                // ExtensionNotInstalledException, which PlayInstruction rethrows instead of
                // turning it into a result.
                if (instructionConfiguration.IsRunFromAgent)
                {
                    return WebInstructionPrecheckResult.Done(WebInstructionPlayerResult.BuildErrorResult(
                        string.Empty,
                        "Extension did not connect. Enable BiDi or Chrome for Testing in Settings.",
                        ErrorCodes.ExtensionNotInstalled));
                }

                throw new ExtensionNotInstalledException(
                    "Extension did not connect. Enable BiDi or Chrome for Testing in Settings.");
            }

            try
            {
                // Marks the integrator busy; on the normal path PlayInstruction clears the flag
                // just before it returns the result.
                webAutomationIntegrator.SetIsRunningAnInstruction(true);

                // Confirm, execute-script and navigation instructions leave an open alert dialog
                // in place; every other instruction closes it before playback.
                if (!webInstruction.IsConfirmInstruction && !webInstruction.IsExecuteScript &&
                    !webInstruction.WebNavigation)
                {
                    webAutomationIntegrator.CloseAlertDialog(true);
                }

                logger.Debug(LogCyvovelContext.Player, "After driver init if needed - trying to run instruction");
                var skipByInstructions = false;
                // Skip is chosen only when the instruction has no selectors, is a WebAction that
                // is not a PizzaLocator, navigation, tab switch or confirm, and has one of the
                // seven action types listed. For example, a Click with an empty selector list is
                // skipped, while the same instruction with one selector continues.
                if (webInstruction.Selectors == null || webInstruction.Selectors.Count == 0)
                {
                    if (webInstruction.SubType != PlayableScriptInstructionSubType.PizzaLocator &&
                        !webInstruction.WebNavigation &&
                        !webInstruction.IsSwitchTab &&
                        !webInstruction.IsConfirmInstruction &&
                        webInstruction.Type == PlayableScriptInstructionType.WebAction)
                    {
                        if (webInstruction.ActionType == PlayableScriptWebActionType.RightClick ||
                            webInstruction.ActionType == PlayableScriptWebActionType.Drag ||
                            webInstruction.ActionType == PlayableScriptWebActionType.Click ||
                            webInstruction.ActionType == PlayableScriptWebActionType.DoubleClick ||
                            webInstruction.ActionType == PlayableScriptWebActionType.SelectFromDropDown ||
                            webInstruction.ActionType == PlayableScriptWebActionType.KeyDown ||
                            webInstruction.ActionType == PlayableScriptWebActionType.MouseOver)
                        {
                            skipByInstructions = true;
                        }
                    }
                }

                // On Skip, PlayInstruction never calls TryPlayInstruction, so the result stays
                // Unknown and, counting as not passed, can still reach the multi-tab search and AI
                // healing.
                return skipByInstructions ? WebInstructionPrecheckResult.Skip() : WebInstructionPrecheckResult.Continue();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// All three flags must be true: the run setting, the instruction's self-healing flag and
        /// the user's full AI access. Any exception while reading them counts as AI disabled.
        /// </summary>
        private bool instructionAndUserAndSettingsHasAIEnabled(PlayableScriptWebInstruction webInstruction,
            InstructionConfiguration instructionConfiguration)
        {
            try
            {
                return
                    instructionConfiguration.UseAiFallback &&
                    webInstruction.UseAiPlaybackSelfHealing
                    && _userAiAccessLevel.HasFullAccess;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public async Task<WebInstructionPlayerResult> PlayInstruction(
            PlayableScriptWebInstruction webInstruction, InstructionConfiguration instructionConfiguration,
            CancellationToken token, List<ParameterDetails> parameters = null)
        {
            // The repository callback is replaced on each call and captures this instruction's
            // Uid, so its messages are tagged with the instruction now playing.
            webAutomationIntegratorsRepository.SendIndicationMessage = message =>
            {
                InstructionIndicationQueue.Enqueue(new InstructionIndication(webInstruction.Uid, message));
            };

            // The browser-check indication is sent for navigation instructions only.
            if (webInstruction.WebNavigation)
            {
                InstructionIndicationQueue.Enqueue(new InstructionIndication(webInstruction.Uid, "CHECKING_BROWSER"));
            }

            var webAutomationIntegrator =
                await webAutomationIntegratorsRepository.GetIntegrator(webInstruction, true, token);

            webAutomationIntegrator.SendIndicationMessage = message =>
            {
                InstructionIndicationQueue.Enqueue(new InstructionIndication(webInstruction.Uid, message));
            };

            // The window state is captured before any playback so the finally block can put the
            // window back however the run ends.
            var originalWindowState = webAutomationIntegrator.GetWindowState();

            try
            {
                // A Done precheck result is returned as is; the finally block still restores the
                // window and resets the DOM context.
                var preCheckResult = await VerifyConditionsForRunningTheWebInstruction(webInstruction, instructionConfiguration, token, null);
                if (preCheckResult.HasResult)
                {
                    return preCheckResult.Result;
                }

                var result = new WebInstructionPlayerResult(InstructionRunStatus.Unknown);

                if (!preCheckResult.SkipByInstructions)
                {
                    result = await TryPlayInstruction(webInstruction, webAutomationIntegrator,
                        instructionConfiguration, false, token, parameters);

                    // From here on the token is the execute manager's current token for this Uid,
                    // not the one the caller passed in.
                    token = instructionExecuteManager.GetCancellationToken(webInstruction.Uid);
                }

                // Multi-tab search: if element not found in active tab and instruction was converted from player 2.0, search all tabs
                if (result.Status != InstructionRunStatus.Passed &&
                    webInstruction.ConvertedFromPlayer2 &&
                    !webInstruction.IsEnriched)
                {
                    // The multi-tab search has its own 30-second limit, independent of the run
                    // token; if it finds the element, execution is restarted and the instruction
                    // is replayed with the retry flag set to true.
                    using var multiTabCts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                    var multiTabResult = await TryFindElementInOtherTabsForConvertedInstruction(webInstruction, webAutomationIntegrator, multiTabCts.Token);
                    if (multiTabResult != null)
                    {
                        token = instructionExecuteManager.RestartExecution(webInstruction.Uid, 30000);
                        result = await TryPlayInstruction(webInstruction, webAutomationIntegrator,
                            instructionConfiguration, true, token, parameters);
                    }
                }

                if (result.Status != InstructionRunStatus.Passed)
                {
                    // AI healing also needs the instruction to have no URL_FOR_DISPLAY_PARAMETER
                    // variable and not to be a tab switch. A skip-to-AI request bypasses the
                    // user-cancellation check, which could otherwise stop the run before healing.
                    if (instructionAndUserAndSettingsHasAIEnabled(webInstruction, instructionConfiguration) &&
                        !webInstruction.Variables.Any(
                            p => p.Name == RulesConst.URL_FOR_DISPLAY_PARAMETER) &&
                        !webInstruction.IsSwitchTab)
                    {
                        // If user requested skip to AI, bypass the check; otherwise check cancellation first
                        if (!instructionExecuteManager.IsSkipToAiRequested(webInstruction.Uid))
                        {
                            instructionExecuteManager.CancelExecutionIfUserRequested(webInstruction.Uid);
                        }
                        else
                        {
                            logger.Info(LogCyvovelContext.Player, "Skip to AI requested by user, bypassing cancellation check");
                        }

                        // Healing runs under a fresh token from RestartExecution with a limit of
                        // 60000, replacing whatever limit playback had.
                        token = instructionExecuteManager.RestartExecution(webInstruction.Uid, 60000);
                        result = await tryToHealPlaybackWithAI(result, webInstruction, instructionConfiguration,
                          token, webAutomationIntegrator, parameters);
                    }
                }

                // The busy flag is cleared only on this normal return path.
                webAutomationIntegrator.SetIsRunningAnInstruction(false);

                return result;
            }
            catch (OperationCanceledException)
            {
                // Cancellation and a missing extension propagate to the caller; every other
                // exception below is turned into an error result with a screenshot.
                throw;
            }
            catch (ExtensionNotInstalledException)
            {
                throw;
            }
            catch (Exception exception)
            {
                var screenShotFullPath = string.Empty;
                logger.Error(exception, LogCyvovelContext.Player,
                    "Error playing instruction");

                // The "timed out" test is case-sensitive while the "no such window" test
                // lowercases the message. A message containing "Timed out" with a capital T
                // therefore takes the generic path with a PlayError code.
                if (exception.Message.Contains("timed out") && !exception.Message.ToLower().Contains("no such window"))
                {
                    // Screenshots use CancellationToken.None so that a cancelled run token does
                    // not stop the capture.
                    screenShotFullPath = await TakeScreenshot(webInstruction, webAutomationIntegrator,
                        CancellationToken.None, instructionConfiguration.ShouldTakeScreenshots, true);

                    return WebInstructionPlayerResult.BuildErrorResult(screenShotFullPath,
                        "Network activity did not become idle within the allowed wait time.",
                        ErrorCodes.WaitingForNetworkIdleTimeOut);
                }

                // For any other exception the error handler builds the message from the
                // instruction and the exception, and the result carries ErrorCodes.PlayError.
                string errorMessage = webInstructionErrorHandler.GetUncaughtExceptionMessageDuringPlay(webInstruction, exception);
                var screenshotPath = await TakeScreenshot(webInstruction, webAutomationIntegrator,
                    CancellationToken.None, instructionConfiguration.ShouldTakeScreenshots, true);
                screenShotFullPath = screenshotPath;

                return WebInstructionPlayerResult.BuildErrorResult(screenShotFullPath,
                    errorMessage, ErrorCodes.PlayError);
            }
            finally
            {
                // restore position
                if (BrowserWindowLayout.ShouldRestoreWindowAfter(webInstruction))
                {
                    // Runs on every exit, including early returns and exceptions, but restores the
                    // window only when BrowserWindowLayout asks for it for this instruction.
                    webAutomationIntegrator.RestoreWindowState(originalWindowState);
                }

                // The DOM context is reset after every outcome, whether the run passed, failed or
                // threw.
                SwitchToDefaultWebDom(webInstruction, webAutomationIntegrator);
            }
        }

        private async Task<WebInstructionPlayerResult> TryTableFallbackHealing(
            PlayableScriptWebInstruction webInstruction, InstructionConfiguration instructionConfiguration,
            IWebAutomationIntegrator webAutomationIntegrator, WebInstructionPlayerResult result, CancellationToken token)
        {
               // The user-cancellation check runs first, and then the token parameter is replaced
               // by a restarted execution with a limit of 60000.
               instructionExecuteManager.CancelExecutionIfUserRequested(webInstruction.Uid);
               token = instructionExecuteManager.RestartExecution(webInstruction.Uid, 60000);

            logger.Info("Attempting AI table healing for TABLE_FOUND_CELL_NOT_FOUND error");
            var aiTableResult = await RunTableInstructionFallbackWithAI(
                webInstruction, instructionConfiguration, webAutomationIntegrator, result, token);

            if (aiTableResult != null && aiTableResult.Status == InstructionRunStatus.Succeeded)
            {
                if (aiTableResult.LocatorRunStatuses == null)
                {
                    aiTableResult.LocatorRunStatuses = new Dictionary<Guid, FindElementResultStatus>();
                }

                // Original statuses overwrite AI statuses for the same Guid, as in
                // TryAiLocatorHealing.
                foreach (var kv in result.LocatorRunStatuses)
                {
                    // Worked case: if the AI result marks Guid A as found and the failed run
                    // marked it as not found, A ends up not found in the returned result.
                    aiTableResult.LocatorRunStatuses[kv.Key] = kv.Value;
                }
                return aiTableResult;
            }

            if (aiTableResult != null)
            {
                // Only the healed selectors, the improvement text and the AI failure reason are
                // copied, so the caller's result keeps its own status and error code.
                result.HealedWebSelectorInfoList = aiTableResult.HealedWebSelectorInfoList;
                result.ImproveText = aiTableResult.ImproveText;
                result.FailureReasonAi = aiTableResult.FailureReasonAi;
            }

            // Null means healing did not succeed; the AI details are copied into the
            // given result, which the caller keeps using.
            return null;
        }

        private async Task<WebInstructionPlayerResult> TryAiLocatorHealing(
            PlayableScriptWebInstruction webInstruction, InstructionConfiguration instructionConfiguration,
            IWebAutomationIntegrator webAutomationIntegrator, WebInstructionPlayerResult result, CancellationToken token)
        {
               instructionExecuteManager.CancelExecutionIfUserRequested(webInstruction.Uid);
               token = instructionExecuteManager.RestartExecution(webInstruction.Uid, 60000);

            // Follows the same pattern as table healing, but on failure it also copies the AI's
            // error code and drops the selector the AI reported.
            var aiFallbackResult = await RunWithAILocatorsFailed(
                webInstruction, instructionConfiguration, webAutomationIntegrator, result, token);

            if (aiFallbackResult != null && aiFallbackResult.Status == InstructionRunStatus.Succeeded)
            {
                if (aiFallbackResult.LocatorRunStatuses == null)
                {
                    aiFallbackResult.LocatorRunStatuses = new Dictionary<Guid, FindElementResultStatus>();
                }

                // Statuses from the failed run overwrite AI statuses for the same Guid; entries
                // only the AI produced are kept.
                foreach (var kv in result.LocatorRunStatuses)
                {
                    aiFallbackResult.LocatorRunStatuses[kv.Key] = kv.Value;
                }

                return aiFallbackResult;
            }

            if (aiFallbackResult != null)
            {
                result.HealedWebSelectorInfoList = aiFallbackResult.HealedWebSelectorInfoList;
                result.ImproveText = aiFallbackResult.ImproveText;
                result.FailureReasonAi = aiFallbackResult.FailureReasonAi;
				// The AI's error code replaces the original error code on the result the caller
				// keeps using.
				result.ErrorCode = aiFallbackResult.ErrorCode;
                var selectorFromAi = aiFallbackResult.ActualXpath;
                if (!string.IsNullOrEmpty(selectorFromAi))
                {
                    // Only the last selector whose Value equals the AI's xpath is removed, and the
                    // instruction's own list is changed. For example, selectors [a, b, a] with
                    // ActualXpath a become [a, b].
                    var selectorToRemove = webInstruction.Selectors.FindLastIndex(selector => selector.Value == selectorFromAi);
                    if (selectorToRemove >= 0)
                    {
                        webInstruction.Selectors.RemoveAt(selectorToRemove);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the XPath of the nearest scrollable ancestor of the element at viewport point
        /// (x, y), or of that element itself when no ancestor below body or html scrolls. Returns
        /// null when no element is at the point.
        /// </summary>
        private static string ResolveScrollContainerXpath(IWebAutomationIntegrator integrator, int x, int y)
        {
            string scrollContainerXpathScript = $@"
                var el = document.elementFromPoint({x}, {y});
                if (!el) return null;

                // Walk up to the nearest scrollable ancestor
                var cur = el;
                while (cur && cur !== document.body && cur !== document.documentElement) {{
                    var s = window.getComputedStyle(cur);
                    var ov = s.overflow + s.overflowX + s.overflowY;
                    if ((ov.indexOf('auto') !== -1 || ov.indexOf('scroll') !== -1)
                        && (cur.scrollHeight > cur.clientHeight || cur.scrollWidth > cur.clientWidth))
                        break;
                    cur = cur.parentElement;
                }}
                if (!cur || cur === document.body || cur === document.documentElement) cur = el;

                // Build a stable XPath (prefer id attributes)
                var parts = [];
                for (var n = cur; n && n.nodeType === 1; n = n.parentNode) {{
                    if (n.id) {{ parts.unshift('//*[@id=""' + n.id + '""]'); break; }}
                    var tag = n.tagName.toLowerCase(), idx = 1, sib = n.previousElementSibling;
                    while (sib) {{ if (sib.tagName.toLowerCase() === tag) idx++; sib = sib.previousElementSibling; }}
                    parts.unshift(tag + '[' + idx + ']');
                }}
                var xp = parts.join('/');
                return xp[0] === '/' ? xp : '/' + xp;";

            // A null script result gives a null string instead of an exception, thanks to the
            // null-conditional call.
            var result = integrator.ExecuteAndReturnJS(scrollContainerXpathScript);
            return result?.ToString();
        }
    }
}
