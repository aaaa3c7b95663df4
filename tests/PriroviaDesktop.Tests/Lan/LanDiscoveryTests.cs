using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Crypto;
using Prirovia.Desktop.Host.Lan;
using Xunit;

namespace Prirovia.Desktop.Tests.Lan;

public sealed class LanDiscoveryTests
{
    private sealed class SignerTrust(Ed25519DeviceSigner signer) : IHostLanDiscoveryTrust
    {
        public bool LanDiscoveryEnabled() => true;
        public JsonObject Identity() => signer.PublicIdentity;
        public string SignLanDiscoveryPayload(string payload) => signer.SignPayload(payload);
    }

    /// <summary>
    /// Sends and the test's read both lock the list.
    /// </summary>
    private sealed class CapturedSocket(List<byte[]> sent) : ILanDiscoverySocket
    {
        public Task Send(byte[] packet, int port, string address) { lock (sent) sent.Add(packet); return Task.CompletedTask; }
        public Task Close() => Task.CompletedTask;
    }

    private static void AssertSignedBy(JsonObject identity, JsonNode? announcement)
    {
        var payload = announcement!["payload"]!;
        Assert.Equal((string)identity["deviceId"]!, (string)payload["identity"]!["deviceId"]!);
        Assert.True((bool)payload["remoteControl"]!["capabilities"]!["pointer"]!);
        // The signature covers the payload serialized by LanDiscovery and is checked against the
        // identity's public key.
        Assert.True(Ed25519Spki.Verify((string)identity["publicKeySpkiBase64"]!, LanDiscovery.SerializePayloadForSignature(payload), (string?)announcement["signatureBase64"]));
    }

    [Fact]
    public async Task BootstrapAnswerAndBroadcastCarryAnnouncementsSignedByTheHost()
    {
        var seed = Enumerable.Repeat((byte)5, 32).ToArray();
        var identity = new JsonObject { ["deviceId"] = "device_host000001", ["publicKeySpkiBase64"] = Convert.ToBase64String(Curve25519Ct.Ed25519Spki(Curve25519Ct.Ed25519PublicKey(seed))) };
        using var signer = new Ed25519DeviceSigner(identity, seed);
        var sent = new List<byte[]>();
        var discovery = new HostLanDiscovery(new HostLanDiscovery.Dependencies
        {
            RequireHostNetworkOwnership = () => Task.CompletedTask,
            Trust = () => new SignerTrust(signer),
            RemoteHostCapabilities = () => new JsonObject { ["pointer"] = true },
            LocalPairingStatus = () => new LocalPairingServerStatus(false, null, null, [], null),
            BootstrapHost = "127.0.0.1", BootstrapPort = 0, ProbeBindAddress = "127.0.0.1", ProbePort = 0,
            BroadcastSocketOpener = _ => Task.FromResult<ILanDiscoverySocket>(new CapturedSocket(sent)),
            BroadcastTargets = () => ["127.0.0.1"],
        });
        try
        {
            await discovery.Sync();
            Assert.Null(discovery.Status.Error);
            using var http = new HttpClient();
            // The bootstrap answer over HTTP has to carry the same signed announcement.
            AssertSignedBy(identity, JsonNode.Parse(await http.GetStringAsync($"http://127.0.0.1:{discovery.Bootstrap!.GetStatus().Port}/v1/discovery")));
            // The first broadcast packet must be signed by the host as well.
            lock (sent) AssertSignedBy(identity, JsonNode.Parse(sent[0]));
        }
        finally
        {
            await discovery.Close();
        }
    }

    [Fact]
    public async Task ProbeResponderAnswersOnlyValidProbesWithinItsRate()
    {
        var responder = new LanDiscoveryProbeResponder(() => new JsonObject { ["answer"] = 1 }, null, 0, _ => true, bindAddress: "127.0.0.1");
        await responder.Start();
        using var client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var target = new IPEndPoint(IPAddress.Loopback, responder.BoundPort!.Value);
        async Task<string?> Ask(string probe)
        {
            await client.SendAsync(Encoding.ASCII.GetBytes(probe), target);
            // After 500 ms with no answer, Ask returns null.
            using var wait = new CancellationTokenSource(500);
            try { return Encoding.UTF8.GetString((await client.ReceiveAsync(wait.Token)).Buffer); }
            catch (OperationCanceledException) { return null; }
        }
        try
        {
            // A probe token that is too short gets no answer.
            Assert.Null(await Ask("ARC_DISCOVERY_PROBE_V1:short"));
            // A 22-character token gets the payload as compact JSON.
            Assert.Equal("{\"answer\":1}", await Ask("ARC_DISCOVERY_PROBE_V1:" + new string('a', 22)));
            // A second valid probe right after the first gets no answer.
            Assert.Null(await Ask("ARC_DISCOVERY_PROBE_V1:" + new string('b', 22)));
        }
        finally
        {
            await responder.Close();
        }
    }
}
