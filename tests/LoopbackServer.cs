/*
 * Runs a throwaway HTTP server for the tests: it takes a free loopback port, records each request
 * and answers with whatever the handler returns for it. The accept loop runs on a pool thread
 * until Dispose closes the listener. The assembly attribute makes all tests run one at a time,
 * because they share static state such as RestApiClient.response, the current culture and the
 * log4net root.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// An HTTP server on 127.0.0.1 that records each request and answers through the handler,
/// gzip-compressed when the request accepts gzip.
/// </summary>
public sealed class LoopbackServer : IDisposable
{
    public record Request(string Method, string PathAndQuery, string Body, WebHeaderCollection Headers);

    private readonly HttpListener _listener = new();
    public List<Request> Requests { get; } = new();
    public string Url { get; }

    public LoopbackServer(Func<Request, (int Status, string ContentType, string Body)> handler)
    {
        // Binding port 0 lets the operating system pick a free port, which is then released and
        // claimed by the HttpListener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // GetContextAsync throws once the listener is closed, which ends the loop.
                try { context = await _listener.GetContextAsync(); } catch { return; }
                using var reader = new StreamReader(context.Request.InputStream);
                var body = await reader.ReadToEndAsync();
                var request = new Request(context.Request.HttpMethod, context.Request.Url!.PathAndQuery, body,
                    (WebHeaderCollection)context.Request.Headers);
                // The request is recorded before the handler runs, and the add is locked because
                // it happens on the server's thread.
                lock (Requests) Requests.Add(request);
                var (status, type, text) = handler(request);
                var bytes = Encoding.UTF8.GetBytes(text);
                if (request.Headers["Accept-Encoding"]?.Contains("gzip") == true)
                {
                    using var packed = new MemoryStream();
                    // The GZipStream is disposed before ToArray so that its final block is written
                    // to the buffer.
                    using (var gzip = new GZipStream(packed, CompressionLevel.Fastest)) gzip.Write(bytes);
                    bytes = packed.ToArray();
                    context.Response.AddHeader("Content-Encoding", "gzip");
                }
                context.Response.StatusCode = status;
                context.Response.ContentType = type;
                // The length is set after compression so it matches the bytes actually sent.
                context.Response.ContentLength64 = bytes.Length;
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        });
    }

    public void Dispose() => _listener.Close();
}
