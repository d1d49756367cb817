using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace PlayerLogic.Tests;

internal static class LocalHttp
{
    /// <summary>A started listener on 127.0.0.1 at a port the system picks, and its address ending in "/".</summary>
    public static (string Url, HttpListener Listener) Listen()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        var listener = new HttpListener { Prefixes = { url } };
        listener.Start();
        return (url, listener);
    }

    /// <summary>
    /// A listener as <see cref="Listen"/> gives, answering every request it gets with the content type and
    /// the UTF-8 text the answer gives for it, one request after another.
    /// </summary>
    public static (string Url, HttpListener Listener) Serve(Func<HttpListenerRequest, Task<(string ContentType, string Body)>> answer)
    {
        var (url, listener) = Listen();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                var (contentType, body) = await answer(context.Request);
                context.Response.ContentType = contentType;
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
                context.Response.Close();
            }
        });
        return (url, listener);
    }
}

/// <summary>
/// Pages served on 127.0.0.1 at a port the system picks. Every request is recorded in Hits: a page's
/// path, or for /hit?what (a page's report of what happened on it) the what.
/// </summary>
internal sealed class LocalPages : IDisposable
{
    private readonly HttpListener listener;
    private readonly ConcurrentDictionary<string, string> pages = new();
    private readonly string url;

    public LocalPages()
    {
        (url, listener) = LocalHttp.Serve(Answer);
        url = url.TrimEnd('/');
    }

    public ConcurrentQueue<string> Hits { get; } = new();

    /// <summary>The page's address, serving the html at the path.</summary>
    public string Serve(string path, string html)
    {
        pages[path] = html;
        return url + path;
    }

    /// <summary>Whether every request expected (as often as it is named) arrives within 15 seconds.</summary>
    public async Task<bool> Saw(params string[] expected)
    {
        for (var waited = 0; waited < 15000; waited += 100)
        {
            if (expected.GroupBy(hit => hit).All(hit => Hits.Count(seen => seen == hit.Key) >= hit.Count()))
            {
                return true;
            }

            await Task.Delay(100);
        }

        return false;
    }

    private Task<(string ContentType, string Body)> Answer(HttpListenerRequest request)
    {
        var path = request.Url!.AbsolutePath;
        Hits.Enqueue(path == "/hit" ? Uri.UnescapeDataString(request.Url.Query.TrimStart('?')) : path);
        return Task.FromResult(("text/html", pages.GetValueOrDefault(path, string.Empty)));
    }

    public void Dispose() => listener.Close();
}
