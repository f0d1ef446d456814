/*
 * Serves canned HTTP replies on loopback for the client tests. A free port is found by binding a
 * TcpListener to port 0 and releasing it, then an HttpListener listens there, and a background
 * loop records each request's path with query, body and headers before answering with the
 * handler's status and a UTF-8 JSON body. Dispose aborts the listener, which makes the pending
 * wait throw and ends the loop.
 */
using System.Net;
using System.Net.Sockets;

namespace WelbeVio.Tests;

/// <summary>An HTTP server on 127.0.0.1 that answers each request with the test's handler.</summary>
sealed class FakeServer : IDisposable
{
    readonly HttpListener _listener = new();
    public string Url { get; }
    public List<(string Path, string Body, WebHeaderCollection Headers)> Requests { get; } = new();

    public FakeServer(Func<string, string, (int Status, string Body)> handler)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                var body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                // Headers are copied into a new collection so they stay readable after the
                // response is closed.
                var headers = new WebHeaderCollection { ctx.Request.Headers };
                lock (Requests) Requests.Add((ctx.Request.Url!.PathAndQuery, body, headers));
                // The handler sees only the path, without the query, plus the body.
                var (status, reply) = handler(ctx.Request.Url.AbsolutePath, body);
                var bytes = System.Text.Encoding.UTF8.GetBytes(reply);
                ctx.Response.StatusCode = status;
                ctx.Response.KeepAlive = false;
                ctx.Response.ContentType = "application/json; charset=utf-8";
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        });
    }

    public void Dispose() => _listener.Abort();
}
