/*
 * Validates delegation payloads that bind an ECDSA P-256 service key to an account and host
 * device, and checks session signatures made with that key. ValidatePayload enforces the exact
 * keys, the fixed literals, the id formats, a time window around nowMs and a canonical key
 * encoding. SerializePayload gives the bytes that are signed. VerifyCertificate ties the payload
 * to a HostRoot and checks its Ed25519 signature. VerifySessionSignature runs that check first and
 * then verifies an ECDSA signature over a transcript prefixed with the kind.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Prirovia.Desktop.Crypto;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Signal;

public sealed class HostServiceDelegationException(string message = "host-service-delegation-invalid")
    : Exception(message);

public static partial class HostServiceDelegation
{
    /// <summary>
    /// Ninety days in milliseconds: 90 × 24 × 60 × 60 × 1000 = 7,776,000,000. This is the longest
    /// allowed span from issuedAt to expiresAt.
    /// </summary>
    public const double MaxMs = 90d * 24 * 60 * 60 * 1000;

    [GeneratedRegex(@"^hostdelegate_[a-f0-9]{32}\z")]
    private static partial Regex DelegationIdPattern();

    [GeneratedRegex(@"^account_[A-Za-z0-9_-]{8,80}\z")]
    private static partial Regex AccountIdPattern();

    [GeneratedRegex(@"^device_[A-Za-z0-9_-]{8,80}\z")]
    private static partial Regex DeviceIdPattern();

    /// <summary>
    /// These are the exact keys a payload must have, and also the order SerializePayload writes
    /// them in. Reordering this array changes the signed bytes, so existing signatures would stop
    /// verifying.
    /// </summary>
    private static readonly string[] PayloadKeys =
    [
        "schemaVersion", "purpose", "delegationId", "accountId", "hostDeviceId", "servicePublicKeySpkiBase64",
        "serviceKeyAlgorithm", "scope", "issuedAt", "expiresAt"
    ];

    public sealed record HostRoot(string AccountId, string DeviceId, string PublicKeySpkiBase64);

    private static JsonObject Exact(JsonNode? value, string[] keys) =>
        value is JsonObject o && JsJson.HasExactKeys(o, keys)
            ? o : throw new HostServiceDelegationException();

    private static double Time(JsonNode? value) =>
        JsDate.FixedTime(JsJson.Str(value) ?? throw new HostServiceDelegationException()) ??
        throw new HostServiceDelegationException();

    /// <summary>
    /// Decodes base64 text of 1 to maximum characters, then re-encodes the bytes and requires an
    /// exact match with the input, so only the standard padded form passes. A 64-byte value encodes
    /// to exactly 88 characters, the limit passed for signatures.
    /// </summary>
    private static byte[] Base64(JsonNode? value, int maximum)
    {
        var text = JsJson.Str(value);
        if (text is null || text.Length <= 0 || text.Length > maximum)
            throw new HostServiceDelegationException();
        var bytes = NodeBase64.Decode(text);
        if (Convert.ToBase64String(bytes) != text) throw new HostServiceDelegationException();
        return bytes;
    }

    public static JsonObject ValidatePayload(JsonNode? value, double nowMs)
    {
        var payload = Exact(value, PayloadKeys);
        // schemaVersion must be exactly 1. Each id must match its pattern: for example, accountId
        // is "account_" followed by 8 to 80 letters, digits, underscores or hyphens.
        if (JsJson.Num(payload["schemaVersion"]) is not 1 ||
            JsJson.Str(payload["purpose"]) != "prirovia-unattended-host-delegation" ||
            JsJson.Str(payload["scope"]) != "host-only" ||
            JsJson.Str(payload["serviceKeyAlgorithm"]) != "ecdsa-p256-sha256" ||
            JsJson.Str(payload["delegationId"]) is not { } delegationId ||
            !DelegationIdPattern().IsMatch(delegationId) ||
            JsJson.Str(payload["accountId"]) is not { } accountId ||
            !AccountIdPattern().IsMatch(accountId) ||
            JsJson.Str(payload["hostDeviceId"]) is not { } hostDeviceId ||
            !DeviceIdPattern().IsMatch(hostDeviceId))
            throw new HostServiceDelegationException();
        var issued = Time(payload["issuedAt"]);
        var expires = Time(payload["expiresAt"]);
        // nowMs must be finite, and issuedAt <= nowMs < expiresAt must hold with a lifetime of at
        // most MaxMs. A payload issued a minute ago that expires 91 days after issue is rejected
        // even though it has not expired.
        if (double.IsNaN(nowMs) || double.IsInfinity(nowMs) || issued > nowMs || expires <= nowMs || expires <= issued || expires - issued > MaxMs)
            throw new HostServiceDelegationException();
        var spki = Base64(payload["servicePublicKeySpkiBase64"], 256);
        try
        {
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(spki, out var read);
            var parameters = key.ExportParameters(false);
            var curve = parameters.Curve.Oid;
            var p256 = curve?.Value == "1.2.840.10045.3.1.7" ||
                       curve?.FriendlyName is "nistP256" or "ECDSA_P256" or "secp256r1" or "prime256v1";
            // The import must consume every byte and yield a named P-256 curve, matched by OID or
            // a common friendly name. Re-exporting the key must reproduce the input SPKI bytes
            // exactly, which rejects other encodings of the same key.
            if (read != spki.Length || !parameters.Curve.IsNamed || !p256 ||
                !key.ExportSubjectPublicKeyInfo().AsSpan().SequenceEqual(spki))
                throw new HostServiceDelegationException();
        }
        catch (CryptographicException)
        {
            throw new HostServiceDelegationException();
        }
        // A deep copy is returned, so later changes to the caller's node do not reach the result.
        return (JsonObject)payload.DeepClone();
    }

    public static string SerializePayload(JsonNode? value, double nowMs)
    {
        var payload = ValidatePayload(value, nowMs);
        var ordered = new JsonObject();
        // Writing the keys in PayloadKeys order makes the output independent of the key order in
        // the input, so signer and verifier produce the same text.
        foreach (var key in PayloadKeys) ordered[key] = payload[key]!.DeepClone();
        return JsJson.Stringify(ordered);
    }

    public static JsonObject VerifyCertificate(JsonNode? value, HostRoot host, double nowMs)
    {
        var certificate = Exact(value, ["payload", "signatureAlgorithm", "signatureBase64"]);
        var payload = ValidatePayload(certificate["payload"], nowMs);
        // The payload must name the host root's account and device, and ed25519 is the only
        // accepted certificate algorithm.
        if (JsJson.Str(payload["accountId"]) != host.AccountId ||
            JsJson.Str(payload["hostDeviceId"]) != host.DeviceId ||
            JsJson.Str(certificate["signatureAlgorithm"]) != "ed25519")
            throw new HostServiceDelegationException();
        var signature = Base64(certificate["signatureBase64"], 88);
        if (signature.Length != 64) throw new HostServiceDelegationException();
        // The root key uses the same base64 rule with a limit of 128 characters. A null raw key
        // from Ed25519RawFromSpki fails the check below.
        var root = Curve25519Ct.Ed25519RawFromSpki(Base64(JsonValue.Create(host.PublicKeySpkiBase64), 128));
        // The signature is verified over the canonical serialization rather than the received
        // text.
        var message = Encoding.UTF8.GetBytes(SerializePayload(payload, nowMs));
        if (root is null || !Curve25519Ct.Ed25519Verify(root, message, signature))
            throw new HostServiceDelegationException();
        return new JsonObject
        {
            ["payload"] = payload,
            ["signatureAlgorithm"] = "ed25519",
            ["signatureBase64"] = JsJson.Str(certificate["signatureBase64"])
        };
    }

    /// <summary>
    /// For kind "x", the signed text is "prirovia-host-service-x/v1", a newline, then the
    /// serialized data.
    /// </summary>
    public static string SessionTranscript(string kind, string serialized) =>
        "prirovia-host-service-" + kind + "/v1\n" + serialized;

    public static void VerifySessionSignature(string kind, string serialized, string signatureBase64,
        JsonNode? certificate, HostRoot host, double nowMs)
    {
        var valid = VerifyCertificate(certificate, host, nowMs);
        var signature = Base64(JsonValue.Create(signatureBase64), 88);
        using var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(
            NodeBase64.Decode(JsJson.Str(valid["payload"]!["servicePublicKeySpkiBase64"])), out _);
        // The signature must be a 64-byte IEEE P1363 value (r followed by s) over the SHA-256 of
        // the UTF-8 transcript. A bad length or a failed check throws InvalidOperationException,
        // while malformed base64 throws the delegation exception.
        if (signature.Length != 64 || !key.VerifyData(
            Encoding.UTF8.GetBytes(SessionTranscript(kind, serialized)), signature,
            HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            throw new InvalidOperationException("host-service-session-signature-invalid");
    }
}
