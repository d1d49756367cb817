/*
 * Runs batches of AI-planned browser commands against a live Playwright page and reports back what
 * ran, what failed and what the page now looks like. ExecuteAsync walks a batch in order and hands
 * each command to ExecuteCommandAsync. That method dispatches on the command name to a handler,
 * which checks the arguments, acts on the page and usually attaches a viewport screenshot to the
 * command. Exceptions are caught once in the dispatcher and turned into a short error text by
 * BuildCommandErrorDetailAsync, which ExecuteAsync turns into re-planning guidance in NextAction.
 * Snapshot, Screenshot, LastFailureMatchCount and lastCommand are shared instance state, and
 * StartMessageWatchAsync must run before any capture-message or recorded-message lookup can find
 * anything.
 */
using System.Text.RegularExpressions;
using Microsoft.Playwright;
using NLog;
using PlayerLogic.WebPlayer.ConvertVideoSmartReport.Browser;
using PlayerLogic.WebPlayer.ConvertVideoSmartReport.Models;
using PlayerLogic.WebPlayer.ConvertVideoSmartReport.Utils;

namespace PlayerLogic.WebPlayer.ConvertVideoSmartReport.Tools;

/// <summary>
/// Class responsible for converting user actions into playwright commands and executing them.
/// </summary>
public partial class BrowserScriptTool
{
    /// <summary>
    /// The one browser session that every page, context and tab call goes through. Handlers read
    /// aex.Page at the moment of each call rather than keeping their own page reference.
    /// </summary>
    private readonly BrowserSession aex;
    /// <summary>
    /// Static, so every instance of this class writes to the same class-named logger.
    /// </summary>
    private static readonly Logger logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Browser actions that move the UI enough to invalidate any further commands queued behind them.
    /// When one of these fires, the rest of the batch is dropped and a fresh snapshot is taken — the AI
    /// re-plans against the new UI state.
    /// </summary>
    private static readonly HashSet<string> BreakingActions = new(StringComparer.OrdinalIgnoreCase)
    {
        "click", "dblclick", "press", "select", "check", "uncheck",
        "goto", "open", "go-back", "go-forward", "reload",
        "tab-new", "tab-select", "tab-close"
    };

    /// <summary>
    /// Commands whose <see cref="PlaywrightCommand.Arguments"/>[0] is a single CSS/Playwright selector.
    /// </summary>
    private static readonly HashSet<string> ElementCommands = new(StringComparer.OrdinalIgnoreCase)
    {
        "click", "dblclick", "hover", "fill", "type", "select", "check", "uncheck",
        "drag", "upload", "focus", "capture", "validate-element"
    };

    /// <summary>
    /// Matches the visible-text part of a Playwright selector: the value of <c>text=</c>,
    /// <c>text="</c>, <c>has-text("</c>, the value of a <c>name</c> attribute matcher (which is the
    /// field's accessible name), or a regex literal such as <c>text=/^Window$/</c> / <c>name=/^Window$/</c>.
    /// Used by <see cref="TryCaptureRecordedMessage"/>.
    /// </summary>
    private static readonly Regex SelectorNameRegex = new(
        @"(?:name\s*[*^$~]?=\s*|internal:text=|text=|has-text\()(?:(?<q>['""])(?<text>.*?)\k<q>|/(?<regex>.+?)/[a-z]*)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Recognises a selector that reads a recorded page message by its surface — an ARIA <c>role</c> or a
    /// live-region hint — rather than by naming its text, e.g.
    /// <c>[role="alert"], [role="status"], #sbar_msg, .sapMMessageToast .sapMText</c>. Lets
    /// <see cref="TryCaptureRecordedMessage"/> take the latest message when the AI names the container
    /// instead of the message. Compiled once; not created per <c>capture</c> command.
    /// </summary>
    private static readonly Regex MessageRoleRegex = new(
        @"role\s*=\s*['""]?(alert|status)|aria-live|toast|sbar_msg",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Commands whose argument 1 is also an element selector; selector candidates are generated for it
    /// as the destination, next to those of the source at argument 0.
    /// </summary>
    private static readonly HashSet<string> CommandsWithTargetSelector =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "drag"
        };

    /// <summary>A per-command timeout budget for the read-only/capture handlers. Playwright's global
    /// 30 s default is far too generous when the AI has named an element the current snapshot does
    /// not show — the test author hits a 30-second hang before discovering the locator is wrong.
    /// 8 s absorbs ordinary async settling; longer waits belong to dedicated wait/poll mechanisms.</summary>
    private const int ReadElementTimeoutMs = 8000;

    /// <summary>
    /// Only stores the session and sets the defaults; no page call is made, so Snapshot stays empty
    /// until GetSnapshotAsync first runs.
    /// </summary>
    public BrowserScriptTool(BrowserSession session)
    {
        aex = session;
        // Starts empty rather than null, so a caller that reads Snapshot before the first capture
        // gets a usable string.
        Snapshot = string.Empty;
        // Screenshots are on by default; a caller that wants only the accessibility tree sent can
        // switch them off before calling GetSnapshotAsync.
        CaptureScreenshot = true;
        Screenshot = string.Empty;
    }

    /// <summary>
    /// Captured snapshot after executing the last command.
    /// </summary>
    public string Snapshot { get; private set; }

    /// <summary>
    /// Watcher that records text the page surfaces on its own. Created by
    /// <see cref="StartMessageWatchAsync"/> so messages raised while the page is still loading are not missed.
    /// </summary>
    public PageMessageWatcher? MessageWatcher { get; private set; }

    /// <summary>
    /// Starts watching the page's messages as early as possible, so a message raised while the page is
    /// still loading is recorded rather than missed. Does nothing when the watcher is already running.
    /// </summary>
    public async Task StartMessageWatchAsync()
        => MessageWatcher ??= await PageMessageWatcher.StartAsync(aex.Context, () => lastCommand);

    /// <summary>
    /// The command that last touched the page. Handed to the message watcher, which relates the
    /// messages it records to it.
    /// </summary>
    private volatile string lastCommand = string.Empty;

    /// <summary>
    /// Whether <see cref="GetSnapshotAsync"/> also captures a screenshot.
    /// </summary>
    public bool CaptureScreenshot { get; set; }

    /// <summary>
    /// Base64 JPEG of the current viewport, captured alongside <see cref="Snapshot"/>. Sent to the AI as a
    /// vision attachment so it can see layout/visual state (overlays, disabled controls, focus) that the
    /// accessibility tree alone may not convey. Empty when no screenshot could be captured.
    /// </summary>
    public string Screenshot { get; private set; }

    /// <summary>
    /// Captures a playwright-native accessibility snapshot of the current page plus a JPEG screenshot.
    /// Includes URL and title for context.
    /// Waits for page to stabilize before capturing.
    /// </summary>
    public async Task GetSnapshotAsync()
    {
        // Give DOM/network activity a bounded chance to settle before reading the accessibility tree
        // and taking the screenshot. This reduces partial-state responses after navigation or clicks.
        await PageStabilityMonitor.WaitForStableAsync(aex.Page, 5000);

        // Taken after the stability wait, so the YAML tree reflects the settled DOM and not a
        // half-rendered one.
        var yaml = await aex.Page.AriaSnapshotAsync();
        var url = aex.Page.Url;
        var title = await aex.Page.TitleAsync();
        // The result is a URL line, a Title line, a "---" separator and then the YAML tree, so the
        // AI sees where it is before it reads the tree.
        Snapshot = $"URL: {url}\nTitle: {title}\n---\n{yaml}";
        // Logged here, rather than at each of the many call sites, so the payload sent to the AI is
        // captured once per snapshot.
        logger.Info("Snapshot captured:" + Environment.NewLine + Snapshot);
        // When screenshots are off, Screenshot is reset to empty, so an image from an earlier
        // snapshot never travels with a newer tree.
        Screenshot = CaptureScreenshot ? await CaptureScreenshotAsync() : string.Empty;
    }

    /// <summary>
    /// JPEG base64-encodes the current viewport (not a full-page shot — keeps payload bounded) for the
    /// AI's vision attachment. Best-effort — a screenshot failure never blocks the action flow.
    /// </summary>
    private async Task<string> CaptureScreenshotAsync()
    {
        // A page that never loaded anything — a page has no URL until it is told to navigate, and
        // "about:blank" is what such a page reports — has nothing to show, and a screenshot of it is
        // just a blank image sent to the AI. Capture only once a real document is in the tab.
        string url = aex.Page.Url;
        // The prefix test ignores case, so "ABOUT:blank" is skipped as well; a null, empty or
        // whitespace URL is skipped the same way.
        if (string.IsNullOrWhiteSpace(url) || url.StartsWith("about:", StringComparison.OrdinalIgnoreCase))
        {
            // The empty string is what the rest of the class treats as "no screenshot".
            return string.Empty;
        }

        // Any failure here is absorbed, so a screenshot problem cannot fail the command that asked
        // for it.
        try
        {
            // Viewport-only JPEG at quality 85 with its own 5 s timeout, which keeps both the
            // payload and the wait bounded.
            byte[] bytes = await aex.Page.ScreenshotAsync(new PageScreenshotOptions
            {
                FullPage = false,
                Type = ScreenshotType.Jpeg,
                Quality = 85,
                Timeout = 5000
            });
            // The logged size is the raw byte count; the base64 text sent on is about a third
            // larger.
            logger.Info($"Screenshot captured for AI context ({bytes.Length} bytes)");
            // Base64 turns every 3 bytes into 4 characters, so a 30,000-byte JPEG becomes a
            // 40,000-character string.
            return Convert.ToBase64String(bytes);
        }
        catch (Exception ex)
        {
            // The exception, including a screenshot timeout, is logged at warning level and not
            // rethrown, so the caller simply carries on without an image.
            logger.Warn(ex, "Failed to capture screenshot for AI context; continuing with the ARIA snapshot only");
            // Callers store this straight into Screenshot or command.Screenshot, so a failed
            // capture leaves those fields empty.
            return string.Empty;
        }
    }

    /// <summary>
    /// A null command trims to null and does not compare equal, so it never counts as a snapshot;
    /// surrounding whitespace and any letter case are accepted.
    /// </summary>
    private static bool IsSnapshot(PlaywrightCommand cmd)
        => string.Equals(cmd.Command?.Trim(), "snapshot", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Public so callers can classify commands the same way ExecuteAsync does; for example " Click
    /// " trims to "Click" and matches the case-insensitive set, while a null command is never
    /// breaking.
    /// </summary>
    public static bool IsBreaking(PlaywrightCommand cmd)
        => cmd.Command != null && BreakingActions.Contains(cmd.Command.Trim());

    /// <summary>
    /// How many elements the selector of the last failed command matched, set by
    /// <see cref="ExecuteAsync"/>. Null when no command failed or the count could not be taken.
    /// </summary>
    public int? LastFailureMatchCount { get; private set; }

    /// <summary>
    /// Counts how many elements the failing command's primary selector resolves to. Only meaningful for
    /// commands in <see cref="ElementCommands"/> (which all carry the selector at <c>Arguments[0]</c>);
    /// other actions return null. Best-effort: returns null when <c>CountAsync</c> throws.
    /// </summary>
    private async Task<int?> CountSelectorMatchesAsync(PlaywrightCommand command)
    {
        // Non-selector actions such as press or goto return null here, because their first
        // argument is a key or URL rather than a selector.
        if (command.Command is null) return null;
        if (!ElementCommands.Contains(command.Command.Trim())) return null;
        // Guards against an element command that arrived without arguments, which would otherwise
        // fail on the index below.
        if (command.Arguments.Length == 0) return null;
        try
        {
            // Creating the locator does not touch the page; only CountAsync does, so a malformed
            // selector surfaces there and is caught below.
            var locator = aex.Page.Locator(command.Arguments[0]);
            return await locator.CountAsync();
        }
        catch (Exception ex)
        {
            // Counting is advisory, so a failure is logged and reported as null, which the caller
            // reads as "count unknown".
            logger.Warn(ex, $"Could not count the elements matching '{command.Arguments[0]}'");
            // A null count makes the "is > 1" test in ExecuteAsync false, so the failure falls
            // through to the general re-planning message.
            return null;
        }
    }

    /// <summary>
    /// Executes one AI response's commands, in order, against the live page.
    ///
    /// 1. <b>Post-breaking commands are dropped, not executed.</b> A command that moves the UI makes
    ///    the rest of the batch stale, so once one fires the remaining commands are discarded — except a
    ///    snapshot, which is kept so the AI can re-plan against the new state. The discarded remainder is
    ///    reported back through <see cref="UserActionToPlaywrightCommands.NextAction"/>.
    /// 2. <b>A failed command ends the batch</b> and is reported through the same property, with a fresh
    ///    snapshot, so the AI can re-plan.
    /// 3. <b>The executed subset is reassigned to the input right before returning</b>, so it contains
    ///    exactly the commands that actually ran.
    /// </summary>
    public async Task<(bool Success, string Message)> ExecuteAsync(UserActionToPlaywrightCommands input, CancellationToken token)
    {
        // Reset the match count each Execute — the value belongs to the current failure.
        LastFailureMatchCount = null;
        // Holds only commands that really ran and succeeded; it replaces input.Commands at the
        // end.
        var executed = new List<PlaywrightCommand>();
        // Flips after the first successful breaking command; from then on every command is
        // discarded except one snapshot.
        var breakingActionFired = false;
        // Records that something was thrown away, which drives the "continue from current state"
        // hint when no failure occurred.
        var truncated = false;
        // Set once a snapshot batched after a breaking action has run, to prevent
        // adding a second trailing snapshot.
        var sawTrailingSnapshot = false;
        // Null means every command that ran succeeded; otherwise it holds the failed command with
        // its error text for the AI.
        string? recoverableError = null;

        // Commands run strictly in the order the AI listed them; each one sees the page state left
        // by the previous one.
        foreach (var command in input.Commands)
        {
            // Checked before each command, so cancelling stops between commands; the exception
            // leaves ExecuteAsync before input.Commands is reassigned.
            token.ThrowIfCancellationRequested();

            // Everything after a successful breaking command is routed through this branch and
            // never reaches the page except one snapshot.
            if (breakingActionFired)
            {
                // Only the first snapshot after a breaking command runs; a second snapshot falls
                // to the discard branch and sets truncated.
                if (IsSnapshot(command) && !sawTrailingSnapshot)
                {
                    sawTrailingSnapshot = true;
                    // A failed trailing snapshot is not treated as a recoverable error; it is only
                    // left out of the executed list.
                    var (snapOk, _) = await ExecuteCommandAsync(command, token);
                    if (snapOk) executed.Add(command);
                }
                else
                {
                    // Each discarded command is logged individually, so the log shows exactly what
                    // the AI had planned past the breaking point.
                    logger.Warn($"Discarding '{command.Command} {string.Join(" ", command.Arguments)}' — it was batched after a breaking action and is planned against a stale UI state. A fresh snapshot will be taken and the AI will re-plan.");
                    // Once set it stays set, no matter how many later commands are dropped.
                    truncated = true;
                }
                // The loop keeps going rather than breaking, so a snapshot queued after several
                // discarded commands can still run.
                continue;
            }

            // Read before the command so it can be compared with the URL afterwards.
            var pageBefore = CurrentPageUrl();
            var (success, error) = await ExecuteCommandAsync(command, token);
            // True only for a successful, page-touching command whose URL changed; a click that
            // navigates from one page to another is true, a click that only opens a dialog is
            // false, and a wait is always false.
            command.ChangedPage = success && !IsReadOnlyCommand(command) && CurrentPageUrl() != pageBefore;
            // A failure ends the batch with break; the commands after it are neither run nor
            // counted as truncated.
            if (!success)
            {
                // The failure is handed back to the AI for re-planning instead of failing the whole run.
                recoverableError = $"{command.Command} {string.Join(" ", command.Arguments)} — {error}";
                // Count the elements the failed selector matches, so a strict-mode violation can be
                // reported with a hint.
                LastFailureMatchCount = await CountSelectorMatchesAsync(command);
                // Logged as a warning rather than an error because ExecuteAsync still returns
                // success and the AI re-plans.
                logger.Warn("Command failed but is recoverable; deferring to AI re-planning. " + recoverableError);
                // The failed command is never added to executed, so it is absent from
                // input.Commands afterwards.
                break;
            }
            // Added only after success, so executed and the page's real history stay in step.
            executed.Add(command);

            // Tested only after success; a failed click has already left the loop, so it never
            // sets breakingActionFired.
            if (IsBreaking(command))
            {
                // Set after the breaking command has run, so that command itself stays in executed
                // while everything after it is filtered.
                breakingActionFired = true;
            }
        }

        // A failure or a breaking action leaves the page in a new state; the AI needs a fresh snapshot
        // of it to re-plan.
        if (recoverableError != null || (breakingActionFired && !sawTrailingSnapshot))
        {
            // One fresh snapshot serves both cases; it is skipped only when a trailing snapshot
            // already ran and nothing failed. A clean batch with no breaking command takes no
            // snapshot here at all.
            await GetSnapshotAsync();
        }

        // A failure always overwrites NextAction, while the truncation hint below only fills an
        // empty one, so failure guidance wins.
        if (recoverableError != null)
        {
            // When the selector matched several elements, steer the AI towards a unique selector.
            string nextActionText;
            // The nullable pattern "is > 1" is false for null; for example a count of 3 gives the
            // unique-selector guidance, while 0 or null falls to the other branch unless the error
            // text itself names a strict mode violation.
            if (LastFailureMatchCount is > 1 || recoverableError.Contains("strict mode violation", StringComparison.OrdinalIgnoreCase))
            {
                // The candidate order it refers to is the nth=N list that
                // BuildCommandErrorDetailAsync wrote into the error text inside recoverableError.
                nextActionText =
                    $"The previous attempt failed: {recoverableError}. "
                    + "Pick the candidate that matches the user's intent (map the id fragment — e.g. 'SoldToParty', 'CustomerGroup' — to the field the user named). "
                    + "Re-issue with a UNIQUE selector using EITHER `<original-selector> >> nth=N` (0-based, matching the candidate order above) OR the direct `[id=\"<candidate-id>\"]` form. "
                    + "Do NOT resend the same bare accessible-name selector.";
            }
            else
            {
                // Covers a selector that matched nothing, an uncounted selector and non-selector
                // failures such as an unsupported command or bad arguments.
                nextActionText =
                    $"The previous attempt failed: {recoverableError}. "
                    + "The element you targeted is likely not in the current snapshot (different accessible name, not yet rendered, or already gone). "
                    + "Re-examine the snapshot below and choose ONE concrete next action grounded in elements that actually appear in it.";
            }

            // This string is the only channel through which the failure reaches the AI, because
            // the method still returns success.
            input.NextAction = nextActionText;
        }
        else if (truncated && string.IsNullOrWhiteSpace(input.NextAction))
        {
            // Reached only when nothing failed but something was discarded; a NextAction already
            // set by the caller is kept as it is.
            input.NextAction = "Continue the user action from the current UI state — the remaining commands from the previous turn were discarded because they were planned against a stale snapshot.";
        }

        // From here on input.Commands lists only what ran: discarded commands and the failed one
        // are gone.
        input.Commands = [.. executed];
        // Always reports success; callers must read NextAction and LastFailureMatchCount to learn
        // that a command failed or was dropped.
        return (true, string.Empty);
    }

    /// <summary>
    /// Every handler's exception funnels into the single catch below, so handlers return false only
    /// for argument problems or unsupported input.
    /// </summary>
    private async Task<(bool Success, string Message)> ExecuteCommandAsync(PlaywrightCommand command, CancellationToken token)
    {
        // The normalised name drives the switch and the messages; " Click" and "CLICK" both become
        // "click".
        var action = command.Command.ToLower().Trim(); // Normalize command to lowercase and trim whitespace.
        // The command object is interpolated as it is, so what appears first depends on its own
        // string form.
        logger.Info($"[Executing] {command} {string.Join(" ", command.Arguments)}");

        // Only the commands that actually touch the page are worth relating back to a message, so a
        // snapshot never masks one.
        if (action != "snapshot")
        {
            // Stores the action with its first argument, for example "click #save" or "press
            // Enter"; the volatile field lets the watcher's delegate read the latest value.
            lastCommand = command.Arguments.Length > 0 ? $"{action} {command.Arguments[0]}" : action;
        }

        // Handler exceptions are caught here and converted to a failure result instead of
        // propagating to ExecuteAsync.
        try
        {
            // Cases that return hand the whole result to a handler; cases that break fall through
            // to the shared success return at the end.
            switch (action)
            {
                case "snapshot":
                    // Updates the class-level Snapshot and Screenshot, not command.Screenshot,
                    // because the snapshot describes the page as a whole.
                    await GetSnapshotAsync();
                    break;

                case "goto":
                case "open":
                    // "goto" and "open" are two names for the same navigation.
                    return await HandleGotoCommandAsync(command);

                case "go-back":
                    // Back, forward and reload have no arguments to check, so they act directly
                    // and then record the resulting viewport.
                    await aex.Page.GoBackAsync();
                    command.Screenshot = await CaptureScreenshotAsync();
                    break;

                case "go-forward":
                    await aex.Page.GoForwardAsync();
                    command.Screenshot = await CaptureScreenshotAsync();
                    break;

                case "reload":
                    await aex.Page.ReloadAsync();
                    command.Screenshot = await CaptureScreenshotAsync();
                    break;

                case "resize":
                    // Resizing is not a breaking action, so commands queued after it keep running.
                    return await HandleResizeCommandAsync(command);

                case "click":
                    // Only click goes through the force and JS fallbacks; the other element
                    // commands use a single Playwright call.
                    return await HandleClickCommandAsync(command);


                case "dblclick":
                    return await HandleDoubleClickCommandAsync(command);

                case "hover":
                    return await HandleHoverCommandAsync(command);

                case "fill":
                    return await HandleFillCommandAsync(command);

                case "type":
                    return await HandleTypeCommandAsync(command);

                case "press":
                    return await HandlePressCommandAsync(command);

                case "keydown":
                    return await HandleKeyDownCommandAsync(command);

                case "keyup":
                    return await HandleKeyUpCommandAsync(command);

                case "select":
                    return await HandleSelectCommandAsync(command);

                case "check":
                    return await HandleCheckCommandAsync(command);

                case "uncheck":
                    return await HandleUncheckCommandAsync(command);

                case "drag":
                    return await HandleDragCommandAsync(command);

                case "upload":
                    return await HandleUploadCommandAsync(command);

                case "focus":
                    return await HandleFocusCommandAsync(command);

                case "capture":
                    // capture and validate-element share one reader and differ only in how many
                    // arguments they require, 2 versus 3.
                    return await HandleReadElementCommandAsync(command, minArguments: 2);

                case "validate-element":
                    return await HandleReadElementCommandAsync(command, minArguments: 3);

                case "validate":
                    // validate and validate-format only check their arguments synchronously and
                    // never touch the page.
                    return HandleValidateExpressionCommand(command);

                case "validate-format":
                    return HandleValidateFormatCommand(command);

                case "capture-message":
                    // Reads from the recorded messages rather than from the live DOM.
                    return await HandleCaptureMessageCommandAsync(command);

                case "tab-new":
                    return await HandleNewTab(command);

                case "tab-select":
                    return await HandleTabSelect(command);

                case "tab-close":
                    // The screenshot shows whichever page the session exposes once the tab is
                    // closed.
                    await aex.CloseTab();
                    command.Screenshot = await CaptureScreenshotAsync();
                    break;

                case "screenshot":
                    // Writes a file to the given path and does not fill command.Screenshot.
                    return await HandleScreenshotCommandAsync(command);

                case "pdf":
                    return await HandlePdfCommandAsync(command);

                case "wait":
                    // The token is passed on so a long wait can be cancelled part-way through.
                    return await HandleWaitCommandAsync(command, token);

                case "state-save":
                    return await HandleStateSaveCommandAsync(command, token);

                case "cookie-clear":
                    // Clears cookies for the whole browser context, so every tab in it is
                    // affected.
                    await aex.Context.ClearCookiesAsync();
                    command.Screenshot = await CaptureScreenshotAsync();
                    break;

                case "localstorage-clear":
                    // Runs in the current page, so only the storage of that page's origin is
                    // cleared.
                    await aex.Page.EvaluateAsync("window.localStorage.clear();");
                    command.Screenshot = await CaptureScreenshotAsync();
                    break;

                case "close":
                    // The screenshot is taken before closing, because there is no page to capture
                    // afterwards.
                    command.Screenshot = await CaptureScreenshotAsync();
                    await aex.CloseBrowser();
                    break;

                default:
                    // An unknown name becomes an ordinary failure, which ExecuteAsync reports to
                    // the AI for re-planning.
                    return (false, $"Unsupported command received: {action}");
            }
        }
        catch (Exception ex)
        {
            // The full exception is kept in the log; only the condensed detail below goes to the
            // AI.
            logger.Error(ex, $"Error executing command: {action} {string.Join(" ", command.Arguments)}");
            // Awaited inside the catch because the detail may need further page calls to list
            // candidates.
            var detailed = await BuildCommandErrorDetailAsync(action, command, ex);
            return (false, detailed);
        }

        // Reached only by the cases that break out of the switch.
        return (true, string.Empty);
    }

    /// <summary>
    /// Builds a compact "what went wrong" suffix for command-time failures. Playwright "strict mode
    /// violation" adds a count and a few candidate ids via a fresh CountAsync / per-candidate
    /// GetAttributeAsync round-trip. Anything else falls back to the first line of the exception message
    /// so the AI still sees the playwright reason without the full call log.
    /// </summary>
    private async Task<string> BuildCommandErrorDetailAsync(string action, PlaywrightCommand command, Exception ex)
    {
        // Repeats the action and its arguments so the AI can tell which command the reason belongs
        // to.
        var baseMessage = $"Error executing command: {action} {string.Join(" ", command.Arguments)}";
        // Guards the string checks below against a null message.
        var msg = ex.Message ?? string.Empty;

        // Tried for any command with an argument, but only a selector-based action produces this
        // Playwright text, so a key or URL argument never reaches the count.
        if (msg.Contains("strict mode violation", StringComparison.OrdinalIgnoreCase)
            && command.Arguments.Length > 0)
        {
            try
            {
                var selector = command.Arguments[0];
                // Argument 0 is re-resolved fresh, so the count reflects the page after the
                // failure.
                var locator = aex.Page.Locator(selector);
                var count = await locator.CountAsync();
                // A count of 1 or 0 produces no candidate list and falls through to the first-line
                // message.
                if (count > 1)
                {
                    // Up to 10 nth=N hints; beyond that the list is noise for the AI, so the rest is
                    // summarised with a "(+X more)" tail.
                    var candidates = new List<string>();
                    // For 14 matches this gives 10 hints; for 3 it gives 3.
                    var maxHints = Math.Min(count, 10);
                    for (var i = 0; i < maxHints; i++)
                    {
                        // Each candidate costs its own page round trip, which is another reason
                        // the list is capped.
                        var id = await locator.Nth(i).GetAttributeAsync("id");
                        // Produces entries such as "nth=0=id[field1]" or "nth=2=(no id)"; the N is
                        // the 0-based index the AI can append as ">> nth=N".
                        candidates.Add(string.IsNullOrEmpty(id) ? $"nth={i}=(no id)" : $"nth={i}=id[{id}]");
                    }

                    // With 14 matches and 10 hints this yields " (+4 more)"; with 10 or fewer it
                    // is empty.
                    var trail = count > maxHints ? $" (+{count - maxHints} more)" : string.Empty;
                    // This text is what ExecuteAsync folds into recoverableError and what its
                    // strict-mode branch points the AI back to.
                    return $"{baseMessage} — strict mode violation: selector matched {count} elements. Candidates: {string.Join("; ", candidates)}{trail}";
                }
            }
            catch
            {
                // Ignore any secondary failures here — we already have the primary message.
            }
        }

        // Split with a limit of 2 isolates the first line; "Timeout 5000ms exceeded.\nCall log:
        // ..." becomes "Timeout 5000ms exceeded.".
        var firstLine = msg.Split('\n', 2)[0]?.Trim();
        // An empty or whitespace-only first line leaves just the base message without a trailing
        // dash.
        return string.IsNullOrEmpty(firstLine)
            ? baseMessage
            : $"{baseMessage} — {firstLine}";
    }

    private async Task<(bool, string)> HandleGotoCommandAsync(PlaywrightCommand command)
    {
        // Exactly one argument is required; a URL followed by anything else is rejected rather
        // than partly used.
        if (command.Arguments.Length == 1)
        {
            // Navigation is followed by an explicit wait for the load event before the fixed
            // pause.
            await aex.Page.GotoAsync(command.Arguments[0]);
            await aex.Page.WaitForLoadStateAsync(LoadState.Load);
            // Wait for JS frameworks to render (React/Angular/Vue) before taking snapshot
            await Task.Delay(1000);
            // The screenshot comes after the pause so it shows the rendered page.
            command.Screenshot = await CaptureScreenshotAsync();
            return (true, string.Empty);
        }
        return (false, $"Command {command.Command} requires 1 argument but received {command.Arguments.Length}");
    }

    private async Task<(bool, string)> HandleResizeCommandAsync(PlaywrightCommand command)
    {
        // "1280" and "720" pass; "0", a negative number, a non-number or a third argument all fail
        // the whole check.
        if (command.Arguments.Length == 2 && int.TryParse(command.Arguments[0], out var width) && int.TryParse(command.Arguments[1], out var height) && width > 0 && height > 0)
        {
            // Only the viewport changes; the page is not reloaded.
            await aex.Page.SetViewportSizeAsync(width, height);
            command.Screenshot = await CaptureScreenshotAsync();
            return (true, string.Empty);
        }
        return (false, $"Invalid arguments for command {command.Command}");
    }

    /// <summary>
    /// Clicks a single element, escalating from a standard click to a forced click and a JS-dispatched
    /// click event (see <see cref="ClickWithFallbacksAsync"/>).
    /// </summary>
    private async Task<(bool, string)> HandleClickCommandAsync(PlaywrightCommand command)
    {
        // Exactly one argument, the selector; any other count fails before the page is touched.
        if (command.Arguments.Length == 1)
        {
            // The click can navigate or open a dialog; let the page settle after it.
            await PageStabilityMonitor.ExecuteAndSettleAsync(aex.Page, async () =>
            {
                // Unlike the other handlers, click records its screenshot before acting, so the
                // image shows the page as it was when the element was chosen.
                command.Screenshot = await CaptureScreenshotAsync();
                // Selectors are generated while the element is still present, since a click that
                // navigates or closes a dialog can remove it.
                await SetCheckSelectorDataAsync(command);
                // The escalating click runs last inside the settle wrapper, so the page gets its
                // settling window after the click.
                await ClickWithFallbacksAsync(command.Arguments[0]);
            }, 5000);
            // Any exception from the click path has already left this method and reaches the catch
            // in ExecuteCommandAsync.
            return (true, string.Empty);
        }
        return (false, $"Command {command.Command} requires 1 argument but received {command.Arguments.Length}");
    }

    /// <summary>
    /// Clicks one element with ESCALATING leniency — explicit rather than silently disabling Playwright's
    /// actionability checks, so it is clear exactly when a step becomes lenient:
    /// 1. a normal click (visible, stable, attached, receiving pointer events);
    /// 2. Force = true — bypasses the actionability checks outright;
    /// 3. a JS-dispatched click event.
    /// The fallbacks are skipped when NO element matches the selector: then the selector is wrong and the
    /// AI must re-plan rather than have more timeouts stacked on top.
    /// </summary>
    private async Task ClickWithFallbacksAsync(string selector)
    {
        // First attempt: a normal click with the short 8 s budget, so a wrong selector fails fast.
        try
        {
            await aex.Page.ClickAsync(selector, new PageClickOptions { Timeout = ReadElementTimeoutMs });
            // Returning here skips both fallbacks when the normal click works.
            return;
        }
        catch (Exception ex) when (ex is TimeoutException or PlaywrightException)
        {
            // Overlay obstruction or late-mounted content can make a valid selector fail to click.
            // Log the primary failure before escalating.
            var count = await aex.Page.Locator(selector).CountAsync();
            // With no match at all, forcing or dispatching cannot help, so the original exception
            // is rethrown untouched.
            if (count == 0)
            {
                logger.Warn($"Standard click failed for '{selector}': no element matches it — skipping the Force/JS fallbacks.");
                // Rethrowing with a bare throw keeps the original Playwright message, which
                // BuildCommandErrorDetailAsync then shortens for the AI.
                throw;
            }

            // Reached only when at least one element matched, so the failure was about
            // actionability and not the selector.
            logger.Warn($"Standard click failed for '{selector}': {ex.Message} — retrying with Force=true.");
        }

        try
        {
            // Second attempt: Force skips the actionability checks, with a 5 s budget of its own.
            await aex.Page.ClickAsync(selector, new PageClickOptions { Timeout = 5000, Force = true });
            return;
        }
        catch (Exception ex) when (ex is TimeoutException or PlaywrightException)
        {
            // Only timeout and Playwright errors lead on to the JS dispatch; any other exception
            // propagates at once.
            logger.Warn($"Force click failed for '{selector}': {ex.Message} — falling back to JS-dispatched click event.");
        }

        // Last resort: fires a DOM click event directly; if this throws too, the exception is not
        // caught here and propagates.
        await aex.Page.DispatchEventAsync(selector, "click", null, new PageDispatchEventOptions { Timeout = 5000 });
    }

    private async Task<(bool, string)> HandleDoubleClickCommandAsync(PlaywrightCommand command)
    {
        // Double-click has no fallbacks; a single Playwright failure ends the command.
        if (command.Arguments.Length == 1)
        {
            await PageStabilityMonitor.ExecuteAndSettleAsync(aex.Page, async () =>
            {
                // Selectors are generated before the double-click, while the element is still
                // there.
                await SetCheckSelectorDataAsync(command);
                await aex.Page.DblClickAsync(command.Arguments[0]);
                command.Screenshot = await CaptureScreenshotAsync();
            }, 5000);
            return (true, string.Empty);
        }
        return (false, $"Command {command.Command} requires 1 argument but received {command.Arguments.Length}");
    }

    private async Task<(bool, string)> HandleHoverCommandAsync(PlaywrightCommand command)
    {
        // Hover is not wrapped in the settle helper, so it returns as soon as the pointer has
        // moved.
        if (command.Arguments.Length == 1)
        {
            await SetCheckSelectorDataAsync(command);
            await aex.Page.HoverAsync(command.Arguments[0]);
            command.Screenshot = await CaptureScreenshotAsync();
            return (true, string.Empty);
        }
        return (false, $"Command {command.Command} requires 1 argument but received {command.Arguments.Length}");
    }

    private async Task<(bool, string)> HandleFillCommandAsync(PlaywrightCommand command)
    {
        // Two arguments: the selector and the value to fill.
        if (command.Arguments.Length == 2)
        {
            await PageStabilityMonitor.ExecuteAndSettleAsync(aex.Page, async () =>
            {
                await SetCheckSelectorDataAsync(command);
                // The value goes through ResolveArgument rather than being read raw from
                // Arguments[1].
                await aex.Page.FillAsync(command.Arguments[0], command.ResolveArgument(1));
                command.Screenshot = await CaptureScreenshotAsync();
            }, 5000);
            return (true, string.Empty);
        }
        return (false, $"Command {command.Command} requires 2 arguments but received {command.Arguments.Length}");
    }

    private async Task<(bool, string)> HandleTypeCommandAsync(PlaywrightCommand command)
    {
        // Takes only the text; it is typed into whatever element currently has focus, so there is
        // no selector to record.
        if (command.Arguments.Length == 1)
        {
            await PageStabilityMonitor.ExecuteAndSettleAsync(aex.Page, async () =>
            {
                // Types key by key through the keyboard, unlike fill, which sets the value
                // directly.
                await aex.Page.Keyboard.TypeAsync(command.ResolveArgument(0));
                command.Screenshot = await CaptureScreenshotAsync();
            }, 5000);
            return (true, string.Empty);
        }
        return (false, $"Command {command.Command} requires 1 argument but received {command.Arguments.Length}");
    }

    private async Task<(bool, string)> HandlePressCommandAsync(PlaywrightCommand command)
    {
        if (command.Arguments.Length == 1)
        {
            await PageStabilityMonitor.ExecuteAndSettleAsync(aex.Page, async () =>
            {
                // The argument is a key name such as "Enter", sent to the focused element.
                await aex.Page.Keyboard.PressAsync(command.Arguments[0]);
                command.Screenshot = await CaptureScreenshotAsync();
            }, 5000);
            return (true, string.Empty);
        }
        return (false, $"Command {command.Command} requires 1 argument but received {command.Arguments.Length}");
    }

    private async Task<(bool, string)> HandleKeyDownCommandAsync(PlaywrightCommand command)
    {
        if (command.Arguments.Length == 1)
        {
            await PageStabilityMonitor.ExecuteAndSettleAsync(aex.Page, async () =>
            {
                // The key stays held until a matching keyup command releases it.
                await aex.Page.Keyboard.DownAsync(command.Arguments[0]);
                command.Screenshot = await CaptureScreenshotAsync();
            }, 5000);
            return (true, string.Empty);
        }
        return (false, $"Command {command.Command} requires 1 argument but received {command.Arguments.Length}");
    }

    private async Task<(bool, string)> HandleKeyUpCommandAsync(PlaywrightCommand command)
    {
        if (command.Arguments.Length == 1)
        {
            await PageStabilityMonitor.ExecuteAndSettleAsync(aex.Page, async () =>
            {
                // Releases a key pressed earlier with keydown.
                await aex.Page.Keyboard.UpAsync(command.Arguments[0]);
                command.Screenshot = await CaptureScreenshotAsync();
            }, 5000);
            return (true, string.Empty);
        }
        return (false, $"Command {command.Command} requires 1 argument but received {command.Arguments.Length}");
    }

    private async Task<(bool, string)> HandleSelectCommandAsync(PlaywrightCommand command)
    {
        if (command.Arguments.Length == 2)
        {
            await PageStabilityMonitor.ExecuteAndSettleAsync(aex.Page, async () =>
            {
                await SetCheckSelectorDataAsync(command);
                // The second argument is passed as a single option value.
                await aex.Page.SelectOptionAsync(command.Arguments[0], command.Arguments[1]);
                command.Screenshot = await CaptureScreenshotAsync();
            }, 5000);
            return (true, string.Empty);
        }
        return (false, $"Command {command.Command} requires 2 arguments but received {command.Arguments.Length}");
    }

    private async Task<(bool, string)> HandleCheckCommandAsync(PlaywrightCommand command)
    {
        if (command.Arguments.Length == 1)
        {
            await PageStabilityMonitor.ExecuteAndSettleAsync(aex.Page, async () =>
            {
                await SetCheckSelectorDataAsync(command);
                // check and uncheck are both breaking actions, so the batch stops after either
                // succeeds.
                await aex.Page.CheckAsync(command.Arguments[0]);
                command.Screenshot = await CaptureScreenshotAsync();
            }, 5000);
            return (true, string.Empty);
        }
        return (false, $"Command {command.Command} requires 1 argument but received {command.Arguments.Length}");
    }

    private async Task<(bool, string)> HandleUncheckCommandAsync(PlaywrightCommand command)
    {
        if (command.Arguments.Length == 1)
        {
            await PageStabilityMonitor.ExecuteAndSettleAsync(aex.Page, async () =>
            {
                await SetCheckSelectorDataAsync(command);
                await aex.Page.UncheckAsync(command.Arguments[0]);
                command.Screenshot = await CaptureScreenshotAsync();
            }, 5000);
            return (true, string.Empty);
        }
        return (false, $"Command {command.Command} requires 1 argument but received {command.Arguments.Length}");
    }

    private async Task<(bool, string)> HandleDragCommandAsync(PlaywrightCommand command)
    {
        // Two selectors: the element to drag and the drop target.
        if (command.Arguments.Length == 2)
        {
            // Because drag is in CommandsWithTargetSelector, both source and destination
            // candidates are recorded here.
            await SetCheckSelectorDataAsync(command);
            // Not wrapped in the settle helper, unlike most other element actions.
            await aex.Page.DragAndDropAsync(command.Arguments[0], command.Arguments[1]);
            command.Screenshot = await CaptureScreenshotAsync();
            return (true, string.Empty);
        }
        return (false, $"Command {command.Command} requires 2 arguments but received {command.Arguments.Length}");
    }

    private async Task<(bool, string)> HandleUploadCommandAsync(PlaywrightCommand command)
    {
        if (command.Arguments.Length == 2)
        {
            await PageStabilityMonitor.ExecuteAndSettleAsync(aex.Page, async () =>
            {
                await SetCheckSelectorDataAsync(command);
                // The second argument is the file path given to the file input.
                await aex.Page.SetInputFilesAsync(command.Arguments[0], command.Arguments[1]);
                command.Screenshot = await CaptureScreenshotAsync();
            }, 5000);
            return (true, string.Empty);
        }
        return (false, $"Command {command.Command} requires 2 arguments but received {command.Arguments.Length}");
    }

    private async Task<(bool, string)> HandleFocusCommandAsync(PlaywrightCommand command)
    {
        if (command.Arguments.Length == 1)
        {
            await PageStabilityMonitor.ExecuteAndSettleAsync(aex.Page, async () =>
            {
                await SetCheckSelectorDataAsync(command);
                // Focus alone is not breaking, so a following type or press in the same batch
                // still runs.
                await aex.Page.FocusAsync(command.Arguments[0]);
                command.Screenshot = await CaptureScreenshotAsync();
            }, 5000);
            return (true, string.Empty);
        }
        return (false, $"Command {command.Command} requires 1 argument but received {command.Arguments.Length}");
    }

    /// <summary>
    /// The page URL playback is on right now, or empty when the page is not reachable. Read before and
    /// after a command runs, to tell whether the command changed the page.
    /// </summary>
    private string CurrentPageUrl()
    {
        try
        {
            // A null page yields empty through the null-conditional, without an exception.
            return aex.Page?.Url ?? string.Empty;
        }
        catch (PlaywrightException)
        {
            // When both readings around a command are empty they compare equal, so ChangedPage
            // stays false.
            return string.Empty;
        }
    }

    /// <summary>
    /// Commands that only observe the page — they read the accessibility tree, read or check values, or
    /// wait, and never change what the user sees.
    /// </summary>
    private static bool IsReadOnlyCommand(PlaywrightCommand command)
        => command.Command?.Trim().ToLowerInvariant() is "snapshot" or "validate" or "wait" or "capture" or "capture-message" or "validate-format" or "validate-element";

    /// <summary>
    /// Whether the command is a plain <c>capture</c>, which may name a recorded page message instead of
    /// an element.
    /// </summary>
    private static bool IsCapture(PlaywrightCommand command)
        => string.Equals(command.Command?.Trim(), "capture", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reads the message a <c>capture</c> selector names out of the recorded page messages, so the value
    /// comes from what the application left on screen rather than from elsewhere on the page. The
    /// selector narrows the search — its accessible name selects the message, and a selector written as a
    /// JS-style regex matches against it — and the most recent message satisfying it is taken, because a retried
    /// command supersedes what it raised the first time. A selector naming a message surface (an ARIA role
    /// or live-region hint) without a name falls back to the most recent message overall.
    /// </summary>
    /// <returns>
    /// <c>true</c> when a message was found, in which case its value, its tag name and its selectors are
    /// recorded on the command; <c>false</c> when no message satisfies the selector.
    /// </returns>
    private bool TryCaptureRecordedMessage(PlaywrightCommand command, out PageMessage? message)
    {
        // Cleared first so that every false return leaves message null.
        message = null;
        IReadOnlyList<PageMessage>? recorded = MessageWatcher?.Messages;
        // A watcher that was never started (null) and an empty message list both end here with
        // false.
        if (recorded is not { Count: > 0 })
        {
            return false;
        }

        // Argument 0 is read without a length check, so callers must pass a command with at least
        // one argument; a null argument becomes empty.
        var selector = command.Arguments[0] ?? string.Empty;
        // For `text="Order 42 saved"` the text group is "Order 42 saved"; for `text=/^Saved/i` the
        // regex group is "^Saved" and the trailing flags are matched but dropped.
        var name = SelectorNameRegex.Match(selector);
        PageMessage? candidate = null;

        // The regex form is tried first, because a successful name match fills either the text
        // group or the regex group.
        if (name.Success && name.Groups["regex"].Success)
        {
            try
            {
                // Built per call and always case-insensitive, whatever JS flags followed the
                // closing slash.
                var pattern = new Regex(name.Groups["regex"].Value, RegexOptions.IgnoreCase);
                // LastOrDefault takes the last matching entry in the recorded list.
                candidate = recorded.LastOrDefault(m => pattern.IsMatch(m.Text));
            }
            catch (ArgumentException)
            {
                // The JS-style regex carries syntax this engine does not accept; no message is taken by it.
            }
        }
        else if (name.Success)
        {
            var text = name.Groups["text"].Value.Trim();
            // A case-insensitive substring test, so "saved" matches "Order 42 Saved successfully";
            // an empty name such as text="" matches every message, so the last one is taken.
            candidate = recorded.LastOrDefault(m => m.Text.Contains(text, StringComparison.OrdinalIgnoreCase));
        }

        // The surface fallback applies only when the selector named no text at all;
        // `[role="alert"]` takes the latest message, but a named selector with no matching message
        // still returns false.
        if (candidate == null && !name.Success && MessageRoleRegex.IsMatch(selector))
        {
            // The last entry exists because the Count > 0 check above returned early otherwise.
            candidate = recorded[^1];
        }

        if (candidate == null)
        {
            return false;
        }

        message = candidate;
        command.CapturedValue = candidate.Text;
        command.CapturedTagName = candidate.TagName;
        // The command's selectors are replaced with those of the message, not those of a page
        // element.
        command.Selectors = PageMessageWatcher.SelectorsOf(candidate);
        return true;
    }

    /// <summary>
    /// Collapses whitespace runs to single spaces and trims, so a comparison does not depend on how a
    /// text is wrapped.
    /// </summary>
    private static string Normalize(string? text)
        => string.Join(' ', (text ?? string.Empty).Split(default(char[]), StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Reads a page element's value: the rendered text first, then the value attribute for fields the
    /// page renders empty. The explicit short <see cref="ReadElementTimeoutMs"/> budget makes a missing or
    /// off-DOM element fail in seconds rather than Playwright's 30-second global default.
    /// </summary>
    private static async Task<string> ReadElementValueAsync(ILocator locator)
    {
        // The 8 s budget applies here; a missing element throws from this call and the exception
        // goes to the caller.
        var text = await locator.InnerTextAsync(new LocatorInnerTextOptions { Timeout = ReadElementTimeoutMs });
        var value = text?.Trim();
        // Whitespace-only text counts as empty and moves on to the value lookups.
        if (!string.IsNullOrEmpty(value))
        {
            return value;
        }

        // Some pages render captured values in form fields instead of ordinary text.
        try
        {
            // One second is enough because the element has already been resolved by the text read
            // above.
            var inputValue = await locator.InputValueAsync(new LocatorInputValueOptions { Timeout = 1000 });
            return inputValue?.Trim() ?? string.Empty;
        }
        catch (PlaywrightException)
        {
            // Value inspection is best effort; fall back to the element's text content.
            var content = await locator.TextContentAsync(new LocatorTextContentOptions { Timeout = 1000 });
            // The last fallback; a field that yields nothing returns empty rather than failing.
            return content?.Trim() ?? string.Empty;
        }
    }

    /// <summary>
    /// Validates the <c>validate</c> command's envelope: exactly one non-blank argument (the assertion
    /// expression). An empty expression has nothing to evaluate.
    /// </summary>
    private static (bool, string) HandleValidateExpressionCommand(PlaywrightCommand command)
    {
        // A single blank argument such as "  " is rejected too, even though the message then reads
        // "received 1".
        if (command.Arguments.Length != 1 || string.IsNullOrWhiteSpace(command.Arguments[0]))
        {
            return (false, $"Command {command.Command} requires 1 argument (the expression) but received {command.Arguments.Length}");
        }
        // Only the shape is checked; the expression is not evaluated here.
        return (true, string.Empty);
    }



    /// <summary>
    /// Reads a recorded page message — a toast, banner, snackbar or dialog that the page surfaced on its
    /// own and no command asked for. The page message watcher has been recording the messages the
    /// application announces, and this command takes the one named by its id. The message is <b>not</b>
    /// clicked or focused — acting on it would dismiss it and change the page — and whatever it contained
    /// when it was raised is the value that gets saved.
    /// </summary>
    private async Task<(bool, string)> HandleCaptureMessageCommandAsync(PlaywrightCommand command)
    {
        // Extra arguments beyond the id and the parameter name are accepted; the parameter name is
        // not read in this method.
        if (command.Arguments.Length < 2)
        {
            return (false, $"Command {command.Command} requires at least 2 arguments (the message id and the parameter name) but received {command.Arguments.Length}");
        }

        // With no watcher running, found is null and the command fails with the list below.
        var found = MessageWatcher?.Find(command.Arguments[0]);
        if (found is null)
        {
            // The recorded messages are listed in the error so the AI can choose an id that really
            // exists.
            var described = MessageWatcher?.DescribeForAi();
            return (false, $"Command {command.Command}: no page message '{command.Arguments[0]}' was recorded."
                + (string.IsNullOrEmpty(described) ? " No message was recorded." : " Recorded messages:" + Environment.NewLine + described));
        }

        command.CapturedValue = found.Text;
        command.CapturedTagName = found.TagName;
        command.Selectors = PageMessageWatcher.SelectorsOf(found);
        // A screenshot is still taken, so the step carries an image even though the message was
        // read from the record.
        command.Screenshot = await CaptureScreenshotAsync();
        logger.Info($"{command.Command} took '{found.Text}' from recorded page message {found.Id}");
        return (true, string.Empty);
    }

    /// <summary>
    /// Validates the <c>validate-format</c> command: the parameter name and the format, which is the
    /// message as written in the recording with each changing value replaced by a placeholder.
    /// </summary>
    private static (bool, string) HandleValidateFormatCommand(PlaywrightCommand command)
    {
        if (command.Arguments.Length < 2)
        {
            return (false, $"Command {command.Command} requires 2 arguments (the parameter name and the format) but received {command.Arguments.Length}");
        }

        // A result with a Count of zero is treated as a format with no fixed text to check, as the
        // error below says.
        var expression = MessageFormatExpression.Build(command.Arguments[0], command.Arguments[1]);
        return expression.Count > 0
            ? (true, string.Empty)
            : (false, $"Command {command.Command}: the format '{command.Arguments[1]}' has no fixed text to check; keep the message's fixed words and replace only the changing parts with <number> or <text>");
    }

    private async Task<(bool, string)> HandleNewTab(PlaywrightCommand command)
    {
        // Extra arguments after the first are ignored, and unlike goto there is no load wait or
        // pause after navigating.
        await aex.NewTab();
        if (command.Arguments.Length != 0)
        {
            await aex.Page.GotoAsync(command.Arguments[0]);
        }
        command.Screenshot = await CaptureScreenshotAsync();
        return (true, string.Empty);
    }

    private async Task<(bool, string)> HandleTabSelect(PlaywrightCommand command)
    {
        // A non-numeric or missing argument fails; any integer is handed to the session as it is.
        if (command.Arguments.Length == 1 && int.TryParse(command.Arguments[0], out var nr))
        {
            // A synchronous call; the screenshot that follows captures whichever page the session
            // now exposes.
            aex.SwitchTab(nr);
            command.Screenshot = await CaptureScreenshotAsync();
            return (true, string.Empty);
        }
        return (false, $"Invalid arguments for command {command.Command}");
    }

    private async Task<(bool, string)> HandleScreenshotCommandAsync(PlaywrightCommand command)
    {
        if (command.Arguments.Length == 1)
        {
            // Writes the image file at the given path; command.Screenshot is left as it was.
            await aex.Page.ScreenshotAsync(new PageScreenshotOptions { Path = command.Arguments[0] });
            return (true, string.Empty);
        }
        return (false, $"Command {command.Command} requires 1 argument but received {command.Arguments.Length}");
    }

    private async Task<(bool, string)> HandlePdfCommandAsync(PlaywrightCommand command)
    {
        if (command.Arguments.Length == 1)
        {
            // Writes a PDF at the given path and then records a viewport screenshot as usual.
            await aex.Page.PdfAsync(new PagePdfOptions { Path = command.Arguments[0] });
            command.Screenshot = await CaptureScreenshotAsync();
            return (true, string.Empty);
        }
        return (false, $"Command {command.Command} requires 1 argument but received {command.Arguments.Length}");
    }

    private async Task<(bool, string)> HandleWaitCommandAsync(PlaywrightCommand command, CancellationToken token)
    {
        // "1500" waits 1.5 s; "0", "-5" and "abc" are rejected.
        if (command.Arguments.Length == 1 && int.TryParse(command.Arguments[0], out var waitMs) && waitMs > 0)
        {
            // A cancelled token throws here; the dispatcher's catch turns that into a failed
            // command, so ExecuteAsync breaks and takes a fresh snapshot.
            await Task.Delay(waitMs, token);
            command.Screenshot = await CaptureScreenshotAsync();
            return (true, string.Empty);
        }
        return (false, $"Invalid arguments for command {command.Command}");
    }

    private async Task<(bool, string)> HandleStateSaveCommandAsync(PlaywrightCommand command, CancellationToken token)
    {
        if (command.Arguments.Length == 1)
        {
            // The storage state of the whole context is serialised to JSON.
            var json = await aex.Context.StorageStateAsync();
            // The file at the given path is written with the JSON, and the token can cancel the
            // write.
            await File.WriteAllTextAsync(command.Arguments[0], json, token);
            command.Screenshot = await CaptureScreenshotAsync();
            return (true, string.Empty);
        }
        return (false, $"Command {command.Command} requires 1 argument but received {command.Arguments.Length}");
    }

    /// <summary>
    /// Records the selector candidates of the command's element on the command, and for commands with a
    /// destination selector those of the destination as well.
    /// </summary>
    private async Task SetCheckSelectorDataAsync(PlaywrightCommand command)
    {
        // Commands with no arguments have no element, so nothing is recorded.
        if (command.Arguments.Length == 0)
        {
            return;
        }

        // Replaces any selectors already on the command with the candidates for argument 0.
        command.Selectors = await SelectorExtractor.GenerateSelectorsAsync(aex.Page, command.Arguments[0], TargetType.Source);

        // For drag "#a" "#b", this adds the candidates for "#b" as the destination.
        if (command.Arguments.Length > 1 && !string.IsNullOrEmpty(command.Command) && CommandsWithTargetSelector.Contains(command.Command.Trim()))
        {
            var targetSelectors = await SelectorExtractor.GenerateSelectorsAsync(aex.Page, command.Arguments[1], TargetType.Destination);
            // Source candidates come first and destination candidates follow, in one combined
            // list.
            command.Selectors = [.. command.Selectors, .. targetSelectors];
        }
    }
}
