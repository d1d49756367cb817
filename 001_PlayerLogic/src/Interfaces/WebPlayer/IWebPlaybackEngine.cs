using Microsoft.Playwright;
using TelraVan.Player.PlayableScript;
using TelraVan.WebRecorder;
using PlayerLogic.WebPlayer.Playwright;
using PlayerLogic.WebPlayer.WebSelectors;

namespace PlayerLogic.Interfaces.WebPlayer;

/// <summary>
/// A playback session. One instance = one live browser. Owns its run loop (started by the
/// adapter as an async task it knows how to await or wrap). Must run on a single, dedicated
/// thread.
/// </summary>
public interface IWebPlaybackEngine : IDisposable
{
    /// <summary>
    /// A display name for the engine behind this session.
    /// </summary>
    string EngineName { get; }

    /// <summary>
    /// False until StartAsync has opened the browser; every other call needs a live browser.
    /// </summary>
    bool IsStarted { get; }

    /// <summary>Opens the browser.</summary>
    Task StartAsync(WebRecorderBrowserType browserType, CancellationToken token = default);

    /// <summary>Navigates the current page to <paramref name="url"/> (absolute; converted by the adapter).</summary>
    Task NavigateAsync(string url, CancellationToken token = default);

    /// <summary>Current page viewport as (X, Y, Zoom). Zoom is always 1 in Playwright.</summary>
    Task<(double X, double Y, double Zoom)> GetViewportAsync(CancellationToken token = default);

    /// <summary>Sets the page viewport size, in CSS pixels.</summary>
    Task SetViewportAsync(int width, int height, CancellationToken token = default);

    /// <summary>
    /// Non-throwing crude probe returning <see cref="ElementProbe"/> on how the selector matched.
    /// Used for highlight-only operations. For the real click/fill/select/press actions use the
    /// dedicated methods below—those contain the recorder's search logic.
    /// </summary>
    Task<ElementProbe> ProbeAsync(WebSelector selector, IReadOnlyList<PlaywrightFrameChain.FrameStep> frameChain,
        CancellationToken token = default);

    /// <summary>
    /// Clicks the element matching <paramref name="selector"/> inside <paramref name="frameChain"/>,
    /// using the recorder's internal strategy (visibility by OffsetParent, scrollIntoView,
    /// LocateClickCenter, blocking-overlay detection, refresh, and overlay cleanup). Returns the
    /// raw step result.
    /// </summary>
    Task<ElementSearchVerdict> ClickAsync(WebSelector selector, IReadOnlyList<PlaywrightFrameChain.FrameStep> frameChain,
        CancellationToken token = default);

    /// <summary>
    /// Fills (or simulates typing in) the element matching <paramref name="selector"/> inside
    /// <paramref name="frameChain"/>. Uses the recorder's FillInputText helper (caret support,
    /// InnerText fallback, Enter for send-with-Enter widgets). Returns step result.
    /// </summary>
    Task<ElementSearchVerdict> FillAsync(WebSelector selector, string text,
        IReadOnlyList<PlaywrightFrameChain.FrameStep> frameChain,
        CancellationToken token = default);

    /// <summary>
    /// Selects the option in a SelectList matching <paramref name="value"/> (locator SelectOption,
    /// with OffsetParent/refresh/error handling). Returns step result.
    /// </summary>
    Task<ElementSearchVerdict> SelectOptionAsync(WebSelector selector, string value,
        IReadOnlyList<PlaywrightFrameChain.FrameStep> frameChain,
        CancellationToken token = default);

    /// <summary>
    /// Presses <paramref name="key"/> (key press in the browser key-name format, the caller maps to equivalent recorded + the recorded key format).
    /// Returns step result.
    /// </summary>
    Task<ElementSearchVerdict> PressKeyAsync(WebSelector selector, string key,
        IReadOnlyList<PlaywrightFrameChain.FrameStep> frameChain,
        CancellationToken token = default);

    /// <summary>
    /// Reads the text content of the element matching <paramref name="selector"/> inside
    /// <paramref name="frameChain"/> (Playwright InnerTextAsync).
    /// </summary>
    Task<string> GetTextAsync(WebSelector selector, IReadOnlyList<PlaywrightFrameChain.FrameStep> frameChain,
        CancellationToken token = default);

    /// <summary>Clicks at a point recorded as a percentage of the element's width/height.</summary>
    Task<CoordinateClickResult> ClickAtRecordedLocationAsync(ElementLocationData locationData,
        CancellationToken token = default);

    /// <summary>Lists the open page tabs (index, URL, top document title).</summary>
    Task<IReadOnlyList<TabDescriptor>> GetTabsAsync(CancellationToken token = default);

    /// <summary>Switches to a tab by index or by case-insensitive URL/title substring.</summary>
    Task<bool> SwitchToTabAsync(TabMatch match, CancellationToken token = default);

    /// <summary>Closes a tab by index (a no-op when it is the last open page).</summary>
    Task CloseTabAsync(int tabIndex, CancellationToken token = default);

    /// <summary>Screenshot of the current page (the integration contract is the raw bytes).</summary>
    Task<byte[]> TakeScreenshotAsync(bool fullPage = false, CancellationToken token = default);

    /// <summary>Closes the pending page-level JavaScript dialog (e.g. alert/confirm/prompt)
    /// when one is awaiting a decision on this page. Returns <c>true</c> when a dialog was
    /// pending at the moment of the call and was closed; <c>false</c> when there was no
    /// pending dialog. The decision is <paramref name="isToAccept"/> and, for prompts, the
    /// recorded <c>Value</c> text. The pending dialog message is exposed through
    /// <see cref="PendingDialogMessage"/> before this call closes the dialog.</summary>
    Task<bool> CloseAlertDialogAsync(bool isToAccept, CancellationToken token = default);

    /// <summary>The message text of the page JavaScript dialog pending for a possible Closing
    /// action on the current page, or <c>null</c> when there is no pending dialog. Cleared when the
    /// dialog closes.</summary>
    string PendingDialogMessage { get; }

    /// <summary>Adds a browser cookie.</summary>
    Task AddCookieAsync(PlaybackCookie cookie, CancellationToken token = default);

    /// <summary>Returns the browser cookies (all, all browser domains).</summary>
    Task<IReadOnlyList<PlaybackCookie>> GetCookiesAsync(CancellationToken token = default);

    /// <summary>
    /// Runs JavaScript in the current page and returns the result as <typeparamref name="T"/>
    /// (the Playwright counterpart of the recorder's JsReadString '.ToString()' reads).
    /// </summary>
    Task<T> ExecuteScriptAsync<T>(string script, CancellationToken token = default);

    /// <summary>Stops the playback loops and lets the owning thread dispose the session.</summary>
    Task StopAsync();
}
