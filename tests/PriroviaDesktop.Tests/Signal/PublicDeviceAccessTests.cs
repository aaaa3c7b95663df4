using System.Text.Json.Nodes;
using Prirovia.Desktop.Crypto;
using Prirovia.Desktop.Signal;
using Xunit;

namespace Prirovia.Desktop.Tests.Signal;

public sealed class PublicDeviceAccessTests
{
    private const string DeviceId = "device_controller1";

    /// <summary>
    /// The seed is 32 copies of fill. Spki with the same fill yields the matching public key, so
    /// equal fills make a matching pair.
    /// </summary>
    private static Ed25519DeviceSigner Signer(byte fill) => new(new JsonObject { ["deviceId"] = DeviceId }, Enumerable.Repeat(fill, 32).ToArray());

    /// <summary>The signal service side: a challenge for the asking device, a grant only for a valid signature by the enrolled key.</summary>
    private static LoopbackJsonServer Service(string enrolledSpki, string challengeDevice = DeviceId)
    {
        // Holds the last issued challenge. The signed request is verified against it, so a
        // challenge must be fetched before any other call.
        JsonObject? issued = null;
        return new LoopbackJsonServer((request, body) =>
        {
            // Read on every request, so the challenge and the verification each use their own
            // clock reading.
            var now = (double)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (request.Url!.AbsolutePath == "/v1/device-access/challenge")
            {
                issued = new JsonObject
                {
                    ["schemaVersion"] = 1, ["service"] = "arc-public-device-access-challenge", ["challengeId"] = "challenge_" + new string('c', 24),
                    ["accountId"] = "account_owner0001", ["deviceId"] = challengeDevice, ["nonce"] = new string('n', 32),
                    ["issuedAt"] = LoopbackJsonServer.Iso(now), ["expiresAt"] = LoopbackJsonServer.Iso(now + 60_000),
                };
                // DeepClone is needed because a JsonNode can have only one parent, and issued is
                // kept for the later signature check.
                return (200, new JsonObject { ["schemaVersion"] = 1, ["challenge"] = issued.DeepClone() });
            }
            // Every path other than the challenge path is treated as the signed exchange.
            var signed = body!["signedChallenge"]!;
            // Only a signature by the enrolled key is accepted. Any other key gets a 403 carrying
            // a service error code.
            if (!Ed25519Spki.Verify(enrolledSpki, PublicDeviceAccess.SerializeChallengePayload(issued, now), (string?)signed["signatureBase64"]))
                return (403, new JsonObject { ["schemaVersion"] = 1, ["error"] = new JsonObject { ["code"] = "device-signature-invalid" } });
            return (200, new JsonObject
            {
                ["schemaVersion"] = 1,
                ["grant"] = new JsonObject { ["schemaVersion"] = 1, ["accountId"] = "account_owner0001", ["deviceId"] = DeviceId, ["accessToken"] = new string('t', 43), ["expiresAt"] = LoopbackJsonServer.Iso(now + 600_000) },
            });
        });
    }

    private static string Spki(byte fill) => Convert.ToBase64String(Curve25519Ct.Ed25519Spki(Curve25519Ct.Ed25519PublicKey(Enumerable.Repeat(fill, 32).ToArray())));

    private static Task<PublicDeviceAccessGrant> Authenticate(LoopbackJsonServer server, Ed25519DeviceSigner signer) =>
        new PublicDeviceAccessClient(server.BaseUrl, DeviceId, signer.SignPayload, new HttpClient()).Authenticate(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

    [Fact]
    public async Task ExchangesASignedChallengeForAGrant()
    {
        using var server = Service(Spki(7));
        using var signer = Signer(7);
        var grant = await Authenticate(server, signer);
        Assert.Equal(("account_owner0001", DeviceId, new string('t', 43)), (grant.AccountId, grant.DeviceId, grant.AccessToken));
    }

    [Fact]
    public async Task RefusalsAndForeignChallengesFail()
    {
        using (var server = Service(Spki(7)))
        using (var signer = Signer(8))
        {
            // Signing with key 8 against an enrolled key 7 surfaces both the HTTP status and the
            // service code.
            var refused = await Assert.ThrowsAsync<PublicDeviceAccessRefusedException>(() => Authenticate(server, signer));
            Assert.Equal((403, "device-signature-invalid"), (refused.HttpStatus, refused.ServiceCode));
        }
        // The challenge names a different device, so the client fails with its own contract code
        // rather than a service refusal.
        using (var server = Service(Spki(7), "device_otherdevice"))
        using (var signer = Signer(7))
            Assert.Equal("public-device-access-subject-mismatch", (await Assert.ThrowsAsync<Prirovia.Desktop.Protocol.ContractException>(() => Authenticate(server, signer))).Code);
    }
}
