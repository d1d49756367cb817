using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Microsoft.Playwright;

namespace PlayerLogic.WebPlayer.Playwright;

/// <summary>
/// Stands in for the WebRecorder component when recording runs on Playwright.
///
/// Three of its jobs:
/// <list type="number">
///   <item><description>Inject the recorder into the pages and expose the binding it reports through.</description></item>
///   <item><description>Receive the actions the recorder produces and forward them to the
///                         player as if they had come from the extension.</description></item>
///   <item><description>Occupy the player's <c>/extension</c> endpoint for the duration of a recording
///                         and answer its start and stop messages.</description></item>
/// </list>
/// </summary>
public sealed class PlaywrightRecorderBridge : IAsyncDisposable
{
    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

    /// <summary>Name of the binding the injected recorder calls.</summary>
    public const string BindingName = "__cyvovelRecorderHost";

    /// <summary>Envelope serializer: camelCase property names.</summary>
    private static readonly JsonSerializerOptions SerializerOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>
    /// How long a recorded action waits for its primed screenshot before the screenshot is taken afresh.
    /// </summary>
    private static readonly TimeSpan PrimedCaptureWait = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Longest a navigation may follow a recorded action and still be discarded as its consequence.
    /// </summary>
    private static readonly TimeSpan NavigationFollowsActionWindow = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Longest a redirect chain spans: a navigation within this of the previously recorded one is
    /// treated as its continuation and not recorded.
    /// </summary>
    private static readonly TimeSpan RedirectChainWindow = TimeSpan.FromSeconds(8);

    private readonly string _extensionDirectory;
    private readonly int _playerWebSocketPort;
    private readonly Func<IPage> _activePage;
    private readonly PlaywrightTabRegistry _tabs;

    private IBrowserContext _context = null!;
    private ClientWebSocket? _socket;
    private Task? _receiveLoop;

    /// <summary>The last right click the recorder reported.</summary>
    private JsonElement? _heldRightClick;

    /// <summary>In-flight Chrome DevTools Protocol sessions, one per page, built on first use.</summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<IPage, Task<ICDPSession>> _cdpSessions = new();

    /// <summary>Serializes writes to the player socket; the receive loop runs on its own task.</summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly CancellationTokenSource _closing = new();
    private readonly PlaywrightBrowserProvider? _browserProvider;
    /// <summary>The player's message type for a go-to-URL instruction.</summary>
    private const int AddGoToUrlInstruction = 1;

    /// <summary>
    /// When the last recorded action was forwarded to the player; MinValue until one is.
    ///
    /// Consulted by the navigation watcher: a page that loads inside the window after one of these is
    /// the consequence of that action and must not be recorded again.
    /// </summary>
    private DateTime _lastRecordedActionAt = DateTime.MinValue;

    /// <summary>When a navigation was last forwarded; used to follow a redirect chain to its landing URL.</summary>
    private DateTime _lastRecordedNavigationAt = DateTime.MinValue;

    /// <summary>
    /// Last screenshot taken, reused when a later capture yields nothing.
    /// </summary>
    private string _lastCapture = string.Empty;

    /// <summary>
    /// A screenshot started when the recorder primes one, used by the next forwarded action.
    /// </summary>
    private Task<string>? _primedCapture;

    /// <summary>Timeout of a Playwright screenshot.</summary>
    private const float ScreenshotTimeoutMs = 2000f;

    /// <summary>JPEG quality (0-100) of the screenshots.</summary>
    private const int ScreenshotQuality = 50;

    public PlaywrightRecorderBridge(
        string extensionDirectory,
        int playerWebSocketPort,
        Func<IPage> activePage,
        PlaywrightTabRegistry tabs,
        PlaywrightBrowserProvider? browserProvider = null)
    {
        _extensionDirectory = extensionDirectory;
        _playerWebSocketPort = playerWebSocketPort;
        _activePage = activePage;
        _tabs = tabs;
        _browserProvider = browserProvider;
    }

    /// <summary>
    /// True between the player's recordingStarted and recordingStopped. Gates the navigation observer
    /// and is handed to the message router.
    /// </summary>
    public bool IsRecording { get; private set; }

    /// <summary>Exposes the recorder receiver, injects the recorder and opens the player socket.</summary>
    public async Task StartAsync(IBrowserContext context, CancellationToken token = default)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        var script = RecorderScripts.Compose(_extensionDirectory);

        if (_browserProvider is not null)
        {
            // With a browser provider, messages come through its hook rather than a binding
            // exposed here; DisposeAsync clears that hook again.
            _browserProvider.OnRecorderHostMessage = HandlePageMessageAsync;
            await _browserProvider.EnsureRecorderBridgeScriptAsync(script);
        }
        else
        {
            await _context.ExposeBindingAsync<JsonElement, Task<object?>>(BindingName, (source, message) => HandlePageMessageAsync(source, message));
            await _context.AddInitScriptAsync(script);
        }

        Cyvovel.Infra.Log.LoggerExtensions.Info(Logger, Cyvovel.Infra.Log.LogCyvovelContext.AI_Allatec_AutomationRecorderProvider,
            $"[PlaywrightRecorder] Recorder injected ({script.Length} chars) and binding '{BindingName}' exposed.");

        // Subscribing before the loop means pages opened from here on are watched by the event,
        // and pages already present by the loop.
        _context.Page += OnPageOpened;
        // Pages present before the observer was attached.
        foreach (var page in _context.Pages) WatchNavigations(page);

        // Documents loaded before the init script existed only get it on their next navigation.
        await InjectIntoLoadedDocumentsAsync(script);
        // Connected last, so the page binding and navigation watchers already exist when the
        // player's start message can arrive.
        await ConnectToPlayerAsync(token);
    }

    private async Task InjectIntoLoadedDocumentsAsync(string script)
    {
        foreach (var page in _context.Pages)
        {
            foreach (var frame in page.Frames)
            {
                try
                {
                    await frame.EvaluateAsync(script);
                }
                catch (PlaywrightException error)
                {
                    // A frame that navigated away between the snapshot and the call is not an error;
                    // the init script will cover it on its next load.
                    Cyvovel.Infra.Log.LoggerExtensions.Debug(Logger, Cyvovel.Infra.Log.LogCyvovelContext.AI_Allatec_AutomationRecorderProvider,
                        $"[PlaywrightRecorder] Could not inject into {frame.Url}: {error.Message}");
                }
            }
        }
    }

    /// <summary>
    /// Handles one message raised by the page; whatever this returns is the value the page sees.
    /// </summary>
    private async Task<object?> HandlePageMessageAsync(BindingSource source, JsonElement message)
    {
        try
        {
            // The router gets the current recording state, so the same page message can be handled
            // differently inside and outside a recording.
            var decision = ExtensionMessageRouter.Decide(message, IsRecording);
            switch (decision.Handling)
            {
                case ExtensionMessageRouter.Handling.AcknowledgeWebSocketConfig:
                    return new { isSuccess = true };

                case ExtensionMessageRouter.Handling.ReportRecordingState:
                    return new { isRecording = IsRecording };

                case ExtensionMessageRouter.Handling.AnswerWithScreenshot:
                    return await CaptureAsync(source.Page);

                case ExtensionMessageRouter.Handling.PrimeScreenshot:
                    // Taken now so the action that follows can use it.
                    _primedCapture = CaptureImageAsync(source.Page);
                    return null;

                case ExtensionMessageRouter.Handling.RelayToFrames:
                    await RelayAsync(source.Page, message);
                    return null;

                case ExtensionMessageRouter.Handling.HoldRightClick:
                    // Cloned because the element belongs to a document that may not outlive this
                    // call.
                    _heldRightClick = message.Clone();
                    return null;

                case ExtensionMessageRouter.Handling.NoteNewContentScript:
                    await AnnounceRecordingModeAsync(source.Frame);
                    return null;

                case ExtensionMessageRouter.Handling.Ignore:
                case ExtensionMessageRouter.Handling.RememberCaptureData:
                    return null;

                case ExtensionMessageRouter.Handling.ForwardToPlayer:
                    // Stamped before forwarding, so a navigation the action causes while the
                    // screenshot is taken already falls inside NavigationFollowsActionWindow.
                    _lastRecordedActionAt = DateTime.UtcNow;
                    await ForwardToPlayerAsync(source.Page, message, decision.MessageType);
                    return null;

                default:
                    return null;
            }
        }
        catch (Exception error)
        {
            Cyvovel.Infra.Log.LoggerExtensions.Error(Logger, Cyvovel.Infra.Log.LogCyvovelContext.AI_Allatec_AutomationRecorderProvider,
                $"[PlaywrightRecorder] Failed to handle a message from the page: {error}");
            // Any failure returns null to the page instead of throwing into the page's binding
            // call.
            return null;
        }
    }

    private async Task ForwardToPlayerAsync(IPage page, JsonElement message, int messageType)
    {
        var payload = ToDictionary(message);

        // Filled in here when the page sent none.
        if (!payload.TryGetValue("screenshot", out var screenshot) || screenshot is not string text || text.Length == 0)
        {
            // A missing, non-string or empty screenshot is all treated as none.
            payload["screenshot"] = await BestEffortScreenshotAsync(page);
        }
        payload["tabId"] = TabIdOf(page);
        payload["openedTabId"] = _tabs.LastOpenedTabId;
        // The opened-tab id goes out with exactly one message and is then cleared, so a later
        // action does not claim the same tab.
        _tabs.ClearLastOpenedTabId();

        await SendToPlayerAsync(payload, messageType, false);
    }

    /// <summary>
    /// Passes a cross-domain frame reply to the frames of the page that reported the event.
    /// </summary>
    private async Task RelayAsync(IPage page, JsonElement message)
    {
        var reply = new Dictionary<string, object?>
        {
            ["type"] = "getFrameOnCrossDomain",
            ["frameDepth"] = ReadInt(message, "frameDepth"),
            ["screenY"] = ReadInt(message, "screenY"),
            ["eventId"] = ReadInt(message, "eventId")
        };
        await DeliverToFramesAsync(page, reply);
    }

    /// <summary>
    /// Tells a content script attached to <paramref name="frame"/> whether a recording is underway.
    /// </summary>
    private async Task AnnounceRecordingModeAsync(IFrame? frame)
    {
        if (frame is null) return;

        object message = IsRecording
            ? new { type = "startRecordingMode", tabId = TabIdOf(frame.Page), recorderType = new { } }
            : new { type = "stopRecordingMode", tabId = TabIdOf(frame.Page) };

        try
        {
            // The guard makes this a no-op in a frame where the recorder has not defined its
            // delivery function.
            await frame.EvaluateAsync("m => window.__cyvovelDeliverToRecorder && window.__cyvovelDeliverToRecorder(m)", message);
        }
        catch (PlaywrightException)
        {
            // The frame vanished between the attach and the call; the next one will be told.
        }
    }

    /// <summary>
    /// Delivers a message to every frame on the page.
    /// </summary>
    private async Task DeliverToFramesAsync(IPage? page, object message)
    {
        if (page is null) return;

        foreach (var frame in page.Frames)
        {
            try
            {
                await frame.EvaluateAsync("m => window.__cyvovelDeliverToRecorder && window.__cyvovelDeliverToRecorder(m)", message);
            }
            catch (PlaywrightException)
            {
            }
        }
    }

    private async Task<object> CaptureAsync(IPage? page)
    {
        var image = await CaptureImageAsync(page);

        return new { isSuccess = true, imageDataUrl = image };
    }

    private async Task<string> CaptureImageAsync(IPage? page)
    {
        // Falls back to the active page when the message had no page; an empty string means no
        // screenshot.
        var target = page ?? _activePage();
        if (target is null)
        {
            return string.Empty;
        }

        // CDP first: Page.captureScreenshot encodes the JPEG in one step.
        try
        {
            var session = await CdpSessionAsync(target);
            if (session is not null)
            {
                var result = await session.SendAsync("Page.captureScreenshot", new Dictionary<string, object?>
                {
                    ["format"] = "jpeg",
                    ["quality"] = ScreenshotQuality
                });
                if (result.HasValue && result.Value.TryGetProperty("data", out var data) &&
                    data.ValueKind == JsonValueKind.String)
                {
                    var url = "data:image/jpeg;base64," + data.GetString();
                    // Remembered so BestEffortScreenshotAsync can reuse it when a later capture
                    // yields nothing.
                    _lastCapture = url;
                    return url;
                }
            }
        }
        catch (Exception error)
        {
            Cyvovel.Infra.Log.LoggerExtensions.Debug(Logger, Cyvovel.Infra.Log.LogCyvovelContext.AI_Allatec_AutomationRecorderProvider,
                "[PlaywrightRecorder] CDP screenshot unavailable, using Playwright's. (" + error.Message + ")");
        }

        try
        {
            // Quality is not set on this path, so its JPEG may differ from the CDP one.
            var pngs = await target.ScreenshotAsync(new PageScreenshotOptions
            {
                Type = ScreenshotType.Jpeg,
                Timeout = ScreenshotTimeoutMs
            });

            var url = "data:image/jpeg;base64," + Convert.ToBase64String(pngs);
            _lastCapture = url;
            return url;
        }
        catch (PlaywrightException error)
        {
            // A page that has not settled yields nothing here; the step is recorded without a screenshot.
            Cyvovel.Infra.Log.LoggerExtensions.Debug(Logger, Cyvovel.Infra.Log.LogCyvovelContext.AI_Allatec_AutomationRecorderProvider,
                $"[PlaywrightRecorder] Screenshot unavailable; recording the step without one. ({error.Message})");
            return string.Empty;
        }
    }

    /// <summary>The page's CDP session, built on first use.</summary>
    private async Task<ICDPSession?> CdpSessionAsync(IPage page)
    {
        try
        {
            // Caching the task, not the session, makes concurrent callers on one page share a
            // single session request.
            return await _cdpSessions.GetOrAdd(page, p => _context.NewCDPSessionAsync(p));
        }
        catch (Exception)
        {
            // Do not keep a faulted task cached: one refused session must not rule out every later
            // attempt on the same page.
            _cdpSessions.TryRemove(page, out _);
            throw;
        }
    }

    private async Task<string> BestEffortScreenshotAsync(IPage? page)
    {
        var primed = _primedCapture;
        _primedCapture = null;

        if (primed is not null)
        {
            // Waiting is bounded: after 500 ms a fresh screenshot is taken even if the primed one
            // finishes later. Result is read only when the primed task has completed.
            var finished = await Task.WhenAny(primed, Task.Delay(PrimedCaptureWait));
            if (finished == primed && primed.Result.Length > 0)
            {
                return primed.Result;
            }
        }

        var fresh = await CaptureImageAsync(page);
        // The last successful capture is reused, possibly of an earlier page; it stays empty if
        // nothing was ever captured.
        return fresh.Length > 0 ? fresh : _lastCapture;
    }

    private void OnPageOpened(object? sender, IPage page)
    {
        WatchNavigations(page);
    }

    private void WatchNavigations(IPage page)
    {
        page.FrameNavigated += OnFrameNavigated;
    }

    /// <summary>
    /// FrameNavigated fires for every frame, so only the top frame's document is recorded.
    /// </summary>
    private async void OnFrameNavigated(object? sender, IFrame frame)
    {
        try
        {
            // Only top-frame navigations during a recording are considered.
            if (!IsRecording || frame.ParentFrame is not null)
            {
                return;
            }

            var url = frame.Url;
            if (string.IsNullOrEmpty(url) || url == "about:blank")
            {
                return;
            }

            var now = DateTime.UtcNow;
            // Example: an action at 10.0 s and a navigation at 11.5 s is skipped; one at 12.1 s
            // goes on to the redirect check.
            if (now - _lastRecordedActionAt < NavigationFollowsActionWindow)
            {
                Cyvovel.Infra.Log.LoggerExtensions.Debug(Logger, Cyvovel.Infra.Log.LogCyvovelContext.AI_Allatec_AutomationRecorderProvider,
                    $"[PlaywrightRecorder] Not recording navigation to {url}: it follows an action already recorded.");
                return;
            }

            // Example: navigations at 0 s and 7 s record only the first; one at 9 s is recorded.
            // The timestamp moves only when a navigation is recorded, so a chain longer than 8 s
            // records a later hop.
            if (now - _lastRecordedNavigationAt < RedirectChainWindow)
            {
                Cyvovel.Infra.Log.LoggerExtensions.Debug(Logger, Cyvovel.Infra.Log.LogCyvovelContext.AI_Allatec_AutomationRecorderProvider,
                    $"[PlaywrightRecorder] Not recording navigation to {url}: redirect of the one just recorded.");
                return;
            }
            _lastRecordedNavigationAt = now;

            var page = frame.Page;
            // dynamic because CaptureAsync returns an anonymous object; imageDataUrl is read by
            // name at run time.
            dynamic capture = await CaptureAsync(page);
            var message = new Dictionary<string, object?>
            {
                ["tabId"] = TabIdOf(page),
                ["newUrl"] = url,
                ["screenshot"] = capture.imageDataUrl,
                ["openedTabId"] = _tabs.LastOpenedTabId,
                ["checkPageLoad"] = false
            };
            await SendToPlayerAsync(message, AddGoToUrlInstruction, false);
            // Cleared after the send so the opened-tab id travels with this navigation.
            _tabs.ClearLastOpenedTabId();

            Cyvovel.Infra.Log.LoggerExtensions.Info(Logger, Cyvovel.Infra.Log.LogCyvovelContext.AI_Allatec_AutomationRecorderProvider, 
                $"[PlaywrightRecorder] Recorded navigation to {url}.");
        }
        catch (Exception error)
        {
            Cyvovel.Infra.Log.LoggerExtensions.Warn(Logger, Cyvovel.Infra.Log.LogCyvovelContext.AI_Allatec_AutomationRecorderProvider, 
                $"[PlaywrightRecorder] Failed to record a navigation: {error.Message}");
        }
    }

    private async Task ConnectToPlayerAsync(CancellationToken token)
    {
        _socket = new ClientWebSocket();
        var uri = new Uri($"ws://127.0.0.1:{_playerWebSocketPort}/extension");
        await _socket.ConnectAsync(uri, token);
        Cyvovel.Infra.Log.LoggerExtensions.Info(Logger, Cyvovel.Infra.Log.LogCyvovelContext.AI_Allatec_AutomationRecorderProvider,
            $"[PlaywrightRecorder] Connected to the player at {uri} in place of the extension.");
        _receiveLoop = Task.Run(ReceiveFromPlayerAsync);
    }

    /// <summary>
    /// Receives the player's messages until the socket closes or the bridge is disposed.
    /// </summary>
    private async Task ReceiveFromPlayerAsync()
    {
        // A message larger than the buffer arrives in pieces, which the inner loop joins until
        // EndOfMessage.
        var buffer = new byte[65536];

        while (!_closing.IsCancellationRequested && _socket?.State == WebSocketState.Open)
        {
            try
            {
                var message = new StringBuilder();
                WebSocketReceiveResult result;
                do
                {
                    result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), _closing.Token);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        return;
                    }
                    // Each piece is decoded on its own, so a multibyte UTF-8 character split
                    // across two pieces is not decoded as one character.
                    message.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                }
                while (!result.EndOfMessage);

                await HandlePlayerMessageAsync(message.ToString());
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception error)
            {
                Cyvovel.Infra.Log.LoggerExtensions.Warn(Logger, Cyvovel.Infra.Log.LogCyvovelContext.AI_Allatec_AutomationRecorderProvider,
                    $"[PlaywrightRecorder] Error reading from the player socket: {error.Message}");
                // Any read error ends the loop for good; nothing reconnects.
                return;
            }
        }
    }

    /// <summary>
    /// Acts on one message from the player: the start and stop of a recording.
    /// Anything else is acknowledged and dropped.
    /// </summary>
    private async Task HandlePlayerMessageAsync(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return;
        }

        JsonElement envelope;
        try
        {
            // The JsonDocument is not disposed here, so the RootElement stays usable.
            envelope = JsonDocument.Parse(raw).RootElement;
        }
        catch (JsonException)
        {
            Cyvovel.Infra.Log.LoggerExtensions.Debug(Logger, Cyvovel.Infra.Log.LogCyvovelContext.AI_Allatec_AutomationRecorderProvider,
                "[PlaywrightRecorder] Ignoring non-JSON: " + raw);
            return;
        }

        // The type may arrive inside a content object or on the envelope itself.
        var content = envelope.TryGetProperty("content", out var wrapped) && wrapped.ValueKind == JsonValueKind.Object
            ? wrapped
            : envelope;

        var type = content.TryGetProperty("type", out var typeProperty) && typeProperty.ValueKind == JsonValueKind.String
            ? typeProperty.GetString()
            : string.Empty;

        switch (type)
        {
            case "recordingStarted":
                await StartRecordingAsync(content);
                // Every player message gets an acknowledgement with message type 0 and isResponse
                // set, including unknown ones.
                await SendToPlayerAsync("recordingStarted message received", 0, true);
                break;

            case "recordingStopped":
                // Cleared before the frames are told, so navigations from here on are no longer
                // recorded.
                IsRecording = false;

                // Sent with tab id 0 and only to the active page's frames.
                await DeliverToFramesAsync(_activePage(), new { type = "stopRecordingMode", tabId = 0 });

                Cyvovel.Infra.Log.LoggerExtensions.Info(Logger, Cyvovel.Infra.Log.LogCyvovelContext.AI_Allatec_AutomationRecorderProvider, 
                    "[PlaywrightRecorder] Recording stopped.");
                await SendToPlayerAsync("recordingStopped message received", 0, true);
                break;

            default:
                await SendToPlayerAsync("Other", 0, true);
                break;
        }
    }

    private async Task StartRecordingAsync(JsonElement message)
    {
        var page = _activePage();

        if (message.TryGetProperty("shouldNavigateToStartingUrl", out var flag) &&
            flag.ValueKind == JsonValueKind.True &&
            message.TryGetProperty("startingUrl", out var url) &&
            url.ValueKind == JsonValueKind.String &&
            page is not null)
        {
            // The navigation happens while IsRecording is still false, so the watcher does not
            // record the starting URL as a step.
            await page.GotoAsync(url.GetString()!);
        }

        IsRecording = true;
        // The active page is read again when it was null at the start, in case one exists by now.
        await DeliverToFramesAsync(page ?? _activePage(), new
        {
            type = "startRecordingMode",
            tabId = TabIdOf(page ?? _activePage()),
            recorderType = new { }
        });

        Cyvovel.Infra.Log.LoggerExtensions.Info(Logger, Cyvovel.Infra.Log.LogCyvovelContext.AI_Allatec_AutomationRecorderProvider, "[PlaywrightRecorder] Recording started.");
    }

    /// <summary>Sends one envelope to the player.</summary>
    private async Task SendToPlayerAsync(object? content, int messageType, bool isResponse, bool isTabId = false, bool isScreenshot = false)
    {
        // Messages sent while the socket is closed are dropped and only logged; nothing is queued.
        if (_socket is null || _socket.State != WebSocketState.Open)
        {
            Cyvovel.Infra.Log.LoggerExtensions.Warn(Logger, Cyvovel.Infra.Log.LogCyvovelContext.AI_Allatec_AutomationRecorderProvider, 
                "[PlaywrightRecorder] Dropping a message: the player socket is not open.");
            return;
        }

        var envelope = JsonSerializer.Serialize(new
        {
            isResponse,
            isTabId,
            isScreenshot,
            messageType,
            content
        }, SerializerOptions);

        // ClientWebSocket allows one send at a time; page messages, navigations and player
        // acknowledgements arrive on different tasks and would otherwise overlap.
        await _sendLock.WaitAsync();
        try
        {
            await _socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(envelope)), WebSocketMessageType.Text, true, _closing.Token);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>
    /// The tab identifier for <paramref name="page"/>, by which the player routes actions.
    /// </summary>
    private int TabIdOf(IPage page) => _tabs.IdFor(page);

    /// <summary>
    /// Registers the tab a recorded action opened; its id goes with the next message sent to the player.
    /// </summary>
    public void NoteOpenedTab(IPage page) => _tabs.NoteOpened(page);

    /// <summary>
    /// Converts a JSON object to the dictionary shape the player's loose deserializer expects,
    /// leaving out null properties.
    /// </summary>
    private static Dictionary<string, object?> ToDictionary(JsonElement message)
    {
        var result = new Dictionary<string, object?>();
        if (message.ValueKind != JsonValueKind.Object)
        {
            return result;
        }

        foreach (var property in message.EnumerateObject())
        {
            if (property.Value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined) continue;
            // Numbers stay long when they fit and become double otherwise, e.g. 3 stays integral
            // and 3.5 becomes a double.
            result[property.Name] = property.Value.ValueKind switch
            {
                JsonValueKind.String => property.Value.GetString(),
                JsonValueKind.Number => property.Value.TryGetInt64(out var integer) ? integer : property.Value.GetDouble(),
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.Object => StripNulls(property.Value),
                JsonValueKind.Array => StripNullsFromArray(property.Value),
                _ => JsonSerializer.Deserialize<JsonElement>(property.Value.GetRawText())
            };
        }

        return result;
    }

    /// <summary>Copies a JSON object without its null properties.</summary>
    private static Dictionary<string, object?> StripNulls(JsonElement value)
    {
        return ToDictionary(value);
    }

    /// <summary>Copies a JSON array without its null items.</summary>
    private static List<object?> StripNullsFromArray(JsonElement value)
    {
        var result = new List<object?>();
        foreach (var item in value.EnumerateArray())
        {
            switch (item.ValueKind)
            {
                case JsonValueKind.Object:
                    result.Add(ToDictionary(item));
                    break;
                case JsonValueKind.Array:
                    result.Add(StripNullsFromArray(item));
                    break;
                case JsonValueKind.String:
                    result.Add(item.GetString());
                    break;
                case JsonValueKind.Number:
                    result.Add(item.TryGetInt64(out var integer) ? integer : item.GetDouble());
                    break;
                case JsonValueKind.True:
                    result.Add(true);
                    break;
                case JsonValueKind.False:
                    result.Add(false);
                    break;
                case JsonValueKind.Undefined:
                case JsonValueKind.Null:
                    break;
                default:
                    result.Add(JsonSerializer.Deserialize<JsonElement>(item.GetRawText()));
                    break;
            }
        }
        return result;
    }

    private static int ReadInt(JsonElement message, string property)
    {
        // Missing, non-numeric or out-of-range values all read as 0.
        return message.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number)
            ? number
            : 0;
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first stops the receive loop and any pending send before the socket is closed
        // and disposed.
        _closing.Cancel();

        if (_socket is not null && _socket.State == WebSocketState.Open)
        {
            try
            {
                await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "recorder closing", CancellationToken.None);
            }
            catch (Exception)
            {
            }
        }

        _socket?.Dispose();
        // The receive loop is awaited only after these disposals, and its exceptions are
        // swallowed.
        _closing.Dispose();
        _sendLock.Dispose();

        if (_receiveLoop is not null)
        {
            try
            {
                await _receiveLoop;
            }
            catch (Exception)
            {
            }
        }

        // The hook belongs to this session; a later session installs its own bridge.
        if (_browserProvider is not null)
        {
            _browserProvider.OnRecorderHostMessage = null;
        }
    }
}
