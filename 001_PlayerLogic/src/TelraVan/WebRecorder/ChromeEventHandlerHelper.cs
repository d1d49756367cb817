using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using Cyvovel.Infra.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using TelraVan.Interfaces;

namespace TelraVan.WebRecorder;

// The player's side of the browser extension's web socket. The player listens on
// ws://127.0.0.1:<PlayerSettings.ExtensionWebSocketPort>/ (any path) and the extension connects to it
// as the client; a new connection replaces the previous one. Messages are JSON text frames:
//   player -> extension: {"id": "<request id>", "type": "screenshot"}
//     asks for a PNG of the visible part of the active tab.
//   extension -> player: {"id": "<the request id>", "type": "screenshot", "data": "<PNG as base64>"}
//     a data URL ("data:image/png;base64,...") is accepted as data too;
//     or {"id": "<the request id>", "type": "screenshot", "error": "<why there is no screenshot>"}.
// Messages whose id belongs to no waiting request are ignored. Disposing the helper frees the port.
public class ChromeEventHandlerHelper : IChromeEventHandlerHelper, IDisposable
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    private const int ScreenshotTimeoutMilliseconds = 10_000;

    private readonly ConcurrentDictionary<string, TaskCompletionSource<string>> _waitingRequests = new();
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly HttpListener _listener = new();
    private WebSocket _extensionSocket;

    /// <summary>
    /// Starts listening at once; when the port cannot be taken the extension never counts as connected.
    /// </summary>
    public ChromeEventHandlerHelper(IPlayerSettingsProvider playerSettingsProvider)
    {
        var prefix = $"http://127.0.0.1:{playerSettingsProvider.GetSettings().ExtensionWebSocketPort}/";
        _listener.Prefixes.Add(prefix);
        try
        {
            _listener.Start();
            Logger.Info($"Listening for the browser extension on {prefix}");
            _ = AcceptConnectionsAsync(_listener);
        }
        catch (HttpListenerException ex)
        {
            Logger.Error(ex, $"Cannot listen for the browser extension on {prefix}");
        }
    }

    public bool GetExtensionConnectedToWebSocket()
    {
        return _extensionSocket?.State == WebSocketState.Open;
    }

    /// <summary>
    /// An empty string when no extension is connected, it reports an error or it does not answer in time.
    /// </summary>
    public async Task<string> GetScreenshotFromExtension()
    {
        var socket = _extensionSocket;
        if (socket?.State != WebSocketState.Open)
        {
            return string.Empty;
        }

        var id = Guid.NewGuid().ToString();
        var reply = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        _waitingRequests[id] = reply;
        try
        {
            var request = Encoding.UTF8.GetBytes(new JObject { ["id"] = id, ["type"] = "screenshot" }.ToString(Formatting.None));
            await _sendLock.WaitAsync();
            try
            {
                await socket.SendAsync(request, WebSocketMessageType.Text, true, CancellationToken.None);
            }
            finally
            {
                _sendLock.Release();
            }

            if (await Task.WhenAny(reply.Task, Task.Delay(ScreenshotTimeoutMilliseconds)) != reply.Task)
            {
                Logger.Warn("The browser extension sent no screenshot in time");
                return string.Empty;
            }

            var data = reply.Task.Result;
            return data.Substring(data.IndexOf(',') + 1);
        }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException)
        {
            Logger.Error(ex, "Asking the browser extension for a screenshot failed");
            return string.Empty;
        }
        finally
        {
            _waitingRequests.TryRemove(id, out _);
        }
    }

    public void Dispose()
    {
        _extensionSocket?.Abort();
        _listener.Close();
    }

    private async Task AcceptConnectionsAsync(HttpListener listener)
    {
        while (listener.IsListening)
        {
            try
            {
                var context = await listener.GetContextAsync();
                if (!context.Request.IsWebSocketRequest)
                {
                    context.Response.StatusCode = 400;
                    context.Response.Close();
                    continue;
                }

                var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
                _extensionSocket = socket;
                Logger.Info("The browser extension connected");
                _ = ReceiveRepliesAsync(socket);
            }
            // A listener closed by Dispose ends the loop quietly.
            catch (Exception ex) when ((ex is HttpListenerException or WebSocketException or ObjectDisposedException) && listener.IsListening)
            {
                Logger.Error(ex, "Accepting a browser extension connection failed");
            }
        }
    }

    private async Task ReceiveRepliesAsync(WebSocket socket)
    {
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);
                    break;
                }

                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage)
                {
                    continue;
                }

                var reply = JObject.Parse(Encoding.UTF8.GetString(message.ToArray()));
                message.SetLength(0);
                if (_waitingRequests.TryGetValue((string)reply["id"] ?? string.Empty, out var waitingRequest))
                {
                    if (reply["error"] != null)
                    {
                        Logger.Warn($"The browser extension gave no screenshot: {reply["error"]}");
                    }

                    waitingRequest.TrySetResult((string)reply["data"] ?? string.Empty);
                }
            }
        }
        catch (Exception ex) when (ex is WebSocketException or JsonException)
        {
            Logger.Error(ex, "The browser extension connection failed");
            socket.Abort();
        }

        Logger.Info("The browser extension disconnected");
    }
}
