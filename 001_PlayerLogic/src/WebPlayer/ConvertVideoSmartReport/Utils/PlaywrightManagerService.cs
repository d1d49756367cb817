using Microsoft.Playwright;
using NLog;
using CyvovelAI.Interfaces;
using TelraVan.Interfaces;
using TelraVan.Player.PlayableScript;
using PlayerLogic.WebPlayer.ConvertVideoSmartReport.Agents;
using PlayerLogic.WebPlayer.ConvertVideoSmartReport.Browser;
using PlayerLogic.WebPlayer.ConvertVideoSmartReport.Interfaces;
using PlayerLogic.WebPlayer.ConvertVideoSmartReport.Models;
using PlayerLogic.WebPlayer.ConvertVideoSmartReport.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace PlayerLogic.WebPlayer.ConvertVideoSmartReport.Utils
{
    /// <summary>
    /// Session-based implementation of IPlaywrightManagerService.
    /// 
    /// Flow:
    ///   1. OpenSessionAsync  — launches a browser and reuses it across user actions.
    ///   2. ExecuteUserActionAsync — AI selects Playwright commands, tool executes them.
    ///   3. RewindAsync        — drops the last N cached steps and rebuilds the page from the remaining ones.
    ///   4. DisposeAsync / CloseSessionAsync — closes the browser.
    /// </summary>
    public class PlaywrightManagerService : IPlaywrightManagerService, IAsyncDisposable
    {
        private static readonly ILogger logger = LogManager.GetCurrentClassLogger();

        // Matches the trailing list in suggestion hints (`Candidates: a; b; c. Pick each …`).
        private static readonly Regex CandidatesRegex = new Regex(
            @"Candidates:\s*(?<list>[^\r\n\.]+?)(?:\s+Pick\b|\s+Re-issue\b|\.$|\.\s|$)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // A run that starts with an `Open URL '...'` step;
        // what follows on the next lines is the rest of the action.
        private static readonly Regex LeadingOpenUrlRegex = new Regex(
            @"^\s*Open URL\s+'(?<url>[^'\r\n]+)'[ \t]*(?:\r?\n(?<rest>[\s\S]*))?$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // Commands that navigate to (or pick) a page — an `open` among them means the action is bootstrapping a page itself.
        private static readonly HashSet<string> NavigationCommands =
            new HashSet<string>(System.StringComparer.OrdinalIgnoreCase) { "open", "goto", "navigate", "tab-select" };

        // Commands that interact with the current page — needing one means an open page is required.
        private static readonly HashSet<string> PageInteractionCommands =
            new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
            {
                "click", "dblclick", "hover", "fill", "type", "press", "keydown", "keyup", "select", "check", "uncheck",
                "drag", "upload", "focus", "go-back", "go-forward", "reload", "capture", "validate-element"
            };

        private IAiPromptService _aiPromptService;
        private IPlayerAppContext _playerAppContext;
        private const int MaxAiTurnsPerUserAction = 10;

        // Two consecutive pure-wait turns for the same action means the AI is stuck waiting on a
        // page that still shows busy indicators (e.g. a settled "Please wait" progressbar on a page
        // behind an open dialog) — tell it to stop waiting and act.
        private const int MaxConsecutiveLoadingWaits = 2;

        // A combobox (located by snapshot name) — used to spot a field clicked but never opened.
        private static readonly Regex ComboboxSelectorRegex = new Regex(
            @"internal:role=combobox\[name\s*[*^$~|]?=\s*(['""])(?<name>.*?)\1\s*[is]?\]",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // A value-help button line in the snapshot, directly following its combobox line.
        private static readonly Regex ValueHelpButtonLineRegex = new Regex(
            @"^-\s*button\s+""(?:Show Value Help|Value Help|Open|Show Options|Select Options)""",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex ExplicitTypingRegex = new Regex(
            @"\b(enter|type|fill|input|write|key\s*in)\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // Serialises access to the session and the cached steps.
        private readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);

        // Cached playable steps from the current session. Grows per executed command batch,
        // resets when the session is closed. RewindAsync drops steps from here and rebuilds the page.
        private readonly List<ExecutionStep> _cachedSteps = new List<ExecutionStep>();

        // Per instruction, the cached-step count AND url captured right before the first action
        // executed for that instruction — restored when the instruction is retried after an
        // intervention, so the retry replays it from the same state instead of from scratch.
        private readonly record struct RewindBoundary(int StepCount, string Url);
        private readonly Dictionary<string, RewindBoundary> _instructionRewindBoundaries = new Dictionary<string, RewindBoundary>();

        #region fields & properties

        private BrowserSession? _session;
        private BrowserScriptTool? _scriptTool;
        private UserActionConverterAgent? _converterAgent;
        private UserActionSuggestionAgent? _suggestionAgent;

        private bool _sendScreenshotToAi = true;
        /// <summary>
        /// This is the snapshot shape the converter is given before any browser exists.
        /// </summary>
        private const string BlankPageSnapshot = "URL: about:blank\nTitle: \n---\n";

        // Wait state carried across cached steps when they are converted to playable instructions.
        private readonly PlayerLogic.WebPlayer.ConvertVideoSmartReport.Tools.UserActionsToScriptConverter.PageWaitState
            _pageWait = new PlayerLogic.WebPlayer.ConvertVideoSmartReport.Tools.UserActionsToScriptConverter.PageWaitState();

        /// <summary>
        /// When true, the script tool captures a screenshot of the browser that is
        /// sent to the AI as a vision input.
        /// </summary>
        public bool SendScreenshotToAi
        {
            get => _sendScreenshotToAi;
            set
            {
                // The new value is pushed to a live tool at once. A tool created later copies it
                // in OpenSessionInternalAsync.
                _sendScreenshotToAi = value;
                if (_scriptTool != null)
                    _scriptTool.CaptureScreenshot = value;
            }
        }

        /// <summary>Whether an open session currently exists (after a successful OpenSessionAsync).</summary>
        public bool IsSessionOpen => _session != null;

        /// <summary>Read-only view of the cached playable steps.</summary>
        public IReadOnlyList<ExecutionStep> CachedSteps => _cachedSteps;

        /// <summary>
        /// Returns empty when screenshots are off or no tool exists. The AI calls then get no
        /// vision input.
        /// </summary>
        private string Screenshot => SendScreenshotToAi ? _scriptTool?.Screenshot ?? string.Empty : string.Empty;

        #endregion

        public PlaywrightManagerService(IAiPromptService aiPromptService, IPlayerAppContext playerAppContext)
        {
            _aiPromptService = aiPromptService;
            _playerAppContext = playerAppContext;
        }

        #region public story methods

        /// <summary>Opens a fresh browser session if one is not already open. Idempotent.</summary>
        public async Task<(bool isConnected, string? errorMessage)> OpenSessionAsync(CancellationToken token)
        {
            await _lock.WaitAsync(token);
            try
            {
                await DropDeadSessionAsync();
                if (_session != null)
                    return (true, string.Empty);

                return await OpenSessionInternalAsync();
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>Disposes the current browser session. Safe to call repeatedly.</summary>
        public async Task CloseSessionAsync()
        {
            await _lock.WaitAsync();
            try
            {
                await DisposeSessionInternalAsync();
                _cachedSteps.Clear();
                _pageWait.Pending = false;
                _instructionRewindBoundaries.Clear();
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// Discards the rewind boundaries of all instructions awaiting a retry after a user intervention.
        /// </summary>
        public async Task ClearPendingUserInterventionsAsync()
        {
            await _lock.WaitAsync();
            try
            {
                _instructionRewindBoundaries.Clear();
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// True when the given instruction is awaiting its replay after a user intervention (its
        /// rewind boundary is still cached) and the session's browser is alive.
        /// </summary>
        public bool HasPendingUserIntervention(string instructionUid)
        {
            if (string.IsNullOrEmpty(instructionUid))
                return false;

            // This is a blocking Wait on the same semaphore the async methods hold. The call does
            // not return while an action, rewind or open is in progress.
            _lock.Wait();
            try
            {
                var session = _session;
                return session != null && session.IsAlive && _instructionRewindBoundaries.ContainsKey(instructionUid);
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// Executes a single user action against the open session.
        /// If no session is open, opens one first. The browser stays open afterwards so later calls reuse it.
        /// Returns a user intervention when the action cannot be performed.
        /// </summary>
        public async Task<UserActionResult> ExecuteUserActionAsync(string userAction, string instructionUid, int timeoutSeconds, CancellationToken token,
            UserActionCredentials? credentials = null)
        {
            if (string.IsNullOrWhiteSpace(userAction))
                return UserActionResult.Failed("User action is empty");

            await _lock.WaitAsync(token);
            bool awaitsRetry = false;
            try
            {
                await DropDeadSessionAsync();
                var result = await RunUserActionAsync(userAction, instructionUid, timeoutSeconds, credentials ?? UserActionCredentials.None, token);
                // A NeedsUserInput result keeps the boundary so the instruction is re-attempted
                // from the same state after the intervention is answered.
                awaitsRetry = result.Outcome == UserActionOutcome.NeedsUserInput;
                return result;
            }
            catch (System.OperationCanceledException)
            {
                throw;
            }
            catch (System.Exception ex)
            {
                logger.Error(ex, $"ExecuteUserActionAsync failed for '{userAction}'");
                return UserActionResult.Failed("User action execution failed");
            }
            finally
            {
                // Every outcome except NeedsUserInput drops the boundary, including exceptions and
                // Failed results. Only an instruction waiting on an answered intervention replays
                // from its recorded state; any other retry records a fresh boundary.
                if (!awaitsRetry && !string.IsNullOrEmpty(instructionUid))
                    _instructionRewindBoundaries.Remove(instructionUid);
                _lock.Release();
            }
        }

        /// <summary>
        /// Rewinds the session by dropping the last `stepsToUndo` cached steps and replaying the remaining
        /// ones on a fresh tab. Returns success=false if replay fails.
        /// </summary>
        public async Task<(bool Success, string? Error)> RewindAsync(int stepsToUndo, CancellationToken token)
        {
            // Zero or negative counts are a no-op and do not touch the lock, the cache or the
            // page.
            if (stepsToUndo <= 0)
                return (true, string.Empty);

            await _lock.WaitAsync(token);
            try
            {
                // Without a live session or tool there is no page to rebuild, so the cache is only
                // trimmed. For example, with 3 cached steps and 5 to undo, trimTo = max(0, -2) = 0
                // and the cache empties.
                if (_cachedSteps.Count == 0 || _session == null || _scriptTool == null)
                {
                    int trimTo = Math.Max(0, _cachedSteps.Count - stepsToUndo);
                    if (trimTo < _cachedSteps.Count)
                        _cachedSteps.RemoveRange(trimTo, _cachedSteps.Count - trimTo);
                    return (true, string.Empty);
                }

                // Undoing more steps than are cached clamps to zero. The replay then starts from a
                // fresh, empty tab.
                int keepCount = Math.Max(0, _cachedSteps.Count - stepsToUndo);
                _cachedSteps.RemoveRange(keepCount, _cachedSteps.Count - keepCount);

                return await ReplayCachedStepsOnFreshPageAsync(token);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "RewindAsync failed");
                return (false, "Rewind failed");
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>Final cleanup — disposes the session even if the caller forgot to close it.</summary>
        public async ValueTask DisposeAsync()
        {
            // Runs without taking the lock, then disposes the lock. Any later call that waits on
            // it will throw.
            await DisposeSessionInternalAsync();
            _lock.Dispose();
        }

        #endregion

        #region private methods — session lifecycle

        private async Task<(bool Success, string? Error)> OpenSessionInternalAsync()
        {
            try
            {
                _session = await BrowserSession.CreateAsync();
                _scriptTool = new BrowserScriptTool(_session)
                {
                    CaptureScreenshot = _sendScreenshotToAi
                };

                if (_converterAgent == null)
                    _converterAgent = new UserActionConverterAgent(_aiPromptService);
                if (_suggestionAgent == null)
                    _suggestionAgent = new UserActionSuggestionAgent(_aiPromptService);

                // A new browser invalidates earlier steps, so the cache and the carried wait state
                // restart with the session.
                _cachedSteps.Clear();
                _pageWait.Pending = false;
                // The message watch starts before the first snapshot, so platform hints are
                // gathered from the first page on.
                await _scriptTool.StartMessageWatchAsync();
                await _scriptTool.GetSnapshotAsync();

                return (true, string.Empty);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to open Playwright session");
                // A failed open disposes what was created, so IsSessionOpen stays false.
                await DisposeSessionInternalAsync();
                return (false, "Failed to open Playwright session");
            }
        }

        // The user may close the browser behind the session at any time. Treat it as disposable:
        // drop the dead session and its cached context so the next action opens a fresh browser.
        private async Task DropDeadSessionAsync()
        {
            if (_session == null || _session.IsAlive)
                return;

            logger.Info("Playwright session's browser is no longer connected — reconnecting to a new browser");
            // A dead browser clears the rewind boundaries too, because their step counts and URLs
            // refer to the old session.
            await DisposeSessionInternalAsync();
            _cachedSteps.Clear();
            _pageWait.Pending = false;
            _instructionRewindBoundaries.Clear();
        }

        private async Task DisposeSessionInternalAsync()
        {
            if (_session != null)
            {
                try
                {
                    await _session.DisposeAsync();
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "Error while disposing Playwright session");
                }
            }
            // The agents are released with the session and recreated on the next open or action.
            _session = null;
            _scriptTool = null;
            _converterAgent = null;
            _suggestionAgent = null;
        }

        #endregion

        #region private methods — action execution

        private async Task<UserActionResult> RunUserActionAsync(string userAction, string instructionUid, int timeoutSeconds, UserActionCredentials credentials, CancellationToken token)
        {
            if (_converterAgent == null)
                _converterAgent = new UserActionConverterAgent(_aiPromptService);
            if (_suggestionAgent == null)
                _suggestionAgent = new UserActionSuggestionAgent(_aiPromptService);

            // A response already produced while no page was open (see below): reused by the first
            // loop turn so the AI is not asked the same question twice.
            UserActionToPlaywrightCommands? pendingResponse = null;

            // With no session, the converter is asked against a blank-page snapshot before any
            // browser starts. This way an action that needs a URL can be answered without
            // launching one.
            if (_session == null)
            {
                // The converter agent runs BEFORE the browser is opened. A run that starts with an
                // "Open URL '...'" step bootstraps its own page; any other action is checked first,
                // and when it names no page to open the user is asked for a URL instead.
                if (!TrySplitLeadingOpenUrl(userAction, out _, out _))
                {
                    pendingResponse = await _converterAgent.RunAsync(
                        userAction,
                        BlankPageSnapshot,
                        userAction,
                        Array.Empty<PlaywrightCommand>(),
                        token,
                        openPageAvailable: false,
                        screenshot: string.Empty,
                        timeoutSeconds: timeoutSeconds,
                        platformHints: string.Empty);
                    logger.Info($"AI response for '{userAction}' (before opening the browser):{Environment.NewLine}{pendingResponse}");
                    if (!string.IsNullOrEmpty(pendingResponse.ErrorMessage))
                        return UserActionResult.Failed(pendingResponse.ErrorMessage!);
                    // The response is kept in pendingResponse and reused by the first loop turn
                    // instead of asking the AI again.
                    if (NeedsUrlOnBlankPage(pendingResponse, userAction))
                    {
                        logger.Info($"No web page is open for user action '{userAction}' — requesting a URL from the user before opening the browser");
                        return UserActionResult.NeedsUserInput(BuildMissingUrlIntervention(userAction));
                    }
                }

                var openResult = await OpenSessionInternalAsync();
                if (!openResult.Success)
                    return UserActionResult.Failed(openResult.Error ?? "Failed to open Playwright session");
            }

            // All four are needed below. A failed open leaves them null.
            if (_scriptTool == null || _converterAgent == null || _suggestionAgent == null || _session == null)
                return UserActionResult.Failed("Playwright session is not initialised");

            // An instruction retried after a user intervention starts again from the state captured
            // before its first attempt; a first attempt records that state.
            if (!string.IsNullOrEmpty(instructionUid))
            {
                var restore = await RestorePreInstructionStateAsync(instructionUid);
                if (!restore.Success)
                    return UserActionResult.Failed(restore.Error ?? "Failed to prepare the instruction's state");
            }

            var accumulatedInstructions = new List<PlayableScriptBaseInstruction>();
            var executedHistory = new List<PlaywrightCommand>();
            string currentUserAction = userAction;

            // Leading bootstrap step already present in the run (never produced by the AI).
            if (TrySplitLeadingOpenUrl(userAction, out string leadingUrl, out string remainingAction))
            {
                var openBatch = new UserActionToPlaywrightCommands
                {
                    Commands = new[] { new PlaywrightCommand { Command = "open", Arguments = new[] { leadingUrl } } }
                };
                var openResult = await _scriptTool.ExecuteAsync(openBatch, token);
                // ExecuteAsync can remove commands from the batch it is given, so an empty
                // Commands array after a reported success still means the open did not happen.
                if (!openResult.Success || openBatch.Commands.Length == 0)
                    return UserActionResult.Failed(!openResult.Success ? openResult.Message ?? "Failed to open URL" : $"Failed to open URL '{leadingUrl}'");

                var step = new ExecutionStep
                {
                    UserAction = $"Open URL '{leadingUrl}'",
                    OriginalUserAction = userAction,
                    Commands = openBatch.Commands.ToList()
                };
                _cachedSteps.Add(step);
                // The opening step seeds the AI's history, so later turns know the page was opened
                // by this action.
                executedHistory.AddRange(step.Commands);
                accumulatedInstructions.AddRange(ConvertStepInstructions(step));

                // Leading step only (e.g. pure "Open URL 'https://...'") — nothing left for the AI.
                if (string.IsNullOrWhiteSpace(remainingAction))
                {
                    // A bare "Open URL" completes without the AI, so its boundary is dropped here
                    // as well.
                    if (!string.IsNullOrEmpty(instructionUid))
                        _instructionRewindBoundaries.Remove(instructionUid);
                    return UserActionResult.Converted(accumulatedInstructions);
                }

                currentUserAction = remainingAction;
            }

            // The candidate count of the most recent element-not-found failure — lets the
            // intervention recognise an ambiguous match.
            int? lastFailureMatchCount = null;

            // One-shot latch: a request for user input that names a single candidate means the
            // AI had the element — re-run once with an explicit hint that it is the only match.
            bool singleCandidateRetried = false;

            // Consecutive turns whose executed commands were all `wait`.
            int consecutiveWaitTurns = 0;

            // SAP dropdown fields already redirected from typing to their value help.
            var redirectedValueHelpFields = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

            int turn = 0;
            while (turn < MaxAiTurnsPerUserAction)
            {
                // The bootstrap page served on the app's own loopback port counts as no page, just
                // like about:blank.
                bool isPageOpen = IsPageOpen(_session.Page.Url, _playerAppContext.GetInstance().CyvovelServerPort);

                // Missing credentials are requested from the user before the AI is asked.
                if (pendingResponse == null && isPageOpen &&
                    MissingCredentialBeforeAi(credentials, userAction) is { } missingCredential)
                {
                    logger.Info($"User action '{userAction}' needs a {missingCredential.Type} value — requesting it from the user");
                    return UserActionResult.NeedsUserInput(missingCredential);
                }

                UserActionToPlaywrightCommands openBatch;
                if (pendingResponse != null)
                {
                    openBatch = pendingResponse;
                }
                else
                {
                    openBatch = await _converterAgent.RunAsync(
                        currentUserAction,
                        _scriptTool.Snapshot,
                        userAction,
                        executedHistory,
                        token,
                        openPageAvailable: isPageOpen,
                        screenshot: isPageOpen ? Screenshot : string.Empty,
                        timeoutSeconds: timeoutSeconds,
                        platformHints: _scriptTool.MessageWatcher?.DescribeForAi() ?? string.Empty);
                }
                // A reused pre-open response was already logged, so it is not logged a second
                // time.
                if (pendingResponse == null)
                    logger.Info($"AI response for '{currentUserAction}' (turn {turn + 1}):{Environment.NewLine}{openBatch}");
                // Cleared here so every later turn asks the AI anew.
                pendingResponse = null;

                if (!string.IsNullOrEmpty(openBatch.ErrorMessage))
                    return UserActionResult.Failed(openBatch.ErrorMessage!);

                // No page is open and the action names none to open — ask the user for a URL.
                if (openBatch.NeedsUserInput?.IsMissingUrl == true ||
                    (!isPageOpen && NeedsUrlOnBlankPage(openBatch, currentUserAction)))
                {
                    logger.Info($"No web page is open for user action '{userAction}' — requesting a URL from the user");
                    return UserActionResult.NeedsUserInput(BuildMissingUrlIntervention(userAction));
                }

                // A credential the AI still needs although the check above could not yet see it.
                if (MissingCredentialAfterAi(credentials, openBatch.NeedsUserInput, userAction) is { } lateCredential)
                {
                    logger.Info($"User action '{userAction}' needs a {lateCredential.Type} value — requesting it from the user");
                    return UserActionResult.NeedsUserInput(lateCredential);
                }

                // The AI decided to ask rather than guess.
                if (openBatch.NeedsUserInput != null &&
                    (openBatch.NeedsUserInput.Candidates.Count > 0 || !string.IsNullOrWhiteSpace(openBatch.NeedsUserInput.Reason) ||
                     openBatch.NeedsUserInput.IsElementNotFound))
                {
                    // The latch allows this rewrite once per user action. A second
                    // single-candidate request goes to the suggestion agent like any other.
                    if (openBatch.NeedsUserInput.Candidates.Count == 1 && !singleCandidateRetried)
                    {
                        singleCandidateRetried = true;
                        logger.Info($"AI asked for user input with a single candidate '{openBatch.NeedsUserInput.Candidates[0]}' for '{currentUserAction}' — proceeding with it");
                        currentUserAction = BuildSingleCandidateAction(currentUserAction, openBatch.NeedsUserInput.Candidates[0]);
                        turn++;
                        continue;
                    }

                    var result = await BuildInterventionAsync(
                        new SuggestionRequest
                        {
                            UserAction = userAction,
                            ReasonCode = ClassifyUserInputSignal(openBatch.NeedsUserInput, lastFailureMatchCount),
                            ErrorDetail = openBatch.NeedsUserInput.Reason,
                            Candidates = openBatch.NeedsUserInput.Candidates,
                            Snapshot = _scriptTool.Snapshot,
                            Screenshot = Screenshot,
                            TimeoutMs = timeoutSeconds * 1000
                        }, token);
                    return UserActionResult.NeedsUserInput(result);
                }

                // "snapshot" commands are dropped because the tool refreshes the snapshot itself
                // after every batch. A batch made only of snapshots counts as empty.
                var commands = openBatch.Commands?.Where(c =>
                    !string.Equals(c.Command?.Trim(), "snapshot", System.StringComparison.OrdinalIgnoreCase)).ToList() ?? new List<PlaywrightCommand>();
                if (commands.Count == 0)
                {
                    var noCommandsResult = await BuildInterventionAsync(
                        new SuggestionRequest
                        {
                            UserAction = userAction,
                            ReasonCode = SuggestionReasonCode.NoCommands,
                            Snapshot = _scriptTool.Snapshot,
                            Screenshot = Screenshot,
                            TimeoutMs = timeoutSeconds * 1000
                        }, token);
                    return UserActionResult.NeedsUserInput(noCommandsResult);
                }

                // SAP Fiori editable dropdowns take PICKED values, not typed ones — a type/fill
                // against a combobox with a value-help button is not executed but redirected.
                if (TryFindTypedValueHelpField(commands, _scriptTool.Snapshot, currentUserAction, out var typedField) &&
                    redirectedValueHelpFields.Add(typedField))
                {
                    logger.Info($"AI planned to type into SAP dropdown '{typedField}' — not executed, redirecting it to the value help");
                    currentUserAction = BuildPickFromValueHelpAction(currentUserAction, typedField);
                    turn++;
                    continue;
                }

                // This runs before execution. A planned password fill with no password available
                // ends the action with a request to the user, and no command of the batch is
                // executed.
                if (!AttachSensitiveValue(commands, credentials.Password))
                {
                    logger.Info($"AI planned a password fill for '{userAction}' but no password is available — requesting it from the user");
                    return UserActionResult.NeedsUserInput(UserInterventionOptions.ForMissingPassword(userAction));
                }

                var batch = new UserActionToPlaywrightCommands
                {
                    Commands = commands.ToArray(),
                    NextAction = String.Empty
                };

                // The snapshot is captured before execution so a click that changed nothing can be
                // detected by comparing the two.
                string snapshotBefore = _scriptTool.Snapshot;
                var (executed, executeError) = await _scriptTool.ExecuteAsync(batch, token);
                if (!executed)
                    return UserActionResult.Failed(executeError);

                lastFailureMatchCount = _scriptTool.LastFailureMatchCount;

                // The tool dropped every command of the batch — ask the user how to go on.
                if (batch.Commands.Length == 0)
                {
                    var recoverableResult = await BuildRecoverableInterventionAsync(userAction, batch.NextAction, lastFailureMatchCount, token, timeoutSeconds);
                    return UserActionResult.NeedsUserInput(recoverableResult);
                }

                // Record the EXECUTED commands as this turn's history.
                var executedCommands = batch.Commands.ToList();
                executedHistory.AddRange(executedCommands);

                var executedStep = new ExecutionStep
                {
                    UserAction = currentUserAction,
                    OriginalUserAction = userAction,
                    Commands = executedCommands
                };
                _cachedSteps.Add(executedStep);
                accumulatedInstructions.AddRange(ConvertStepInstructions(executedStep));

                // The snapshot is refreshed before the next turn and before the combobox check
                // compares the before and after snapshots.
                await _scriptTool.GetSnapshotAsync();

                string nextAction = ResolveNextAction(batch.NextAction, openBatch.NextAction, executedCommands);

                // Any turn that does more than wait resets the counter. With the limit at 2, the
                // second wait-only turn in a row adds the "page has settled" note.
                consecutiveWaitTurns = IsWaitOnly(executedCommands) ? consecutiveWaitTurns + 1 : 0;
                if (consecutiveWaitTurns >= MaxConsecutiveLoadingWaits && !string.IsNullOrWhiteSpace(nextAction))
                {
                    logger.Info($"AI waited {consecutiveWaitTurns} turns in a row for '{nextAction}' — telling it the page has settled");
                    nextAction = BuildPageSettledAction(nextAction, consecutiveWaitTurns);
                }

                if (!string.IsNullOrWhiteSpace(nextAction) &&
                    TryGetUnopenedComboboxName(executedCommands, snapshotBefore, _scriptTool.Snapshot, out string comboboxName))
                {
                    logger.Info($"Click on combobox '{comboboxName}' did not open a list — steering the AI to type into it or use its value help");
                    nextAction = BuildComboboxNotOpenedAction(nextAction, comboboxName);
                }

                if (string.IsNullOrWhiteSpace(nextAction))
                {
                    // A finished action whose steps converted to no playable instruction is
                    // reported as unsupported, naming the commands it ran.
                    if (accumulatedInstructions.Count == 0)
                        return UserActionResult.Failed($"Unsupported Playwright command '{string.Join(", ", executedCommands.Select(c => c.Command))}'");

                    if (!string.IsNullOrEmpty(instructionUid))
                        _instructionRewindBoundaries.Remove(instructionUid);
                    return UserActionResult.Converted(accumulatedInstructions);
                }

                currentUserAction = nextAction;
                turn++;
            }

            // Redirect and single-candidate rewrites also use up turns, so at most 10 AI calls are
            // made per action.
            return UserActionResult.Failed($"Exceeded {MaxAiTurnsPerUserAction} AI turns on user action '{userAction}' without completing it");
        }

        /// <summary>
        /// Brings the page back to the state captured when this instruction first started — drops
        /// cached steps from a previous attempt, and navigates back when that attempt already moved the page.
        /// </summary>
        private async Task<(bool Success, string? Error)> RestorePreInstructionStateAsync(string instructionUid)
        {
            // With no session there is nothing to capture, and no boundary is recorded.
            if (_session == null || _scriptTool == null)
                return (true, string.Empty);

            if (_instructionRewindBoundaries.TryGetValue(instructionUid, out var boundary))
            {
                // Steps cached by the earlier attempt beyond the boundary are dropped, so its
                // partial work is not recorded twice.
                if (_cachedSteps.Count > boundary.StepCount)
                    _cachedSteps.RemoveRange(boundary.StepCount, _cachedSteps.Count - boundary.StepCount);
                if (!string.IsNullOrEmpty(boundary.Url) &&
                    !string.Equals(boundary.Url, _session.Page.Url, StringComparison.Ordinal))
                {
                    // A failed navigation back is only logged. The retry then runs from whatever
                    // page is current, with the cache already trimmed to the boundary.
                    try { await _session.Page.GotoAsync(boundary.Url); }
                    catch (Exception ex) { logger.Warn(ex, $"Failed to navigate back to boundary URL '{boundary.Url}' during intervention retry"); }
                }
                await _scriptTool.GetSnapshotAsync();
                return (true, string.Empty);
            }

            // First execution for this instruction: everything currently cached sits before its boundary.
            _instructionRewindBoundaries[instructionUid] = new RewindBoundary(_cachedSteps.Count, _session.Page.Url);
            return (true, string.Empty);
        }

        /// <summary>
        /// Opens a new tab, closes the previous one and replays the remaining cached steps on it.
        /// </summary>
        private async Task<(bool Success, string? Error)> ReplayCachedStepsOnFreshPageAsync(CancellationToken token)
        {
            if (_session == null || _scriptTool == null)
                return (true, string.Empty);

            // The new tab is opened before the old one is closed, so the session always has a
            // current page. A failure to close the old tab is only logged.
            var oldPage = _session.Page;
            await _session.NewTab();
            try
            {
                await oldPage.CloseAsync();
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Failed to close previous tab during rewind");
            }

            // Steps replay in cache order on the new tab. The first failing step stops the replay
            // and leaves the page partly rebuilt, while the cache keeps all remaining steps.
            foreach (var step in _cachedSteps)
            {
                var replayBatch = new UserActionToPlaywrightCommands { Commands = step.Commands.ToArray() };
                var (replayed, replayError) = await _scriptTool.ExecuteAsync(replayBatch, token);
                if (!replayed)
                    return (false, $"Failed to replay cached step '{step.UserAction}': {replayError}");
            }

            await _scriptTool.GetSnapshotAsync();
            return (true, string.Empty);
        }

        #endregion

        #region helpers

        /// <summary>
        /// Attaches the password to every command that carries the password placeholder.
        /// Returns false when such a command exists but no password is available.
        /// </summary>
        internal static bool AttachSensitiveValue(IEnumerable<PlaywrightCommand> commands, string sensitiveValue)
        {
            foreach (var command in commands)
            {
                // Only the placeholder marks a password command. The value goes into
                // SensitiveValue, not into the arguments, and the placeholder text is left as it
                // is.
                if (command.Arguments.Any(a => a?.Contains("{{CYVOVEL_PASSWORD}}", StringComparison.Ordinal) ?? false))
                {
                    if (string.IsNullOrEmpty(sensitiveValue))
                        return false;
                    command.SensitiveValue = sensitiveValue;
                }
            }
            return true;
        }

        public static UserInterventionOptions? MissingCredentialBeforeAi(UserActionCredentials credentials, string userAction)
        {
            if (credentials.NeedsUserName)
                return UserInterventionOptions.ForMissingUser(userAction);
            // A password is requested only once a user name is known. A missing user name is
            // always asked first.
            if (!credentials.NeedsPassword || !credentials.HasUserName)
                return null;
            return UserInterventionOptions.ForMissingPassword(userAction);
        }

        public static UserInterventionOptions? MissingCredentialAfterAi(UserActionCredentials credentials, NeedsUserInputSignal? signal, string userAction)
        {
            // After the AI runs, its own missing-user or missing-password signal also triggers a
            // request. A missing-user signal is ignored when a user name was already given.
            if (credentials.NeedsUserName || (signal?.IsMissingUser == true && !credentials.HasUserName))
                return UserInterventionOptions.ForMissingUser(userAction);
            if (!credentials.NeedsPassword && signal?.IsMissingPassword != true)
                return null;
            return UserInterventionOptions.ForMissingPassword(userAction);
        }

        internal static bool TrySplitLeadingOpenUrl(string userAction, out string url, out string remainingAction)
        {
            var match = LeadingOpenUrlRegex.Match(userAction ?? string.Empty);
            url = match.Success ? match.Groups["url"].Value.Trim() : string.Empty;
            remainingAction = match.Success ? match.Groups["rest"].Value.Trim() : string.Empty;
            // A match whose URL trims to empty counts as no match. Remaining text is trimmed and
            // may be empty.
            return match.Success && url.Length > 0;
        }

        internal static bool IsPageOpen(string url, int bootstrapServerPort = 0)
        {
            if (string.IsNullOrWhiteSpace(url))
                return false;

            string trimmed = url.Trim();
            if (trimmed.StartsWith("about:", StringComparison.OrdinalIgnoreCase) ||
                trimmed.StartsWith("chrome://newtab", StringComparison.OrdinalIgnoreCase) ||
                trimmed.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                return false;

            return !IsBootstrapPage(trimmed, bootstrapServerPort);
        }

        private static bool IsBootstrapPage(string url, int bootstrapServerPort)
        {
            // A port of zero or less turns the bootstrap check off. Only loopback URLs on exactly
            // that port match.
            if (bootstrapServerPort <= 0 || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
                return false;
            return uri.IsLoopback && uri.Port == bootstrapServerPort;
        }

        internal static bool NeedsUrlOnBlankPage(UserActionToPlaywrightCommands response, string currentUserAction)
        {
            // Any one of three signals is enough: an explicit missing-URL flag, commands that need
            // a page, or a pure wait that repeats the same action.
            return (response.NeedsUserInput?.IsMissingUrl ?? false) || RequiresOpenPage(response) || IsWaitingForPageToLoad(response, currentUserAction);
        }

        internal static bool IsWaitingForPageToLoad(UserActionToPlaywrightCommands response, string currentUserAction)
        {
            var commands = response.Commands?.Where(c =>
                !string.Equals(c.Command?.Trim(), "snapshot", StringComparison.OrdinalIgnoreCase)).ToList() ?? new List<PlaywrightCommand>();
            if (commands.Count > 0 &&
                commands.All(c => string.Equals(c.Command?.Trim(), "wait", StringComparison.OrdinalIgnoreCase)))
                return string.Equals(response.NextAction?.Trim(), currentUserAction?.Trim(), StringComparison.OrdinalIgnoreCase);
            return false;
        }

        internal static bool RequiresOpenPage(UserActionToPlaywrightCommands response)
        {
            // Candidates mean the AI found targets to name, so the response is not treated as
            // needing a page.
            var candidates = response.NeedsUserInput?.Candidates;
            if (candidates != null && candidates.Count > 0)
                return false;

            var commands = response.Commands?.Where(c =>
                !string.Equals(c.Command?.Trim(), "snapshot", StringComparison.OrdinalIgnoreCase)).ToList() ?? new List<PlaywrightCommand>();
            // No real commands on a blank page counts as needing a page.
            if (commands.Count == 0)
                return true;

            foreach (var command in commands)
            {
                string name = command.Command?.Trim() ?? string.Empty;
                // Commands are checked in order, and the first decisive one wins. A navigation, or
                // a "tab-new" with a URL argument, before any interaction means the action opens
                // its own page.
                if (NavigationCommands.Contains(name) ||
                    (string.Equals(name, "tab-new", StringComparison.OrdinalIgnoreCase) && command.Arguments.Length != 0))
                    return false;
                if (PageInteractionCommands.Contains(name))
                    return true;
            }
            // Commands in neither set, such as wait, do not require a page.
            return false;
        }

        private static UserInterventionOptions BuildMissingUrlIntervention(string userAction)
        {
            return new UserInterventionOptions
            {
                Type = "missingUrl",
                Reason = "No web page is open. Enter the URL of the page to open before this action runs.",
                UserAction = userAction,
                Suggestions = new List<UserInterventionSuggestion>()
            };
        }

        internal static SuggestionReasonCode ClassifyUserInputSignal(NeedsUserInputSignal signal, int? lastFailureMatchCount)
        {
            // Comparisons on a null int? are false, so a null lastFailureMatchCount falls through
            // to the signal's own flags. More than one candidate or match means Ambiguous, and
            // zero matches means NotFound.
            if (signal.Candidates.Count > 1 || lastFailureMatchCount > 1)
                return SuggestionReasonCode.Ambiguous;
            if (signal.IsElementNotFound || lastFailureMatchCount == 0)
                return SuggestionReasonCode.NotFound;
            return SuggestionReasonCode.NoCommands;
        }

        internal static string BuildSingleCandidateAction(string userAction, string candidate)
        {
            return $"{userAction}{Environment.NewLine}The target is '{candidate}': it is the only element in the snapshot that matches, so act on it directly — do NOT emit needs_user_input for it.";
        }

        private async Task<UserInterventionOptions> BuildRecoverableInterventionAsync(string userAction, string nextActionHint, int? failureMatchCount, CancellationToken token, int timeoutSeconds)
        {
            // A null failureMatchCount compares false. A Playwright strict-mode message (a locator
            // matching several elements) also counts as ambiguous.
            bool ambiguous = failureMatchCount > 1 ||
                nextActionHint.Contains("strict mode violation", StringComparison.OrdinalIgnoreCase);

            var request = new SuggestionRequest
            {
                UserAction = userAction,
                ReasonCode = ambiguous ? SuggestionReasonCode.Ambiguous : SuggestionReasonCode.NotFound,
                ErrorDetail = nextActionHint,
                Candidates = ambiguous ? ExtractCandidates(nextActionHint) : Array.Empty<string>(),
                Snapshot = _scriptTool?.Snapshot ?? string.Empty,
                Screenshot = Screenshot,
                TimeoutMs = timeoutSeconds * 1000
            };
            return await BuildInterventionAsync(request, token);
        }

        private async Task<UserInterventionOptions> BuildInterventionAsync(SuggestionRequest request, CancellationToken token)
        {
            if (_suggestionAgent == null)
                return new UserInterventionOptions { Reason = "Session is not initialised", UserAction = request.UserAction };

            return await _suggestionAgent.RunAsync(request, token);
        }

        private static IReadOnlyList<string> ExtractCandidates(string hint)
        {
            if (string.IsNullOrWhiteSpace(hint))
                return Array.Empty<string>();

            var match = CandidatesRegex.Match(hint);
            if (!match.Success)
                return Array.Empty<string>();

            string list = match.Groups["list"].Value;
            // Candidates are separated by semicolons. The list stops at a period or line break, so
            // a candidate containing a period is cut short.
            return list.Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim())
                .Where(s => s.Length > 0)
                .ToList();
        }

        internal static string ResolveNextAction(string toolNextAction, string aiNextAction, IReadOnlyList<PlaywrightCommand> executedCommands)
        {
            // A hint from the tool, such as a recovery instruction after a failed locator, always
            // takes precedence over the AI's own plan.
            if (!string.IsNullOrWhiteSpace(toolNextAction))
                return toolNextAction;
            if (string.IsNullOrWhiteSpace(aiNextAction))
                return string.Empty;

            var lastCommand = executedCommands.LastOrDefault(c =>
                !string.Equals(c.Command?.Trim(), "snapshot", StringComparison.OrdinalIgnoreCase));
            // The AI's next action is kept only when the last real command is a breaking one (per
            // BrowserScriptTool.IsBreaking) or the turn only waited. Otherwise the action counts
            // as finished, even if the AI proposed more. For example, click → fill with AI next
            // "press Enter" gives an empty result when fill is not breaking.
            if (lastCommand == null || (!BrowserScriptTool.IsBreaking(lastCommand) && !IsWaitOnly(executedCommands)))
                return string.Empty;

            return aiNextAction;
        }

        internal static bool IsWaitOnly(IReadOnlyList<PlaywrightCommand> executedCommands)
        {
            var commands = executedCommands.Where(c =>
                !string.Equals(c.Command?.Trim(), "snapshot", StringComparison.OrdinalIgnoreCase)).ToList();
            return commands.Count > 0 &&
                commands.All(c => string.Equals(c.Command?.Trim(), "wait", StringComparison.OrdinalIgnoreCase));
        }

        internal static bool TryGetUnopenedComboboxName(IReadOnlyList<PlaywrightCommand> executedCommands, string snapshotBefore, string snapshotAfter, out string comboboxName)
        {
            comboboxName = string.Empty;
            var lastCommand = executedCommands.LastOrDefault(c =>
                !string.Equals(c.Command?.Trim(), "snapshot", StringComparison.OrdinalIgnoreCase));
            // A combobox counts as unopened only when the last real command was a click and the
            // snapshot text is identical before and after, ignoring outer whitespace.
            if (lastCommand == null ||
                !string.Equals(lastCommand.Command?.Trim(), "click", StringComparison.OrdinalIgnoreCase) ||
                lastCommand.Arguments.Length == 0 ||
                string.IsNullOrEmpty(snapshotBefore) ||
                !string.Equals(snapshotBefore.Trim(), snapshotAfter?.Trim(), StringComparison.Ordinal))
                return false;

            var match = ComboboxSelectorRegex.Match(lastCommand.Arguments[0] ?? string.Empty);
            comboboxName = match.Success ? match.Groups["name"].Value : string.Empty;
            return match.Success;
        }

        internal static string BuildComboboxNotOpenedAction(string nextAction, string comboboxName)
        {
            return $"{nextAction}{Environment.NewLine}NOTE: the click on combobox '{comboboxName}' did NOT open a list — the snapshot is unchanged and has no options for it. Do NOT click an option that is not in the snapshot and do NOT type the value. Open the list with the field's value-help button instead: click `{ValueHelpButtonSelector(comboboxName)}`, take a snapshot, then click the entry matching the requested value (see SAP FIORI DROPDOWNS in the system prompt).";
        }

        internal static string ValueHelpButtonSelector(string fieldName)
        {
            // The selector targets the first button-like element after the combobox in document
            // order. The name is inserted as is, so a name containing a quote changes the
            // selector.
            return "internal:role=combobox[name='" + fieldName + "'i] >> xpath=following::*[self::button or @role='button'][1]";
        }

        internal static bool TryFindTypedValueHelpField(IEnumerable<PlaywrightCommand> commands, string snapshot, string userAction, out string fieldName)
        {
            fieldName = string.Empty;
            if (string.IsNullOrEmpty(snapshot))
                return false;

            foreach (var command in commands)
            {
                string name = command.Command?.Trim() ?? string.Empty;
                if (!string.Equals(name, "fill", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(name, "type", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (command.Arguments.Length == 0)
                    continue;

                // Only the first argument is taken as the selector, and only the first matching
                // fill or type in the batch is reported.
                var match = ComboboxSelectorRegex.Match(command.Arguments[0] ?? string.Empty);
                if (match.Success &&
                    HasValueHelpButton(snapshot, match.Groups["name"].Value) &&
                    !AsksToTypeInto(userAction, match.Groups["name"].Value))
                {
                    fieldName = match.Groups["name"].Value;
                    return true;
                }
            }
            return false;
        }

        internal static bool AsksToTypeInto(string userAction, string fieldName)
        {
            // The action is split on newlines and periods. The field name and a typing verb must
            // appear in the same piece for the user's explicit request to type to be honoured.
            var sentences = (userAction ?? string.Empty).Split(new[] { '\n', '.' }, StringSplitOptions.RemoveEmptyEntries);
            return sentences.Any(s => s.Contains(fieldName, StringComparison.OrdinalIgnoreCase) && ExplicitTypingRegex.IsMatch(s));
        }

        internal static bool HasValueHelpButton(string snapshot, string comboboxName)
        {
            var lines = snapshot.Split('\n');
            // The match is by prefix, so a combobox whose name starts with the given name also
            // matches.
            string comboboxLine = "- combobox \"" + comboboxName + "\"";
            // The loop stops one line early because the value-help button must be on the very next
            // line. A combobox on the last line can never match.
            for (int i = 0; i < lines.Length - 1; i++)
            {
                if (lines[i].Trim().StartsWith(comboboxLine, StringComparison.OrdinalIgnoreCase) &&
                    ValueHelpButtonLineRegex.IsMatch(lines[i + 1].Trim()))
                    return true;
            }
            return false;
        }

        internal static string BuildPickFromValueHelpAction(string userAction, string fieldName)
        {
            return $"{userAction}{Environment.NewLine}NOTE: '{fieldName}' is an SAP dropdown with a value-help button — its value must be PICKED from the list, NOT typed (your previous plan typed it and was not executed). Click `{ValueHelpButtonSelector(fieldName)}`, take a snapshot, then click the entry matching the requested value.";
        }

        internal static string BuildPageSettledAction(string nextAction, int waitTurns)
        {
            return $"{nextAction}{Environment.NewLine}The page has already been waited for {waitTurns} times and has settled: busy indicators still listed in the snapshot (e.g. a \"Please wait\" progressbar on the page behind an open dialog) are stale. Do NOT wait again — act on the elements in the snapshot now.";
        }

        private IReadOnlyList<PlayableScriptBaseInstruction> ConvertStepInstructions(ExecutionStep step)
        {
            // Each step is converted on its own, so its instructions can be returned per action
            // while the cache grows.
            var record = new ExecutionRecord
            {
                Steps = new List<ExecutionStep> { step }
            };
            // _pageWait is shared across calls, so the conversion of one step can depend on a wait
            // left pending by an earlier one. Only session changes reset it.
            var script = UserActionsToScriptConverter.Convert(record, _pageWait);
            return script.Sections
                .SelectMany(s => s.Steps)
                .SelectMany(s => s.Activity)
                .ToList();
        }

        #endregion
    }
}
