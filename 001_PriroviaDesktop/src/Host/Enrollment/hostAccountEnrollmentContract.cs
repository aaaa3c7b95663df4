/*
 * Validates and normalizes the JSON messages of a host account enrollment protocol, and builds and
 * checks the Ed25519 proofs that go with them. The protocol covers challenge requests and
 * challenges, activation, deactivation and cancellation requests, receipts, status records and
 * host self-deactivation. Most validators check an exact key set, the schema version and each
 * field's pattern, then return either a rebuilt object or a deep clone, so callers never hold the
 * input node. The Serialize methods run the same validators before canonicalizing, and each
 * prefixes a distinct domain string, so signer and verifier build identical text only for the same
 * kind of proof. Every rejection throws through Fail with a stable code, which HttpStatus maps to
 * an HTTP status.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Prirovia.Desktop.Account;
using Prirovia.Desktop.Crypto;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.Enrollment;

public static partial class HostAccountEnrollmentContract
{
    /// <summary>
    /// Compared numerically through JsJson.Num, so every request and record must carry exactly 1 in
    /// schemaVersion.
    /// </summary>
    public const int SchemaVersion = 1;
    /// <summary>
    /// Caps the span from issuedAt to expiresAt in ValidLifetime; the span is not checked against
    /// the current clock here.
    /// </summary>
    public const double ChallengeTtlMs = 60_000;
    public const int MaxResponseBytes = 16_384;
    public const int RequestTimeoutMs = 12_000;
    public const int LogoutMaxAttempts = 3;
    /// <summary>
    /// Each proof text is this prefix, a newline, then canonical JSON. Because the prefixes differ,
    /// a signature over one kind of proof cannot match the text of another kind built from the same
    /// challenge.
    /// </summary>
    public const string HostProofDomain = "prirovia-host-account-enrollment-host-proof-v1";
    public const string ControllerProofDomain = "prirovia-host-account-enrollment-controller-proof-v1";
    public const string CancellationProofDomain = "prirovia-host-account-enrollment-cancellation-proof-v1";
    public const string HostSelfProofDomain = "prirovia-host-account-enrollment-host-self-proof-v1";
    /// <summary>
    /// Patterns end in \z rather than $, because in .NET $ also matches before a final newline,
    /// which would let "account_abcdefgh\n" through. Account ids are "account_" followed by 8 to 80
    /// URL-safe characters.
    /// </summary>
    [GeneratedRegex("^account_[A-Za-z0-9_-]{8,80}\\z")] internal static partial Regex AccountIdPattern();
    [GeneratedRegex("^device_[A-Za-z0-9_-]{8,80}\\z")] internal static partial Regex DeviceIdPattern();
    [GeneratedRegex("^hostenrollchal_[A-Za-z0-9_-]{32}\\z")] internal static partial Regex ChallengeIdPattern();
    [GeneratedRegex("^hostselfchal_[A-Za-z0-9_-]{32}\\z")] private static partial Regex SelfChallengeIdPattern();
    /// <summary>
    /// 43 characters is the length of unpadded base64url for 32 bytes. Fingerprints are compared
    /// against such an encoding of a SHA-256 digest in Ed25519PublicKey.
    /// </summary>
    [GeneratedRegex("^hostenroll_[A-Za-z0-9_-]{43}\\z")] private static partial Regex EnrollmentIdPattern();
    [GeneratedRegex("^[A-Za-z0-9_-]{43}\\z")] private static partial Regex NoncePattern();
    [GeneratedRegex("^[A-Za-z0-9_-]{43}\\z")] internal static partial Regex FingerprintPattern();
    /// <summary>
    /// Standard base64 alphabet with at most two '=' characters. The length is not checked to be a
    /// multiple of four; callers catch that by re-encoding the decoded bytes and comparing.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9+/]+={0,2}\\z")] internal static partial Regex Base64Pattern();
    /// <summary>
    /// An error code starts with a lowercase letter or digit and is 1 to 80 characters long.
    /// </summary>
    [GeneratedRegex("^[a-z0-9][a-z0-9-]{0,79}\\z")] internal static partial Regex ErrorCodePattern();
    /// <summary>
    /// Closed value sets matched by In with ordinal comparison, so case variants such as "Active"
    /// are rejected.
    /// </summary>
    static readonly string[] Operations = ["activate", "deactivate"];
    static readonly string[] States = ["active", "inactive"];
    static readonly string[] DeactivationReasons = ["owner-logout", "legacy-removal", "host-logout", "login-device-removal"];
    static readonly string[] HostStates = ["absent", "inactive", "active", "revoked"];
    static readonly string[] CancellationOutcomes = ["cancelled", "not-pending"];
    static readonly string[] EnrollmentPlatforms = ["windows", "macos"];
    /// <summary>
    /// Maps each error code that the service may return to its HTTP status. Several codes share a
    /// status, for example both rate-limit codes map to 429. IsErrorCode treats only these keys as
    /// known codes.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, int> HttpStatus = new Dictionary<string, int>(StringComparer.Ordinal)
    {
        ["invalid-host-account-enrollment-request"] = 400,
        ["host-account-enrollment-unavailable"] = 404,
        ["host-account-enrollment-rate-limited"] = 429,
        ["host-account-enrollment-capacity"] = 429,
        ["host-account-enrollment-challenge-unavailable"] = 409,
        ["host-account-enrollment-challenge-expired"] = 409,
        ["host-account-enrollment-challenge-stale"] = 409,
        ["host-account-enrollment-challenge-mismatch"] = 403,
        ["host-account-enrollment-account-mismatch"] = 403,
        ["host-account-enrollment-controller-unavailable"] = 403,
        ["host-account-enrollment-controller-signature-invalid"] = 403,
        ["host-account-enrollment-host-identity-invalid"] = 400,
        ["host-account-enrollment-host-unsupported"] = 403,
        ["host-account-enrollment-host-signature-invalid"] = 403,
        ["host-account-enrollment-host-proof-required"] = 403,
        ["host-account-enrollment-host-unavailable"] = 404,
        ["host-account-enrollment-identity-mismatch"] = 409,
        ["host-account-enrollment-other-account"] = 409,
        ["host-account-enrollment-account-full"] = 409,
        ["host-account-enrollment-retirement-incomplete"] = 503,
        ["account-device-revoked"] = 403,
        ["account-device-directory-full"] = 409,
        ["account-device-directory-account-full"] = 409,
        ["account-host-limit-reached"] = 409,
        ["account-mobile-device-limit-reached"] = 409,
        ["account-device-directory-unavailable"] = 503
    };
    /// <summary>
    /// Codes raised on the client side. This file raises configuration-invalid in AccountBase,
    /// response-invalid in the response validators, and account-auth-required in FailureCode.
    /// </summary>
    public static readonly IReadOnlyList<string> ClientErrorCodes = [
        "host-account-enrollment-cancelled",
        "host-account-enrollment-network-failed",
        "host-account-enrollment-response-invalid",
        "host-account-enrollment-response-too-large",
        "host-account-enrollment-configuration-invalid",
        "host-account-enrollment-host-proof-unavailable",
        "host-account-enrollment-owner-session-unavailable",
        "host-account-enrollment-device-access-unavailable",
        "controller-device-identity-unavailable",
        "account-auth-required"
    ];
    /// <summary>
    /// The exact key sets of the two challenge kinds. The self challenge has no controller and
    /// names the host's key fingerprint instead of controllerDeviceId.
    /// </summary>
    static readonly string[] ChallengeKeys = ["schemaVersion", "service", "operation", "challengeId", "accountId", "hostDeviceId", "controllerDeviceId", "hostStateEpoch", "nonce", "issuedAt", "expiresAt"];
    static readonly string[] SelfChallengeKeys = ["schemaVersion", "service", "operation", "challengeId", "accountId", "hostDeviceId", "hostPublicKeyFingerprintSha256", "hostStateEpoch", "nonce", "issuedAt", "expiresAt"];
    /// <summary>
    /// Returns the exception rather than throwing it, so callers write "throw Fail(...)" and the
    /// compiler sees the throw.
    /// </summary>
    internal static Exception Fail(string code, string message) => new AccountDeviceContractException(code, message);
    static string? S(JsonNode? node) => JsJson.Str(node);
    /// <summary>
    /// Test and In treat a missing or non-string value, for which S gives null, as a failed match.
    /// </summary>
    static bool Test(Regex pattern, JsonNode? node) { var text = S(node); return text is not null && pattern.IsMatch(text); }
    static bool In(string[] values, JsonNode? node) { var text = S(node); return text is not null && values.Contains(text, StringComparer.Ordinal); }
    static bool IsNull(JsonObject obj, string key) => obj[key] is null;
    /// <summary>
    /// Accepts only whole numbers from 0 up to 2^53−1 (the JavaScript safe-integer range). For
    /// example 3 passes, while 1.5, -1 and 2^53 fail.
    /// </summary>
    static bool SafeNonNegative(JsonNode? node) { var n = JsJson.Num(node); return n is { } a && JsJson.IsSafeInteger(a) && a >= 0; }
    /// <summary>
    /// Gives a millisecond time. It is only called after IsTimestamp has passed, because
    /// ValidLifetime's &amp;&amp; short-circuits first.
    /// </summary>
    static double Time(JsonNode? node) => JsDate.Parse(S(node));
    internal static bool IsTimestamp(JsonNode? node) => AccountRules.IsIso(node);
    /// <summary>
    /// Accepts only a 64-byte Ed25519 signature in standard base64, which is exactly 88 characters
    /// including "==". Re-encoding the decoded bytes and comparing the result rejects texts that
    /// decode to the same bytes but are written differently, such as nonzero padding bits in the
    /// last data character. Any failure returns null.
    /// </summary>
    internal static byte[]? StrictSignature(JsonNode? value)
    {
        var text = S(value);
        if (text is null || text.Length != 88 || !Base64Pattern().IsMatch(text)) return null;
        var bytes = NodeBase64.Decode(text);
        return bytes.Length == 64 && Convert.ToBase64String(bytes) == text ? bytes : null;
    }
    /// <summary>
    /// Returns the raw Ed25519 key taken from a base64 SPKI blob, or null. When a fingerprint is
    /// given, it must equal the unpadded base64url SHA-256 of the whole SPKI bytes, not of the raw
    /// key. Any exception from decoding or parsing also gives null.
    /// </summary>
    static byte[]? Ed25519PublicKey(string publicKeySpkiBase64, string? fingerprint = null)
    {
        try
        {
            // The 512-character cap bounds the decoding work for oversized input.
            if (!Base64Pattern().IsMatch(publicKeySpkiBase64) || publicKeySpkiBase64.Length > 512) return null;
            var spki = NodeBase64.Decode(publicKeySpkiBase64);
            // An empty decode is rejected, and the round-trip comparison enforces a single
            // canonical text for each key.
            if (spki.Length == 0 || Convert.ToBase64String(spki) != publicKeySpkiBase64) return null;
            var raw = Curve25519Ct.Ed25519RawFromSpki(spki);
            return raw is not null && (fingerprint is null || NodeBase64.EncodeUrl(System.Security.Cryptography.SHA256.HashData(spki)) == fingerprint) ? raw : null;
        }
        catch (Exception) { return null; }
    }
    public static bool IsPlatform(JsonNode? platform) => In(EnrollmentPlatforms, platform);
    public static bool IsErrorCode(string code) => HttpStatus.ContainsKey(code);
    /// <summary>
    /// True only when the SPKI parses as Ed25519 and its SHA-256 fingerprint matches.
    /// </summary>
    public static bool KeyMatches(string publicKeySpkiBase64, string publicKeyFingerprintSha256) => Ed25519PublicKey(publicKeySpkiBase64, publicKeyFingerprintSha256) is not null;
    /// <summary>
    /// Builds the identity object embedded in signed proofs from a fixed set of seven fields, so
    /// extra input keys never reach the signed text. An absent publicKeyAlgorithm is accepted and
    /// the output always says "ed25519", so both sides serialize the same way. Only shapes are
    /// checked here: platform is copied unchecked, even when null, roles must be an array of any
    /// contents, and the key is not compared with its fingerprint.
    /// </summary>
    public static JsonObject ProofIdentity(JsonObject value)
    {
        if ((value.ContainsKey("publicKeyAlgorithm") && S(value["publicKeyAlgorithm"]) != "ed25519") || !Test(DeviceIdPattern(), value["deviceId"]) || value["roles"] is not JsonArray roles || S(value["publicKeySpkiBase64"]) is null || !Test(FingerprintPattern(), value["publicKeyFingerprintSha256"]) || !IsTimestamp(value["createdAt"]))
            throw Fail("invalid-host-account-enrollment-request", "Host 登记证明身份无效。");
        return new JsonObject { ["deviceId"] = S(value["deviceId"]), ["platform"] = value["platform"]?.DeepClone(), ["roles"] = roles.DeepClone(), ["publicKeyAlgorithm"] = "ed25519", ["publicKeySpkiBase64"] = S(value["publicKeySpkiBase64"]), ["publicKeyFingerprintSha256"] = S(value["publicKeyFingerprintSha256"]), ["createdAt"] = S(value["createdAt"]) };
    }
    /// <summary>
    /// Requires an array of exactly one element equal to role. For example ["host","controller"]
    /// fails for "host".
    /// </summary>
    static bool SingleRole(JsonNode? roles, string role) => roles is JsonArray array && array.Count == 1 && S(array[0]) == role;
    /// <summary>
    /// Any failure of the generic device-identity check is replaced by host-identity-invalid. A
    /// host with the wrong role or platform gets host-unsupported instead, and a key that does not
    /// match its fingerprint gets host-identity-invalid again.
    /// </summary>
    public static JsonObject ValidateHostIdentity(JsonNode value)
    {
        JsonObject d;
        try { d = AccountDeviceContract.ValidateDeviceIdentityPublic(value); }
        catch (Exception) { throw Fail("host-account-enrollment-host-identity-invalid", "Host 公开身份结构无效。"); }
        if (!SingleRole(d["roles"], "host") || !IsPlatform(d["platform"]))
            throw Fail("host-account-enrollment-host-unsupported", "只有 Windows 或 macOS 桌面自带的被控端可以随账号登录自动加入。");
        if (!KeyMatches(S(d["publicKeySpkiBase64"])!, S(d["publicKeyFingerprintSha256"])!))
            throw Fail("host-account-enrollment-host-identity-invalid", "Host 公钥或指纹无效。");
        return d;
    }
    /// <summary>
    /// Same checks as ValidateHostIdentity, but every failure, including role, platform and key
    /// mismatch, is reported as controller-unavailable.
    /// </summary>
    public static JsonObject ValidateControllerIdentity(JsonNode value)
    {
        JsonObject d;
        try { d = AccountDeviceContract.ValidateDeviceIdentityPublic(value); }
        catch (Exception) { throw Fail("host-account-enrollment-controller-unavailable", "桌面控制端身份无效。"); }
        if (!SingleRole(d["roles"], "controller") || !IsPlatform(d["platform"]) || !KeyMatches(S(d["publicKeySpkiBase64"])!, S(d["publicKeyFingerprintSha256"])!))
            throw Fail("host-account-enrollment-controller-unavailable", "只有 Windows 或 macOS 桌面控制端可以登记本机被控端。");
        return d;
    }
    /// <summary>
    /// The format of the signature and the key is checked before any cryptography runs. The proof
    /// text is signed as its UTF-8 bytes. Any failure returns false, so callers only ever see true
    /// or false.
    /// </summary>
    public static bool VerifySignature(string publicKeySpkiBase64, string serializedProof, JsonNode? signatureBase64)
    {
        var signature = StrictSignature(signatureBase64);
        var raw = Ed25519PublicKey(publicKeySpkiBase64);
        if (signature is null || raw is null) return false;
        try { return Curve25519Ct.Ed25519Verify(raw, System.Text.Encoding.UTF8.GetBytes(serializedProof), signature); }
        catch (Exception) { return false; }
    }
    /// <summary>
    /// String overload. It wraps the text in a JSON value so that both overloads share the same
    /// strict checks.
    /// </summary>
    public static bool VerifySignature(string publicKeySpkiBase64, string serializedProof, string? signatureBase64) => VerifySignature(publicKeySpkiBase64, serializedProof, signatureBase64 is null ? null : JsonValue.Create(signatureBase64));
    /// <summary>
    /// Requires exactly the four keys, a known operation, and two well-formed device ids that
    /// differ. The result is rebuilt with schemaVersion taken from the constant.
    /// </summary>
    public static JsonObject ValidateChallengeRequest(JsonNode? value)
    {
        if (value is not JsonObject obj || !JsJson.HasExactKeys(obj, "schemaVersion", "operation", "hostDeviceId", "controllerDeviceId") || JsJson.Num(obj["schemaVersion"]) != SchemaVersion || !In(Operations, obj["operation"]) || !Test(DeviceIdPattern(), obj["hostDeviceId"]) || !Test(DeviceIdPattern(), obj["controllerDeviceId"]) || S(obj["hostDeviceId"]) == S(obj["controllerDeviceId"]))
            throw Fail("invalid-host-account-enrollment-request", "Host 账号登记挑战请求无效。");
        return new JsonObject { ["schemaVersion"] = SchemaVersion, ["operation"] = S(obj["operation"]), ["hostDeviceId"] = S(obj["hostDeviceId"]), ["controllerDeviceId"] = S(obj["controllerDeviceId"]) };
    }
    /// <summary>
    /// The expiry must be strictly after issuance and at most ChallengeTtlMs later. For example,
    /// issued at 10:00:00.000 and expiring at 10:01:00.000 passes, while expiring at 10:01:00.001
    /// fails. Equal times fail too.
    /// </summary>
    static bool ValidLifetime(JsonObject v) => IsTimestamp(v["issuedAt"]) && IsTimestamp(v["expiresAt"]) && Time(v["expiresAt"]) > Time(v["issuedAt"]) && Time(v["expiresAt"]) - Time(v["issuedAt"]) <= ChallengeTtlMs;
    /// <summary>
    /// Shape errors raise invalid-host-account-enrollment-request. Only after the shape passes do
    /// the expectation checks run, and those raise challenge-mismatch instead. The returned copy
    /// lists its keys in a fixed order.
    /// </summary>
    public static JsonObject ValidateChallenge(JsonNode? value, HostAccountEnrollmentChallengeExpectation? expected = null)
    {
        // With all four expectations null, no cross-check against the current request happens.
        expected ??= new(null, null, null, null);
        if (value is not JsonObject v || !JsJson.HasExactKeys(v, ChallengeKeys) || JsJson.Num(v["schemaVersion"]) != SchemaVersion || S(v["service"]) != "prirovia-host-account-enrollment-challenge" || !In(Operations, v["operation"]) || !Test(ChallengeIdPattern(), v["challengeId"]) || !Test(AccountIdPattern(), v["accountId"]) || !Test(DeviceIdPattern(), v["hostDeviceId"]) || !Test(DeviceIdPattern(), v["controllerDeviceId"]) || S(v["hostDeviceId"]) == S(v["controllerDeviceId"]) || !SafeNonNegative(v["hostStateEpoch"]) || !Test(NoncePattern(), v["nonce"]) || !ValidLifetime(v))
            throw Fail("invalid-host-account-enrollment-request", "Host 账号登记挑战无效。");
        // Each non-null expectation must match exactly. A null expectation skips that comparison.
        if ((expected.AccountId is not null && S(v["accountId"]) != expected.AccountId) || (expected.HostDeviceId is not null && S(v["hostDeviceId"]) != expected.HostDeviceId) || (expected.ControllerDeviceId is not null && S(v["controllerDeviceId"]) != expected.ControllerDeviceId) || (expected.Operation is not null && S(v["operation"]) != expected.Operation))
            throw Fail("host-account-enrollment-challenge-mismatch", "Host 账号登记挑战与当前请求不一致。");
        return new JsonObject { ["schemaVersion"] = SchemaVersion, ["service"] = "prirovia-host-account-enrollment-challenge", ["operation"] = S(v["operation"]), ["challengeId"] = S(v["challengeId"]), ["accountId"] = S(v["accountId"]), ["hostDeviceId"] = S(v["hostDeviceId"]), ["controllerDeviceId"] = S(v["controllerDeviceId"]), ["hostStateEpoch"] = JsJson.Num(v["hostStateEpoch"]), ["nonce"] = S(v["nonce"]), ["issuedAt"] = S(v["issuedAt"]), ["expiresAt"] = S(v["expiresAt"]) };
    }
    /// <summary>
    /// Canonical text of the validated copy, so two inputs with the same fields give the same
    /// string.
    /// </summary>
    public static string SerializeChallenge(JsonNode challenge) => JsJson.Canonical(ValidateChallenge(challenge));
    /// <summary>
    /// Binds the host identity to the challenge. The host's deviceId must equal the challenge's
    /// hostDeviceId. The result is the text the host signs and the verifier passes to
    /// VerifySignature.
    /// </summary>
    public static string SerializeHostProof(JsonNode challengeValue, JsonObject hostIdentity)
    {
        var challenge = ValidateChallenge(challengeValue);
        var host = ProofIdentity(hostIdentity);
        if (S(host["deviceId"]) != S(challenge["hostDeviceId"])) throw Fail("host-account-enrollment-challenge-mismatch", "Host 证明身份与挑战不一致。");
        return HostProofDomain + "\n" + JsJson.Canonical(new JsonObject { ["challenge"] = challenge, ["host"] = host });
    }
    /// <summary>
    /// Also binds the host's key fingerprint into the controller's signed text. The fingerprint is
    /// checked only against the pattern here, not against any key.
    /// </summary>
    public static string SerializeControllerProof(JsonNode challengeValue, string hostPublicKeyFingerprintSha256, JsonObject controllerIdentity)
    {
        var challenge = ValidateChallenge(challengeValue);
        var controller = ProofIdentity(controllerIdentity);
        if (S(controller["deviceId"]) != S(challenge["controllerDeviceId"]) || hostPublicKeyFingerprintSha256 is null || !FingerprintPattern().IsMatch(hostPublicKeyFingerprintSha256)) throw Fail("host-account-enrollment-challenge-mismatch", "控制端证明身份与挑战不一致。");
        return ControllerProofDomain + "\n" + JsJson.Canonical(new JsonObject { ["challenge"] = challenge, ["controller"] = controller, ["hostPublicKeyFingerprintSha256"] = hostPublicKeyFingerprintSha256 });
    }
    /// <summary>
    /// The order of checks decides which error code a bad request gets: shape, then an activate
    /// challenge, then host identity, then the id match, then the host signature format, then the
    /// controller signature format. Signatures are only format-checked here; VerifySignature is the
    /// method that checks them against a serialized proof.
    /// </summary>
    public static JsonObject ValidateActivationRequest(JsonNode? value)
    {
        if (value is not JsonObject request || !JsJson.HasExactKeys(request, "schemaVersion", "challenge", "hostIdentity", "hostSignatureBase64", "controllerSignatureBase64") || JsJson.Num(request["schemaVersion"]) != SchemaVersion)
            throw Fail("invalid-host-account-enrollment-request", "Host 账号登记请求无效。");
        var challenge = ValidateChallenge(request["challenge"], new(null, null, null, "activate"));
        var identity = ValidateHostIdentity(request["hostIdentity"]!);
        if (S(identity["deviceId"]) != S(challenge["hostDeviceId"])) throw Fail("host-account-enrollment-challenge-mismatch", "Host 身份与登记挑战不一致。");
        if (StrictSignature(request["hostSignatureBase64"]) is null) throw Fail("host-account-enrollment-host-signature-invalid", "Host 登记签名格式无效。");
        if (StrictSignature(request["controllerSignatureBase64"]) is null) throw Fail("host-account-enrollment-controller-signature-invalid", "控制端登记签名格式无效。");
        return new JsonObject { ["schemaVersion"] = SchemaVersion, ["challenge"] = challenge, ["hostIdentity"] = identity, ["hostSignatureBase64"] = S(request["hostSignatureBase64"]), ["controllerSignatureBase64"] = S(request["controllerSignatureBase64"]) };
    }
    /// <summary>
    /// hostSignatureBase64 must be present as a key but may be JSON null, and then it is carried
    /// through as null. The controller signature is always required and must be well formed.
    /// </summary>
    public static JsonObject ValidateDeactivationRequest(JsonNode? value)
    {
        if (value is not JsonObject request || !JsJson.HasExactKeys(request, "schemaVersion", "challenge", "hostSignatureBase64", "controllerSignatureBase64") || JsJson.Num(request["schemaVersion"]) != SchemaVersion)
            throw Fail("invalid-host-account-enrollment-request", "Host 账号退出请求无效。");
        var challenge = ValidateChallenge(request["challenge"], new(null, null, null, "deactivate"));
        if (request["hostSignatureBase64"] is not null && StrictSignature(request["hostSignatureBase64"]) is null) throw Fail("host-account-enrollment-host-signature-invalid", "Host 退出签名格式无效。");
        if (StrictSignature(request["controllerSignatureBase64"]) is null) throw Fail("host-account-enrollment-controller-signature-invalid", "控制端退出签名格式无效。");
        return new JsonObject { ["schemaVersion"] = SchemaVersion, ["challenge"] = challenge, ["hostSignatureBase64"] = S(request["hostSignatureBase64"]), ["controllerSignatureBase64"] = S(request["controllerSignatureBase64"]) };
    }
    /// <summary>
    /// Besides each field's shape, the receipt must be internally consistent. deactivatedAt and
    /// deactivationReason must be both null or both set. An active receipt needs an enrollmentId
    /// and activatedAt, no deactivatedAt, and epoch ≥ 1. An inactive receipt needs a null
    /// enrollmentId and activatedAt, and epoch ≥ 1 when it carries a deactivation. For example,
    /// inactive with epoch 0 and no deactivation passes, while inactive with a deactivatedAt and
    /// epoch 0 fails.
    /// </summary>
    public static JsonObject ValidateReceipt(JsonNode? value, HostAccountEnrollmentReceiptExpectation? expected = null)
    {
        expected ??= new(null, null, null, null, null, null);
        if (value is not JsonObject r || !JsJson.HasExactKeys(r, "schemaVersion", "service", "accountId", "hostDeviceId", "hostPublicKeyFingerprintSha256", "controllerDeviceId", "state", "epoch", "enrollmentId", "activatedAt", "deactivatedAt", "deactivationReason") || JsJson.Num(r["schemaVersion"]) != SchemaVersion || S(r["service"]) != "prirovia-host-account-enrollment-receipt" || !Test(AccountIdPattern(), r["accountId"]) || !Test(DeviceIdPattern(), r["hostDeviceId"]) || !Test(FingerprintPattern(), r["hostPublicKeyFingerprintSha256"]) || !Test(DeviceIdPattern(), r["controllerDeviceId"]) || S(r["controllerDeviceId"]) == S(r["hostDeviceId"]) || !In(States, r["state"]) || !SafeNonNegative(r["epoch"]) || !(IsNull(r,"enrollmentId") || Test(EnrollmentIdPattern(), r["enrollmentId"])) || !(IsNull(r,"activatedAt") || IsTimestamp(r["activatedAt"])) || !(IsNull(r,"deactivatedAt") || IsTimestamp(r["deactivatedAt"])) || !(IsNull(r,"deactivationReason") || In(DeactivationReasons, r["deactivationReason"])) || (IsNull(r,"deactivatedAt") != IsNull(r,"deactivationReason")) || (S(r["state"]) == "active" && (IsNull(r,"enrollmentId") || IsNull(r,"activatedAt") || !IsNull(r,"deactivatedAt") || JsJson.Num(r["epoch"]) < 1)) || (S(r["state"]) == "inactive" && !(IsNull(r,"enrollmentId") && IsNull(r,"activatedAt") && (IsNull(r,"deactivatedAt") || JsJson.Num(r["epoch"]) >= 1))))
            throw Fail("host-account-enrollment-response-invalid", "Host 账号登记回执无效。");
        // Cannot be null here, because SafeNonNegative has already required a number.
        var epoch = JsJson.Num(r["epoch"])!.Value;
        // FromEpoch allows the epoch to stay the same or advance by exactly one. With from = 4,
        // epochs 4 and 5 pass, while 3 and 6 are rejected as inconsistent.
        if ((expected.AccountId is not null && S(r["accountId"]) != expected.AccountId) || (expected.HostDeviceId is not null && S(r["hostDeviceId"]) != expected.HostDeviceId) || (expected.HostPublicKeyFingerprintSha256 is not null && S(r["hostPublicKeyFingerprintSha256"]) != expected.HostPublicKeyFingerprintSha256) || (expected.ControllerDeviceId is not null && S(r["controllerDeviceId"]) != expected.ControllerDeviceId) || (expected.State is not null && S(r["state"]) != expected.State) || (expected.FromEpoch is { } from && epoch != from && epoch != from + 1))
            throw Fail("host-account-enrollment-response-invalid", "Host 账号登记回执与请求不一致。");
        return (JsonObject)r.DeepClone();
    }
    /// <summary>
    /// An enrollmentId is allowed only while the state is active and the epoch is at least 1. The
    /// optional accountId and hostDeviceId checks are part of the same condition, so a mismatch
    /// also raises response-invalid.
    /// </summary>
    public static JsonObject ValidateStatus(JsonNode? value, string? accountId = null, string? hostDeviceId = null)
    {
        if (value is not JsonObject r || !JsJson.HasExactKeys(r, "schemaVersion", "service", "accountId", "hostDeviceId", "hostPublicKeyFingerprintSha256", "state", "epoch", "enrollmentId", "observedAt") || JsJson.Num(r["schemaVersion"]) != SchemaVersion || S(r["service"]) != "prirovia-host-account-enrollment-status" || !Test(AccountIdPattern(), r["accountId"]) || !Test(DeviceIdPattern(), r["hostDeviceId"]) || !Test(FingerprintPattern(), r["hostPublicKeyFingerprintSha256"]) || !In(States, r["state"]) || !SafeNonNegative(r["epoch"]) || !(IsNull(r,"enrollmentId") || Test(EnrollmentIdPattern(), r["enrollmentId"])) || (!IsNull(r,"enrollmentId") && (S(r["state"]) != "active" || JsJson.Num(r["epoch"]) < 1)) || !IsTimestamp(r["observedAt"]) || (accountId is not null && S(r["accountId"]) != accountId) || (hostDeviceId is not null && S(r["hostDeviceId"]) != hostDeviceId))
            throw Fail("host-account-enrollment-response-invalid", "Host 账号登记状态无效。");
        return (JsonObject)r.DeepClone();
    }
    /// <summary>
    /// A cancellation refers to an activation challenge, so the challenge's operation must be
    /// activate. The host fingerprint is checked only against the pattern, and the controller
    /// signature only for its format.
    /// </summary>
    public static JsonObject ValidateCancellationRequest(JsonNode? value)
    {
        if (value is not JsonObject request || !JsJson.HasExactKeys(request, "schemaVersion", "challenge", "hostPublicKeyFingerprintSha256", "controllerSignatureBase64") || JsJson.Num(request["schemaVersion"]) != SchemaVersion || !Test(FingerprintPattern(), request["hostPublicKeyFingerprintSha256"]))
            throw Fail("invalid-host-account-enrollment-request", "Host 账号登记取消请求无效。");
        var challenge = ValidateChallenge(request["challenge"], new(null, null, null, "activate"));
        if (StrictSignature(request["controllerSignatureBase64"]) is null) throw Fail("host-account-enrollment-controller-signature-invalid", "控制端取消签名格式无效。");
        return new JsonObject { ["schemaVersion"] = SchemaVersion, ["challenge"] = challenge, ["hostPublicKeyFingerprintSha256"] = S(request["hostPublicKeyFingerprintSha256"]), ["controllerSignatureBase64"] = S(request["controllerSignatureBase64"]) };
    }
    /// <summary>
    /// Carries the same payload as the controller activation proof but a different domain prefix
    /// and a required activate operation. A controller's activation signature over a challenge
    /// therefore does not verify as a cancellation of it.
    /// </summary>
    public static string SerializeCancellationProof(JsonNode challengeValue, string hostPublicKeyFingerprintSha256, JsonObject controllerIdentity)
    {
        var challenge = ValidateChallenge(challengeValue, new(null, null, null, "activate"));
        var controller = ProofIdentity(controllerIdentity);
        if (S(controller["deviceId"]) != S(challenge["controllerDeviceId"]) || hostPublicKeyFingerprintSha256 is null || !FingerprintPattern().IsMatch(hostPublicKeyFingerprintSha256)) throw Fail("host-account-enrollment-challenge-mismatch", "控制端取消证明与登记挑战不一致。");
        return CancellationProofDomain + "\n" + JsJson.Canonical(new JsonObject { ["challenge"] = challenge, ["controller"] = controller, ["hostPublicKeyFingerprintSha256"] = hostPublicKeyFingerprintSha256 });
    }
    /// <summary>
    /// Falls back to an empty object so the four field reads below succeed before the type check
    /// runs. Missing keys read as null, and HasExactKeys later requires every key to be present.
    /// </summary>
    public static JsonObject ValidateCancellation(JsonNode? value, string? accountId = null, string? hostDeviceId = null, string? controllerDeviceId = null, string? challengeId = null)
    {
        var r = value as JsonObject ?? new JsonObject();
        var hostState = r["hostState"]; var fp = r["hostPublicKeyFingerprintSha256"]; var epoch = r["epoch"]; var enrollmentId = r["enrollmentId"];
        // Beyond the field shapes: hostState is "absent" exactly when the fingerprint is null, an
        // absent host must have epoch 0, and an enrollmentId requires an active host with epoch ≥
        // 1. For example, absent with a fingerprint, or absent with epoch 2, is rejected.
        if (value is not JsonObject o || !JsJson.HasExactKeys(o, "schemaVersion", "service", "accountId", "hostDeviceId", "controllerDeviceId", "challengeId", "outcome", "hostState", "hostPublicKeyFingerprintSha256", "epoch", "enrollmentId", "observedAt") || JsJson.Num(o["schemaVersion"]) != SchemaVersion || S(o["service"]) != "prirovia-host-account-enrollment-cancellation" || !Test(AccountIdPattern(), o["accountId"]) || !Test(DeviceIdPattern(), o["hostDeviceId"]) || !Test(DeviceIdPattern(), o["controllerDeviceId"]) || S(o["controllerDeviceId"]) == S(o["hostDeviceId"]) || !Test(ChallengeIdPattern(), o["challengeId"]) || !In(CancellationOutcomes, o["outcome"]) || !In(HostStates, hostState) || !(fp is null || Test(FingerprintPattern(), fp)) || !SafeNonNegative(epoch) || !(enrollmentId is null || Test(EnrollmentIdPattern(), enrollmentId)) || !IsTimestamp(o["observedAt"]) || ((S(hostState) == "absent") != (fp is null)) || (S(hostState) == "absent" && JsJson.Num(epoch) != 0) || (enrollmentId is not null && (S(hostState) != "active" || JsJson.Num(epoch) < 1)))
            throw Fail("host-account-enrollment-response-invalid", "账号服务没有返回有效登记取消结果。");
        if ((accountId is not null && S(o["accountId"]) != accountId) || (hostDeviceId is not null && S(o["hostDeviceId"]) != hostDeviceId) || (controllerDeviceId is not null && S(o["controllerDeviceId"]) != controllerDeviceId) || (challengeId is not null && S(o["challengeId"]) != challengeId))
            throw Fail("host-account-enrollment-response-invalid", "账号服务的登记取消结果与请求不一致。");
        return (JsonObject)o.DeepClone();
    }
    /// <summary>
    /// Only a deactivate operation is accepted, and the rebuilt request always states it.
    /// </summary>
    public static JsonObject ValidateSelfChallengeRequest(JsonNode? value)
    {
        if (value is not JsonObject request || !JsJson.HasExactKeys(request, "schemaVersion", "operation") || JsJson.Num(request["schemaVersion"]) != SchemaVersion || S(request["operation"]) != "deactivate")
            throw Fail("invalid-host-account-enrollment-request", "Host 自身退出挑战请求无效。");
        return new JsonObject { ["schemaVersion"] = SchemaVersion, ["operation"] = "deactivate" };
    }
    /// <summary>
    /// Unlike ValidateChallenge, this challenge names the host's key fingerprint and has no
    /// controller. Self challenge ids use their own prefix, so an enrollment challenge id cannot
    /// pass here.
    /// </summary>
    public static JsonObject ValidateSelfChallenge(JsonNode? value, string? accountId = null, string? hostDeviceId = null, string? hostPublicKeyFingerprintSha256 = null)
    {
        if (value is not JsonObject c || !JsJson.HasExactKeys(c, SelfChallengeKeys) || JsJson.Num(c["schemaVersion"]) != SchemaVersion || S(c["service"]) != "prirovia-host-account-enrollment-self-challenge" || S(c["operation"]) != "deactivate" || !Test(SelfChallengeIdPattern(), c["challengeId"]) || !Test(AccountIdPattern(), c["accountId"]) || !Test(DeviceIdPattern(), c["hostDeviceId"]) || !Test(FingerprintPattern(), c["hostPublicKeyFingerprintSha256"]) || !SafeNonNegative(c["hostStateEpoch"]) || !Test(NoncePattern(), c["nonce"]) || !ValidLifetime(c))
            throw Fail("invalid-host-account-enrollment-request", "Host 自身退出挑战无效。");
        if ((accountId is not null && S(c["accountId"]) != accountId) || (hostDeviceId is not null && S(c["hostDeviceId"]) != hostDeviceId) || (hostPublicKeyFingerprintSha256 is not null && S(c["hostPublicKeyFingerprintSha256"]) != hostPublicKeyFingerprintSha256))
            throw Fail("host-account-enrollment-challenge-mismatch", "Host 自身退出挑战与这台电脑不一致。");
        return new JsonObject { ["schemaVersion"] = SchemaVersion, ["service"] = "prirovia-host-account-enrollment-self-challenge", ["operation"] = "deactivate", ["challengeId"] = S(c["challengeId"]), ["accountId"] = S(c["accountId"]), ["hostDeviceId"] = S(c["hostDeviceId"]), ["hostPublicKeyFingerprintSha256"] = S(c["hostPublicKeyFingerprintSha256"]), ["hostStateEpoch"] = JsJson.Num(c["hostStateEpoch"]), ["nonce"] = S(c["nonce"]), ["issuedAt"] = S(c["issuedAt"]), ["expiresAt"] = S(c["expiresAt"]) };
    }
    public static string SerializeSelfChallenge(JsonNode challenge) => JsJson.Canonical(ValidateSelfChallenge(challenge, null, null, null));
    /// <summary>
    /// Besides the device id, the identity's fingerprint must equal the one in the challenge, so
    /// the proof is tied to a specific host key.
    /// </summary>
    public static string SerializeSelfProof(JsonNode challengeValue, JsonObject hostIdentity)
    {
        var challenge = ValidateSelfChallenge(challengeValue, null, null, null);
        var host = ProofIdentity(hostIdentity);
        if (S(host["deviceId"]) != S(challenge["hostDeviceId"]) || S(host["publicKeyFingerprintSha256"]) != S(challenge["hostPublicKeyFingerprintSha256"])) throw Fail("host-account-enrollment-challenge-mismatch", "Host 自身退出证明身份与挑战不一致。");
        return HostSelfProofDomain + "\n" + JsJson.Canonical(new JsonObject { ["challenge"] = challenge, ["host"] = host });
    }
    /// <summary>
    /// A self deactivation needs only the host signature, and that signature is required here.
    /// </summary>
    public static JsonObject ValidateSelfDeactivationRequest(JsonNode? value)
    {
        if (value is not JsonObject request || !JsJson.HasExactKeys(request, "schemaVersion", "challenge", "hostSignatureBase64") || JsJson.Num(request["schemaVersion"]) != SchemaVersion)
            throw Fail("invalid-host-account-enrollment-request", "Host 自身退出请求无效。");
        var challenge = ValidateSelfChallenge(request["challenge"]);
        if (StrictSignature(request["hostSignatureBase64"]) is null) throw Fail("host-account-enrollment-host-signature-invalid", "Host 自身退出签名格式无效。");
        return new JsonObject { ["schemaVersion"] = SchemaVersion, ["challenge"] = challenge, ["hostSignatureBase64"] = S(request["hostSignatureBase64"]) };
    }
    /// <summary>
    /// The result must always report state "inactive" and a boolean changed flag. The deactivation
    /// time and reason must be both null or both set, and a deactivation requires epoch ≥ 1.
    /// fromEpoch allows the same epoch or the next one, as in ValidateReceipt.
    /// </summary>
    public static JsonObject ValidateSelfDeactivation(JsonNode? value, string? accountId = null, string? hostDeviceId = null, string? hostPublicKeyFingerprintSha256 = null, double? fromEpoch = null)
    {
        if (value is not JsonObject r || !JsJson.HasExactKeys(r, "schemaVersion", "service", "accountId", "hostDeviceId", "hostPublicKeyFingerprintSha256", "state", "changed", "epoch", "deactivatedAt", "deactivationReason", "observedAt") || JsJson.Num(r["schemaVersion"]) != SchemaVersion || S(r["service"]) != "prirovia-host-account-enrollment-self-deactivation" || !Test(AccountIdPattern(), r["accountId"]) || !Test(DeviceIdPattern(), r["hostDeviceId"]) || !Test(FingerprintPattern(), r["hostPublicKeyFingerprintSha256"]) || S(r["state"]) != "inactive" || JsJson.Bool(r["changed"]) is null || !SafeNonNegative(r["epoch"]) || !(IsNull(r,"deactivatedAt") || IsTimestamp(r["deactivatedAt"])) || !(IsNull(r,"deactivationReason") || In(DeactivationReasons, r["deactivationReason"])) || (IsNull(r,"deactivatedAt") != IsNull(r,"deactivationReason")) || (!IsNull(r,"deactivatedAt") && JsJson.Num(r["epoch"]) < 1) || !IsTimestamp(r["observedAt"]))
            throw Fail("host-account-enrollment-response-invalid", "账号服务没有返回有效自身退出结果。");
        var epoch = JsJson.Num(r["epoch"])!.Value;
        if ((accountId is not null && S(r["accountId"]) != accountId) || (hostDeviceId is not null && S(r["hostDeviceId"]) != hostDeviceId) || (hostPublicKeyFingerprintSha256 is not null && S(r["hostPublicKeyFingerprintSha256"]) != hostPublicKeyFingerprintSha256) || (fromEpoch is { } from && epoch != from && epoch != from + 1))
            throw Fail("host-account-enrollment-response-invalid", "账号服务的自身退出结果与请求不一致。");
        return (JsonObject)r.DeepClone();
    }
    /// <summary>
    /// Accepts https for any host, but http only for loopback addresses. Credentials, a query and a
    /// fragment are all rejected. The result is the origin plus the path with trailing slashes
    /// removed, so a path of "/api/" becomes "/api" and a bare origin gains no slash.
    /// </summary>
    internal static string AccountBase(string value)
    {
        var url = JsUrl.Parse(value) ?? throw Fail("host-account-enrollment-configuration-invalid", "账号服务地址无效。");
        if ((url.Protocol != "https:" && (url.Protocol != "http:" || !url.Loopback)) || url.Username != "" || url.Password != "" || url.Search != "" || url.Hash != "") throw Fail("host-account-enrollment-configuration-invalid", "账号服务地址无效。");
        return url.Origin + url.Pathname.TrimEnd('/');
    }
    /// <summary>
    /// Applies the same rules as AccountBase, but returns null instead of throwing.
    /// </summary>
    internal static string? HttpsBase(string value)
    {
        try { return AccountBase(value); }
        catch (Exception) { return null; }
    }
    /// <summary>
    /// Extracts error.code from an envelope that has schemaVersion 1. Unparsable text, a different
    /// shape or a code failing ErrorCodePattern all give null. The code is not required to be a key
    /// of HttpStatus.
    /// </summary>
    internal static string? StableErrorCode(string? raw)
    {
        if (raw is null || !JsJson.TryParse(System.Text.Encoding.UTF8.GetBytes(raw), out var node) || node is not JsonObject env || JsJson.Num(env["schemaVersion"]) != SchemaVersion || env["error"] is not JsonObject error) return null;
        var code = S(error["code"]);
        return code is null || !ErrorCodePattern().IsMatch(code) ? null : code;
    }
    /// <summary>
    /// A stable code from the body always wins, even on 401. Otherwise 401 maps to
    /// account-auth-required, 404 to host-account-enrollment-unavailable, and any other status to a
    /// generated code; for example 502 gives "account-operation-http-502".
    /// </summary>
    internal static string FailureCode(int status, string? raw) => StableErrorCode(raw) ?? (status == 401 ? "account-auth-required" : status == 404 ? "host-account-enrollment-unavailable" : $"account-operation-http-{status}");
    /// <summary>
    /// Checks only the exact key set and the schema version, not the field values.
    /// </summary>
    internal static bool Record(JsonNode? value, params string[] keys) => value is JsonObject obj && JsJson.HasExactKeys(obj, keys) && JsJson.Num(obj["schemaVersion"]) == SchemaVersion;
    /// <summary>
    /// Service routes, each starting with a slash. Because AccountBase strips trailing slashes from
    /// the base, appending one of these leaves a single slash at the join.
    /// </summary>
    public static class Paths
    {
        public const string Challenge = "/v1/account/host-enrollments/challenge";
        public const string Activate = "/v1/account/host-enrollments/activate";
        public const string Deactivate = "/v1/account/host-enrollments/deactivate";
        public const string Cancel = "/v1/account/host-enrollments/cancel";
        public const string Self = "/v1/account/host-enrollments/self";
        public const string SelfChallenge = "/v1/account/host-enrollments/self/challenge";
        public const string SelfDeactivate = "/v1/account/host-enrollments/self/deactivate";
    }
}
