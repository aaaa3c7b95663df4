using System.Text.Json.Nodes;
using Prirovia.Desktop.Crypto;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Signal;
using Xunit;

namespace Prirovia.Desktop.Tests.Signal;

public sealed class PublicSignalPeerSessionTests
{
    private static readonly PublicSignalBinding Binding = new("account_owner0001", "publicsession_abcdefgh", "attempt_abcdefghijkl", "device_controller1", "device_host000001");

    /// <summary>
    /// The SPKI is derived from the same seed as the signer, so the pair always matches.
    /// </summary>
    private static (Ed25519DeviceSigner Signer, string Spki) Key(byte fill)
    {
        var seed = Enumerable.Repeat(fill, 32).ToArray();
        return (new Ed25519DeviceSigner(new JsonObject { ["deviceId"] = "device_x" }, seed), Convert.ToBase64String(Curve25519Ct.Ed25519Spki(Curve25519Ct.Ed25519PublicKey(seed))));
    }

    private static JsonObject Offer() => new()
    {
        ["kind"] = "session-init", ["sourceId"] = "screen:0", ["offerSdp"] = "v=0 secret-sdp",
        ["requestedCapabilities"] = new JsonArray("visual.view"), ["controllerNonce"] = new string('n', 32),
    };

    [Fact]
    public void HandshakeSealsBodiesOnlyThePeerOpensAndRefusesReplayAndTampering()
    {
        var (controllerKey, controllerSpki) = Key(1);
        var (hostKey, hostSpki) = Key(2);
        // Each side is given the peer's expected SPKI and signs with its own key.
        using var controller = new PublicSignalPeerSession("controller", Binding, hostSpki, controllerKey.SignPayload);
        using var host = new PublicSignalPeerSession("host", Binding, controllerSpki, hostKey.SignPayload);
        // Handshake order: the controller's init, the host's accept, then the controller takes the
        // accept. Only after this do both report the same context id.
        controller.AcceptKeyAccept(host.AcceptKeyInit(controller.CreateKeyInit()));
        Assert.Equal(controller.EncryptionContextId(), host.EncryptionContextId());

        var envelope = controller.Seal(Offer());
        // The SDP must not appear in the sealed envelope's JSON.
        Assert.DoesNotContain("secret-sdp", envelope.ToJsonString());
        Assert.Equal("v=0 secret-sdp", (string)host.Open(envelope)["offerSdp"]!);
        // The second open of an identical envelope is reported as a replay.
        Assert.Equal("public-signal-replayed", Assert.Throws<ContractException>(() => host.Open(envelope)).Code);

        var tampered = controller.Seal(Offer());
        // Replacing the IV with 12 zero bytes is reported as a signature failure.
        tampered["payload"]!["encryptedBody"]!["ivBase64"] = Convert.ToBase64String(new byte[12]);
        Assert.Equal("public-signal-signature-invalid", Assert.Throws<ContractException>(() => host.Open(tampered)).Code);

        // A host that expects another controller key refuses the same handshake.
        using var stranger = new PublicSignalPeerSession("host", Binding, hostSpki, hostKey.SignPayload);
        // This controller expects the right host key. The failure comes only from the host side
        // expecting the wrong controller key.
        using var next = new PublicSignalPeerSession("controller", Binding, hostSpki, controllerKey.SignPayload);
        Assert.Equal("public-signal-signature-invalid", Assert.Throws<ContractException>(() => stranger.AcceptKeyInit(next.CreateKeyInit())).Code);
    }
}
