using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Ui.QrLogin;
using Xunit;

namespace Prirovia.Desktop.Tests.Ui;

/// <summary>The QR sign-in view model against a loopback account service that the test runs.</summary>
public sealed class QrLoginViewModelTests
{
    /// <summary>Answers the account service's QR routes; <see cref="State"/> is what status polls report.</summary>
    private sealed class QrServer : IDisposable
    {
        private readonly HttpListener listener = new();
        public string State = "created";
        public int Created;
        public int Cancelled;
        public Uri Base { get; }

        public QrServer()
        {
            // Binding port 0 lets the OS pick a free loopback port. The probe is stopped so
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Base = new Uri($"http://127.0.0.1:{port}/");
            listener.Prefixes.Add(Base.AbsoluteUri);
            listener.Start();
            // Requests are served in the background, so the constructor returns as soon as it is
            // listening.
            _ = Serve();
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // Closing the listener makes GetContextAsync throw, which ends the loop.
                try { context = await listener.GetContextAsync(); } catch { return; }
                var path = context.Request.Url!.AbsolutePath;
                var (status, body) = path switch
                {
                    "/v1/account/qr-login/sessions" => (201, Ticket(Interlocked.Increment(ref Created))),
                    "/v1/account/qr-login/sessions/status" => (200, new JsonObject { ["state"] = State }),
                    "/v1/account/qr-login/sessions/cancel" => (200, Cancel()),
                    "/v1/account/qr-login/token" => (200, new JsonObject
                    {
                        ["access_token"] = "a", ["refresh_token"] = "r", ["token_type"] = "Bearer", ["expires_in"] = 600,
                    }),
                    _ => (404, new JsonObject()),
                };
                var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                // A poll the view model gave up on may be gone already; the next request is still served.
                try
                {
                    await context.Response.OutputStream.WriteAsync(bytes);
                    context.Response.Close();
                }
                catch (Exception) { }
            }
        }

        private JsonObject Cancel()
        {
            Interlocked.Increment(ref Cancelled);
            return new JsonObject();
        }

        private static JsonObject Ticket(int n)
        {
            // The count is padded to 43 digits. For example, 1 gives "qrl_" followed by 42 zeros
            // and a 1.
            var id = "qrl_" + n.ToString("D43");
            return new JsonObject
            {
                ["loginId"] = id,
                ["qrContent"] = "prirovia://qr-login?v=1&id=" + id,
                ["expiresAt"] = DateTimeOffset.UtcNow.AddMinutes(5).ToString("O"),
                ["pollIntervalMs"] = 1000,
            };
        }

        public void Dispose() => listener.Close();
    }

    private static (QrLoginViewModel Model, List<QrLoginTokens> SignIns) Model(QrServer server)
    {
        var signIns = new List<QrLoginTokens>();
        // Sign-ins are recorded here, and the callback answers null.
        var client = new HttpQrLoginClient(new HttpClient(), server.Base, new QrLoginDesktop("windows", "PC", "1.0.0"),
            (tokens, _) => { signIns.Add(tokens); return Task.FromResult<string>(null!); });
        // Every wait the view model asks for lasts 5 ms whatever its length, so the 1000 ms poll
        // interval costs almost nothing.
        return (new QrLoginViewModel(client, delay: (_, token) => Task.Delay(5, token)), signIns);
    }

    private static async Task Until(Func<bool> done)
    {
        // It checks up to 500 times, 10 ms apart (about five seconds), and then the condition must
        // hold.
        for (var i = 0; i < 500 && !done(); i++) await Task.Delay(10);
        Assert.True(done());
    }

    [Fact]
    public async Task ShowsTheCodeThenSignsInOnceThePhoneConfirms()
    {
        using var server = new QrServer();
        var (model, signIns) = Model(server);
        var signedIn = false;
        model.SignedIn += (_, _) => signedIn = true;
        model.Start();
        await Until(() => model.Phase == QrLoginPhase.Showing);
        Assert.NotNull(model.Code);
        server.State = "scanned";
        await Until(() => model.Phase == QrLoginPhase.Scanned);
        server.State = "confirmed";
        await Until(() => signedIn);
        Assert.Equal(QrLoginPhase.Success, model.Phase);
        Assert.Equal("r", Assert.Single(signIns).RefreshToken);
    }

    [Fact]
    public async Task ReplacesExpiredCodesSilentlyThenShowsExpired()
    {
        using var server = new QrServer { State = "expired" };
        var (model, _) = Model(server);
        model.Start();
        await Until(() => model.Phase == QrLoginPhase.Expired);
        // Every poll reports expired, so the first code plus AutoRefreshLimit silent replacements
        // were created before Expired shows.
        Assert.Equal(QrLoginViewModel.AutoRefreshLimit + 1, server.Created);
        Assert.True(model.Copy.Refreshable);
        Assert.False(model.Running);
    }

    [Fact]
    public async Task StoppingWhileShowingCancelsTheCodeOnTheService()
    {
        using var server = new QrServer();
        var (model, signIns) = Model(server);
        model.Start();
        await Until(() => model.Phase == QrLoginPhase.Showing);
        model.Stop();
        // Stopping goes back to Loading at once. The cancel reaches the service afterwards.
        Assert.Equal(QrLoginPhase.Loading, model.Phase);
        await Until(() => server.Cancelled == 1);
        // A confirmation that arrives after stopping must not sign in.
        server.State = "confirmed";
        await Task.Delay(100);
        Assert.Empty(signIns);
    }
}
