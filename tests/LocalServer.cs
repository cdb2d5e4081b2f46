/*
 * Serves HTTP on a free loopback port, handing each request's response to a caller's callback and
 * then closing it, until disposed.
 */
using System.Net;
using System.Net.Sockets;

namespace Veyra.Tests;

/// <summary>An HTTP server on 127.0.0.1 that answers every request through respond.</summary>
internal sealed class LocalServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public string Url { get; }

    public LocalServer(Action<HttpListenerResponse> respond)
    {
        // Port 0 lets the OS pick a free port, which is released before HttpListener claims it.
        TcpListener free = new(IPAddress.Loopback, 0);
        free.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}/";
        free.Stop();
        _listener.Prefixes.Add(Url);
        _listener.Start();
        Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context = await _listener.GetContextAsync();
                respond(context.Response);
                // Closing sends what respond wrote, so respond need not close it.
                context.Response.Close();
            }
        });
    }

    public void Dispose() => _listener.Close();
}
