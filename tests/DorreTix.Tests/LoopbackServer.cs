using System.Net;
using System.Net.Sockets;

namespace DorreTix.Tests;

/// <summary>Serves fixed responses on 127.0.0.1 to the update and voice-download tests.</summary>
internal sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, (int Status, byte[] Body)> _routes = new();

    public LoopbackServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string BaseUrl { get; }

    /// <summary>Answers <paramref name="path"/> with the body, or with the status alone when it isn't 200.</summary>
    public string Serve(string path, byte[] body, int status = 200)
    {
        lock (_routes) _routes[path] = (status, body);
        return BaseUrl + path;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            (int Status, byte[] Body) route;
            lock (_routes)
            {
                if (!_routes.TryGetValue(context.Request.Url!.AbsolutePath.TrimStart('/'), out route)) route = (404, Array.Empty<byte>());
            }
            context.Response.StatusCode = route.Status;
            if (route.Status == 200)
            {
                context.Response.ContentLength64 = route.Body.Length;
                await context.Response.OutputStream.WriteAsync(route.Body);
            }
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
