/*
 * Adapts the player's web-automation interface to a Playwright engine, so recorded web steps can
 * be found, acted on and checked. A find runs from FindDomAndElement through frame-chain probing
 * and optional pre-clicks into FindWithChainAsync. That method tries each resolved selector, reads
 * the facts of all matches in one page call and filters them. Clicks, key presses and mouse steps
 * go through ActAndSettleAsync, so a navigation they start is waited out. The scoped frame chain,
 * the send-keys flag and the instruction start time are state that later calls read. Members with
 * no Playwright meaning do nothing, return fixed values, or throw.
 */
using Microsoft.Playwright;
using OpenQA.Selenium;
using TelraVan.Player.PlayableScript;
using TelraVan.WebRecorder;
using TelraVan.WebRecorder.Model;
using System.Collections.ObjectModel;
using PlayerLogic.Interfaces.WebPlayer;
using PlayerLogic.Utils;
using PlayerLogic.WebPlayer.Selenium;
using PlayerLogic.WebPlayer.WebSelectors;
using Cyvovel.Infra.Data.Enums;
using System.Text.Json;
using WebRecorder.Common.Context;
using Cyvovel.Infra.Interfaces;
using Cyvovel.Infra.Utils.CSharp;
using Cyvovel.Infra.Log;
using NLog;

namespace PlayerLogic.WebPlayer.Playwright;

/// <summary>
/// The <see cref="IWebAutomationIntegrator"/> implementation that drives a
/// Playwright-managed browser. Members that exist only in the Selenium world
/// throw <see cref="NotSupportedException"/>.
/// </summary>
public sealed partial class PlaywrightWebAutomationIntegrator : IWebAutomationIntegrator
{
    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Every browser operation in this class goes through the engine. IsStarted, IsBrowserOpen and
    /// the other liveness checks read the engine's IsStarted flag, so they turn false as soon as
    /// the engine stops, whatever this class last recorded.
    /// </summary>
    private readonly PlaywrightPlaybackEngine _engine;
    /// <summary>
    /// The recorded browser kind. StartAsync receives it as given, and the BrowserType property
    /// maps it onto the infrastructure enum.
    /// </summary>
    private readonly TelraVan.WebRecorder.WebRecorderBrowserType _browserType;
    /// <summary>
    /// Compiles and runs user C# for ExecuteCSharpCode. When the constructor is given none, a new
    /// CSharpUtils is created, so this field is never null.
    /// </summary>
    private readonly Cyvovel.Infra.Interfaces.ICSharpUtils _cSharpUtils;
    /// <summary>
    /// Written by SetIsRunningAnInstruction together with the instruction start time.
    /// </summary>
    private bool _isRunningAnInstruction;
    /// <summary>
    /// ClickElement, PressKey and PlayMouseInstruction set this to true once they type text. Only
    /// PlayMouseInstruction sets it back to false, at its start, so after a ClickElement with keys
    /// the flag stays true until the next mouse instruction runs.
    /// </summary>
    private bool _lastInstructionHadSendKeys;
    /// <summary>
    /// This class's own started flag. IsStarted is true only when this flag and the engine's flag
    /// are both true.
    /// </summary>
    private bool _started;
    /// <summary>
    /// The string Navigate returns for success, and callers compare against it. An empty URL, a
    /// completed navigation and a navigation that only timed out all return it; any other string is
    /// failure text.
    /// </summary>
    private const string NavigateSucceeded = "OK";
    /// <summary>
    /// Upper bound on the document-ready wait, whatever the caller asks for.
    /// WaitForDocumentComplete uses the smaller of the two values, so a request for 30 seconds
    /// waits at most 10 and a request for 4 waits 4.
    /// </summary>
    private const int ReadyStateMaxSeconds = 10;
    /// <summary>
    /// Runs once over every element a locator matches and returns a JSON array in the same order,
    /// so entry i describes locator.Nth(i). x and y are document coordinates (viewport box plus
    /// scroll offset), rounded to whole pixels. rendered is false when display is none, when
    /// visibility is hidden or collapse, or when the box has zero width and height. The key names
    /// must stay in step with the JsonPropertyName attributes on MatchFacts.
    /// </summary>
    private const string MatchFactsScript =
        "els => JSON.stringify(els.map(el => { const style = window.getComputedStyle(el); const box = el.getBoundingClientRect(); return { " +
        "tagName: (el.tagName || '').toLowerCase(), " +
        "readonlyAttribute: el.getAttribute ? el.getAttribute('readonly') : null, " +
        "role: el.getAttribute ? el.getAttribute('role') : null, " +
        "className: el.getAttribute ? el.getAttribute('class') : null, " +
        "x: Math.round(box.left + window.scrollX), y: Math.round(box.top + window.scrollY), " +
        "width: Math.round(box.width), height: Math.round(box.height), " +
        "rendered: style.display !== 'none' && style.visibility !== 'hidden' && style.visibility !== 'collapse' && (box.width > 0 || box.height > 0), " +
        "text: el.innerText || '', " +
        "textContent: el.textContent || '', " +
        "value: (typeof el.value === 'string') ? el.value : null }; }))";
    /// <summary>
    /// FindByJavaScriptAsync removes this marker attribute from the page, then sets it on the node
    /// a JavaScript selector returns. A plain CSS locator can then address that node afterwards.
    /// </summary>
    private const string JavaScriptHitAttribute = "data-cyvovel-js-hit";
    /// <summary>
    /// The table mismatch map returned with every find result. FindDomAndElement clears it first,
    /// so a map left by an earlier instruction is not reported with a later one.
    /// SwitchToShadowDomAndFrameAndCheckElementFound returns it without clearing it.
    /// </summary>
    private Dictionary<string, Dictionary<string, ColumnMismatchInfo>>? _lastTableMismatches;
    /// <summary>
    /// Timeout in milliseconds for most single Playwright actions in this class: fills, key
    /// presses, sequential typing, hovers, the clicks made by mouse actions, and scroll-into-view.
    /// </summary>
    private const int ActionTimeoutMs = 5000;
    /// <summary>
    /// Thirty seconds, used in two places: as the DOMContentLoaded wait after an action navigates,
    /// and as the overall cap on an ancestor-container scroll in TryScrollAncestorContainerAsync.
    /// </summary>
    private const int NavigationSettleMs = 30000;
    /// <summary>
    /// How long ActAndSettleAsync listens, after an action, for the main frame to navigate. A
    /// navigation that commits within 250 ms is waited out; one that starts later is not.
    /// </summary>
    private const int NavigationCommitGraceMs = 250;
    /// <summary>
    /// Together with the poll interval below, this drives WaitForARecordedSelectorAsync. With 2000
    /// and 100 it checks the selectors at most 20 times, sleeping 100 ms between checks, so the
    /// real wait is 2 seconds plus the time the checks themselves take.
    /// </summary>
    private const int PreparedControlTimeoutMs = 2000;
    private const int PreparedControlPollMs = 100;
    /// <summary>
    /// FindByRecordedLocationAsync writes this attribute on the candidate it accepts. Each hit gets
    /// a new GUID as the value, so the returned locator can match only that candidate and never an
    /// element marked by an earlier search.
    /// </summary>
    private const string LocationHitAttribute = "data-cyvovel-location-hit";
    /// <summary>
    /// The port reported by GetDebuggerAddress; nothing else in this class reads it.
    /// </summary>
    private const int DebuggerPort = 9222;

    /// <summary>
    /// When this is set, TryScrollAncestorContainerAsync posts SCROLL indications for the
    /// instruction's Uid as it detects a container, finds it and scrolls it. When it is null,
    /// nothing is posted.
    /// </summary>
    public TelraVan.Utils.WebEntityQueue<InstructionIndication>? IndicationQueue { get; set; }

    /// <summary>
    /// The time, in UTC, at which the current instruction began. It stays at MinValue until
    /// SetIsRunningAnInstruction(true) is first called. SaveDownloadAsync passes it to the engine
    /// so that only downloads after the instruction started count.
    /// </summary>
    private DateTime _lastInstructionStartedUtc = DateTime.MinValue;
    /// <summary>
    /// The frame context for reads that have no frame chain of their own: RunScript,
    /// FindElementsByXPath and MatchesOfAsync. SwitchToShadowDomAndFrame sets it only when every
    /// frame step resolves, and SwitchToDefaultContent and ResetShadowDom empty it.
    /// TryScrollAncestorContainerAsync swaps it in for the length of a scroll and restores it
    /// afterwards.
    /// </summary>
    private IReadOnlyList<PlaywrightFrameChain.FrameStep> _scopedFrameChain = Array.Empty<PlaywrightFrameChain.FrameStep>();

    /// <summary>
    /// One element's facts as MatchFactsScript reports them. The filters in FindByOneSelectorAsync
    /// work on a list of these by index instead of asking the page about each element again.
    /// </summary>
    internal sealed class MatchFacts
    {
        [System.Text.Json.Serialization.JsonPropertyName("tagName")]
        public string TagName { get; set; } = string.Empty;
        [System.Text.Json.Serialization.JsonPropertyName("text")]
        public string Text { get; set; } = string.Empty;
        [System.Text.Json.Serialization.JsonPropertyName("textContent")]
        public string TextContent { get; set; } = string.Empty;
        [System.Text.Json.Serialization.JsonPropertyName("readonlyAttribute")]
        public string? ReadonlyAttribute { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("role")]
        public string? Role { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("className")]
        public string? ClassName { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("x")]
        public int X { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("y")]
        public int Y { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("width")]
        public int Width { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("height")]
        public int Height { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("rendered")]
        public bool Rendered { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("value")]
        public string? Value { get; set; }
    }

    /// <summary>
    /// Property matching for MatchFacts ignores case, on top of the exact names the
    /// JsonPropertyName attributes already give.
    /// </summary>
    private static readonly JsonSerializerOptions MatchFactsJson = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Caps how many rejected candidates FindByRecordedLocationAsync lists in its log. Candidates
    /// past the cap are still judged, and they still update the last rejection reason.
    /// </summary>
    private const int MaxRejectedCandidatesLogged = 25;

    public PlaywrightWebAutomationIntegrator(
        PlaywrightPlaybackEngine engine,
        TelraVan.WebRecorder.WebRecorderBrowserType browserType,
        ICSharpUtils? cSharpUtils = null)
    {
        // The constructor only stores its collaborators. The browser is not launched until Start
        // is called.
        _engine = engine;
        _browserType = browserType;
        _cSharpUtils = cSharpUtils ?? new CSharpUtils();
    }

    /// <summary>
    /// Joins the member name and the reason into one message. For example, FindElements gives
    /// "FindElements is not supported by the Playwright engine. Takes By and returns IWebElement."
    /// </summary>
    private static NotSupportedException NotSupported(string member, string reason)
        => new(
            member + " is not supported by the Playwright engine. " + reason);

    /// <summary>
    /// A generic throw lets expression-bodied members with any return type reject the call. The
    /// result type is never produced, because the body always throws.
    /// </summary>
    private static T Unsupported<T>(string member, string reason)
        => throw NotSupported(member, reason);

    /// <summary>Back onto <see cref="IWebAutomationIntegrator.Start"/>.</summary>
    public async Task Start(CancellationToken? token, bool enableWebpageNotifications = false)
    {
        // A null token becomes CancellationToken.None. The flag is set only after the engine has
        // started, so if StartAsync throws, IsStarted stays false.
        await _engine.StartAsync(_browserType, token ?? CancellationToken.None);
        IsStarted = true;
    }

    public bool IsStarted
    {
        // Both flags must agree. After the engine stops on its own, IsStarted reads false even
        // though _started was never cleared.
        get => _started && _engine.IsStarted;
        set => _started = value;
    }

    /// <summary>
    /// Playwright needs nothing installed into the browser.
    /// </summary>
    public bool RequiresBrowserExtension => false;

    /// <summary>
    /// Maps the recorder's browser kind onto the infrastructure enum. Any kind other than the two
    /// named ones reports Chrome.
    /// </summary>
    public Cyvovel.Infra.Data.Enums.BrowserType BrowserType => _browserType switch
    {
        TelraVan.WebRecorder.WebRecorderBrowserType.TraditionalChrome => Cyvovel.Infra.Data.Enums.BrowserType.Chrome,
        TelraVan.WebRecorder.WebRecorderBrowserType.MicrosoftEdgeChromium => Cyvovel.Infra.Data.Enums.BrowserType.Edge,
        _ => Cyvovel.Infra.Data.Enums.BrowserType.Chrome,
    };

    /// <summary>Back onto <see cref="IWebAutomationIntegrator.Stop"/>.</summary>
    public void Stop(bool isImmidiate = false)
    {
        // Stops the engine first and then its browser provider, blocking on each, before clearing
        // the started flag. The flag is cleared only if both stops complete without throwing.
        _engine.StopAsync().GetAwaiter().GetResult();
        _engine.BrowserProvider.StopAsync().GetAwaiter().GetResult();
        IsStarted = false;
    }

    /// <summary>Back onto <see cref="IWebAutomationIntegrator.SetIsRunningAnInstruction"/>.</summary>
    public void SetIsRunningAnInstruction(bool isRunningAnInstruction)
    {
        // Only a true call moves the start time forward. A false call leaves it in place, so
        // SaveDownloadAsync still counts downloads from the instruction that just finished.
        _isRunningAnInstruction = isRunningAnInstruction;
        if (isRunningAnInstruction)
        {
            _lastInstructionStartedUtc = DateTime.UtcNow;
        }
    }

    /// <summary>Back onto <see cref="IWebAutomationIntegrator.IsBrowserClosed"/>.</summary>
    public bool IsBrowserClosed() => !_engine.IsStarted;

    /// <summary>Back onto <see cref="IWebAutomationIntegrator.IsBrowserOpen"/>.</summary>
    public bool IsBrowserOpen() => _engine.IsStarted;

    /// <summary>Back onto <see cref="IWebAutomationIntegrator.AllWindowsAreClosed"/>.</summary>
    public bool AllWindowsAreClosed() => !_engine.IsStarted;

    /// <summary>Back onto <see cref="IWebAutomationIntegrator.DoesWebDriverExist"/>.</summary>
    public bool DoesWebDriverExist() => _engine.IsStarted;

    /// <summary>Back onto the Selenium integrator's same-named method.</summary>
    public bool DidLastInstructionHadSendKeys() => _lastInstructionHadSendKeys;

    /// <summary>
    /// Playwright owns its own processes — there is nothing to report.
    /// </summary>
    public Action<int> NotifyWebAutomationIntegratorProcessChanged
    {
        // The setter discards the handler, so nothing is ever called back through it.
        set { }
    }

    /// <summary>
    /// There is no extension to message here, so the handler is not kept.
    /// </summary>
    public Action<string> SendIndicationMessage
    {
        set
        {
        }
    }

    /// <summary>
    /// Replaces <c>WebAutomationIntegrator.Navigate</c>.
    /// </summary>
    public async Task<string> Navigate(PlayableScriptWebInstruction webInstruction, CancellationToken? token)
    {
        // Navigate reports a status string rather than throwing. An empty or whitespace URL is
        // treated as nothing to do, and it succeeds without resizing the window.
        var url = webInstruction.NavigationUrl;
        if (string.IsNullOrWhiteSpace(url))
        {
            return NavigateSucceeded;
        }

        // Window layout is applied before navigating. Full screen is checked first, so an
        // instruction flagged both ways is maximised rather than placed side by side.
        if (webInstruction.IsFullScreen)
        {
            await _engine.MaximizeWindowAsync();
        }
        else if (BrowserWindowLayout.IsSideBySide(webInstruction))
        {
            await _engine.ApplySideBySideWindowAsync();
        }

        try
        {
            // The time budget comes from the instruction's timeout, and a missing token becomes
            // None. Cancellation is excluded from the catch below, so a cancelled navigation
            // reaches the caller instead of being turned into a status.
            await _engine.NavigateAsync(url, NavigationBudgetMsFor(webInstruction), token ?? CancellationToken.None);
            return NavigateSucceeded;
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            return ClassifyNavigationFailure(error, url);
        }
    }

    /// <summary>
    /// Timeouts are logged and treated as success, the way Selenium's <c>ignoreTimeOut</c>
    /// path does it. Anything else — an unusable URL in particular — is a real failure.
    /// </summary>
    private static string ClassifyNavigationFailure(Exception error, string url)
    {
        // Failures are classified by message text, checked in order. A message containing invalid
        // returns "Invalid URL", even if it also mentions a timeout. A message containing timeout
        // returns the success string. Anything else returns the raw message, which callers treat
        // as failure because it is not "OK". A null message is read as empty.
        var message = error.Message ?? string.Empty;
        if (message.Contains("invalid", StringComparison.OrdinalIgnoreCase))
        {
            Logger.Warn(error, LogCyvovelContext.WebPlayer, $"[PlaywrightEngine] {url} is not a URL that can be opened.");
            return "Invalid URL";
        }

        if (message.Contains("timeout", StringComparison.OrdinalIgnoreCase))
        {
            Logger.Warn(error, LogCyvovelContext.WebPlayer, $"[PlaywrightEngine] {url} had not finished loading within the instruction's timeout; continuing, as Selenium does.");
            return NavigateSucceeded;
        }

        Logger.Warn(error, LogCyvovelContext.WebPlayer, $"[PlaywrightEngine] Navigation to {url} failed.");
        return message;
    }

    /// <summary>
    /// Converts the instruction's seconds to milliseconds, so 15 gives 15000. Zero or a negative
    /// value gives 0, which is passed to the engine as it is.
    /// </summary>
    private static int NavigationBudgetMsFor(PlayableScriptWebInstruction webInstruction)
        => webInstruction.TimeoutSeconds <= 0 ? 0 : webInstruction.TimeoutSeconds * 1000;

    /// <summary>
    /// Back onto <c>ActionBrowser.GetCurrentUrl</c>.
    /// </summary>
    public string GetCurrentUrl() => _engine.Page.Url;

    /// <summary>
    /// Back onto <c>PageUtilities.RefreshPage</c>.
    /// </summary>
    public void RefreshPage()
        => _engine.Page.ReloadAsync().GetAwaiter().GetResult();

    /// <summary>
    /// Back onto <c>PageUtilities.WaitForPageToBeReady</c>: waits for
    /// <c>document.readyState === 'complete'</c>, then for the optional JavaScript
    /// confirmation, retrying once on the new document if a navigation interrupted it.
    /// </summary>
    public void WaitForPageToBeReady(string confirmPageLoadByJs, int maxSeconds)
    {
        // Readiness has two stages: document.readyState first, then the caller's JavaScript
        // condition if one was given. Only a NavigatedAway answer triggers the retry. A condition
        // that simply stays false is logged inside TryConfirmPageLoaded, and the method returns
        // normally.
        WaitForDocumentComplete(maxSeconds);
        if (string.IsNullOrWhiteSpace(confirmPageLoadByJs))
        {
            return;
        }

        var confirmation = TryConfirmPageLoaded(confirmPageLoadByJs, maxSeconds);
        if (confirmation != PageReadiness.NavigatedAway)
        {
            return;
        }

        Logger.Info(LogCyvovelContext.WebPlayer, "[PlaywrightEngine] confirmPageLoadByJs was interrupted by a navigation; retrying on the new document.");
        // The retry runs both stages once more against the new document. It does not inspect the
        // second answer, so a second navigation or a false condition just ends the wait.
        WaitForDocumentComplete(maxSeconds);
        TryConfirmPageLoaded(confirmPageLoadByJs, maxSeconds);
    }

    private void WaitForDocumentComplete(int maxSeconds)
    {
        // The wait is capped at ReadyStateMaxSeconds. Playwright's timeout is in milliseconds, so
        // a 10-second cap becomes 10000.
        var seconds = Math.Min(maxSeconds, ReadyStateMaxSeconds);
        try
        {
            _engine.Page.WaitForFunctionAsync(
                    "() => document.readyState === 'complete'",
                    null,
                    new PageWaitForFunctionOptions
                    {
                        Timeout = (float)seconds * 1000,
                    })
                .GetAwaiter()
                .GetResult();
        }
        catch (Exception error) when (BrowserProbe.IsFailureToAnswer(error))
        {
            // A page that will not finish loading is not the instruction's failure.
            Logger.Warn(
                LogCyvovelContext.WebPlayer,
                $"[PlaywrightEngine] The document was not complete within {seconds}s: {error.Message}");
        }
    }

    /// <summary>
    /// <c>NavigatedAway</c> is not a verdict on the test: the document was replaced
    /// underneath the evaluation.
    /// </summary>
    private enum PageReadiness { Confirmed, NotConfirmed, NavigatedAway }

    /// <summary>
    /// The caller's condition is turned into a predicate that Playwright polls for up to
    /// maxSeconds. The first catch must stay ahead of the second: both accept failures to answer,
    /// but only the first also recognises a navigation teardown, which becomes NavigatedAway
    /// instead of a logged NotConfirmed. Exceptions that BrowserProbe does not class as failures to
    /// answer propagate.
    /// </summary>
    private PageReadiness TryConfirmPageLoaded(string confirmPageLoadByJs, int maxSeconds)
    {
        try
        {
            _engine.Page.WaitForFunctionAsync(
                    PlaywrightScript.AsPredicate(confirmPageLoadByJs),
                    null,
                    new PageWaitForFunctionOptions
                    {
                        Timeout = (float)maxSeconds * 1000,
                    })
                .GetAwaiter()
                .GetResult();
            return PageReadiness.Confirmed;
        }
        catch (Exception error) when (BrowserProbe.IsFailureToAnswer(error) && IsNavigationTeardown(error))
        {
            return PageReadiness.NavigatedAway;
        }
        catch (Exception error) when (BrowserProbe.IsFailureToAnswer(error))
        {
            Logger.Warn(LogCyvovelContext.WebPlayer, $"[PlaywrightEngine] confirmPageLoadByJs did not become true within {maxSeconds}s: {confirmPageLoadByJs}. {error.Message}");
            return PageReadiness.NotConfirmed;
        }
    }

    /// <summary>
    /// The ways Playwright reports that the frame whose condition it was evaluating has gone.
    /// </summary>
    private static bool IsNavigationTeardown(Exception exception)
    {
        // Case-insensitive substring tests on the message. Any one of the four phrasings counts as
        // the frame having gone, and a null message matches none of them.
        var message = exception.Message ?? string.Empty;
        return message.Contains("Execution context was destroyed", StringComparison.OrdinalIgnoreCase)
            || message.Contains("because of a navigation", StringComparison.OrdinalIgnoreCase)
            || message.Contains("frame was detached", StringComparison.OrdinalIgnoreCase)
            || message.Contains("Target closed", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Back onto <c>ActionPlayer.FindDOMAndElement</c>. The selectors carry their own
    /// frames, so the search is one pass.
    /// </summary>
    public Task<(LocatorsRunResult LocatorsRunResult, bool MultipleElementFound, bool UsedIframeWorkaround, Dictionary<string, Dictionary<string, ColumnMismatchInfo>>? TableMismatches)> FindDomAndElement(
        PlayableScriptWebInstruction webInstruction,
        IWebAutomationIntegrator webAutomationIntegrator,
        IElementFinder elementFinder,
        CancellationToken token)
        => FindDomAndElement(webInstruction, webAutomationIntegrator, elementFinder, token, null);

    /// <summary>
    /// The Playwright-native search, optionally limited to one selector.
    /// </summary>
    public async Task<(LocatorsRunResult LocatorsRunResult, bool MultipleElementFound, bool UsedIframeWorkaround, Dictionary<string, Dictionary<string, ColumnMismatchInfo>>? TableMismatches)> FindDomAndElement(
        PlayableScriptWebInstruction webInstruction,
        IWebAutomationIntegrator webAutomationIntegrator,
        IElementFinder elementFinder,
        CancellationToken token,
        Guid? specificSelectorId)
    {
        // Cleared first, so only a mismatch map produced during this find is returned with it.
        _lastTableMismatches = null;
        // The rule is looked up by the instruction's RuleId in the finder's rules. A null RuleId,
        // an unknown id, or a finder that is not a PlaywrightElementFinder all give a null rule.
        // The rule is applied and the list filtered before the selectors are resolved, so any
        // change those steps make to the instruction is what the selectors see.
        var rule = RuleFor(webInstruction, elementFinder);
        RecordedInstructionRules.Apply(webInstruction, rule);
        await RuleDrivenPreparation.FilterListAsync(webInstruction, rule, this, token);
        var selectors = ResolvedSelectors(webInstruction);

        // A rule that scrolls to a value has found the element while it scrolled.
        if (await RuleDrivenPreparation.ScrollToValueAsync(webInstruction, rule, this, token) is { } scrolledTo)
        {
            Logger.Info(LogCyvovelContext.WebPlayer, "[PlaywrightEngine] Returning the element the rule scrolled to, without walking the selectors.");
            // No recorded selector produced this element, so its single Found status is filed
            // under a fresh GUID. Multiple-found and iframe-workaround are both reported false.
            var result = new LocatorsRunResult { SeleniumElement = scrolledTo };
            result.LocatorRunStatuses[Guid.NewGuid()] = FindElementResultStatus.Found;
            return (result, false, false, _lastTableMismatches);
        }

        var recorded = webInstruction.EmbeddedDocumentsList;
        // The frame chain is built from the recorded embedded documents only to see whether any
        // frames are declared. With none, the search runs once from the top document.
        var declaresFrames = PlaywrightFrameChain.Build(recorded, ignoreAttributes: false).Count > 0;
        if (!declaresFrames)
        {
            // This branch goes straight to the selectors. The focus and click preparation runs
            // only on the frame path below, and no frame statuses are attached to this result.
            var top = await FindWithChainAsync(
                webInstruction, selectors, rule, Array.Empty<PlaywrightFrameChain.FrameStep>(),
                specificSelectorId, elementFinder, token);
            return (top.Result, top.MultipleFound, false, _lastTableMismatches);
        }

        var chain = PlaywrightFrameChain.Build(recorded, ignoreAttributes: false);
        // Each frame step is probed before any clicking, and these statuses decide the fallbacks.
        // A false entry means that recorded frame did not resolve.
        var earlyStatuses = await _engine.ProbeFrameChainAsync(chain, token);
        await PrepareThePageForTheFindAsync(webInstruction, chain, token);
        var (found, multiple) = await FindWithChainAsync(
            webInstruction, selectors, rule, chain, specificSelectorId, elementFinder, token);

        var usedWorkaround = false;
        // The fallbacks run only when no single element was chosen, which includes a result where
        // several elements matched.
        if (found.SeleniumElement is null)
        {
            // First fallback: rebuild the chain ignoring iframe attributes and search again. It
            // runs only if a step of the strict chain failed, so a strict chain that resolved but
            // found nothing gets no retry.
            if (earlyStatuses.Any(status => !status.Value))
            {
                Logger.Info(LogCyvovelContext.WebPlayer, "[PlaywrightEngine] Frame chain did not match; retrying with iframe attributes stripped.");
                var relaxed = PlaywrightFrameChain.Build(recorded, ignoreAttributes: true);
                var relaxedStatuses = await _engine.ProbeFrameChainAsync(relaxed, token);
                var (relaxedFound, relaxedMultiple) = await FindWithChainAsync(
                    webInstruction, selectors, rule, relaxed, specificSelectorId, elementFinder, token);
                if (relaxedFound.SeleniumElement is not null)
                {
                    // A find over the relaxed chain replaces the result and its frame statuses,
                    // and it is reported as the iframe workaround.
                    usedWorkaround = true;
                    found = relaxedFound;
                    multiple = relaxedMultiple;
                    earlyStatuses = relaxedStatuses;
                }
                else if (relaxedStatuses.Any(status => !status.Value))
                {
                    Logger.Info(LogCyvovelContext.WebPlayer, "[PlaywrightEngine] Recorded iframes not present; searching without them.");
                    await PrepareThePageForTheFindAsync(
                        webInstruction, Array.Empty<PlaywrightFrameChain.FrameStep>(), token);
                    var (topFound, topMultiple) = await FindWithChainAsync(
                        webInstruction, selectors, rule, Array.Empty<PlaywrightFrameChain.FrameStep>(),
                        specificSelectorId, elementFinder, token);
                    if (topFound.SeleniumElement is not null)
                    {
                        found = topFound;
                        multiple = topMultiple;
                    }
                }
            }
        }

        // The frame statuses travel on the result itself. usedWorkaround is true only when the
        // relaxed chain found the element.
        found.EmbeddedDocumentsListRunStatuses = earlyStatuses;
        return (found, multiple, usedWorkaround, _lastTableMismatches);
    }

    /// <summary>The recorded rule a selector answers to, or <c>null</c> for a rule of its own.</summary>
    private static RuleObject? RuleFor(PlayableScriptWebInstruction instruction, IElementFinder elementFinder)
        => instruction?.RuleId is not null
            && RulesOf(elementFinder).TryGetValue(instruction.RuleId, out var rule)
                ? rule
                : null;

    /// <summary>
    /// The selectors to run, each a resolved copy of the recorded one.
    /// </summary>
    private static List<SelectorToRun> ResolvedSelectors(PlayableScriptWebInstruction instruction)
    {
        // Each recorded selector is copied before RecordedSelectorText.Resolve runs, so resolution
        // works on the copy. The copy is paired with the recorded Id, which keys every status the
        // find reports. A null selector list gives an empty list, and the find then reports no
        // statuses.
        var resolved = new List<SelectorToRun>();
        foreach (var recorded in instruction.Selectors ?? new List<WebSelector>())
        {
            var value = new WebSelector(recorded);
            RecordedSelectorText.Resolve(value, instruction);
            resolved.Add(new SelectorToRun(recorded.Id, value));
        }

        return resolved;
    }

    /// <summary>
    /// Back onto <c>ActionPlayer.SearchElementByPartialXpath</c>. Each distinct base path
    /// is counted once.
    /// </summary>
    private async Task<(ILocator Matches, int Count, string Xpath)?> FindByPartialXpathAsync(
        WebSelector selector,
        PlayableScriptWebInstruction webInstruction,
        IReadOnlyList<PlaywrightFrameChain.FrameStep> frameChain,
        HashSet<string> alreadyChecked)
    {
        // Only XPath selectors that hold a full path are retried, and only when the instruction
        // recorded an element XPath. Every other case returns null without touching the page.
        if (selector.MustBeRunWith != MustBeRunWith.XPath || !selector.IsFullXpath())
        {
            return null;
        }

        if (string.IsNullOrEmpty(webInstruction.DomElementXpath))
        {
            return null;
        }

        Logger.Debug(LogCyvovelContext.WebPlayer, "[PlaywrightEngine] ---Try to find element by partial Xpath");
        // Each pass of the loop asks the remover for the path with its leading step dropped. The
        // loop ends when the remover reports that nothing more can be removed, and null is then
        // returned.
        var remover = new XpathFirstTagRemover(selector.Value);

        while (remover.IsXpathFirstTagCanBeRemoved())
        {
            var partialXpath = remover.GetXpathWithRemovedFirstTag();
            // The base path is the partial path without its last bracketed index, so
            // /div[2]/span[3] gives /div[2]/span. A path with no bracket is its own base.
            var lastBracketIndex = partialXpath.LastIndexOf('[');
            var pathToCheck = lastBracketIndex >= 0 ? partialXpath[..lastBracketIndex] : partialXpath;

            // alreadyChecked is shared by every selector of one FindWithChainAsync call. A base
            // path found absent for one selector is therefore not queried again for the next.
            if (alreadyChecked.Contains(pathToCheck))
            {
                Logger.Info(LogCyvovelContext.WebPlayer, $"[PlaywrightEngine] Skipping already checked partial path: {pathToCheck}");
                continue;
            }

            // With no index to strip, there is a single query, and a miss adds the path to the
            // skip list.
            if (pathToCheck == partialXpath)
            {
                var (matches, count) = await CountXpathAsync(partialXpath, frameChain);
                if (count > 0)
                {
                    return (matches, count, partialXpath);
                }

                alreadyChecked.Add(pathToCheck);
                Logger.Info(LogCyvovelContext.WebPlayer, $"[PlaywrightEngine] Path not found, added to skip list: {pathToCheck}");
                continue;
            }

            // The base path is counted first, and the indexed path is counted only if the base
            // exists. When the base exists but the indexed path does not, nothing is added to the
            // skip list and the loop moves on.
            var (_, pathCount) = await CountXpathAsync(pathToCheck, frameChain);
            if (pathCount > 0)
            {
                var (partialMatches, partialCount) = await CountXpathAsync(partialXpath, frameChain);
                if (partialCount > 0)
                {
                    return (partialMatches, partialCount, partialXpath);
                }
            }
            else
            {
                alreadyChecked.Add(pathToCheck);
                Logger.Info(LogCyvovelContext.WebPlayer, $"[PlaywrightEngine] Base path not found, added to skip list: {pathToCheck}");
            }
        }

        return null;
    }

    private async Task<(ILocator Matches, int Count)> CountXpathAsync(
        string xpath, IReadOnlyList<PlaywrightFrameChain.FrameStep> frameChain)
    {
        // The locator is built before counting so it can be returned either way. A failure to
        // answer counts as zero matches, which the callers treat as not found.
        var matches = _engine.LocatorIn(frameChain, "xpath=" + xpath);
        try
        {
            return (matches, await matches.CountAsync());
        }
        catch (Exception error) when (BrowserProbe.IsFailureToAnswer(error))
        {
            Logger.Debug(LogCyvovelContext.WebPlayer, $"[PlaywrightEngine] Partial xpath '{xpath}' could not be evaluated: {error.Message}");
            return (matches, 0);
        }
    }

    /// <summary>
    /// Focuses and clicks what the recorded step asks for before the search.
    /// </summary>
    private async Task PrepareThePageForTheFindAsync(
        PlayableScriptWebInstruction webInstruction,
        IReadOnlyList<PlaywrightFrameChain.FrameStep> frameChain,
        CancellationToken token)
    {
        // Focus preparation runs before click preparation. Both use the same frame chain as the
        // search that follows.
        await FocusBeforeFindAsync(webInstruction, frameChain, token);
        await ClickBeforeFindAsync(webInstruction, frameChain, token);
    }

    /// <summary>
    /// Waits briefly for one of the instruction's own selectors to appear after a
    /// click that was supposed to create it.
    /// </summary>
    private async Task WaitForARecordedSelectorAsync(
        IReadOnlyList<SelectorToRun> selectors,
        IReadOnlyList<PlaywrightFrameChain.FrameStep> frameChain,
        CancellationToken token)
    {
        // Polls until a recorded selector matches or the time budget runs out; running out is only
        // logged. Task.Delay honours the token, so a cancellation ends the wait by throwing
        // OperationCanceledException.
        var waited = 0;
        while (waited < PreparedControlTimeoutMs)
        {
            if (await AnyRecordedSelectorMatchesAsync(selectors, frameChain))
            {
                return;
            }

            await Task.Delay(PreparedControlPollMs, token);
            waited += PreparedControlPollMs;
        }

        Logger.Info(LogCyvovelContext.WebPlayer, $"[PlaywrightEngine] Nothing the step records appeared within {PreparedControlTimeoutMs}ms of opening " +
            "the control; searching anyway.");
    }

    /// <summary>True if any enabled recorded CSS selector currently matches something on the page.</summary>
    private async Task<bool> AnyRecordedSelectorMatchesAsync(
            IReadOnlyList<SelectorToRun> selectors,
            IReadOnlyList<PlaywrightFrameChain.FrameStep> frameChain)
    {
        // Only selectors that translate to a plain locator are checked. Disabled ones (IsEnabled
        // false; null counts as enabled), ones that fail to translate, and coordinate or
        // JavaScript selectors are skipped. A count that fails to answer is ignored and the next
        // selector is tried. False means none matched.
        foreach (var (_, selector) in selectors)
        {
            if (selector.IsEnabled == false)
            {
                continue;
            }

            PlaywrightSelectorTranslation translation;
            try
            {
                translation = PlaywrightSelectorTranslator.Translate(selector);
            }
            catch (ArgumentException)
            {
                continue;
            }

            if (translation.Kind != PlaywrightSelectorKind.Locator)
            {
                continue;
            }

            try
            {
                if (await _engine.ResolveLocator(selector, frameChain).CountAsync() > 0)
                {
                    return true;
                }
            }
            catch (Exception error) when (BrowserProbe.IsFailureToAnswer(error))
            {
            }
        }

        return false;
    }

    /// <summary>
    /// Runs the selectors in their recorded order from one frame context until one of
    /// them decides the find.
    /// </summary>
    private async Task<(LocatorsRunResult Result, bool MultipleFound)> FindWithChainAsync(
        PlayableScriptWebInstruction webInstruction,
        IReadOnlyList<SelectorToRun> selectors,
        RuleObject? rule,
        IReadOnlyList<PlaywrightFrameChain.FrameStep> frameChain,
        Guid? specificSelectorId,
        IElementFinder elementFinder,
        CancellationToken token)
    {
        // Selectors run in list order, and the first decisive outcome stops the loop. Statuses,
        // text-condition statuses and messages are recorded per selector id. ActualXpath, though,
        // is overwritten by each run, so it ends up describing the last selector tried.
        var result = new LocatorsRunResult();
        // One skip list serves the whole pass, shared across selectors by the partial-XPath retry.
        var partiallyCheckedPaths = new HashSet<string>();

        foreach (var (id, selector) in selectors)
        {
            if (specificSelectorId.HasValue && id != specificSelectorId.Value)
            {
                continue; // Targeted retry: only this selector.
            }

            // A cancellation seen between selectors is filed under the selector about to run, and
            // no later selector is tried.
            if (token.IsCancellationRequested)
            {
                Logger.Info(LogCyvovelContext.WebPlayer, $"[PlaywrightEngine] Timeout occurred before trying selector: {id}");
                result.LocatorRunStatuses[id] = FindElementResultStatus.TimeoutOccured;
                break;
            }

            var found = await FindByOneSelectorAsync(
                webInstruction, selector, rule, frameChain, elementFinder, partiallyCheckedPaths, token);

            Logger.Info(LogCyvovelContext.WebPlayer, $"[PlaywrightEngine] result for selector: {found.Status} id: {id} type: {selector.Type}");
            result.LocatorRunStatuses[id] = found.Status;
            result.TextConditionStatuses[id] = found.TextConditionStatus;
            result.ActualXpath = found.ActualXpath;
            if (!string.IsNullOrEmpty(found.CoordinateFinderErrorMessage))
            {
                result.LocatorMessages[id] = found.CoordinateFinderErrorMessage;
            }

            // A timeout reported by the selector itself also ends the pass.
            if (found.Status == FindElementResultStatus.TimeoutOccured)
            {
                break;
            }

            // Found always ends the search. A found-but-not-displayed element ends it only for
            // ConvertedFromPlayer2 instructions; for others that status is recorded and the next
            // selector is tried.
            if (found.Status == FindElementResultStatus.Found
                || (found.Status == FindElementResultStatus.FoundButElementIsNotDisplayed && webInstruction.ConvertedFromPlayer2))
            {
                result.SeleniumElement = found.SeleniumElement;
                break;
            }

            // Several matches end the search only when the rule carries table data. Otherwise the
            // next selector gets a chance to single out the element.
            if (found.Status == FindElementResultStatus.MultipleElement && rule?.TableData != null)
            {
                break;
            }

            // Any table outcome ends the search, whichever selector produced it.
            if (IsTableOutcome(found.Status))
            {
                break;
            }

        }

        // multipleFound is true only when no selector reported Found and at least one reported
        // MultipleElement. For example, statuses {NotFound, MultipleElement} give true, while
        // {MultipleElement, Found} give false.
        var allFound = result.LocatorRunStatuses.Values;
        var multipleFound = !allFound.Contains(FindElementResultStatus.Found)
            && allFound.Contains(FindElementResultStatus.MultipleElement);
        return (result, multipleFound);
    }

    /// <summary>
    /// The table outcomes that finish a find regardless of which selector produced them.
    /// </summary>
    private static bool IsTableOutcome(FindElementResultStatus status)
        => status is FindElementResultStatus.OneRowBetweenMultipleElementWasFound
            or FindElementResultStatus.OneCellInOneRowWasFound
            or FindElementResultStatus.NoRowOrMultipleWasFound
            or FindElementResultStatus.NoElementWasFoundWithAttributes
            or FindElementResultStatus.NoCellInSpecifiedRowWasFound
            or FindElementResultStatus.NoValidRowWasFound
            or FindElementResultStatus.NoValidCandidates;

    /// <summary>
    /// Runs one recorded selector and, by the instruction's own rules, the passes that
    /// follow it: the partial-xpath retry, the coordinates path, the tooltip, text,
    /// readonly and display filters.
    /// </summary>
    private async Task<LocatorRunResult> FindByOneSelectorAsync(
        PlayableScriptWebInstruction webInstruction,
        WebSelector selector,
        RuleObject? rule,
        IReadOnlyList<PlaywrightFrameChain.FrameStep> frameChain,
        IElementFinder elementFinder,
        HashSet<string> alreadyChecked,
        CancellationToken token)
    {
        // A disabled selector (IsEnabled false) reports NotRan; a null IsEnabled runs.
        if (selector.IsEnabled == false)
        {
            return new LocatorRunResult { Status = FindElementResultStatus.NotRan };
        }

        // A pending cancellation becomes a TimeoutOccured status only for instructions whose
        // script-builder version compares as the fixed version or newer. For older ones the search
        // carries on.
        if (token.IsCancellationRequested && ReportsTimeoutAsAStatus(webInstruction))
        {
            Logger.Info(LogCyvovelContext.WebPlayer, $"[PlaywrightEngine] Timeout occurred when trying to find element with selector: {selector.Value}");
            return new LocatorRunResult { Status = FindElementResultStatus.TimeoutOccured };
        }

        PlaywrightSelectorTranslation translation;
        try
        {
            // A selector that cannot be translated becomes an Error result carrying the
            // translator's message, not an exception.
            translation = PlaywrightSelectorTranslator.Translate(selector);
        }
        catch (ArgumentException error)
        {
            return new LocatorRunResult
            {
                Status = FindElementResultStatus.Error,
                CoordinateFinderErrorMessage = error.Message,
            };
        }

        // Coordinate selectors skip the locator path entirely and are resolved by
        // FindByRecordedLocationAsync. Warning instructions do not run them at all.
        if (translation.Kind == PlaywrightSelectorKind.Coordinates)
        {
            if (webInstruction.IsWarning == true)
            {
                Logger.Info(LogCyvovelContext.WebPlayer, "[PlaywrightEngine] Skipping LOCATION selector for warning instruction");
                return new LocatorRunResult { Status = FindElementResultStatus.NotRan };
            }

            return await FindByRecordedLocationAsync(webInstruction, selector, token);
        }

        var matchedSelector = selector.Value;
        ILocator locator;
        int matchCount;
        // JavaScript selectors get their locator and count from FindByJavaScriptAsync, and they
        // never reach the partial-XPath retry below.
        if (translation.Kind == PlaywrightSelectorKind.JavaScript)
        {
            (locator, matchCount) = await FindByJavaScriptAsync(selector, frameChain);
        }
        else
        {
            locator = _engine.ResolveLocator(selector, frameChain);
            try
            {
                // A timeout while counting is treated as zero matches, so the partial-XPath retry
                // still runs. Any other Playwright error ends this selector as Error, carrying the
                // selector text and the message.
                matchCount = await locator.CountAsync();
            }
            catch (System.TimeoutException error)
            {
                Logger.Info(LogCyvovelContext.WebPlayer, $"[PlaywrightEngine] Counting {translation.Value} timed out; treating it as no match. {error.Message}");
                matchCount = 0;
            }
            catch (PlaywrightException error)
            {
                return new LocatorRunResult
                {
                    Status = FindElementResultStatus.Error,
                    ActualXpath = matchedSelector,
                    CoordinateFinderErrorMessage = error.Message,
                };
            }

            if (matchCount == 0)
            {
                Logger.Info(LogCyvovelContext.WebPlayer, $"[PlaywrightEngine] No match for {selector.MustBeRunWith}: {translation.Value} " +
                    $"(frames={frameChain.Count}, url={_engine.Page.Url})");
                // The partial retry runs only after the full selector matched nothing. A hit
                // replaces the locator, the count, and the selector text reported as ActualXpath.
                var partial = await FindByPartialXpathAsync(selector, webInstruction, frameChain, alreadyChecked);
                if (partial is { } found)
                {
                    (locator, matchCount, matchedSelector) = found;
                    Logger.Info(LogCyvovelContext.WebPlayer, $"[PlaywrightEngine] Found {matchCount} element(s) by partial xpath: {matchedSelector}");
                }
            }
        }

        // One page call reads the facts of all matches, and index i in both matched and candidates
        // is locator.Nth(i). If the read fails, matched is empty and the selector reports nothing,
        // even though the count was positive.
        var matched = matchCount == 0
            ? new List<MatchFacts>()
            : await ProbeMatchesAsync(locator, matchCount);
        // Candidates are indices, not elements, so each filter below narrows a list of integers
        // that still points into matched and the locator.
        var candidates = Enumerable.Range(0, matched.Count).ToList();

        var textConditionStatus = TextConditionStatus.NotApplied;
        // Without a text condition, the status stays NotApplied. With one,
        // FoundElementRules.MatchesTextCondition judges each candidate from its innerText,
        // textContent and value against the recorded editable value, and is told whether that
        // value is a pattern. The status becomes Matched when any candidate survives and
        // NotMatched when none does.
        if (!string.IsNullOrEmpty(selector.TextCondition))
        {
            var recordedText = RecordedSelectorText.EditableValueOf(webInstruction);
            var recordedTextIsPattern = FoundElementRules.IsPatternValue(webInstruction, recordedText);
            candidates = candidates
                .Where(i => FoundElementRules.MatchesTextCondition(
                    selector.TextCondition,
                    recordedText,
                    matched[i].Text,
                    matched[i].TextContent,
                    matched[i].Value,
                    recordedTextIsPattern))
                .ToList();
            textConditionStatus = candidates.Count > 0 ? TextConditionStatus.Matched : TextConditionStatus.NotMatched;
            Logger.Info(LogCyvovelContext.WebPlayer, $"[PlaywrightEngine] {candidates.Count} element(s) after the text condition");
        }

        if (candidates.Count == 0)
        {
            // When nothing is left, a ConvertedFromPlayer2 instruction whose selector validates
            // text gets one more try through SimilarHierarchyRescue. Otherwise, or if that also
            // finds nothing, BuildRunResultAsync reports NotFound.
            if (webInstruction.ConvertedFromPlayer2 && selector.MustValidateText())
            {
                if (SimilarHierarchyRescue.Find(selector, this) is { } similar)
                {
                    Logger.Info(LogCyvovelContext.WebPlayer, "[PlaywrightEngine] ConvertedFromPlayer2: found element with same text and similar hierarchy (one index differs)");
                    return new LocatorRunResult
                    {
                        SeleniumElement = similar,
                        Status = FindElementResultStatus.Found,
                        ActualXpath = matchedSelector,
                        TextConditionStatus = TextConditionStatus.Matched,
                    };
                }
            }

            return await BuildRunResultAsync(
                webInstruction, locator, candidates, textConditionStatus, matchedSelector);
        }

        // When the table finder applies to this instruction and its rules, the table-cell
        // resolution decides the result, and none of the filters below run.
        if (PlaywrightTableFinder.AppliesTo(webInstruction, RulesOf(elementFinder)))
        {
            return await ResolveTableCellAsync(
                webInstruction, selector, locator, candidates, frameChain, elementFinder,
                matchedSelector, textConditionStatus, token);
        }

        // Tooltip candidates are taken from all candidates before any filter, so a lone tooltip
        // can still be swapped for its parent when the filters leave nothing.
        var tooltipCandidates = candidates.Where(i => IsTooltip(matched[i])).ToList();

        // The three filters are not chained. afterText and afterReadonly are both drawn from the
        // full candidate list, and afterDisplay from afterReadonly. afterText feeds only the
        // single-candidate text check further down, so the returned elements come from
        // afterDisplay.
        var afterText = candidates.Where(i => PassesTextFilter(webInstruction, selector, rule, matched[i])).ToList();
        var afterReadonly = candidates.Where(i => FoundElementRules.PassesReadonlyFilter(
            matched[i].TagName, matched[i].ReadonlyAttribute, webInstruction, rule)).ToList();
        var afterDisplay = afterReadonly
            .Where(i => FoundElementRules.PassesDisplayFilter(
                IsDisplayed(matched[i]),
                afterReadonly.Count == 1,
                webInstruction,
                rule)).ToList();

        Logger.Info(LogCyvovelContext.WebPlayer, $"[PlaywrightEngine] {candidates.Count} matched, {afterText.Count} after text, " +
            $"{afterReadonly.Count} after readonly, {afterDisplay.Count} after display");

        // Runs only when the filters leave nothing and exactly one candidate is a tooltip. The
        // tooltip's parent is returned if that parent is displayed; otherwise the checks below
        // continue.
        if (afterDisplay.Count == 0 && tooltipCandidates.Count == 1)
        {
            // A tooltip matched on its own returns its displayed parent instead.
            var parent = await DisplayedParentOfAsync(locator.Nth(tooltipCandidates[0]));
            if (parent is not null)
            {
                Logger.Info(LogCyvovelContext.WebPlayer, "[PlaywrightEngine] Trying with the tooltip's parent");
                return await FoundAsync(
                    webInstruction, parent, textConditionStatus, matchedSelector);
            }
        }

        // When several elements survive and the instruction asks for it, the first survivor in
        // document order is returned alone, as Found.
        if (afterDisplay.Count > 1 && webInstruction.InCaseOfMultipleChooseFirstDisplayedOrFirst)
        {
            Logger.Info(LogCyvovelContext.WebPlayer, "[PlaywrightEngine] Returning the first displayed element, as the rule asks");
            return await BuildRunResultAsync(
                webInstruction, locator, new[] { afterDisplay[0] }, textConditionStatus, matchedSelector);
        }

        // A single candidate that fails the text filter is still returned, but with TextNotMatch
        // as its status, so the caller gets the element and the reason together.
        if (candidates.Count == 1 && afterText.Count == 0)
        {
            Logger.Info(LogCyvovelContext.WebPlayer, "[PlaywrightEngine] One element, with unexpected text");
            return await BuildRunResultAsync(
                webInstruction, locator, candidates, textConditionStatus, matchedSelector,
                status: FindElementResultStatus.TextNotMatch);
        }
        // For a single candidate that is not displayed, the element is first scrolled into view;
        // if that fails, an ancestor container may be scrolled. CAPTURE_ELEMENT_INTO_PARAM and
        // VALIDATE_ELEMENT skip the ancestor scroll and keep the element as if it were displayed.
        // VALIDATE_ELEMENT_ATTRIBUTE also skips the ancestor scroll, yet it ends as
        // FoundButElementIsNotDisplayed.
        if (candidates.Count == 1 && afterDisplay.Count == 0)
        {
            var only = locator.Nth(candidates[0]);
            if (await ScrollIntoViewAsync(only))
            {
                Logger.Info(LogCyvovelContext.WebPlayer, "[PlaywrightEngine] Element is now displayed after scrolling");
                afterDisplay = candidates;
            }
            else
            {
                var mayScrollAncestor = webInstruction.CommandType != "CAPTURE_ELEMENT_INTO_PARAM"
                    && webInstruction.CommandType != "VALIDATE_ELEMENT"
                    && webInstruction.CommandType != "VALIDATE_ELEMENT_ATTRIBUTE";
                if (mayScrollAncestor
                    && await TryScrollAncestorContainerAsync(only, webInstruction, frameChain, token)
                    && await IsDisplayedAsync(only))
                {
                    Logger.Info(LogCyvovelContext.WebPlayer, "[PlaywrightEngine] Element is now displayed after ancestor container scroll");
                    afterDisplay = candidates;
                }
                else if (webInstruction.CommandType != "CAPTURE_ELEMENT_INTO_PARAM"
                    && webInstruction.CommandType != "VALIDATE_ELEMENT")
                {
                    Logger.Info(LogCyvovelContext.WebPlayer, "[PlaywrightEngine] One element, with an indication that it is not displayed");
                    return await BuildRunResultAsync(
                        webInstruction, locator, candidates, textConditionStatus, matchedSelector,
                        status: FindElementResultStatus.FoundButElementIsNotDisplayed);
                }
                else
                {
                    afterDisplay = candidates;
                }
            }
        }

        // The final wrap: no survivors give NotFound, one gives Found through FoundAsync, and
        // several give MultipleElement.
        return await BuildRunResultAsync(
            webInstruction, locator, afterDisplay, textConditionStatus, matchedSelector);
    }

    /// <summary>
    /// True when the instruction's script-builder version compares as newer than or equal to the
    /// fixed version. Every other comparison result is false.
    /// </summary>
    private static bool ReportsTimeoutAsAStatus(PlayableScriptWebInstruction instruction)
        => TelraVan.Utils.CustomVersionComparer.Compare(
                   instruction.scriptBuilderVersion,
                   "25.12.11")
               is TelraVan.Utils.VersionComparisonResult.Newer
               or TelraVan.Utils.VersionComparisonResult.Match;

    /// <summary>
    /// Display is judged by FoundElementRules from the rendered flag and the box size read in the
    /// page.
    /// </summary>
    private static bool IsDisplayed(MatchFacts facts)
        => FoundElementRules.IsDisplayed(facts.Rendered, facts.Width, facts.Height);

    /// <summary>
    /// A tooltip has the role tooltip, or a class attribute containing the substring tooltip,
    /// compared case-sensitively. For example, class "ui-tooltip-box" counts, but "ToolTip" does
    /// not.
    /// </summary>
    private static bool IsTooltip(MatchFacts facts)
        => facts.Role == "tooltip" || (facts.ClassName is not null && facts.ClassName.Contains("tooltip"));

    /// <summary>
    /// Location check (unless the rule turns it off), then the recorded-text check where
    /// the selector requires it.
    /// </summary>
    private static bool PassesTextFilter(
        PlayableScriptWebInstruction webInstruction,
        WebSelector selector,
        RuleObject? rule,
        MatchFacts facts)
    {
        // The location check runs unless a rule exists and turns it off; a null rule always
        // checks. Failing it rejects the element before any text is compared. When
        // FoundElementRules says the selector need not validate text, the element passes.
        var validatesByLocation = rule is null || rule.ShouldUseValidateByLocation;
        if (validatesByLocation && !FoundElementRules.IsLocationValid(facts.X, facts.Y, facts.Rendered, webInstruction))
        {
            return false;
        }

        if (!FoundElementRules.MustValidateText(selector, webInstruction))
        {
            return true;
        }

        return FoundElementRules.TextMatchesRecorded(
            webInstruction, facts.Text, facts.TextContent, facts.Value);
    }

    /// <summary>
    /// Wraps the chosen indices by their count: none gives a result with no element, one goes
    /// through FoundAsync, and several give one wrapper per index. An explicit status replaces the
    /// default in every case, so FoundButElementIsNotDisplayed with one index still carries the
    /// element.
    /// </summary>
    private async Task<LocatorRunResult> BuildRunResultAsync(
        PlayableScriptWebInstruction webInstruction,
        ILocator matches,
        IReadOnlyList<int> chosen,
        TextConditionStatus textConditionStatus,
        string actualXpath,
        FindElementResultStatus? status = null)
    {
        if (chosen.Count == 0)
        {
            return new LocatorRunResult
            {
                Status = status ?? FindElementResultStatus.NotFound,
                TextConditionStatus = textConditionStatus,
                ActualXpath = actualXpath,
            };
        }

        if (chosen.Count > 1)
        {
            return new LocatorRunResult
            {
                SeleniumElements = chosen.Select(i => (IElementWrapper)new PlaywrightElementWrapper(matches.Nth(i), actualXpath)).ToList(),
                Status = status ?? FindElementResultStatus.MultipleElement,
                ActualXpath = actualXpath,
                TextConditionStatus = textConditionStatus,
            };
        }

        return await FoundAsync(webInstruction, matches.Nth(chosen[0]), textConditionStatus, actualXpath, status);
    }

    /// <summary>
    /// Every single-element result is built here, so the option-to-select promotion applies to all
    /// of them.
    /// </summary>
    private async Task<LocatorRunResult> FoundAsync(
        PlayableScriptWebInstruction webInstruction,
        ILocator element,
        TextConditionStatus textConditionStatus,
        string actualXpath,
        FindElementResultStatus? status = null)
        => new()
        {
            SeleniumElement = new PlaywrightElementWrapper(
                await PromoteAnOptionToItsSelectAsync(webInstruction, element), actualXpath),
            Status = status ?? FindElementResultStatus.Found,
            ActualXpath = actualXpath,
            TextConditionStatus = textConditionStatus,
        };

    /// <summary>
    /// When the recorded XPath contains the text option and the step is not a dropdown selection,
    /// the nearest ancestor select is returned instead of the element. The test is a plain
    /// substring match. With no ancestor select, or when the lookup fails to answer, a warning is
    /// logged and the element itself is returned.
    /// </summary>
    private static async Task<ILocator> PromoteAnOptionToItsSelectAsync(
        PlayableScriptWebInstruction webInstruction,
        ILocator element)
    {
        if (string.IsNullOrEmpty(webInstruction.DomElementXpath)
            || !webInstruction.DomElementXpath.Contains("option")
            || webInstruction.SubType == PlayableScriptInstructionSubType.SELECT_FROM_DROPDOWN)
        {
            return element;
        }

        try
        {
            var owningSelect = element.Locator("xpath=./ancestor::select[1]");
            if (await owningSelect.CountAsync() > 0)
            {
                Logger.Info(LogCyvovelContext.WebPlayer, "[PlaywrightEngine] Found select element");
                return owningSelect.First;
            }
        }
        catch (Exception error) when (BrowserProbe.IsFailureToAnswer(error))
        {
        }

        Logger.Warn(LogCyvovelContext.WebPlayer, "[PlaywrightEngine] select element not found");
        return element;
    }

    /// <summary>
    /// The element's parent, when it is displayed.
    /// </summary>
    private async Task<ILocator?> DisplayedParentOfAsync(ILocator element)
    {
        try
        {
            // The parent is addressed by XPath from the element and read with the same facts
            // script. A null result means there is no displayed parent, and this includes the case
            // where the read fails.
            var parent = element.Locator("xpath=./..");
            var matches = await ProbeMatchesAsync(parent, 1);
            return matches.Count == 1 && IsDisplayed(matches[0]) ? parent.First : null;
        }
        catch (Exception error) when (BrowserProbe.IsFailureToAnswer(error))
        {
            return null;
        }
    }

    /// <summary>
    /// Scrolls the element into view and reports whether it is then displayed.
    /// </summary>
    private async Task<bool> ScrollIntoViewAsync(ILocator element)
    {
        try
        {
            // Playwright scrolls only when needed, within the action timeout. The facts are read
            // again afterwards, and the element counts as displayed only if that fresh read says
            // so.
            await element.ScrollIntoViewIfNeededAsync(
                new LocatorScrollIntoViewIfNeededOptions { Timeout = ActionTimeoutMs });
            var matches = await ProbeMatchesAsync(element, 1);
            return matches.Count == 1 && IsDisplayed(matches[0]);
        }
        catch (Exception error) when (BrowserProbe.IsFailureToAnswer(error))
        {
            return false;
        }
    }

    private async Task<bool> IsDisplayedAsync(ILocator element)
    {
        // No catch is needed here, because ProbeMatchesAsync already turns a failed read into an
        // empty list, which reads as not displayed.
        var matches = await ProbeMatchesAsync(element, 1);
        return matches.Count == 1 && IsDisplayed(matches[0]);
    }

    /// <summary>
    /// Walks up to the scrollable ancestor of a hidden element and scrolls it until the
    /// instruction's target word is visible.
    /// </summary>
    private async Task<bool> TryScrollAncestorContainerAsync(
        ILocator element, PlayableScriptWebInstruction instruction, IReadOnlyList<PlaywrightFrameChain.FrameStep> frameChain, CancellationToken token)
    {
        // The scoped frame chain is swapped for the element's chain during the scroll. Any read
        // through this integrator's scope, such as MatchesOfAsync or FindElementsByXPath, then
        // resolves in the element's frame. The finally block puts the previous chain back, even
        // when scrolling throws.
        var previousFrameChain = _scopedFrameChain;
        _scopedFrameChain = frameChain;
        try
        {
            // The scroll gets its own 30-second cap, linked to the caller's token. Either one
            // firing raises OperationCanceledException, which the catch below rethrows, so the cap
            // running out reaches the caller as a cancellation.
            using var scrollCts = new CancellationTokenSource(NavigationSettleMs);
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(scrollCts.Token, token);
            token = linkedCts.Token;
            Logger.Info(LogCyvovelContext.WebPlayer, "[PlaywrightEngine] [AncestorScroll] Element not displayed — looking for scrollable ancestor");
            IndicationQueue?.Enqueue(new InstructionIndication(instruction.Uid, "SCROLL.DETECTING"));

            // An in-page search for the scroll container. It walks up from the parent element,
            // stopping below body. It takes the first ancestor that holds, or whose parent holds,
            // something matching a custom scrollbar-handle selector, or that overflows natively:
            // overflow auto, scroll or overlay, with content larger than the box. It returns null
            // when none is found. Otherwise it returns JSON with indexed absolute XPaths of the
            // container, the handle and the handle's parent, the container's opening tag cut to
            // 300 characters, and a direction.
            var scrollInfoJson = await element.EvaluateAsync<string>(
                "(el) => {\r\n" +
                "            function gx(n) {\r\n" +
                "                if (!n || n === document.documentElement) return '/html[1]';\r\n" +
                "                var p = [];\r\n" +
                "                while (n && n.nodeType === 1) {\r\n" +
                "                    var i = 1, s = n.previousSibling;\r\n" +
                "                    while (s) { if (s.nodeType === 1 && s.tagName === n.tagName) i++; s = s.previousSibling; }\r\n" +
                "                    p.unshift(n.tagName.toLowerCase() + '[' + i + ']');\r\n" +
                "                    n = n.parentNode;\r\n" +
                "                }\r\n" +
                "                return '/' + p.join('/');\r\n" +
                "            }\r\n" +
                "            var handleSel = '[role=\"scrollbar\"],[id*=\"scroll\"][id*=\"hdl\"],[id*=\"scroll\"][id*=\"thumb\"],[id*=\"scroll\"][id*=\"handle\"],[class*=\"scrollbar\"][class*=\"handle\"],[class*=\"scrollbar\"][class*=\"thumb\"],[class*=\"scroll-thumb\"],[class*=\"scroll-handle\"]';\r\n" +
                "\r\n" +
                "            var scrollContainer = null;\r\n" +
                "            var customHandle = null;\r\n" +
                "            var anc = el.parentElement;\r\n" +
                "            while (anc && anc !== document.documentElement && anc !== document.body) {\r\n" +
                "                var h = anc.querySelector(handleSel);\r\n" +
                "                if (h) { scrollContainer = anc; customHandle = h; break; }\r\n" +
                "                if (anc.parentElement && anc.parentElement !== document.body) {\r\n" +
                "                    h = anc.parentElement.querySelector(handleSel);\r\n" +
                "                    if (h) { scrollContainer = anc.parentElement; customHandle = h; break; }\r\n" +
                "                }\r\n" +
                "                var cs = window.getComputedStyle(anc);\r\n" +
                "                var ovY = cs.overflowY; var ovX = cs.overflowX;\r\n" +
                "                if (((ovY === 'auto' || ovY === 'scroll' || ovY === 'overlay') && anc.scrollHeight > anc.clientHeight)\r\n" +
                "                    || ((ovX === 'auto' || ovX === 'scroll' || ovX === 'overlay') && anc.scrollWidth > anc.clientWidth)) {\r\n" +
                "                    scrollContainer = anc; break;\r\n" +
                "                }\r\n" +
                "                anc = anc.parentElement;\r\n" +
                "            }\r\n" +
                "            if (!scrollContainer) return null;\r\n" +
                "\r\n" +
                "            var direction = 'down';\r\n" +
                "            var eRect = el.getBoundingClientRect();\r\n" +
                "            if (eRect.width === 0 && eRect.height === 0) {\r\n" +
                "                var siblings = el.closest('tbody,ul,ol,div')?.children;\r\n" +
                "                if (siblings) {\r\n" +
                "                    var foundEl = false, foundVisible = false;\r\n" +
                "                    for (var si = 0; si < siblings.length; si++) {\r\n" +
                "                        var sib = siblings[si];\r\n" +
                "                        if (sib === el || sib.contains(el)) { foundEl = true; }\r\n" +
                "                        var sr = sib.getBoundingClientRect();\r\n" +
                "                        if (!foundVisible && sr.height > 0 && sr.width > 0) { foundVisible = true; }\r\n" +
                "                        if (foundEl && foundVisible) break;\r\n" +
                "                    }\r\n" +
                "                    direction = (foundEl && !foundVisible) ? 'up' : 'down';\r\n" +
                "                }\r\n" +
                "            } else {\r\n" +
                "                var cRect = scrollContainer.getBoundingClientRect();\r\n" +
                "                if (eRect.top < cRect.top) direction = 'up';\r\n" +
                "            }\r\n" +
                "\r\n" +
                "            var containerTag = scrollContainer.cloneNode(false).outerHTML;\r\n" +
                "            return JSON.stringify({\r\n" +
                "                containerXpath: gx(scrollContainer),\r\n" +
                "                containerTag: containerTag.length > 300 ? containerTag.substring(0, 300) : containerTag,\r\n" +
                "                handleXpath: customHandle ? gx(customHandle) : null,\r\n" +
                "                trackXpath: customHandle && customHandle.parentElement ? gx(customHandle.parentElement) : null,\r\n" +
                "                direction: direction\r\n" +
                "            });}");

            // A null from the script arrives as a null string, meaning no scrollable ancestor was
            // found, and false is returned.
            if (string.IsNullOrEmpty(scrollInfoJson))
            {
                Logger.Info(LogCyvovelContext.WebPlayer, "[PlaywrightEngine] [AncestorScroll] No scrollable ancestor found");
                return false;
            }

            var scrollInfo = JsonSerializer.Deserialize<JsonElement>(scrollInfoJson);
            var containerXpath = scrollInfo.GetProperty("containerXpath").GetString();
            var containerTag = scrollInfo.GetProperty("containerTag").GetString();
            var handleXpath = scrollInfo.TryGetProperty("handleXpath", out var h) && h.ValueKind != JsonValueKind.Null ? h.GetString() : null;
            var trackXpath = scrollInfo.TryGetProperty("trackXpath", out var t) && t.ValueKind != JsonValueKind.Null ? t.GetString() : null;
            // The direction is picked in the page. For an element with a zero-size box, the script
            // looks at the children of the nearest tbody, ul, ol or div, and chooses up only when
            // the element is among them and none of them has a non-zero box; otherwise it chooses
            // down. For an element with a size, the direction is up when its top lies above the
            // container's top. A missing direction defaults to down.
            var direction = scrollInfo.TryGetProperty("direction", out var d) ? d.GetString() ?? "down" : "down";

            if (string.IsNullOrEmpty(containerXpath))
            {
                Logger.Info(LogCyvovelContext.WebPlayer, "[PlaywrightEngine] [AncestorScroll] Container XPath is empty");
                return false;
            }

            Logger.Info(LogCyvovelContext.WebPlayer, "[PlaywrightEngine] [AncestorScroll] Container: " + containerTag);
            Logger.Info(LogCyvovelContext.WebPlayer, $"[PlaywrightEngine] [AncestorScroll] Handle: {handleXpath ?? "none"}, Track: {trackXpath ?? "none"}, Direction: {direction}");
            IndicationQueue?.Enqueue(new InstructionIndication(instruction.Uid, "SCROLL.CONTAINER_FOUND"));

            // The word to scroll to is the selectedValue variable's value when that is non-empty,
            // and the recorded element text otherwise. With neither, there is nothing to look for.
            var freshValue = instruction.Variables?.FirstOrDefault(v => v.Name == "selectedValue");
            var targetWord = !string.IsNullOrEmpty(freshValue?.Value) ? freshValue.Value : instruction.DomElementText;
            if (string.IsNullOrEmpty(targetWord))
            {
                Logger.Info(LogCyvovelContext.WebPlayer, "[PlaywrightEngine] [AncestorScroll] No target word");
                return false;
            }

            var child = XPathLiteral.Of(targetWord);
            var targetXpath = containerXpath + $"//*[normalize-space()={child} or contains(text(),{child})]";

            Logger.Info(LogCyvovelContext.WebPlayer, $"[PlaywrightEngine] [AncestorScroll] Target word: '{targetWord}', Direction: {direction}");
            IndicationQueue?.Enqueue(new InstructionIndication(instruction.Uid, "SCROLL.SCROLLING"));

            var result = await RuleDrivenPreparation.ScrollToValueAsync(
                containerXpath, targetXpath, targetWord, direction,
                this, token, handleXpath, trackXpath);

            // A non-null answer from the scroll means the target became visible. The caller still
            // re-checks whether the element itself is displayed before using it.
            if (result != null)
            {
                Logger.Info(LogCyvovelContext.WebPlayer, "[PlaywrightEngine] [AncestorScroll] Target visible after scrolling");
                IndicationQueue?.Enqueue(new InstructionIndication(instruction.Uid, "SCROLL.TARGET_FOUND"));
                return true;
            }

            Logger.Info(LogCyvovelContext.WebPlayer, "[PlaywrightEngine] [AncestorScroll] Target not visible after scrolling");
            IndicationQueue?.Enqueue(new InstructionIndication(instruction.Uid, "SCROLL.TARGET_NOT_FOUND"));
            return false;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure, such as JSON without the expected properties, is logged as an
            // error and reported as no scroll.
            Logger.Error(ex, LogCyvovelContext.WebPlayer, "[PlaywrightEngine] [AncestorScroll] Failed");
            return false;
        }
        finally
        {
            _scopedFrameChain = previousFrameChain;
        }
    }

    private async Task<List<MatchFacts>> ProbeMatchesAsync(ILocator locator, int expected)
    {
        try
        {
            // All matches are read in one EvaluateAllAsync call. An empty answer gives an empty
            // list. A failure to answer is logged together with the expected count, which is used
            // only for that message.
            var json = await locator.EvaluateAllAsync<string>(MatchFactsScript);
            return string.IsNullOrEmpty(json)
                ? new List<MatchFacts>()
                : JsonSerializer.Deserialize<List<MatchFacts>>(json, MatchFactsJson) ?? new List<MatchFacts>();
        }
        catch (Exception error) when (BrowserProbe.IsFailureToAnswer(error))
        {
            Logger.Info(LogCyvovelContext.WebPlayer, $"[PlaywrightEngine] Could not read {expected} match(es): {error.Message}");
            return new List<MatchFacts>();
        }
    }

    private Task<(ILocator Locator, int Count)> FindByJavaScriptAsync(
        WebSelector selector, IReadOnlyList<PlaywrightFrameChain.FrameStep> frameChain)
        => FindByJavaScriptAsync(selector.Value, frameChain);

    /// <summary>
    /// Runs a recorded JavaScript selector and marks the node it returns. A trailing
    /// semicolon is dropped, and the double-star marker means unresolvable.
    /// </summary>
    private async Task<(ILocator Locator, int Count)> FindByJavaScriptAsync(
        string script, IReadOnlyList<PlaywrightFrameChain.FrameStep> frameChain)
    {
        // Every trailing semicolon is trimmed, so the expression can sit inside a const
        // assignment; for example, document.getElementById('x');; becomes
        // document.getElementById('x'). A value that starts with two stars reports zero matches
        // without running anything.
        var expression = (script ?? string.Empty).TrimEnd(';');
        var matches = _engine.LocatorIn(frameChain, "css=[" + JavaScriptHitAttribute + "]");

        if (expression.StartsWith("**"))
        {
            return (matches, 0);
        }

        try
        {
            // Marks left by any earlier run are cleared first, so the count below reflects only
            // this run. The expression runs in the page's main frame, and only a value with
            // setAttribute, meaning a single element, gets marked. A list or a non-element value
            // marks nothing and counts zero.
            await _engine.Page.EvaluateAsync(
                "() => document.querySelectorAll('[" + JavaScriptHitAttribute + "]')" +
                ".forEach(e => e.removeAttribute('" + JavaScriptHitAttribute + "'))");
            await _engine.Page.EvaluateAsync(
                "() => { const found = " + expression + "; if (found && found.setAttribute) " +
                "found.setAttribute('" + JavaScriptHitAttribute + "', '1'); }");
            // Returns the marker locator in the given frame chain together with its count. A
            // script that fails to answer is logged as an invalid selector and counts zero.
            return (matches, await matches.CountAsync());
        }
        catch (Exception error) when (BrowserProbe.IsFailureToAnswer(error))
        {
            Logger.Error(LogCyvovelContext.WebPlayer, "[PlaywrightEngine] Invalid JavaScript selector: " + error.Message);
            return (matches, 0);
        }
    }

    /// <summary>
    /// The healed-locator read: a blank expression and one that cannot be resolved both
    /// answer an empty list.
    /// </summary>
    internal async Task<List<IElementWrapper>> MatchesOfAsync(string selectorExpression, CancellationToken token)
    {
        // A blank expression returns an empty list without touching the page. Otherwise the
        // expression is resolved in the current scoped frame chain, and each match is wrapped with
        // the expression as its selector text. A failure to answer is logged and gives an empty
        // list.
        if (string.IsNullOrWhiteSpace(selectorExpression))
        {
            return new List<IElementWrapper>();
        }

        try
        {
            var matches = _engine.LocatorIn(_scopedFrameChain, selectorExpression);
            return PlaywrightElementReads.Matches(matches)
                .Select(match => (IElementWrapper)new PlaywrightElementWrapper(match, selectorExpression))
                .ToList();
        }
        catch (Exception error) when (BrowserProbe.IsFailureToAnswer(error))
        {
            Logger.Warn(error, LogCyvovelContext.WebPlayer, $"[PlaywrightEngine] Healed locator '{selectorExpression}' could not be resolved.");
            return new List<IElementWrapper>();
        }
    }

    /// <summary>
    /// The elements a JavaScript selector returns, searched from the root frame.
    /// </summary>
    internal async Task<List<IElementWrapper>> MatchesOfScriptAsync(string script)
    {
        // The script always runs against the top document with no frame chain. A zero count skips
        // reading the matches.
        var (matches, count) = await FindByJavaScriptAsync(script, Array.Empty<PlaywrightFrameChain.FrameStep>());

        return count == 0
            ? new List<IElementWrapper>()
            : PlaywrightElementReads.Matches(matches)
                .Select(match => (IElementWrapper)new PlaywrightElementWrapper(match, "javascript"))
                .ToList();
    }

    /// <summary>
    /// Only a PlaywrightElementFinder carries rules. Any other finder, or null, yields a fresh
    /// empty dictionary, so rule lookups simply miss.
    /// </summary>
    private static Dictionary<string, RuleObject> RulesOf(IElementFinder? elementFinder)
        => elementFinder is PlaywrightElementFinder finder ? finder.Rules : new Dictionary<string, RuleObject>();

    /// <summary>
    /// Pairs the recorded selector's Id, which keys the statuses, with the resolved copy that
    /// actually runs.
    /// </summary>
    private readonly record struct SelectorToRun(Guid Id, WebSelector Selector);

    /// <summary>
    /// Lower-cases text for log messages, mapping null to an empty string.
    /// </summary>
    private static string Lower(string? value) => value?.ToLowerInvariant() ?? string.Empty;

    private static string Shorten(string text)
    {
        // Flattens line breaks to spaces and trims, then cuts the text at 60 characters. A
        // 75-character text keeps its first 60 characters and gains an ellipsis; a 60-character
        // text is kept whole.
        var oneLine = (text ?? string.Empty).Replace('\n', ' ').Replace('\r', ' ').Trim();
        return oneLine.Length <= 60 ? oneLine : oneLine[..60] + "…";
    }

    private async Task<LocatorRunResult> FindByRecordedLocationAsync(
        PlayableScriptWebInstruction webInstruction, WebSelector selector, CancellationToken token)
    {
        // The selector's own location data wins over the instruction's. With neither, the selector
        // fails as Error with a message instead of searching.
        var location = selector.LocationData ?? webInstruction.ElementLocationData;
        if (location is null)
        {
            return new LocatorRunResult
            {
                Status = FindElementResultStatus.Error,
                CoordinateFinderErrorMessage = "LOCATION selector has no recorded location data.",
            };
        }

        (double currentWidth, double currentHeight, double currentDpr) = await _engine.GetViewportAsync(token);
        // If the current viewport differs from the recorded one in a way RecordedCoordinates
        // reports, the viewport is set to the recorded size. It is then read again, so the
        // adjusted rectangle is computed from the size actually in effect.
        if (RecordedCoordinates.NeedsViewportAdjustment(location, currentWidth, currentHeight, currentDpr))
        {
            await _engine.SetViewportAsync(location.ScreenWidth, location.ScreenHeight, token);
        }

        var (currentWidth2, currentHeight2, _) = await _engine.GetViewportAsync(token);
        var (adjX, adjY, adjWidth, adjHeight) =
            RecordedCoordinates.ViewportAdjusted(location, currentWidth2, currentHeight2);

        // Points are tried as a fixed ladder: the recorded centre, then its corners, then the
        // viewport-adjusted centre and corners. The recorded points are always tried before any
        // adjusted ones.
        var centre = RecordedCoordinates.CentreOf(location);
        var attempts = new List<(string Rung, (int X, int Y) Point)> { ("centre", centre) };
        attempts.AddRange(RecordedCoordinates.CornersOf(location).Select(p => ("corner", p)));

        var adjustedCentre = RecordedCoordinates.CentreOfRect(adjX, adjY, adjWidth, adjHeight);
        if (adjustedCentre != centre)
        {
            // Only where the viewport actually changed the geometry.
            attempts.Add(("viewport-adjusted centre", adjustedCentre));
            attempts.AddRange(RecordedCoordinates
                .CornersOfRect(adjX, adjY, adjWidth, adjHeight)
                .Select(p => ("viewport-adjusted corner", p)));
        }

        string? firstSeen = null;
        string? lastReason = null;
        var rejected = new List<string>();

        // Every frame is probed once, for all points, up front. A frame whose probe fails to
        // answer is left out. Each frame's answer is a list of stacks, one per point, and each
        // stack holds the candidates found at that point in the engine's order.
        var points = attempts.Select(attempt => attempt.Point).ToList();
        var stacksByFrame = new List<(IFrame Frame, List<List<RecordedElementMatch.ProbedElement>> Stacks)>();
        foreach (var frame in _engine.FramesInOrder())
        {
            try
            {
                stacksByFrame.Add((frame, await ProbeLadderAsync(frame, points, token)));
            }
            catch (Exception error) when (BrowserProbe.IsFailureToAnswer(error))
            {
            }
        }

        // The search order is points first, then frames in FramesInOrder order, then each stack's
        // candidates. The first candidate that RecordedElementMatch accepts and the engine manages
        // to mark wins. Cancellation is checked only between points.
        for (var pointIndex = 0; pointIndex < attempts.Count; pointIndex++)
        {
            if (token.IsCancellationRequested)
            {
                break;
            }

            var (rung, point) = attempts[pointIndex];
            foreach (var (frame, stacks) in stacksByFrame)
            {
                // A frame that answered for fewer points than were asked is skipped for the
                // missing ones.
                if (pointIndex >= stacks.Count)
                {
                    continue;
                }

                var candidates = stacks[pointIndex];
                for (var candidateIndex = 0; candidateIndex < candidates.Count; candidateIndex++)
                {
                    var candidate = candidates[candidateIndex];
                    if (candidate is null)
                    {
                        continue;
                    }

                    // The first non-null candidate seen anywhere is remembered as its tag plus
                    // #id, for the not-found message.
                    firstSeen ??= candidate.TagName + (string.IsNullOrEmpty(candidate.Id) ? string.Empty : "#" + candidate.Id);
                    var verdict = RecordedElementMatch.Decide(candidate, webInstruction);
                    if (!verdict.IsMatch)
                    {
                        // Every rejection updates the last reason, but rejections are listed only
                        // up to the cap. The list is written to the log if nothing matches.
                        lastReason = verdict.Reason;
                        if (rejected.Count < MaxRejectedCandidatesLogged)
                        {
                            rejected.Add($"<{candidate.TagName}{(string.IsNullOrEmpty(candidate.Id) ? string.Empty : $" id='{candidate.Id}'")}> '{Shorten(candidate.Text)}' — {verdict.Reason}");
                        }

                        continue;
                    }

                    // The accepted candidate is marked in its frame by point and stack index. A
                    // marking that fails to answer, or returns false, moves on to the next
                    // candidate rather than giving up.
                    var marker = Guid.NewGuid().ToString("N");
                    bool marked;
                    try
                    {
                        marked = await _engine.MarkCandidateInFrameAsync(
                            frame, point.X, point.Y, candidateIndex, LocationHitAttribute, marker, token);
                    }
                    catch (Exception error) when (BrowserProbe.IsFailureToAnswer(error))
                    {
                        continue;
                    }

                    if (!marked)
                    {
                        continue;
                    }

                    // The locator targets the unique marker. Both the wrapper and ActualXpath name
                    // the point in LOCATION(x,y) form, for example LOCATION(120,340).
                    var matches = frame.Locator($"[{LocationHitAttribute}='{marker}']");
                    Logger.Info(LogCyvovelContext.WebPlayer, $"[CoordinateFinder] Found element at {rung} ({point.X},{point.Y}): {verdict.Reason}");
                    return new LocatorRunResult
                    {
                        Status = FindElementResultStatus.Found,
                        SeleniumElement = new PlaywrightElementWrapper(matches, $"LOCATION({point.X},{point.Y})"),
                        ActualXpath = $"LOCATION({point.X},{point.Y})",
                    };
                }
            }
        }

        // A failure logs the number of points, the first point, both viewport sizes and the
        // recorded element, then the rejected candidates if there were any.
        Logger.Warn(LogCyvovelContext.WebPlayer, $"[CoordinateFinder] No match over {attempts.Count} point(s) starting at " +
            $"({centre.X},{centre.Y}); viewport {currentWidth2}x{currentHeight2} vs recorded " +
            $"{location.ScreenWidth}x{location.ScreenHeight}. Recorded <{Lower(webInstruction.DomElementTagName)}> " +
            $"'{Shorten(webInstruction.DomElementText)}'. {lastReason}");

        Logger.Info(LogCyvovelContext.WebPlayer, rejected.Count == 0
            ? "[CoordinateFinder] Nothing was under any of those points."
            : $"[CoordinateFinder] Rejected {rejected.Count} candidate(s): {string.Join(" | ", rejected)}");

        // When anything was under the points, the not-found message names the closest element seen
        // and the last rejection reason. Otherwise it says nothing was there.
        return new LocatorRunResult
        {
            Status = FindElementResultStatus.NotFound,
            ActualXpath = $"LOCATION({centre.X},{centre.Y})",
            CoordinateFinderErrorMessage = firstSeen is null
                ? $"Nothing at the recorded point ({centre.X},{centre.Y}) or any fallback point."
                : $"No element matching the recorded one at ({centre.X},{centre.Y}) or any fallback point. " +
                  $"Closest was <{firstSeen}>. {lastReason}",
        };
    }

    private async Task<List<List<RecordedElementMatch.ProbedElement>>> ProbeLadderAsync(
        IFrame frame, IReadOnlyList<(int X, int Y)> points, CancellationToken token)
    {
        // The engine's answer is a JSON array holding one inner array per point, in point order.
        // An empty answer gives no stacks, which the caller reads as no candidates in this frame.
        var json = await _engine.ProbeLadderInFrameAsync(frame, points, token);
        var stacks = new List<List<RecordedElementMatch.ProbedElement>>();
        if (string.IsNullOrEmpty(json))
        {
            return stacks;
        }

        using var document = JsonDocument.Parse(json);
        foreach (var pointStack in document.RootElement.EnumerateArray())
        {
            var candidates = new List<RecordedElementMatch.ProbedElement>();
            foreach (var probed in pointStack.EnumerateArray())
            {
                candidates.Add(ReadProbedElement(probed));
            }

            stacks.Add(candidates);
        }

        return stacks;
    }

    private static RecordedElementMatch.ProbedElement ReadProbedElement(JsonElement root)
    {
        // Any key that is missing, or whose value is not a string, reads as an empty string.
        string Read(string key)
            => root.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString() ?? string.Empty
                : string.Empty;

        // `null` means no such attribute; `""` is a contenteditable with no value.
        string? contentEditable = null;
        if (root.TryGetProperty("contentEditable", out var editable) && editable.ValueKind == JsonValueKind.String)
        {
            contentEditable = editable.GetString();
        }

        return new RecordedElementMatch.ProbedElement(
            Read("tagName"), Read("id"), Read("name"), Read("type"), Read("text"), contentEditable, Read("role"));
    }

    /// <summary>
    /// Reads the same shape from a single element handle. Its text falls back from innerText to
    /// textContent, then to value, then to the placeholder attribute. An empty answer gives null.
    /// </summary>
    private static async Task<RecordedElementMatch.ProbedElement?> ProbeElementAsync(IElementHandle element)
    {
        var json = await element.EvaluateAsync<string>(
            @"e => JSON.stringify({
                    tagName: e.tagName ? e.tagName.toLowerCase() : '',
                    id: e.getAttribute('id') || '',
                    name: e.getAttribute('name') || '',
                    type: e.getAttribute('type') || '',
                    text: (e.innerText || e.textContent || e.value || e.getAttribute('placeholder') || ''),
                    contentEditable: e.getAttribute('contenteditable'),
                    role: e.getAttribute('role') || ''
                })");
        if (string.IsNullOrEmpty(json))
        {
            return null;
        }

        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        string Read(string key) =>
            root.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString() ?? string.Empty
                : string.Empty;
        string? contentEditable = null;
        if (root.TryGetProperty("contentEditable", out var editable) && editable.ValueKind == JsonValueKind.String)
        {
            contentEditable = editable.GetString();
        }

        return new RecordedElementMatch.ProbedElement(Read("tagName"), Read("id"), Read("name"), Read("type"), Read("text"), contentEditable, Read("role"));
    }

    /// <summary>
    /// Resolves a raw locator string (<c>xpath=…</c> or an engine selector) to its first
    /// match, or <c>null</c> when nothing matches.
    /// </summary>
    internal async Task<LocatorRunResult?> FindByRawLocatorAsync(
        string locator, CancellationToken token,
        IReadOnlyList<PlaywrightFrameChain.FrameStep>? frameChain = null)
    {
        // A blank locator returns null at once. The result carries the first match and an empty
        // element list. No match, or any failure other than cancellation, returns null, and the
        // failure is logged.
        if (string.IsNullOrWhiteSpace(locator))
        {
            return null;
        }

        // A locator that contains = and does not start with / is taken as an engine selector, as
        // written; anything else is prefixed as XPath. For example, css=.menu stays as it is,
        // while //a[@id='x'] contains = but starts with /, so it becomes xpath=//a[@id='x'].
        var expression = locator.Contains('=') && !locator.TrimStart().StartsWith('/')
            ? locator
            : "xpath=" + locator;
        try
        {
            var resolved = _engine.LocatorIn(frameChain ?? Array.Empty<PlaywrightFrameChain.FrameStep>(), expression);
            if (await resolved.CountAsync() == 0)
            {
                return null;
            }

            return new LocatorRunResult
            {
                Status = FindElementResultStatus.Found,
                SeleniumElement = new PlaywrightElementWrapper(resolved.First, expression),
                ActualXpath = expression,
                SeleniumElements = new List<IElementWrapper>(),
            };
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            Logger.Warn(error, LogCyvovelContext.WebPlayer, $"[PlaywrightEngine] Locator '{expression}' could not be resolved.");
            return null;
        }
    }

    /// <summary>
    /// The element-finder surface over this integrator, created once so its rules
    /// persist across an instruction.
    /// </summary>
    public IElementFinder ElementFinder => _elementFinder ??= new PlaywrightElementFinder(this);

    /// <summary>
    /// Backs the ElementFinder property. The property creates the finder on first read and hands
    /// out the same instance afterwards, so the rules it holds survive between calls.
    /// </summary>
    private IElementFinder? _elementFinder;

    /// <inheritdoc cref="IWebAutomationIntegrator.SwitchToShadowDomAndFrame"/>
    public async Task<bool> SwitchToShadowDomAndFrame(
        List<DomData>? embeddedDocumentsList,
        IDictionary<Guid, bool> domListRunStatuses,
        IWebAutomationIntegrator integrator)
    {
        // With no frames, the scope is reset to the top document and the switch succeeds.
        // Otherwise each step's status is written into the caller's dictionary. The scope moves to
        // the new chain only if every step resolved; on any failure the previous scope is kept and
        // false is returned.
        var chain = PlaywrightFrameChain.Build(embeddedDocumentsList, ignoreAttributes: false);
        if (chain.Count == 0)
        {
            _scopedFrameChain = Array.Empty<PlaywrightFrameChain.FrameStep>();
            return true;
        }

        var statuses = await _engine.ProbeFrameChainAsync(chain);
        foreach (var (id, found) in statuses)
        {
            domListRunStatuses[id] = found;
        }

        var best = statuses.Values.All(found => found);
        if (best)
        {
            _scopedFrameChain = chain;
        }

        return best;
    }

    /// <inheritdoc cref="IWebAutomationIntegrator.SwitchToShadowDomAndFrameAndCheckElementFound"/>
    public async Task<(IDictionary<Guid, bool> DomListRunStatuses, bool IsFoundElement, LocatorsRunResult SeleniumElement, Dictionary<string, Dictionary<string, ColumnMismatchInfo>>? TableMismatches)> SwitchToShadowDomAndFrameAndCheckElementFound(
        List<DomData> embeddedDocumentsList,
        PlayableScriptWebInstruction webInstruction,
        IDictionary<Guid, bool> domListRunStatuses,
        bool ignoreAttributes,
        CancellationToken token,
        IWebAutomationIntegrator? integrator = null,
        IElementFinder? finder = null)
    {
        // Unlike FindDomAndElement, this makes one pass over the given chain: no pre-clicks, no
        // relaxed or top-level fallback, and the scoped frame chain is left untouched. An empty
        // chain reports no statuses and searches the top document. The finder may be null, which
        // means no rule applies.
        var chain = PlaywrightFrameChain.Build(embeddedDocumentsList, ignoreAttributes);
        IDictionary<Guid, bool> statuses = chain.Count == 0
            ? new Dictionary<Guid, bool>()
            : await _engine.ProbeFrameChainAsync(chain, token);
        foreach (var (id, frameFound) in statuses)
        {
            domListRunStatuses[id] = frameFound;
        }

        var rule = RuleFor(webInstruction, finder);
        RecordedInstructionRules.Apply(webInstruction, rule);
        var (found, _) = await FindWithChainAsync(
            webInstruction, ResolvedSelectors(webInstruction), rule, chain, null, finder, token);
        found.EmbeddedDocumentsListRunStatuses = statuses;
        return (domListRunStatuses, found.SeleniumElement is not null, found, _lastTableMismatches);
    }

    /// <inheritdoc cref="IWebAutomationIntegrator.SwitchToFrame"/>
    public Task SwitchToFrame(
        string[]? iframes,
        PlayableScriptWebInstruction webInstruction,
        IWebAutomationIntegrator webAutomationIntegrator,
        IElementFinder elementFinder,
        CancellationToken token)
    {
        // Frames live in the selector chain here, not on the browser.
        return Task.CompletedTask;
    }

    /// <inheritdoc cref="IWebAutomationIntegrator.SwitchToDefaultContent"/>
    public void SwitchToDefaultContent() => _scopedFrameChain = Array.Empty<PlaywrightFrameChain.FrameStep>();

    /// <inheritdoc cref="IWebAutomationIntegrator.ResetShadowDom"/>
    public void ResetShadowDom() => _scopedFrameChain = Array.Empty<PlaywrightFrameChain.FrameStep>();

    /// <inheritdoc cref="IWebAutomationIntegrator.SwitchToParentFrame"/>
    public void SwitchToParentFrame()
    {
        // The frame chain here is a selector, not a browser-held context.
    }

    /// <inheritdoc cref="IWebAutomationIntegrator.GetIframeLocations"/>
    public ICollection<System.Drawing.Point> GetIframeLocations()
        => new List<System.Drawing.Point>();

    /// <summary>
    /// Runs a user action and waits out a top-level navigation it triggered, if one
    /// commits within a short grace period.
    /// </summary>
    private async Task ActAndSettleAsync(Func<Task> action)
    {
        // The handler is attached before the action runs, so a navigation that commits while the
        // action is still in flight is caught. Only main-frame navigations count; iframe
        // navigations are ignored.
        var page = _engine.Page;
        // RunContinuationsAsynchronously keeps the awaiting code from running synchronously inside
        // the event handler that completes the source.
        var navigated = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnFrameNavigated(object? sender, IFrame frame)
        {
            if (ReferenceEquals(frame, page.MainFrame))
            {
                navigated.TrySetResult(true);
            }
        }

        page.FrameNavigated += OnFrameNavigated;
        try
        {
            await action().ConfigureAwait(false);

            // Whichever finishes first wins. If the grace delay ends before a navigation commits,
            // the action returns at once; otherwise it waits for the new document.
            if (!ReferenceEquals(await Task.WhenAny(navigated.Task, Task.Delay(NavigationCommitGraceMs)).ConfigureAwait(false), navigated.Task))
            {
                return;
            }

            await WaitForNewDocumentAsync().ConfigureAwait(false);
        }
        finally
        {
            // The handler is detached in every case, including when the action throws.
            page.FrameNavigated -= OnFrameNavigated;
        }
    }

    /// <summary>
    /// Waits for the document a committed navigation has produced to reach
    /// <c>DOMContentLoaded</c>.
    /// </summary>
    private async Task WaitForNewDocumentAsync()
    {
        try
        {
            // Waits for DOMContentLoaded on the page, within the 30-second settle budget.
            await _engine.Page.WaitForLoadStateAsync(
                    LoadState.DOMContentLoaded,
                    new PageWaitForLoadStateOptions { Timeout = NavigationSettleMs })
                .ConfigureAwait(false);
        }
        catch (Exception error) when (BrowserProbe.IsFailureToAnswer(error))
        {
            // A page that will not finish loading is not the instruction's failure.
            Logger.Info(
                LogCyvovelContext.WebPlayer,
                $"[PlaywrightEngine] The page the action navigated to was still loading after " +
                $"{NavigationSettleMs}ms: {error.Message}");
        }
    }

    private static ILocator LocatorOf(IElementWrapper elementWrapper)
    {
        // Every member that takes an element depends on this. Only wrappers that this class
        // creates carry a Playwright locator; anything else, null included, throws
        // NotSupportedException naming the type it got.
        if (elementWrapper is not PlaywrightElementWrapper wrapper)
        {
            throw NotSupported(
                nameof(LocatorOf),
                $"Expected a {nameof(PlaywrightElementWrapper)} but got {elementWrapper?.GetType().Name ?? "null"}.");
        }

        return wrapper.Locator;
    }

    /// <summary>Back onto <c>ClickElement</c>.</summary>
    public void ClickElement(IElementWrapper elementWrapper, bool doubleclick, string sendKeys, bool isClearBeforeSendKeys, bool runByJs)
    {
        var locator = LocatorOf(elementWrapper);
        // A JavaScript click is not available here, so the request is logged and a native click is
        // used instead.
        if (runByJs)
        {
            Logger.Info(LogCyvovelContext.WebPlayer, "[PlaywrightEngine] runByJs was requested; using a native click instead.");
        }

        // The engine's click helper receives a delegate that takes a force flag, and the helper
        // decides when to pass true. NoWaitAfter leaves navigation handling to ActAndSettleAsync,
        // and this call blocks until that settles.
        ActAndSettleAsync(() => _engine.ClickPastAnythingOnTopAsync(
                locator,
                force => doubleclick
                    ? locator.DblClickAsync(new LocatorDblClickOptions { NoWaitAfter = true, Force = force })
                    : locator.ClickAsync(new LocatorClickOptions { NoWaitAfter = true, Force = force })))
            .GetAwaiter()
            .GetResult();

        if (string.IsNullOrEmpty(sendKeys))
        {
            return;
        }

        // With clearing, FillAsync replaces the value in one step. Without clearing,
        // PressSequentiallyAsync sends the keys one at a time and nothing is cleared first. The
        // flag is set only after keys were actually sent.
        if (isClearBeforeSendKeys)
        {
            locator.FillAsync(sendKeys).GetAwaiter().GetResult();
        }
        else
        {
            locator.PressSequentiallyAsync(sendKeys).GetAwaiter().GetResult();
        }

        _lastInstructionHadSendKeys = true;
    }

    /// <summary>
    /// Back onto <c>SelectElement</c>: selects by label, falling back to value. A
    /// selection value that is a wildcard pattern is matched against the options first.
    /// </summary>
    public void SelectElement(
        IElementWrapper elementWrapper,
        string selectedValue,
        bool ctrlKeyPressed,
        bool runByJs,
        string selectedCode = "",
        bool selectedValueIsPattern = false)
    {
        var locator = LocatorOf(elementWrapper);
        // The wildcard route needs both the caller's pattern flag and the matcher's agreement that
        // the value is a pattern. A literal value flagged as a pattern goes the normal route.
        if (selectedValueIsPattern && Cyvovel.Infra.Text.OptionTextMatcher.IsPattern(selectedValue))
        {
            SelectOptionByWildcard(locator, selectedValue);
            return;
        }

        try
        {
            // Selection is tried by visible label first. If that fails to answer, the plain-string
            // overload is used, which Playwright matches against option values or labels.
            locator.SelectOptionAsync(new SelectOptionValue { Label = selectedValue }).GetAwaiter().GetResult();
        }
        catch (Exception error) when (BrowserProbe.IsFailureToAnswer(error))
        {
            locator.SelectOptionAsync(selectedValue).GetAwaiter().GetResult();
        }
    }

    private static void SelectOptionByWildcard(ILocator locator, string selectedValue)
    {
        // Option labels are matched first, and values only when no label matches. The index found
        // is the option's position, so a match on the second label selects index 1. No match in
        // either list throws InvalidOperationException.
        var labels = locator.EvaluateAsync<string[]>("s => Array.from(s.options, o => o.label)").GetAwaiter().GetResult();
        var index = Cyvovel.Infra.Text.OptionTextMatcher.FindIndex(labels, selectedValue);
        if (index < 0)
        {
            var values = locator.EvaluateAsync<string[]>("s => Array.from(s.options, o => o.value)").GetAwaiter().GetResult();
            index = Cyvovel.Infra.Text.OptionTextMatcher.FindIndex(values, selectedValue);
        }

        if (index < 0)
        {
            throw new InvalidOperationException($"No dropdown option matches '{selectedValue}'");
        }

        Logger.Info(LogCyvovelContext.WebPlayer, $"[PlaywrightEngine] Dropdown value '{selectedValue}' matched option #{index}");
        locator.SelectOptionAsync(new SelectOptionValue { Index = index }).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Types the text into the element; only an <c>input</c> is cleared first.
    /// </summary>
    public async Task PressKey(
        PlayableScriptWebInstruction webInstruction,
        IElementWrapper elementWrapper,
        string textValue,
        CancellationToken token,
        bool shouldClearValue = true)
    {
        var locator = LocatorOf(elementWrapper);
        // Clipboard-style steps fill the field, which replaces its value, and they skip the typing
        // checks.
        if (webInstruction?.IsPlayAsClipboardPaste == true)
        {
            await locator.FillAsync(textValue, new LocatorFillOptions { Timeout = ActionTimeoutMs, NoWaitAfter = true });
            _lastInstructionHadSendKeys = true;
            return;
        }

        // Clearing is honoured only for input elements, compared case-insensitively. For a
        // textarea or any other tag, the text is typed without clearing, even when clearing was
        // asked for.
        if (shouldClearValue && !string.Equals(elementWrapper.TagName, "input", StringComparison.OrdinalIgnoreCase))
        {
            shouldClearValue = false;
        }

        // The flag is set afterwards, even when textValue is empty.
        await TypeIntoAsync(locator, textValue, shouldClearValue);

        _lastInstructionHadSendKeys = true;
    }

    /// <summary>
    /// Special keys go through TranslateKey and ActAndSettleAsync, so a key that causes the main
    /// frame to navigate is followed by a wait for the new document.
    /// </summary>
    public Task PressSpecialKey(IElementWrapper elementWrapper, string key, CancellationToken token)
        => ActAndSettleAsync(() => LocatorOf(elementWrapper).PressAsync(
            TranslateKey(key),
            new LocatorPressOptions { Timeout = ActionTimeoutMs, NoWaitAfter = true }));

    public Task PressEnter(PlayableScriptWebInstruction webInstruction, IElementWrapper elementWrapper, CancellationToken token)
        => ActAndSettleAsync(() => LocatorOf(elementWrapper).PressAsync(
            "Enter",
            new LocatorPressOptions { Timeout = ActionTimeoutMs, NoWaitAfter = true }));

    /// <summary>
    /// Presses the translated key on whatever currently has focus in the page, with no navigation
    /// wait.
    /// </summary>
    public void PressKeyWithoutElement(string key, string keyCode)
        => _engine.Page.Keyboard.PressAsync(TranslateKey(key)).GetAwaiter().GetResult();

    /// <summary>
    /// The whole string is translated and pressed as one key, not typed character by character.
    /// </summary>
    public void SendKeysToActiveElement(string keys)
        => _engine.Page.Keyboard.PressAsync(TranslateKey(keys)).GetAwaiter().GetResult();

    public void SendTabToActiveElement()
        => _engine.Page.Keyboard.PressAsync("Tab").GetAwaiter().GetResult();

    /// <summary>
    /// Behaves the same as SendTabToActiveElement: Tab goes to whatever has focus.
    /// </summary>
    public void SendTabToBody()
        => _engine.Page.Keyboard.PressAsync("Tab").GetAwaiter().GetResult();

    public async Task DoubleClick()
    {
        // Plays a double click at the mouse's current position as raw events. A first press and
        // release carry click count 1, then a second pair carries click count 2.
        await _engine.Page.Mouse.DownAsync(new MouseDownOptions { ClickCount = 1 });
        await _engine.Page.Mouse.UpAsync(new MouseUpOptions { ClickCount = 1 });
        await _engine.Page.Mouse.DownAsync(new MouseDownOptions { ClickCount = 2 });
        await _engine.Page.Mouse.UpAsync(new MouseUpOptions { ClickCount = 2 });
    }

    /// <summary>
    /// Clicks at viewport coordinates, with no navigation wait.
    /// </summary>
    public void ClickByCoordinates(int x, int y)
        => _engine.Page.Mouse.ClickAsync(x, y).GetAwaiter().GetResult();

    /// <summary>
    /// Maps Selenium key names and <c>Keys</c> codepoints to Playwright key names.
    /// </summary>
    public static string TranslateKey(string key) => key switch
    {
        "Enter" or "ENTER" or "RETURN" or "\uE006" or "\uE007" => "Enter",
        "Tab" or "TAB" or "\uE004" => "Tab",
        "Escape" or "ESCAPE" or "ESC" or "\uE00C" => "Escape",
        "Backspace" or "BACK_SPACE" or "\uE003" => "Backspace",
        "Delete" or "DELETE" or "\uE017" => "Delete",
        "ArrowUp" or "UP" or "\uE013" => "ArrowUp",
        "ArrowDown" or "DOWN" or "\uE015" => "ArrowDown",
        "ArrowLeft" or "LEFT" or "\uE012" => "ArrowLeft",
        "RIGHT" or "ArrowRight" or "\uE014" => "ArrowRight",
        "Space" or "SPACE" or "\uE00D" => "Space",
        "Shift" or "SHIFT" or "\uE008" => "Shift",
        "Control" or "CONTROL" or "CTRL" or "\uE009" => "Control",
        "Alt" or "ALT" or "\uE00A" => "Alt",
        "PageUp" or "PAGE_UP" or "\uE00E" => "PageUp",
        "PAGE_DOWN" or "PageDown" or "\uE00F" => "PageDown",
        "End" or "END" or "\uE010" => "End",
        "Home" or "HOME" or "\uE011" => "Home",
        "Clear" or "\uE005" => "Delete",
        _ => key,
    };

    /// <summary>
    /// Back onto <c>ActionPlayer.GetSendKeysFromArray</c>.
    /// </summary>
    public string ConvertToSeleniumSendKeys(string[] keysArray)
        => string.Concat(keysArray ?? Array.Empty<string>());

    /// <summary>
    /// Back onto Selenium's <c>PlayMouseInstruction</c>: types the recorded keys and
    /// presses Enter, or plays the recorded mouse action. Failures are returned as text.
    /// </summary>
    public async Task<string> PlayMouseInstruction(
        IElementWrapper elementWrapper,
        PlayableScriptWebInstruction webInstruction,
        CancellationToken? token)
    {
        // Either types or plays a mouse action, never both. An empty return means success; any
        // failure other than cancellation comes back as its message.
        var locator = LocatorOf(elementWrapper);

        // Reset for every mouse instruction, so the flag describes this instruction alone.
        _lastInstructionHadSendKeys = false;
        try
        {
            if (!string.IsNullOrEmpty(webInstruction.SendKeys))
            {
                _lastInstructionHadSendKeys = true;
                if (webInstruction.IsPlayAsClipboardPaste)
                {
                    await locator.FillAsync(webInstruction.SendKeys, new LocatorFillOptions
                    {
                        Timeout = ActionTimeoutMs,
                        NoWaitAfter = true,
                    });
                }
                else
                {
                    // Either clear flag clears the field before typing. After typing, Enter is
                    // always pressed, through ActAndSettleAsync, so a navigation it starts is
                    // waited out.
                    await TypeIntoAsync(locator, webInstruction.SendKeys, webInstruction.IsClearBeforeSendKeys || webInstruction.IsClearWithCtrlABeforeSendKeys);
                }

                await ActAndSettleAsync(() => locator.PressAsync("Enter", new LocatorPressOptions { Timeout = ActionTimeoutMs, NoWaitAfter = true }));
                return string.Empty;
            }

            // Without keys, the mouse action plays first. Then, if the step was recorded as
            // open-in-new-tab, the link is opened in a new tab.
            await ExecuteMouseActionAsync(locator, webInstruction.ActionType);
            await OpenInANewTabIfRecordedAsync(locator, webInstruction);
            return string.Empty;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception error)
        {
            Logger.Warn(error, LogCyvovelContext.WebPlayer, $"[PlaywrightEngine] {webInstruction.ActionType} on {elementWrapper} failed.");
            return error.Message;
        }
    }

    /// <summary>
    /// Opens the element's anchor in a new tab when the step was recorded that way.
    /// </summary>
    private static async Task OpenInANewTabIfRecordedAsync(
        ILocator locator, PlayableScriptWebInstruction webInstruction)
    {
        if (!webInstruction.IsRightClickAndOpenInNewTab)
        {
            return;
        }

        // Uses the first anchor inside the element, or else the nearest enclosing anchor, and
        // opens its raw href attribute with the _blank target. With no anchor, nothing happens.
        await locator.EvaluateAsync(
            "el => { const anchor = el.querySelector('a') || el.closest('a'); if (anchor) { window.open(anchor.getAttribute('href'), '_blank'); } }");
    }

    /// <inheritdoc />
    public string PlayMouseActionOnElement(IElementWrapper seleniumElementWrapper, PlayableScriptWebActionType actionType)
    {
        try
        {
            // The synchronous form of the mouse action. It blocks until the action settles and
            // returns the failure message, or an empty string on success.
            ExecuteMouseActionAsync(LocatorOf(seleniumElementWrapper), actionType).GetAwaiter().GetResult();
            return string.Empty;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception error)
        {
            Logger.Warn(error, LogCyvovelContext.WebPlayer, $"[PlaywrightEngine] {actionType} failed.");
            return error.Message;
        }
    }

    /// <summary>
    /// Plays one mouse action: double click, right click, hover, the press and release of a drag,
    /// or a click by default.
    /// </summary>
    private Task ExecuteMouseActionAsync(ILocator locator, PlayableScriptWebActionType actionType)
        => ActAndSettleAsync(async () =>
        {
            // The whole switch runs inside ActAndSettleAsync, so hovers and drag halves also wait
            // out any navigation they cause. Clicks go through the engine's click-past-overlay
            // helper; hovers and drag halves do not. Any action type not listed, CLICK included,
            // is a left click.
            switch (actionType)
            {
                case PlayableScriptWebActionType.DBLCLICK:
                case PlayableScriptWebActionType.DoubleClick:
                    await _engine.ClickPastAnythingOnTopAsync(locator, force => locator.DblClickAsync(
                        new LocatorDblClickOptions { Timeout = ActionTimeoutMs, NoWaitAfter = true, Force = force }));
                    break;
                case PlayableScriptWebActionType.RIGHT_CLICK:
                    await _engine.ClickPastAnythingOnTopAsync(locator, force => locator.ClickAsync(
                        new LocatorClickOptions
                        {
                            Button = MouseButton.Right,
                            Timeout = ActionTimeoutMs,
                            NoWaitAfter = true,
                            Force = force,
                        }));
                    break;
                case PlayableScriptWebActionType.HOVER:
                case PlayableScriptWebActionType.MouseHover:
                    await locator.HoverAsync(new LocatorHoverOptions { Timeout = ActionTimeoutMs });
                    break;
                // A drag is recorded as two steps: the mouse is pressed on the dragged element and
                // released on the element it is dropped on.
                case PlayableScriptWebActionType.Drag:
                    await locator.HoverAsync(new LocatorHoverOptions { Timeout = ActionTimeoutMs });
                    await _engine.Page.Mouse.DownAsync();
                    break;
                case PlayableScriptWebActionType.DragAndDrop:
                    await locator.HoverAsync(new LocatorHoverOptions { Timeout = ActionTimeoutMs });
                    await _engine.Page.Mouse.UpAsync();
                    break;
                default:
                    await _engine.ClickPastAnythingOnTopAsync(locator, force => locator.ClickAsync(
                        new LocatorClickOptions { Timeout = ActionTimeoutMs, NoWaitAfter = true, Force = force }));
                    break;
            }
        });

    /// <summary>
    /// Clears the field if asked, types the text as keystrokes, falls back to the
    /// keyboard for targets that cannot be filled directly, and checks the result.
    /// </summary>
    private async Task TypeIntoAsync(ILocator locator, string text, bool clearFirst)
    {
        try
        {
            // Clearing fills an empty string first, then the text is sent key by key. A Playwright
            // error phrased as a non-editable target switches to clicking and typing through the
            // keyboard; other errors propagate.
            if (clearFirst)
            {
                await locator.FillAsync(string.Empty, new LocatorFillOptions
                {
                    Timeout = ActionTimeoutMs,
                    NoWaitAfter = true,
                });
            }

            await locator.PressSequentiallyAsync(text, new LocatorPressSequentiallyOptions
            {
                Timeout = ActionTimeoutMs,
                NoWaitAfter = true,
            });
        }
        catch (PlaywrightException error) when (IsNotDirectlyEditable(error))
        {
            await TypeThroughKeyboardAsync(locator, text, clearFirst);
        }

        // The typed value is checked in every case, including after the keyboard fallback.
        await ConfirmTextLandedAsync(locator, text, clearFirst);
    }

    /// <summary>
    /// Reads the field back once and retypes through the keyboard if the text did not land.
    /// </summary>
    private async Task ConfirmTextLandedAsync(ILocator locator, string text, bool clearFirst)
    {
        // Empty text is not checked. A field with no string value returns null from ReadValueAsync
        // and is not checked either.
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        try
        {
            var typed = await ReadValueAsync(locator);
            if (typed is null)
            {
                return; // Nothing readable is not the same as a truncated read.
            }

            // A mismatch leads to one retype through the keyboard. A second mismatch is only
            // logged, and the step's later checks are left to judge it.
            if (MatchesTypedText(typed, text, clearFirst))
            {
                return;
            }

            Logger.Warn(
                LogCyvovelContext.WebPlayer,
                $"[PlaywrightEngine] Typed {text.Length} character(s) but the field holds {typed.Length}; " +
                "retyping through the keyboard.");
            await TypeThroughKeyboardAsync(locator, text, clearFirst);

            var retyped = await ReadValueAsync(locator);
            if (retyped is not null && !MatchesTypedText(retyped, text, clearFirst))
            {
                Logger.Warn(
                    LogCyvovelContext.WebPlayer,
                    $"[PlaywrightEngine] After two attempts the field holds {retyped.Length} character(s), " +
                    $"expected {text.Length}. Leaving the step to be judged by what it does next.");
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception error)
        {
            // Any other failure to read the field back is logged, and the typing counts as done.
            Logger.Info(
                LogCyvovelContext.WebPlayer,
                $"[PlaywrightEngine] Could not read the field back after typing: {error.Message} " +
                "Typing is treated as done; a page that moved on is the usual reason.");
        }
    }

    /// <summary>
    /// After clearing, the field must equal the text exactly. Without clearing, it must end with
    /// the text, using ordinal comparison. A field reading abcd passes a check for cd without
    /// clearing; with clearing it would have to read cd.
    /// </summary>
    private static bool MatchesTypedText(string value, string text, bool clearFirst)
        => clearFirst
            ? value == text
            : value.EndsWith(text, StringComparison.Ordinal);

    /// <summary>
    /// <c>null</c> when the element has no string value or its script refuses to answer.
    /// </summary>
    private static async Task<string?> ReadValueAsync(ILocator locator)
    {
        try
        {
            // Returns the element's value only when it is a string. Anything thrown other than
            // cancellation reads as null.
            return await locator.EvaluateAsync<string?>(
                @"e => (e && typeof e.value === 'string') ? e.value : null");
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private async Task TypeThroughKeyboardAsync(ILocator locator, string text, bool clearFirst)
    {
        Logger.Info(LogCyvovelContext.WebPlayer, "[PlaywrightEngine] Target is not itself editable; clicking it and typing through the keyboard.");
        // The click focuses the target. Clearing selects all with Control+A and then deletes. The
        // text is then typed into whatever has focus.
        await locator.ClickAsync(new LocatorClickOptions { Timeout = ActionTimeoutMs });
        if (clearFirst)
        {
            await _engine.Page.Keyboard.PressAsync("Control+A");
            await _engine.Page.Keyboard.PressAsync("Delete");
        }

        await _engine.Page.Keyboard.TypeAsync(text);
    }

    /// <summary>
    /// Playwright's phrasing for a target it could not fill directly.
    /// </summary>
    private static bool IsNotDirectlyEditable(PlaywrightException exception)
    {
        // A case-insensitive match on the two phrasings Playwright uses for a target it cannot
        // fill directly.
        var message = exception.Message ?? string.Empty;
        return message.Contains("not an <input>", StringComparison.OrdinalIgnoreCase)
            || message.Contains("contenteditable", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Clicks ElementToFocusBeforeOn before the search, unless it already has focus.
    /// </summary>
    public Task FocusOnElementBeforeInstruction(
        PlayableScriptWebInstruction webInstruction,
        CancellationToken token,
        IWebAutomationIntegrator? webAutomationIntegrator = null,
        IElementFinder? elementFinder = null)
    {
        // Focus preparation called from outside a find always works on the top document.
        return FocusBeforeFindAsync(webInstruction, Array.Empty<PlaywrightFrameChain.FrameStep>(), token);
    }

    /// <summary>
    /// Clicks ElementToClickBeforeOn before the search.
    /// </summary>
    public Task ClickOnElementBeforeInstruction(
        PlayableScriptWebInstruction webInstruction,
        CancellationToken token,
        IWebAutomationIntegrator? webAutomationIntegrator = null,
        IElementFinder? elementFinder = null)
    {
        // Click preparation called from outside a find also works on the top document.
        return ClickBeforeFindAsync(webInstruction, Array.Empty<PlaywrightFrameChain.FrameStep>(), token);
    }

    /// <summary>
    /// Focus preparation is a click that is skipped only when a recorded selector already matches
    /// and the control already has focus.
    /// </summary>
    private Task FocusBeforeFindAsync(
        PlayableScriptWebInstruction webInstruction,
        IReadOnlyList<PlaywrightFrameChain.FrameStep> frameChain,
        CancellationToken token)
        => ClickBeforeFindAsync(
            webInstruction,
            webInstruction?.ElementToFocusBeforeOn,
            "ElementToFocusBeforeOn",
            frameChain,
            onlyIfNotFocused: true,
            token);

    private Task ClickBeforeFindAsync(
        PlayableScriptWebInstruction webInstruction,
        IReadOnlyList<PlaywrightFrameChain.FrameStep> frameChain,
        CancellationToken token)
    {
        // Click preparation skips the click whenever a recorded selector already matches, whether
        // or not the control has focus.
        return ClickBeforeFindAsync(
            webInstruction,
            webInstruction?.ElementToClickBeforeOn,
            "ElementToClickBeforeOn",
            frameChain,
            onlyIfNotFocused: false,
            token);
    }

    /// <summary>
    /// Clicks the addressed control before the search, unless a recorded selector already
    /// matches (and, for a focus, the control already has focus). After the click it waits
    /// briefly for a recorded selector to appear.
    /// </summary>
    private async Task ClickBeforeFindAsync(
        PlayableScriptWebInstruction webInstruction,
        string? locator,
        string source,
        IReadOnlyList<PlaywrightFrameChain.FrameStep> frameChain,
        bool onlyIfNotFocused,
        CancellationToken token)
    {
        // Nothing is done for a blank locator, and an addressed control that cannot be found is
        // only logged. Take a recorded selector that already matches while the control lacks
        // focus: a focus step is still clicked, but a click step is not.
        if (string.IsNullOrWhiteSpace(locator))
        {
            return;
        }

        var selectors = ResolvedSelectors(webInstruction);
        var addressed = await FindByRawLocatorAsync(locator, token, frameChain);
        if (addressed?.SeleniumElement is null)
        {
            Logger.Info(LogCyvovelContext.WebPlayer, $"[PlaywrightEngine] {source} '{locator}' matched nothing; continuing without it.");
            return;
        }

        var alreadyThere = await AnyRecordedSelectorMatchesAsync(selectors, frameChain);
        if (alreadyThere)
        {
            alreadyThere = !onlyIfNotFocused || await HasFocusAsync(addressed.SeleniumElement);
        }

        if (alreadyThere)
        {
            Logger.Info(LogCyvovelContext.WebPlayer, $"[PlaywrightEngine] {source} '{locator}' not clicked; what the step records is already there.");
            return;
        }

        try
        {
            // The click goes through the mouse-action path, so a navigation it triggers is waited
            // out before the short wait for the recorded selectors.
            await ExecuteMouseActionAsync(LocatorOf(addressed.SeleniumElement), PlayableScriptWebActionType.CLICK);
            Logger.Info(LogCyvovelContext.WebPlayer, $"[PlaywrightEngine] Clicked {source} '{locator}' before searching for the element.");

            await WaitForARecordedSelectorAsync(selectors, frameChain, token);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception error)
        {
            // Failures other than cancellation are logged, and the find continues without the
            // click.
            Logger.Warn(error, LogCyvovelContext.WebPlayer, $"[PlaywrightEngine] {source} '{locator}' could not be clicked; searching anyway.");
        }
    }

    /// <summary>
    /// Whether the element (or a descendant of it) is the active element.
    /// </summary>
    private async Task<bool> HasFocusAsync(IElementWrapper element)
    {
        try
        {
            // True when the document's active element is this element or lies inside it. A failure
            // to answer reads as not focused.
            return await LocatorOf(element).EvaluateAsync<bool>(
                "e => { const active = e.ownerDocument.activeElement; return !!active && (e === active || e.contains(active)); }");
        }
        catch (Exception error) when (BrowserProbe.IsFailureToAnswer(error))
        {
            return false;
        }
    }

    /// <inheritdoc />
    public Dictionary<string, object?>? GetElementDetails(IElementWrapper elementWrapper, string htmlAtrtibuteKeyName, string cssPropertyKeyName)
    {
        try
        {
            // One page call collects every attribute and every computed CSS property, returned
            // under the two caller-chosen keys. Null values are dropped on conversion, and any
            // failure is logged and returns null.
            var result = LocatorOf(elementWrapper).EvaluateAsync<JsonElement?>(
                    @"(e, keys) => {
                        const attributes = {};
                        for (const attribute of e.attributes) {
                            attributes[attribute.name] = attribute.value;
                        }
                        const cssProperties = {};
                        const computedStyle = getComputedStyle(e);
                        for (let i = 0; i < computedStyle.length; i++) {
                            cssProperties[computedStyle[i]] = computedStyle.getPropertyValue(computedStyle[i]);
                        }
                        return { [keys.html]: attributes, [keys.css]: cssProperties };
                    }",
                    new { html = htmlAtrtibuteKeyName, css = cssPropertyKeyName })
                .GetAwaiter()
                .GetResult();
            return AsDictionary(result);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, LogCyvovelContext.WebPlayer, "[PlaywrightEngine] Error getting the element details");
            return null;
        }
    }

    /// <inheritdoc />
    public string GetElementAttributeValue(IElementWrapper elementWrapper, string attributeName)
        => LocatorOf(elementWrapper).GetAttributeAsync(attributeName).GetAwaiter().GetResult();

    /// <inheritdoc />
    public string GetElementCssPropertyValue(IElementWrapper elementWrapper, string cssPropertyName)
        => LocatorOf(elementWrapper)
            .EvaluateAsync<string>(
                "(e, name) => getComputedStyle(e).getPropertyValue(name)", cssPropertyName)
            .GetAwaiter()
            .GetResult();

    public Task WaitForNetworkIdleAsync(int maxSecondsToWait, bool failIfNotReady)
        => _engine.WaitForNetworkIdleAsync(maxSecondsToWait, failIfNotReady);

    /// <inheritdoc />
    public void ExecuteJS(string strToExecute) => RunScript(strToExecute);

    /// <inheritdoc />
    public IReadOnlyList<IElementWrapper> FindElementsByXPath(string xpath)
    {
        // Resolves the XPath in the scoped frame chain and wraps each match with the raw XPath as
        // its selector text.
        return PlaywrightElementReads.Matches(_engine.LocatorIn(_scopedFrameChain, "xpath=" + xpath))
            .Select(match => (IElementWrapper)new PlaywrightElementWrapper(match, xpath))
            .ToList();
    }

    /// <inheritdoc />
    public void ExecuteJS(string strToExecute, IElementWrapper element)
        => LocatorOf(element)
            .EvaluateAsync(PlaywrightScript.WrapWithElement(strToExecute))
            .GetAwaiter()
            .GetResult();

    /// <inheritdoc />
    public object ExecuteAndReturnJS(string strToExecute) => RunScript(strToExecute) ?? new object();

    /// <summary>
    /// Playwright's <c>EvaluateAsync</c> takes a single argument, so raw positional
    /// arguments are rejected. Callers that pass an element use the
    /// <see cref="IElementWrapper"/> overload.
    /// </summary>
    public object ExecuteAndReturnJS(string strToExecute, params object[] args)
    {
        // Positional arguments cannot be forwarded, so a call with any arguments throws rather
        // than running the script without them. A call with no arguments falls through to the
        // plain overload.
        if (args is { Length: > 0 })
        {
            throw new NotSupportedException(
                "PlaywrightWebAutomationIntegrator.ExecuteAndReturnJS does not support raw object[] arguments. " +
                "Use the IElementWrapper overload instead. " + args.Length + " arg(s) were silently dropped.");
        }

        return ExecuteAndReturnJS(strToExecute);
    }

    /// <inheritdoc />
    public object ExecuteAndReturnJS(string strToExecute, IElementWrapper element)
        => LocatorOf(element)
               .EvaluateAsync<object?>(PlaywrightScript.WrapWithElement(strToExecute))
               .GetAwaiter()
               .GetResult()
           ?? new object();

    /// <summary>
    /// Back onto <c>ExecuteJS</c>, run in the scoped frame when there is one.
    /// </summary>
    private object? RunScript(string script)
    {
        // With a scope set, the script is evaluated on the html element of the scoped frame, so it
        // runs in that frame's window. Without one, it runs in the page's main frame.
        if (_scopedFrameChain.Count > 0)
        {
            var scope = _engine.LocatorIn(_scopedFrameChain, "xpath=/html");
            return scope.EvaluateAsync<object?>(PlaywrightScript.Wrap(script)).GetAwaiter().GetResult();
        }

        return _engine.Page.EvaluateAsync<object?>(PlaywrightScript.Wrap(script)).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Selenium's <c>IJavaScriptExecutor.ExecuteAsyncScript</c>, given a time budget.
    /// The script hands its values back through <c>resolve</c>.
    /// </summary>
    public IDictionary<string, object?> ExecuteCyvovelScript(
        string script,
        int timeoutSeconds,
        CancellationToken token,
        IDictionary<string, string?>? cyvovelVariables = null)
    {
        // The helper builds the final script around the variables. The script is wrapped in a
        // promise whose resolve function is passed to it as its first argument, so the script
        // returns data by calling resolve. A script that never calls resolve runs until the time
        // budget ends.
        var helper = new CyvovelJavascriptHelper();
        var cyvovelScript = helper.CreateCyvovelScript(script, cyvovelVariables);

        try
        {
            var wrapped =
                "() => new Promise((resolve) => { (async function () {\n" + cyvovelScript + "\n}).call(null, resolve); })";

            // WaitAsync bounds only how long this call waits; it does not stop the evaluation in
            // the page. Running out throws TimeoutException, which is logged and rethrown as a
            // cancellation. A cancelled caller token propagates, and any other error becomes the
            // helper's error result.
            var result = _engine.Page.EvaluateAsync<JsonElement?>(wrapped)
                .WaitAsync(TimeSpan.FromSeconds(timeoutSeconds), token)
                .GetAwaiter().GetResult();

            var returnValues = AsDictionary(result);
            // A resolved value that is not a JSON object, or no value at all, becomes an error
            // result. Otherwise the helper receives the returned values along with the variables,
            // and the values are returned.
            if (returnValues is null)
            {
                return helper.CreateScriptExecutionErrorResult("The script returned nothing.");
            }

            helper.SetCyvovelVariables(returnValues, cyvovelVariables);
            return returnValues;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            throw;
        }
        catch (System.TimeoutException)
        {
            Logger.Error(LogCyvovelContext.WebPlayer, $"[PlaywrightEngine] The script did not finish within {timeoutSeconds}s.");
            throw new OperationCanceledException(token);
        }
        catch (Exception error)
        {
            Logger.Error(error, LogCyvovelContext.WebPlayer, "[PlaywrightEngine] The script failed to run.");
            return helper.CreateScriptExecutionErrorResult(error.Message);
        }
    }

    /// <summary>
    /// A JSON object as a dictionary; properties whose value is <c>null</c> are dropped.
    /// </summary>
    private static Dictionary<string, object?>? AsDictionary(JsonElement? element)
    {
        // Only a JSON object converts; anything else gives null. Properties whose value converts
        // to null are dropped, nested objects recurse, and arrays keep their null entries. For
        // example, {"a":1,"b":null,"c":[1,null]} gives a = 1L and c = [1L, null], with no b.
        if (element is not { ValueKind: JsonValueKind.Object } json)
        {
            return null;
        }

        var result = new Dictionary<string, object?>();
        foreach (var property in json.EnumerateObject())
        {
            var value = AsClrValue(property.Value);
            if (value is not null)
            {
                result[property.Name] = value;
            }
        }

        return result;
    }

    /// <summary>
    /// Numbers become long when they fit a 64-bit integer and double otherwise: 3 gives 3L and 2.5
    /// gives 2.5. Null and undefined kinds map to null.
    /// </summary>
    private static object? AsClrValue(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.Object => AsDictionary(element),
        JsonValueKind.Array => element.EnumerateArray().Select(AsClrValue).ToList(),
        JsonValueKind.String => element.GetString(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Number => element.TryGetInt64(out var integer) ? integer : element.GetDouble(),
        _ => null,
    };

    /// <summary>
    /// The globals object that user C# code runs against: the active page, its browser context, and
    /// the script variables as a dynamic object.
    /// </summary>
    public class PageObject
    {
        public required IPage Page;

        public required IBrowserContext Context;

        public required dynamic CyvovelVars;
    }

    /// <summary>
    /// Runs C# code against the active page, its context and the script variables.
    /// </summary>
    public async Task<(bool success, object returnVariables, string errorMessage, IDictionary<string, string?> additionalVariables)>
        ExecuteCSharpCode(
        string code,
        IDictionary<string, string?>? cyvovelVariables)
    {
        // User code gets a fixed budget of 60 seconds. With no active page, the method returns
        // failure without running anything, and the variables element of the tuple is null.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        var page = _engine.ActivePage;
        if (page is null)
        {
            return (false, new object(), "No page is open", null);
        }

        // The variables are converted to a dynamic object, so user code can read and set them as
        // members.
        dynamic cyvovelVariablesAsDynamic = PlayerLogic.Utils.CyvovelVariablesUtils.ToDynamic(cyvovelVariables);
        PageObject pageObject = new()
        {
            Page = page,
            Context = page.Context,
            CyvovelVars = cyvovelVariablesAsDynamic,
        };

        var (success, returnVariables, errorMessage) = await _cSharpUtils.ExecuteCodeAsync(
            code, pageObject,
            new[] { typeof(IPage).Assembly },
            new[] { "Microsoft.Playwright" },
            cts.Token);

        // The variables are read back from the dynamic object after the code runs, so changes the
        // code made to CyvovelVars are returned.
        return (success, returnVariables, errorMessage, PlayerLogic.Utils.CyvovelVariablesUtils.ToDictionary(cyvovelVariablesAsDynamic));
    }

    /// <summary>
    /// Back onto Selenium's <c>SaveDownloadManualy</c>. Only downloads after the
    /// instruction started count.
    /// </summary>
    public Task<bool> SaveDownloadAsync(string path, TimeSpan wait, CancellationToken token)
        => _engine.SaveDownloadAsync(path, wait, _lastInstructionStartedUtc, token);

    /// <inheritdoc />
    public async Task<string> GetScreenshot(CancellationToken? token = null)
    {
        try
        {
            // A screenshot failure that the probe classes as a failure to answer is logged and
            // returns an empty string rather than throwing.
            var screenshot = await _engine.TakeScreenshotAsync(false, token ?? CancellationToken.None);
            return Convert.ToBase64String(screenshot);
        }
        catch (Exception error) when (BrowserProbe.IsFailureToAnswer(error))
        {
            Logger.Warn(LogCyvovelContext.WebPlayer, $"[PlaywrightEngine] Could not capture a screenshot: {error.Message}");
            return string.Empty;
        }
    }

    /// <inheritdoc />
    public string GetScreenshotViaWindowCapture()
    {
        try
        {
            // The blocking form: it waits for the engine's screenshot and returns it as Base64, or
            // an empty string on a failure to answer.
            var screenshot = _engine.TakeScreenshotAsync().GetAwaiter().GetResult();
            return Convert.ToBase64String(screenshot);
        }
        catch (Exception error) when (BrowserProbe.IsFailureToAnswer(error))
        {
            Logger.Warn(LogCyvovelContext.WebPlayer, $"[PlaywrightEngine] Could not capture a screenshot: {error.Message}");
            return string.Empty;
        }
    }

    // ---- Tabs ------------------------------------------------------------

    /// <inheritdoc />
    public IEnumerable<Cyvovel.Infra.Model.BrowserTabInfo> GetTabs()
    {
        // Tab ids here are each tab's position, as a string. The sequence is projected lazily from
        // the tab list read at this call.
        return _engine.GetTabsAsync().GetAwaiter().GetResult()
            .Select(tab => new Cyvovel.Infra.Model.BrowserTabInfo
            {
                Id = tab.Index.ToString(),
                Index = tab.Index,
                IsActive = tab.IsActive,
            });
    }

    /// <inheritdoc />
    public IReadOnlyCollection<string> GetAllTabHandles()
    {
        // Handles are tab indices as strings, such as "0" and "1", which SwitchToTabHandle and
        // SwitchToTab parse back.
        return _engine.GetTabsAsync().GetAwaiter().GetResult()
            .Select(tab => tab.Index.ToString())
            .ToList();
    }

    /// <inheritdoc />
    public string GetCurrentTabHandle()
    {
        var tabs = _engine.GetTabsAsync().GetAwaiter().GetResult();
        // With no active tab, "0" is returned.
        return tabs.FirstOrDefault(tab => tab.IsActive)?.Index.ToString() ?? "0";
    }

    /// <inheritdoc />
    public void SwitchToTabHandle(string handle)
    {
        // A handle that is not a number is ignored, and no switch happens.
        if (int.TryParse(handle, out var index))
        {
            _engine.SwitchToTabAsync(TabMatch.ByIndex(index)).GetAwaiter().GetResult();
        }
    }

    /// <inheritdoc />
    public bool SwitchToTab(string tabId)
    {
        // A non-numeric id returns false without switching.
        if (int.TryParse(tabId, out var index))
        {
            return _engine.SwitchToTabAsync(TabMatch.ByIndex(index)).GetAwaiter().GetResult();
        }

        return false;
    }

    /// <inheritdoc />
    public Task<bool> SwitchToTab(PlayableScriptWebInstruction webInstruction)
    {
        // A recorded lookup strategy wins; without one, the tab is found by URL then title.
        if (webInstruction?.FindTabStrategy is { } strategy)
        {
            // Title uses the recorded parameter as a title to match. Index parses the parameter as
            // a number and returns false when it cannot. Any other strategy falls through to the
            // URL-then-title logic.
            switch (strategy)
            {
                case FindTabStrategyType.Title:
                    return _engine.SwitchToTabAsync(
                        new TabMatch(null, webInstruction.FindTabParameter));
                case FindTabStrategyType.Index:
                    if (!int.TryParse(webInstruction.FindTabParameter, out var index))
                    {
                        return Task.FromResult(false);
                    }

                    return _engine.SwitchToTabAsync(TabMatch.ByIndex(index));
            }
        }

        return SwitchToTabByLogicAsync(webInstruction);
    }

    /// <summary>
    /// Back onto Selenium's <c>SwitchToTabByCurrentLogic</c>: switches to the tab the step
    /// was recorded against, matched by URL then title.
    /// </summary>
    private async Task<bool> SwitchToTabByLogicAsync(PlayableScriptWebInstruction webInstruction)
    {
        // A null instruction fails, and a recording tab id of 0 succeeds without switching.
        // Otherwise the engine is asked for the recorded tab, matched by navigation URL and by the
        // recorded tab title.
        if (webInstruction is null)
        {
            return false;
        }

        if (webInstruction.RecordingTabId == 0)
        {
            return true;
        }

        var match = new TabMatch(webInstruction.NavigationUrl, RecordedTabTitle(webInstruction));
        return await _engine.SwitchToRecordedTabAsync(webInstruction.RecordingTabId, match);
    }

    /// <summary>The recorded `tabTitle` variable's value, if any.</summary>
    private static string? RecordedTabTitle(PlayableScriptWebInstruction webInstruction)
        => webInstruction.Variables?
            .FirstOrDefault(variable => variable.Name == "tabTitle"
                && !string.IsNullOrEmpty(variable.FinalValue))
            ?.FinalValue;

    /// <inheritdoc />
    public Task SwitchToInstructionTab(
        PlayableScriptWebInstruction webInstruction,
        bool isInNewTab,
        CancellationToken? token)
    {
        // When the step opened a tab, the tab registry is told to expect that id before the switch
        // runs.
        if (webInstruction.RecordingOpenedTabId != 0)
        {
            _engine.Tabs.ExpectOpenedTab(webInstruction.RecordingOpenedTabId);
        }

        return _engine.SwitchToRecordedTabAsync(
            webInstruction.RecordingTabId, new TabMatch(webInstruction.NavigationUrl), token ?? CancellationToken.None);
    }

    /// <inheritdoc />
    public string GetCurrentTabTitle()
    {
        // Empty when no tab is active.
        var tab = _engine.GetTabsAsync().GetAwaiter().GetResult().FirstOrDefault(tab => tab.IsActive);
        return tab?.Title ?? string.Empty;
    }

    /// <inheritdoc />
    public void CloseCurrentTab()
    {
        // Closes the active tab by its index. With no active tab, nothing happens.
        var tab = _engine.GetTabsAsync().GetAwaiter().GetResult().FirstOrDefault(tab => tab.IsActive);
        if (tab is not null)
        {
            _engine.CloseTabAsync(tab.Index).GetAwaiter().GetResult();
        }
    }

    /// <inheritdoc />
    public void SwitchToWindow(string playbackDomBrowserHwnd)
    {
        // No headed browser window to raise under Playwright.
    }

    /// <inheritdoc />
    public void ClearWindowHandlesList()
    {
    }

    /// <inheritdoc />
    public Task UpdateCurrentRunChromeTabIdToRecordingChromeTabId(
        int activeTabId, int recordingOpenedTabId, CancellationToken? token)
    {
        // Binds the recorded opened-tab id to the page now shown for activeTabId. Nothing happens
        // if that page is unknown or the recorded id is 0.
        var page = _engine.Tabs.PageFor(activeTabId);
        if (page is not null && recordingOpenedTabId != 0)
        {
            _engine.Tabs.Bind(recordingOpenedTabId, page);
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public int GetOriginalRecordTabId(int currentTabId)
    {
        // Maps a current tab id back, through its page, to the id that page is bound to. An id
        // with no page is returned unchanged.
        var page = _engine.Tabs.PageFor(currentTabId);
        return page is null ? currentTabId : _engine.Tabs.IdFor(page);
    }

    /// <inheritdoc />
    public Task SetCurrentRecordTabId(int chromeTabId, bool useCurrentWindowHandle = false, CancellationToken? token = null)
    {
        // Binds the recorded id to the active page when asked, and otherwise to the page opened
        // most recently.
        _engine.Tabs.Bind(chromeTabId, useCurrentWindowHandle ? _engine.ActivePage : _engine.LastOpenedPage);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public void CheckIfNeedToSetCurrentRecordTabId()
    {
    }

    /// <inheritdoc />
    public Task<bool> RecoverFromClosedTab(PlayableScriptWebInstruction webInstruction, CancellationToken? token)
    {
        // Closed-tab recovery always reports that nothing was recovered.
        return Task.FromResult(false);
    }

    /// <inheritdoc />
    public void RemoveTabFromCollection(int chromeTabId) => _engine.Tabs.Forget(chromeTabId);

    /// <inheritdoc />
    public bool CloseAlertDialog(bool isToAccept = true)
        => _engine.CloseAlertDialogAsync(isToAccept).GetAwaiter().GetResult();

    // ---- Cookies ---------------------------------------------------------

    /// <inheritdoc />
    public void CreateCookie(string name, string value, string domain, DateTime expiration)
    {
        // An expiration of DateTime.MinValue means none was given, and it becomes one year from
        // now. Every cookie set here uses path / under the resolved host.
        var cookie = new PlaybackCookie(
            Name: name,
            Value: value,
            Domain: CookieHost(domain),
            Path: "/",
            Expires: new DateTimeOffset(expiration == DateTime.MinValue ? DateTime.Now.AddYears(1) : expiration));
        _engine.AddCookieAsync(cookie).GetAwaiter().GetResult();
    }

    /// <inheritdoc />
    public void UpdateCookie(string name, string value, string domain)
    {
        // Updating sets a cookie with the same name, host and path but no expiry. A browser
        // replaces an existing cookie that has the same name, domain and path.
        var cookie = new PlaybackCookie(
            Name: name,
            Value: value,
            Domain: CookieHost(domain),
            Path: "/");
        _engine.AddCookieAsync(cookie).GetAwaiter().GetResult();
    }

    /// <inheritdoc />
    public bool VerifyCookieExists(string name, string domain)
    {
        // Existence is a name match plus a substring test of the cookie's domain against the host,
        // so a cookie set for a subdomain of the host also matches. A null cookie domain never
        // matches.
        var host = CookieHost(domain);
        return _engine.GetCookiesAsync().GetAwaiter().GetResult()
            .Any(cookie => cookie.Name == name && (cookie.Domain?.Contains(host) ?? false));
    }

    /// <inheritdoc />
    public void DeleteCookie(string name, string domain)
        => _engine.DeleteCookieAsync(name, CookieHost(domain)).GetAwaiter().GetResult();

    /// <summary>
    /// The host a cookie is stored under: the current page's host when no domain is
    /// given, the URL's host when the domain is a URL, else the domain as given.
    /// </summary>
    private string CookieHost(string domain)
    {
        // With no domain given, the host of the current page's URL is used.
        if (string.IsNullOrEmpty(domain))
        {
            return new Uri(_engine.Page.Url).Host;
        }

        // A domain given as an absolute URL with a host is reduced to that host. A bare host name
        // is not an absolute URI and is returned unchanged.
        if (Uri.TryCreate(domain, UriKind.Absolute, out var uri) && !string.IsNullOrEmpty(uri.Host))
        {
            return uri.Host;
        }

        return domain;
    }

    /// <inheritdoc />
    public OpenQA.Selenium.Cookie GetCookie(string name, string domain)
    {
        // Uses the same host resolution and domain test as VerifyCookieExists, and no match throws
        // InvalidOperationException. The Selenium cookie gets path / when none is stored, and a
        // UTC expiry or none.
        var host = CookieHost(domain);
        var match = _engine.GetCookiesAsync().GetAwaiter().GetResult()
            .FirstOrDefault(cookie => cookie.Name == name && (cookie.Domain?.Contains(host) ?? false))
            ?? throw new InvalidOperationException($"No cookie named '{name}'{(string.IsNullOrEmpty(domain) ? "" : " for domain '" + domain + "'")} exists.");

        return new OpenQA.Selenium.Cookie(
            match.Name,
            match.Value,
            match.Domain,
            match.Path ?? "/",
            match.Expires?.UtcDateTime);
    }

    // ---- Viewport / hwnd -------------------------------------------------

    /// <inheritdoc />
    public (int width, int height, float zoom) GetBrowserViewportSize()
    {
        // Width and height are truncated to whole pixels, and the device pixel ratio is returned
        // as the zoom.
        var (width, height, dpr) = _engine.GetViewportAsync().GetAwaiter().GetResult();
        return ((int)width, (int)height, (float)dpr);
    }

    /// <inheritdoc />
    public bool SetBrowserViewportSize(int targetViewportWidth, int targetViewportHeight)
    {
        // Always reports success once the engine call returns; a failure surfaces as an exception
        // instead.
        _engine.SetViewportAsync(targetViewportWidth, targetViewportHeight).GetAwaiter().GetResult();
        return true;
    }

    /// <inheritdoc />
    public double GetScreenRatio()
    {
        // The screen ratio is the engine's device pixel ratio.
        var (_, _, dpr) = _engine.GetViewportAsync().GetAwaiter().GetResult();
        return dpr;
    }

    /// <summary>
    /// Back onto Selenium's <c>CurrentBrowserHwnd</c>. There is no window handle to report.
    /// </summary>
    public IntPtr CurrentBrowserHwnd
    {
        // Always zero: no window handle is reported.
        get => IntPtr.Zero;
    }

    /// <inheritdoc />
    public IntPtr FocusOnWebDriverWindowAndSetZoomTo100()
    {
        return IntPtr.Zero;
    }

    /// <inheritdoc />
    public Task FocusOnWebDriverWindow(CancellationToken? cancellationToken = null)
    {
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public void SetFocusToHwnd(IntPtr hwnd)
    {
    }

    /// <inheritdoc />
    public void MaximizeHwnd(IntPtr hwnd)
    {
    }

    /// <inheritdoc />
    public ChromiumSeleniumIntegrator.WindowState GetWindowState() => default;

    /// <inheritdoc />
    public void RestoreWindowState(ChromiumSeleniumIntegrator.WindowState original)
    {
    }

    /// <inheritdoc />
    public bool IsWindowMaximized() => false;

    // ---- Extension / diagnostics -----------------------------------------

    /// <inheritdoc />
    public bool UserHasExtensionInstallBlocklist() => false;

    /// <inheritdoc />
    public bool HasBlockAllExtensionPolicy() => false;

    /// <inheritdoc />
    public bool HasAllowlistExtension() => false;

    /// <inheritdoc />
    public bool IsExtensionInstalledInCyvovelDir() => false;

    /// <inheritdoc />
    public bool UserHasReleasedExtensionInstalled() => false;

    /// <inheritdoc />
    public void SetupReleasedExtensionUsage(bool userHasBlocklist)
    {
    }

    /// <inheritdoc />
    public void SetIsFromAgent(bool isRunFromAgent)
    {
    }

    // ---- Extension-only members: every invocation is a no-op --------------------

    /// <inheritdoc />
    public void SetSendMessageToExtension(EventHandler<string> SendMessage)
    {
    }

    /// <inheritdoc />
    public void RemoveSendMessageToExtension(EventHandler<string> SendMessage)
    {
    }

    /// <inheritdoc />
    public void UpdateTabIdResponse(string response)
    {
    }

    /// <inheritdoc />
    public void UpdateTabNameResponse(string response)
    {
    }

    /// <inheritdoc />
    public void UpdateElementsByTextResponse(string response)
    {
    }

    /// <inheritdoc />
    public void TriggerEnrichmentAction(string uid)
    {
    }

    /// <inheritdoc />
    public void RemoveTheWordAttribute()
    {
    }

    /// <inheritdoc />
    public void GetBrowserLogsWithSelenium()
    {
        // Flushes the engine's collected browser log; no Selenium call is involved.
        _engine.FlushBrowserLog();
    }

    /// <inheritdoc />
    public void GetDriverLogsWithSelenium()
    {
        // No IWebDriver to request browser or driver logs from.
    }

    /// <inheritdoc />
    public void HighlightElement(IElementWrapper elementWrapper, bool success)
        => LocatorOf(elementWrapper)
            .EvaluateAsync("(e, color) => { e.style.border = '1.5px solid ' + color; e.setAttribute('cyvovelAttribute', 'highlight'); }", success ? "green" : "red")
            .GetAwaiter()
            .GetResult();

    /// <inheritdoc />
    public void ClearHighlights(List<IElementWrapper> elements)
        => elements.ForEach(element => LocatorOf(element).EvaluateAsync("e => { e.style.border = 'none'; }").GetAwaiter().GetResult());

    /// <inheritdoc />
    public void HighlightLocationPoint(int x, int y, int width, int height, float zoom)
    {
    }

    /// <inheritdoc />
    public Dictionary<string, string> GetCurrentDOM(bool focusOnWindow = true)
    {
        // focusOnWindow is inert: Playwright has no foreground to seize.
        return new Dictionary<string, string>
        {
            [_engine.Page.Url] = _engine.Page.ContentAsync().GetAwaiter().GetResult(),
        };
    }

    /// <inheritdoc />
    public Dictionary<string, string> GetAllDOMs(bool includeIframes = true)
    {
        // Frames are keyed by URL, so when two frames share a URL, only the last one's HTML is
        // kept. The main frame is among Page.Frames, so it appears here too.
        var result = new Dictionary<string, string>();
        foreach (var frame in _engine.Page.Frames)
        {
            result[frame.Url] = frame.ContentAsync().GetAwaiter().GetResult();
        }

        return result;
    }

    /// <inheritdoc />
    public void GetHtmlsWithMarkWords(string word, bool isInput, List<string> htmls, bool isTypingInsideInput)
        => PlaywrightHtmlMarker.CollectAsync(_engine.Page, word, isInput, htmls, isTypingInsideInput)
            .GetAwaiter().GetResult();

    /// <inheritdoc />
    public void GetHtmlsWithMarkWordsAndIframePath(
        string word,
        bool isInput,
        List<(string IframePath, List<DomData> Documents)> results,
        bool isTypingInsideInput)
        => PlaywrightHtmlMarker.CollectWithIframePathAsync(_engine.Page, word, isInput, results, isTypingInsideInput)
            .GetAwaiter().GetResult();

    /// <inheritdoc />
    public async Task<string> FindElementsByVisibleText(string searchText)
    {
        // A null naming policy keeps the C# property names unchanged in the JSON.
        var matches = await PlaywrightHtmlMarker.FindByVisibleTextAsync(_engine.Page, searchText);
        return System.Text.Json.JsonSerializer.Serialize(new ElementsByTextResponse { Matches = matches }, new System.Text.Json.JsonSerializerOptions
        {
            PropertyNamingPolicy = null,
        });
    }

    /// <inheritdoc />
    public bool GetIframesForWebGui()
        => _engine.Page.Locator("iframe[title='Application']").CountAsync().GetAwaiter().GetResult() > 0;

    /// <summary>
    /// The remaining Selenium-only contracts are rejected explicitly.
    /// </summary>
    public IWebElement SwitchToActiveElement()
        => Unsupported<IWebElement>("SwitchToActiveElement", "Returns IWebElement.");

    /// <summary>
    /// This member and the Selenium-typed members after it all throw NotSupportedException through
    /// NotSupported or Unsupported.
    /// </summary>
    public ReadOnlyCollection<IWebElement> FindElements(By by)
        => Unsupported<ReadOnlyCollection<IWebElement>>("FindElements", "Takes By and returns IWebElement.");

    public void ExecuteJS(string strToExecute, IWebElement parameter)
        => throw NotSupported("ExecuteJS", "Takes an IWebElement parameter.");

    public string GetElementTextUsingJavascript(IWebElement element)
        => Unsupported<string>("GetElementTextUsingJavascript", "Takes IWebElement.");

    public void ScrollByMouse(IWebElement element, int scrollY, int ScrollX = 0)
        => throw NotSupported("ScrollByMouse", "Takes IWebElement. Playwright scrolls as part of actionability.");

    public void ScrollByMouse(IWebElement element)
        => throw NotSupported("ScrollByMouse", "Takes IWebElement. Playwright scrolls as part of actionability.");

    public ChromiumSeleniumIntegrator.ScrollDirection GetHorizontalScrollDirection(IWebElement targetCell)
        => Unsupported<ChromiumSeleniumIntegrator.ScrollDirection>(
            "GetHorizontalScrollDirection", "Takes IWebElement. Table scrolling itself works — PlaywrightTableEngine implements this over ITableElementHandle.");

    public bool IsCellInWindow(IWebElement targetCell)
        => Unsupported<bool>(
            "IsCellInWindow", "Takes IWebElement. Table scrolling itself works — PlaywrightTableEngine implements this over ITableElementHandle.");

    public void SwitchToFrameByElement(IWebElement frameElement)
        => throw NotSupported("SwitchToFrameByElement", "Takes IWebElement. Frames are addressed by the FrameLocator chain.");

    /// <summary>
    /// "localhost:port" of the browser's debugger.
    /// </summary>
    public string GetDebuggerAddress() => $"localhost:{DebuggerPort}";
}
