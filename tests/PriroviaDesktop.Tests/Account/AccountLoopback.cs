using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Prirovia.Desktop.Tests.Account;

/// <summary>An HTTP listener on 127.0.0.1 at a free port, answering each request with the handler's status and body.</summary>
sealed class AccountLoopback : IDisposable
{
    readonly HttpListener listener = new();
    public string Url { get; }
    public List<(string Method, string Path, string Body)> Requests { get; } = [];

    public AccountLoopback(Func<string, string, string, (int Status, string Body)> handle)
    {
        // Binding port 0 lets the OS pick a free port. The probe is stopped so that HttpListener
        // can take the port over.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        // HttpListener prefixes must end with "/".
        listener.Prefixes.Add(Url + "/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext context;
                // GetContextAsync throws once Dispose closes the listener, and that is the only
                // way the loop ends.
                try { context = await listener.GetContextAsync(); } catch (Exception) { return; }
                // The body is read in full first, so that Requests and the handler both see it.
                var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                var path = context.Request.Url!.PathAndQuery;
                // The list is added to from the listener task while the test thread reads it.
                lock (Requests) Requests.Add((context.Request.HttpMethod, path, body));
                var (status, text) = handle(context.Request.HttpMethod, path, body);
                var bytes = Encoding.UTF8.GetBytes(text);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                // The length is set before writing, so the response is sent with a Content-Length.
                context.Response.ContentLength64 = bytes.Length;
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        });
    }

    public void Dispose() => listener.Close();
}
