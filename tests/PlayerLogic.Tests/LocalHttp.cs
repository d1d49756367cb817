using System.Net;
using System.Net.Sockets;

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
}
