using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Crypto;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Tests.Host;

/// <summary>Identities, documents and a loop shared by the host account tests.</summary>
internal static class HostTestData
{
    public const string AccountId = "account_owner0001";
    public const string HostDeviceId = "device_host00001";
    public const string ControllerDeviceId = "device_controller1";
    /// <summary>
    /// Fixed seeds keep the keys and fingerprints the same on every run. Host bytes 1..32 and
    /// controller bytes 40..71 do not overlap, so the two keys differ.
    /// </summary>
    public static readonly byte[] HostSeed = Enumerable.Range(1, 32).Select(value => (byte)value).ToArray();
    public static readonly byte[] ControllerSeed = Enumerable.Range(40, 32).Select(value => (byte)value).ToArray();

    public static string Iso(double ms) => JsDate.ToIsoString(ms);
    public static double Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// The fingerprint is the URL-safe base64 of the SHA-256 of the same SPKI bytes that are
    /// published in base64. The timestamps are fixed, so the document is identical for a given
    /// seed.
    /// </summary>
    public static JsonObject Identity(byte[] seed, string deviceId, string role)
    {
        var spki = Curve25519Ct.Ed25519Spki(Curve25519Ct.Ed25519PublicKey(seed));
        return new JsonObject
        {
            ["schemaVersion"] = 1, ["deviceId"] = deviceId, ["displayName"] = role == "host" ? "Office PC" : "Laptop",
            ["platform"] = "windows", ["appVersion"] = "1.0.0", ["roles"] = new JsonArray(role),
            ["publicKeyAlgorithm"] = "ed25519", ["publicKeySpkiBase64"] = Convert.ToBase64String(spki),
            ["publicKeyFingerprintSha256"] = NodeBase64.EncodeUrl(SHA256.HashData(spki)),
            ["createdAt"] = "2024-01-01T00:00:00.000Z", ["updatedAt"] = "2024-01-01T00:00:00.000Z"
        };
    }

    public static JsonObject HostIdentity => Identity(HostSeed, HostDeviceId, "host");

    /// <summary>An account request from the controller to this host, asked now.</summary>
    public static JsonObject AuthorizationRequest(string requestId, params string[] capabilities) => new()
    {
        ["schemaVersion"] = 1, ["service"] = "prirovia-account-host-authorization", ["requestId"] = requestId,
        ["account"] = new JsonObject { ["accountId"] = AccountId, ["displayName"] = "Owner" },
        ["hostDeviceId"] = HostDeviceId, ["controllerIdentity"] = Identity(ControllerSeed, ControllerDeviceId, "controller"),
        ["requestedCapabilities"] = new JsonArray(capabilities.Select(item => (JsonNode?)item).ToArray()),
        ["origin"] = "account", ["requestedAt"] = Iso(Now - 1000), ["expiresAt"] = Iso(Now + 100000)
    };

    /// <summary>
    /// The challenge is open for 30 seconds from issuedAt. The nonce is 43 characters, the length
    /// of unpadded base64url for 32 bytes.
    /// </summary>
    public static JsonObject Challenge(string accountId, string operation = "activate") => new()
    {
        ["schemaVersion"] = 1, ["service"] = "prirovia-host-account-enrollment-challenge", ["operation"] = operation,
        ["challengeId"] = "hostenrollchal_" + new string('c', 32), ["accountId"] = accountId,
        ["hostDeviceId"] = HostDeviceId, ["controllerDeviceId"] = ControllerDeviceId, ["hostStateEpoch"] = 0,
        ["nonce"] = new string('n', 43), ["issuedAt"] = "2024-01-01T00:00:00.000Z", ["expiresAt"] = "2024-01-01T00:00:30.000Z"
    };

    /// <summary>
    /// The fingerprint comes from HostIdentity, so the receipt names the host's real key.
    /// activatedAt is 10 seconds after the challenge's issuedAt, inside its 30-second window.
    /// </summary>
    public static JsonObject Receipt(string accountId) => new()
    {
        ["schemaVersion"] = 1, ["service"] = "prirovia-host-account-enrollment-receipt", ["accountId"] = accountId,
        ["hostDeviceId"] = HostDeviceId, ["hostPublicKeyFingerprintSha256"] = JsJson.Str(HostIdentity["publicKeyFingerprintSha256"]),
        ["controllerDeviceId"] = ControllerDeviceId, ["state"] = "active", ["epoch"] = 1,
        ["enrollmentId"] = "hostenroll_" + new string('e', 43), ["activatedAt"] = "2024-01-01T00:00:10.000Z",
        ["deactivatedAt"] = null, ["deactivationReason"] = null
    };

    /// <summary>Two one-way pipes: what one end writes, the other end reads.</summary>
    public static (Stream AWrite, Stream BRead, Stream BWrite, Stream ARead) Pipes()
    {
        // An anonymous pipe only carries data one way, so each direction needs its own pipe. The
        // server end writes and the client end, opened from its handle, reads.
        var ab = new AnonymousPipeServerStream(PipeDirection.Out);
        var ba = new AnonymousPipeServerStream(PipeDirection.Out);
        return (ab, new AnonymousPipeClientStream(PipeDirection.In, ab.ClientSafePipeHandle),
            ba, new AnonymousPipeClientStream(PipeDirection.In, ba.ClientSafePipeHandle));
    }
}
