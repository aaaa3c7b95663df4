using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Prirovia.Desktop.Tests.Signal;

/// <summary>A JSON endpoint on 127.0.0.1 and a free port; the handler answers each request.</summary>
internal sealed class LoopbackJsonServer : IDisposable
{
    private readonly HttpListener listener = new();

    public LoopbackJsonServer(Func<HttpListenerRequest, JsonNode?, (int Status, JsonNode Body)> handle)
    {
        // Binding to port 0 lets the OS choose a free port. The probe is stopped so HttpListener
        // can claim that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            // Requests are served one at a time, in arrival order.
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // Close makes GetContextAsync throw, and that ends the loop.
                try { context = await listener.GetContextAsync(); } catch { return; }
                using var reader = new StreamReader(context.Request.InputStream);
                var text = await reader.ReadToEndAsync();
                // An empty body reaches the handler as null rather than as a parse failure.
                var (status, body) = handle(context.Request, text.Length == 0 ? null : JsonNode.Parse(text));
                var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        });
    }

    public int Port { get; }
    public string BaseUrl => $"http://127.0.0.1:{Port}";

    /// <summary>
    /// Casting to long truncates any fraction of a millisecond. The result is UTC with three
    /// fraction digits and a Z suffix.
    /// </summary>
    public static string Iso(double ms) => DateTimeOffset.FromUnixTimeMilliseconds((long)ms).UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");

    public void Dispose() => listener.Close();
}
