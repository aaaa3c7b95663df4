using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Crypto;
using Prirovia.Desktop.Lan;
using Prirovia.Desktop.Tests.Signal;
using Xunit;

namespace Prirovia.Desktop.Tests.Lan;

public sealed class PairedLanSessionClientTests
{
    private const string HostId = "device_host000001";
    /// <summary>
    /// The paired host's fixed seed. A host that signs with any other seed plays the impostor.
    /// </summary>
    private static readonly byte[] HostSeed = Enumerable.Repeat((byte)3, 32).ToArray();
    private static readonly string HostSpki = Convert.ToBase64String(Curve25519Ct.Ed25519Spki(Curve25519Ct.Ed25519PublicKey(HostSeed)));

    /// <summary>
    /// The paired host's side of the handshake: it checks the controller's signature, agrees a key
    /// over X25519 and returns the session token sealed under it.
    /// </summary>
    private static LoopbackJsonServer Host(string controllerSpki, byte[] signingSeed) => new((request, body) =>
    {
        var payload = (JsonObject)body!["payload"]!;
        // A bad request signature gets 401 with an empty body, before any key agreement.
        if (!Ed25519Spki.Verify(controllerSpki, PairedLanSessionClient.SerializeForSignature(payload), (string?)body["signatureBase64"]))
            return (401, new JsonObject());
        using var ephemeral = X25519KeyPair.Generate();
        var shared = ephemeral.SharedSecret(Curve25519Ct.X25519RawFromSpki(Convert.FromBase64String((string)payload["controllerEphemeralPublicKeySpkiBase64"]!)));
        // The host nonce is fixed at 32 'h' characters. The grant id is fresh for each handshake.
        string controllerNonce = (string)payload["controllerNonce"]!, controllerId = (string)payload["controllerDeviceId"]!, hostNonce = new('h', 32), grantId = "grant_" + Guid.NewGuid().ToString("D");
        // The salt is the controller nonce, NUL, then the host nonce. The info binds the label and
        // both device ids, so the controller must derive the same key from the same values.
        var key = HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 32, Encoding.UTF8.GetBytes(controllerNonce + "\0" + hostNonce),
            Encoding.UTF8.GetBytes("ARC-LAN-SESSION-V1\0" + HostId + "\0" + controllerId));
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var port = request.Url!.Port;
        string expires = LoopbackJsonServer.Iso(now + 60_000);
        // The AAD joins the label, grant id, both device ids, both nonces, the port the request
        // reached and the expiry with NUL separators. Any field the client rebuilds differently
        // makes the token fail to open.
        var aad = string.Join("\0", "ARC-LAN-SESSION-V1", grantId, HostId, controllerId, controllerNonce, hostNonce, port, expires);
        // GCM keeps the length, so the 43-byte token seals to 43 bytes.
        byte[] iv = RandomNumberGenerator.GetBytes(12), tag = new byte[16], token = Encoding.ASCII.GetBytes(new string('T', 43)), sealedToken = new byte[43];
        using (var aes = new AesGcm(key, 16)) aes.Encrypt(iv, token, sealedToken, tag, Encoding.UTF8.GetBytes(aad));
        var grant = new JsonObject
        {
            ["protocolVersion"] = 2, ["service"] = "arc-lan-session-grant", ["grantId"] = grantId, ["hostDeviceId"] = HostId,
            ["controllerDeviceId"] = controllerId, ["controllerNonce"] = controllerNonce, ["grantedCapabilities"] = new JsonArray("visual.view"),
            ["remotePort"] = port, ["workspacePort"] = null, ["hostNonce"] = hostNonce, ["hostEphemeralPublicKeySpkiBase64"] = Convert.ToBase64String(ephemeral.PublicKeySpki),
            ["encryptedToken"] = new JsonObject { ["algorithm"] = "aes-256-gcm", ["ivBase64"] = Convert.ToBase64String(iv), ["ciphertextBase64"] = Convert.ToBase64String(sealedToken), ["authTagBase64"] = Convert.ToBase64String(tag) },
            ["issuedAt"] = LoopbackJsonServer.Iso(now), ["expiresAt"] = expires,
        };
        // The grant is signed with signingSeed, not necessarily the paired host's seed; this is
        // how the impostor is built.
        var signature = Convert.ToBase64String(Curve25519Ct.Ed25519Sign(signingSeed, Encoding.UTF8.GetBytes(PairedLanSessionClient.SerializeForSignature(grant))));
        return (200, new JsonObject { ["payload"] = grant, ["signatureAlgorithm"] = "ed25519", ["signatureBase64"] = signature });
    });

    private static async Task<ControllerLanSession> Connect(LoopbackJsonServer server, Ed25519DeviceSigner controller)
    {
        // The fingerprint is the unpadded base64url SHA-256 of the host SPKI.
        var fingerprint = Convert.ToBase64String(SHA256.HashData(Convert.FromBase64String(HostSpki))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var host = new DiscoveredLanHost("127.0.0.1", HostId, "Office PC", fingerprint, "lan-paired", server.Port, true, true);
        var paired = new PairedDevice(HostId, "Office PC", "windows", HostSpki, fingerprint, "trusted", ["lan"], ["visual.view", "input.control"], "2024-01-01T00:00:00.000Z", null, null);
        return await new PairedLanSessionClient(controller, new HttpClient()).Connect(host, paired);
    }

    [Fact]
    public async Task HandshakeAgreesTheChannelKeyWithThePairedHostAndRefusesAForeignGrant()
    {
        var controllerSeed = Enumerable.Repeat((byte)4, 32).ToArray();
        using var controller = new Ed25519DeviceSigner(new JsonObject { ["deviceId"] = "device_controller1" }, controllerSeed);
        var controllerSpki = Convert.ToBase64String(Curve25519Ct.Ed25519Spki(Curve25519Ct.Ed25519PublicKey(controllerSeed)));
        using (var server = Host(controllerSpki, HostSeed))
        {
            var session = await Connect(server, controller);
            // The token opens only under the session key both sides derived.
            Assert.Equal(new string('T', 43), session.Token);
            // The pairing lists two capabilities, but only the one the host granted is reported.
            Assert.Equal(new[] { "visual.view" }, session.GrantedCapabilities);
        }
        // Grants signed with seed 9 do not verify against the paired host's SPKI, so the handshake
        // must stop at the grant-signature checkpoint.
        using (var impostor = Host(controllerSpki, Enumerable.Repeat((byte)9, 32).ToArray()))
            Assert.Equal("grant-signature", PairedLanSessionClient.FailureCheckpoint(await Assert.ThrowsAsync<PairedLanException>(() => Connect(impostor, controller))));
    }
}
