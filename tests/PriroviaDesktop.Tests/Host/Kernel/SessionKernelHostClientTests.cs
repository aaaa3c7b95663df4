using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Prirovia.Desktop.Crypto;
using Prirovia.Desktop.Host.Kernel;
using Prirovia.Desktop.Host.WindowsService;
using Prirovia.Desktop.Kernel;
using Prirovia.Desktop.Media;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Signal;
using Xunit;

namespace Prirovia.Desktop.Tests.Host.Kernel;

public class SessionKernelHostClientTests
{
    private const string Account = "account_test0001", HostId = "device_host00001", ControllerId = "device_ctrl00001";
    private static readonly byte[] HostSeed = RandomNumberGenerator.GetBytes(32), ControllerSeed = RandomNumberGenerator.GetBytes(32);
    private static readonly string GrantExpiry = JsDate.ToIsoString(Now() + 7_200_000);

    [Fact]
    public async Task ChannelComesOnlineAndKeepsItsHeartbeat()
    {
        using var server = new Loopback();
        using var loop = new MediaLoop();
        var client = Client(server);
        var started = On(loop, client.Start);
        var peer = await server.Accept();
        Assert.Contains("Bearer " + new string('t', 40), peer.Request);
        var hello = await peer.Receive();
        Assert.Equal("Hello", JsJson.Str(hello!["type"]));
        Assert.Equal("host", JsJson.Str(hello["role"]));
        Assert.Equal(1.0, JsJson.Num(hello["networkGeneration"]));
        await peer.Send(Ready(hello, Now() + 600_000));
        await started;
        Assert.True(await On(loop, () => client.Status().Online));
        // The first heartbeat goes out five seconds after the channel is ready.
        var heartbeat = await peer.Receive(8000);
        Assert.Equal("Heartbeat", JsJson.Str(heartbeat!["type"]));
        await peer.Send(Ack(JsJson.Str(heartbeat["requestId"])));
        // An acknowledgement for no outstanding heartbeat breaks the channel, and the host opens a
        // new one.
        await peer.Send(Ack("heartbeat_unknown"));
        Assert.Null(await peer.Receive());
        var again = await server.Accept();
        Assert.Equal(2.0, JsJson.Num((await again.Receive())!["networkGeneration"]));
        await On(loop, client.Stop);
    }

    [Fact]
    public async Task ChannelExpiresRenewsAndRefusesAnUnaskedRefresh()
    {
        using var server = new Loopback();
        using var loop = new MediaLoop();
        var client = Client(server);
        var started = On(loop, client.Start);
        var first = await server.Accept();
        await first.Send(Ready((await first.Receive())!, Now() + 1500));
        await started;
        // Without renewal the channel closes at its expiry and the host reconnects.
        Assert.Null(await first.Receive());
        var second = await server.Accept();
        var hello = (await second.Receive())!;
        var renewable = Ready(hello, Now() + 121_000);
        renewable["renewalVersion"] = 1;
        await second.Send(renewable);
        // Two minutes before expiry the host re-authenticates with a fresh token.
        var reauthenticate = (await second.Receive())!;
        Assert.Equal("Reauthenticate", JsJson.Str(reauthenticate["type"]));
        var refreshed = Message("ChannelRefreshed", JsJson.Str(reauthenticate["requestId"]));
        refreshed["expiresAt"] = GrantExpiry;
        await second.Send(refreshed);
        // The same refresh again answers no request and closes the channel.
        await second.Send(refreshed);
        Assert.Null(await second.Receive());
        Assert.Equal(3.0, JsJson.Num((await (await server.Accept()).Receive())!["networkGeneration"]));
        await On(loop, client.Stop);
    }

    [Fact]
    public async Task SignedIntentIsAcceptedAndAReplayedOrForgedOneRefused()
    {
        using var server = new Loopback();
        using var loop = new MediaLoop();
        var diagnostics = new List<string?>();
        var client = Client(server, (stage, code) => { lock (diagnostics) diagnostics.Add(code); });
        var peer = await Online(loop, client, server);
        var intent = Intent();
        await peer.Send(intent);
        var decision = (await peer.Receive())!;
        Assert.Equal("HostDecision", JsJson.Str(decision["type"]));
        Assert.Equal(JsJson.Str(intent["requestId"]), JsJson.Str(decision["requestId"]));
        Assert.Equal("allow-once", JsJson.Str(decision["resolution"]!["decision"]!["kind"]));
        Assert.NotNull(decision["envelope"]);
        SessionKernelMessages.Verify(decision, Spki(HostSeed));
        var closed = Message("SessionClosed", JsJson.Str(intent["requestId"]));
        foreach (var key in new[] { "generation", "nonce", "sessionId" }) closed[key] = intent[key]!.DeepClone();
        closed["reason"] = "user";
        await peer.Send(closed);
        // The same intent after its session ended is a replay: no decision, the channel closes.
        await peer.Send(intent);
        Assert.Null(await peer.Receive());
        peer = await server.Accept();
        await peer.Send(Ready((await peer.Receive())!, Now() + 600_000));
        // An intent signed by another key than the controller's is refused the same way.
        await peer.Send(SessionKernelMessages.Sign(Intent(), RandomNumberGenerator.GetBytes(32)));
        Assert.Null(await peer.Receive());
        lock (diagnostics) Assert.Equal(2, diagnostics.Count(code => code == "kernel-intent-failed"));
        await On(loop, client.Stop);
    }

    private static double Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    private static string Spki(byte[] seed) => Convert.ToBase64String(Curve25519Ct.Ed25519Spki(Curve25519Ct.Ed25519PublicKey(seed)));

    private static string Sign(byte[] seed, string text) => Convert.ToBase64String(Curve25519Ct.Ed25519Sign(seed, Encoding.UTF8.GetBytes(text)));

    private static SessionKernelHostClient Client(Loopback server, Action<string, string?>? diagnostic = null)
    {
        var store = new ServiceSessionAuthorization(Account, HostId, () => true);
        return SessionKernelHostClient.Create(new()
        {
            BaseUrl = server.Origin,
            AllowLoopbackTestTransport = true,
            Identity = new JsonObject { ["deviceId"] = HostId, ["roles"] = new JsonArray("host"), ["publicKeySpkiBase64"] = Spki(HostSeed) },
            SignSerializedPayload = text => Sign(HostSeed, text),
            Store = store,
            RefreshSameAccountAuthority = () => Task.CompletedTask,
            AuthorizeSameAccountRequest = request => store.Accepts(request),
            IsCurrent = () => true,
            RequestTurnCredential = _ => Task.FromException<JsonObject>(new InvalidOperationException()),
            PrefetchTurnCredential = false,
            Media = new SessionKernelProcessMedia(),
            ServiceProtocol = new Prirovia.Desktop.Host.HostServiceProtocol(),
            ApplyInput = (_, _) => Task.FromResult(false),
            Access = new Grants(),
            ObserveNetwork = _ => () => { },
            OnDiagnostic = diagnostic
        });
    }

    private static async Task<Peer> Online(MediaLoop loop, SessionKernelHostClient client, Loopback server)
    {
        var started = On(loop, client.Start);
        var peer = await server.Accept();
        await peer.Send(Ready((await peer.Receive())!, Now() + 600_000));
        await started;
        return peer;
    }

    /// <summary>A ConnectIntent as the controller's negotiation signs it.</summary>
    private static JsonObject Intent()
    {
        string Id(int length) => new(Enumerable.Range(0, length).Select(_ => (char)('a' + RandomNumberGenerator.GetInt32(26))).ToArray());
        var now = Now();
        var spki = Spki(ControllerSeed);
        var request = new JsonObject
        {
            ["schemaVersion"] = 1, ["service"] = "prirovia-account-host-authorization", ["requestId"] = "authreq_" + Id(16),
            ["account"] = new JsonObject { ["accountId"] = Account, ["displayName"] = "Test" }, ["hostDeviceId"] = HostId,
            ["controllerIdentity"] = new JsonObject
            {
                ["schemaVersion"] = 1, ["deviceId"] = ControllerId, ["displayName"] = "Laptop", ["platform"] = "windows",
                ["appVersion"] = "1.0.0", ["roles"] = new JsonArray("controller"), ["publicKeyAlgorithm"] = "ed25519",
                ["publicKeySpkiBase64"] = spki,
                ["publicKeyFingerprintSha256"] = NodeBase64.EncodeUrl(SHA256.HashData(Convert.FromBase64String(spki))),
                ["createdAt"] = JsDate.ToIsoString(now - 60_000), ["updatedAt"] = JsDate.ToIsoString(now - 60_000)
            },
            ["requestedCapabilities"] = new JsonArray("visual.view"), ["origin"] = "account",
            ["requestedAt"] = JsDate.ToIsoString(now), ["expiresAt"] = JsDate.ToIsoString(now + 60_000)
        };
        var negotiation = new SessionKernelNegotiation(new()
        {
            Binding = new SessionKernelBinding(JsJson.Str(request["requestId"])!, 1, Id(40), "publicsession_" + Id(16)),
            Request = request, HostPublicKeySpkiBase64 = Spki(HostSeed),
            SignSerializedPayload = text => Sign(ControllerSeed, text),
            IsCurrent = () => true, Now = Now, MonotonicMilliseconds = () => MonoClock.NowMs
        });
        return negotiation.Begin(new PublicDeviceAccessGrant(Account, ControllerId, new string('c', 40), GrantExpiry));
    }

    private static JsonObject Message(string type, string? requestId) =>
        new() { ["version"] = 1, ["type"] = type, ["requestId"] = requestId, ["generation"] = 0 };

    private static JsonObject Ack(string? requestId) => Message("HeartbeatAck", requestId);

    private static JsonObject Ready(JsonObject hello, double expiresAt)
    {
        var ready = Message("ChannelReady", JsJson.Str(hello["requestId"]));
        ready["channelId"] = "channel_test_000001";
        ready["expiresAt"] = JsDate.ToIsoString(expiresAt);
        return ready;
    }

    /// <summary>Runs the work on the loop, as the host runs its kernel client.</summary>
    private static Task<T> On<T>(MediaLoop loop, Func<Task<T>> work)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        loop.Post(async _ =>
        {
            try { done.SetResult(await work()); }
            catch (Exception error) { done.SetException(error); }
        }, null!);
        return done.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    private static Task On(MediaLoop loop, Func<Task> work) => On(loop, async () => { await work(); return true; });

    private static Task<T> On<T>(MediaLoop loop, Func<T> read) => On(loop, () => Task.FromResult(read()));

    private sealed class Grants : IHostDeviceAccess
    {
        public Task<PublicDeviceAccessGrant> GetGrant() =>
            Task.FromResult(new PublicDeviceAccessGrant(Account, HostId, new string('t', 40), GrantExpiry));

        public void Clear() { }
    }

    /// <summary>The session-kernel server's side of the channel on 127.0.0.1.</summary>
    private sealed class Loopback : IDisposable
    {
        private readonly TcpListener listener = new(IPAddress.Loopback, 0);

        public Loopback() => listener.Start();

        public string Origin => "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;

        public async Task<Peer> Accept()
        {
            var stream = (await listener.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(10))).GetStream();
            var head = new StringBuilder();
            while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal)) head.Append((char)stream.ReadByte());
            var key = Regex.Match(head.ToString(), "Sec-WebSocket-Key: *(\\S+)", RegexOptions.IgnoreCase).Groups[1].Value;
            var accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\n" +
                "Connection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n"));
            return new Peer(WebSocket.CreateFromStream(stream, new WebSocketCreationOptions { IsServer = true }), head.ToString());
        }

        public void Dispose() => listener.Stop();
    }

    private sealed class Peer(WebSocket socket, string request)
    {
        public string Request { get; } = request;

        /// <summary>The next message, or null once the host has closed the channel.</summary>
        public async Task<JsonObject?> Receive(int timeoutMs = 4000)
        {
            using var timeout = new CancellationTokenSource(timeoutMs);
            var buffer = new byte[64 * 1024];
            var text = new MemoryStream();
            try
            {
                while (true)
                {
                    var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), timeout.Token);
                    if (result.MessageType == WebSocketMessageType.Close) return null;
                    text.Write(buffer, 0, result.Count);
                    if (result.EndOfMessage) return (JsonObject)JsJson.Parse(Encoding.UTF8.GetString(text.ToArray()))!;
                }
            }
            catch (WebSocketException) { return null; }
        }

        public Task Send(JsonObject message) =>
            socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(JsJson.Stringify(message))), WebSocketMessageType.Text, true, default);
    }
}
