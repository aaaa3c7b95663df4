/*
 * Validates the JSON messages of a host authorization exchange: the request, the local user's
 * decision, the short-lived session grant, and the resolution that wraps them. Each public
 * validator checks for an exact key set, field formats and time bounds, then returns a deep clone;
 * any failure throws AccountDeviceContractException with a machine code and a message.
 * ValidateResolution runs ValidateDecision and ValidateSessionGrant on its nested parts. It then
 * checks that the two agree, and can also check them against a request that ValidateRequest
 * accepted earlier. The only shared state is the static pattern and constant tables.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Prirovia.Desktop.Account;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Signal;

namespace Prirovia.Desktop.Kernel;

/// <summary>
/// Validates the relayed, local-confirmation authorization transaction. The grant
/// is bound to the exact controller key/fingerprint and always includes the
/// mandatory visual.view capability.
/// </summary>
public static partial class AccountHostAuthorization
{
    public const int SchemaVersion = 1;
    /// <summary>
    /// Request lifetime may be at most 120000 ms (two minutes) from requestedAt to expiresAt, and a
    /// session grant at most 900000 ms (fifteen minutes) from issuedAt to expiresAt.
    /// </summary>
    public const double RequestTtlMs = 120000;
    public const double AllowOnceTtlMs = 900000;
    /// <summary>
    /// Platform names must match one of these entries exactly, so case matters: "Windows" is
    /// refused.
    /// </summary>
    private static readonly string[] Platforms =
    [
        "windows", "macos", "linux",
        "unknown", "android", "ios", "harmonyos"
    ];
    private static readonly string[] Kinds = ["allow-once", "always-allow", "view-only", "reject"];

    /// <summary>
    /// Each identifier is a fixed prefix followed by 8 to 80 URL-safe characters; \z anchors at the
    /// true end, so a trailing newline that $ would allow is refused.
    /// </summary>
    [GeneratedRegex("^account_[A-Za-z0-9_-]{8,80}\\z")] private static partial Regex AccountId();
    [GeneratedRegex("^device_[A-Za-z0-9_-]{8,80}\\z")] private static partial Regex DeviceId();
    [GeneratedRegex("^authreq_[A-Za-z0-9_-]{8,80}\\z")] private static partial Regex RequestId();
    [GeneratedRegex("^accountgrant_[A-Za-z0-9_-]{8,80}\\z")] private static partial Regex GrantId();
    [GeneratedRegex("^authdecision_[A-Za-z0-9_-]{8,80}\\z")] private static partial Regex DecisionId();
    /// <summary>
    /// 43 unpadded URL-safe base64 characters is the length of a 32-byte SHA-256 digest.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9_-]{43}\\z")] private static partial Regex Fingerprint();
    [GeneratedRegex("^[A-Za-z0-9+/]+={0,2}\\z")] private static partial Regex Base64();
    /// <summary>
    /// Matches any C0 control character or DEL; BoundedText rejects text containing even one.
    /// </summary>
    [GeneratedRegex("[\\u0000-\\u001f\\u007f]")] private static partial Regex Control();

    private static AccountDeviceContractException Fail(string code, string message) => new(code, message);
    /// <summary>
    /// Passes only when the node yields a non-null string and the whole pattern matches, so
    /// numbers, objects and missing nodes fail.
    /// </summary>
    private static bool Test(Regex regex, JsonNode? node) => JsJson.Str(node) is { } s && regex.IsMatch(s);
    /// <summary>
    /// Timestamps become numbers on the same scale as the *Ms constants, so differences can be
    /// compared against the TTLs directly.
    /// </summary>
    private static double Time(JsonNode? node) => JsDate.Parse(JsJson.Str(node));
    private static bool Iso(JsonNode? node) => AccountRules.IsIso(node);
    private static bool BoundedText(JsonNode? node, int maximum = 128)
        => JsJson.Str(node) is { Length: > 0 } s && s.Length <= maximum && !Control().IsMatch(s);
    private static bool Platform(JsonNode? node) => JsJson.Str(node) is { } s && Platforms.Contains(s);
    private static bool Spki(JsonNode? node) => JsJson.Str(node) is { } s && s.Length is >= 32 and <= 512 && Base64().IsMatch(s);
    /// <summary>
    /// The size cap equals the number of active capabilities; together with the distinctness check,
    /// every capability can appear at most once. Only a reject decision passes allowEmpty.
    /// </summary>
    private static bool Capabilities(JsonNode? node, bool allowEmpty = false)
        => node is JsonArray array
        && (allowEmpty || array.Count > 0)
        && array.Count <= RemoteCapabilityPolicy.ActiveProductRemoteCapabilities.Length
        && AccountRules.Distinct(array)
        && array.All(RemoteCapabilityPolicy.IsActive);
    private static bool Includes(JsonNode? array, string value)
        => array is JsonArray values && values.Any(item => JsJson.Str(item) == value);

    private static bool PublicIdentity(JsonNode? node)
    {
        // Roles must include "controller", hold at most two distinct entries, and contain nothing
        // besides "controller" and "host", which leaves ["controller"] or the pair in either
        // order.
        if (node is not JsonObject o || !JsJson.HasExactKeys(o,
            "schemaVersion", "deviceId", "displayName", "platform", "appVersion", "roles",
            "publicKeyAlgorithm", "publicKeySpkiBase64", "publicKeyFingerprintSha256", "createdAt", "updatedAt")) return false;
        if (JsJson.Num(o["schemaVersion"]) != 1 || !Test(DeviceId(), o["deviceId"])
            || !BoundedText(o["displayName"], 64) || !Platform(o["platform"]) || !BoundedText(o["appVersion"], 32)
            || o["roles"] is not JsonArray roles || !Includes(roles, "controller") || roles.Count > 2
            || !AccountRules.Distinct(roles) || !roles.All(role => JsJson.Str(role) is "controller" or "host")
            || JsJson.Str(o["publicKeyAlgorithm"]) != "ed25519" || !Spki(o["publicKeySpkiBase64"])
            || !Test(Fingerprint(), o["publicKeyFingerprintSha256"])
            || !Iso(o["createdAt"]) || !Iso(o["updatedAt"])) return false;
        return true;
    }

    private static bool AccountSummary(JsonNode? node)
        => node is JsonObject o && JsJson.HasExactKeys(o, "accountId", "displayName")
        && Test(AccountId(), o["accountId"]) && BoundedText(o["displayName"], 64);

    /// <summary>
    /// Checks run in three stages: shape, then time window, then the optional target binding. Each
    /// stage throws its own code, so callers can tell a malformed request from an expired or
    /// misdirected one.
    /// </summary>
    public static JsonObject ValidateRequest(JsonNode? node, double nowMs, string? expectedAccountId = null, string? expectedHostDeviceId = null)
    {
        if (node is not JsonObject o || !JsJson.HasExactKeys(o,
            "schemaVersion", "service", "requestId", "account", "hostDeviceId", "controllerIdentity",
            "requestedCapabilities", "origin", "requestedAt", "expiresAt")
            || JsJson.Num(o["schemaVersion"]) != SchemaVersion || JsJson.Str(o["service"]) != "prirovia-account-host-authorization"
            || !Test(RequestId(), o["requestId"]) || !AccountSummary(o["account"]) || !Test(DeviceId(), o["hostDeviceId"])
            || !PublicIdentity(o["controllerIdentity"]) || !Capabilities(o["requestedCapabilities"]) || !Includes(o["requestedCapabilities"], "visual.view")
            || JsJson.Str(o["origin"]) != "account" || !Iso(o["requestedAt"]) || !Iso(o["expiresAt"]))
            throw Fail("invalid-host-authorization-request", "Host 授权请求结构无效。");
        var requestedAt = Time(o["requestedAt"]);
        var expiresAt = Time(o["expiresAt"]);
        // A 5000 ms allowance covers clock skew. With requestedAt 1000000 and expiresAt 1120000
        // (span exactly 120000, accepted), nowMs 995000 passes, 994999 is refused as too early,
        // and 1120000 is refused as expired.
        if (expiresAt <= requestedAt || expiresAt - requestedAt > RequestTtlMs || nowMs < requestedAt - 5000 || nowMs >= expiresAt)
            throw Fail("expired-host-authorization-request", "Host 授权请求已过期或时间边界无效。");
        // Each expectation is checked only when the caller supplies it; a null argument skips that
        // comparison.
        if ((expectedAccountId is not null && JsJson.Str(o["account"]?["accountId"]) != expectedAccountId)
            || (expectedHostDeviceId is not null && JsJson.Str(o["hostDeviceId"]) != expectedHostDeviceId))
            throw Fail("host-authorization-target-mismatch", "Host 授权请求不属于当前账号或当前 Host。");
        // The clone detaches the result from the caller's tree, so later edits on either side do
        // not reach the other.
        return (JsonObject)o.DeepClone();
    }

    public static JsonObject ValidateSessionGrant(JsonNode? node)
    {
        if (node is not JsonObject o || !JsJson.HasExactKeys(o,
            "schemaVersion", "grantId", "requestId", "accountId", "hostDeviceId", "controllerDeviceId", "controllerDisplayName",
            "controllerPlatform", "controllerPublicKeySpkiBase64", "controllerPublicKeyFingerprintSha256", "capabilities",
            "confirmation", "issuedAt", "expiresAt", "revokedAt")
            || JsJson.Num(o["schemaVersion"]) != SchemaVersion || !Test(GrantId(), o["grantId"]) || !Test(RequestId(), o["requestId"])
            || !Test(AccountId(), o["accountId"]) || !Test(DeviceId(), o["hostDeviceId"]) || !Test(DeviceId(), o["controllerDeviceId"])
            || !BoundedText(o["controllerDisplayName"], 64) || !Platform(o["controllerPlatform"]) || !Spki(o["controllerPublicKeySpkiBase64"])
            || !Test(Fingerprint(), o["controllerPublicKeyFingerprintSha256"]) || !Capabilities(o["capabilities"]) || !Includes(o["capabilities"], "visual.view")
            || JsJson.Str(o["confirmation"]) != "local-user" || !Iso(o["issuedAt"]) || !Iso(o["expiresAt"])
            || !JsJson.IsNullProperty(o, "revokedAt") && !Iso(o["revokedAt"]))
            throw Fail("invalid-account-host-session-grant", "账号 Host 短时授权无效。");
        // The grant must have a positive span of no more than 900000 ms. A revocation, when
        // present, may not predate issuance, though it may fall after expiry.
        if (Time(o["expiresAt"]) <= Time(o["issuedAt"]) || Time(o["expiresAt"]) - Time(o["issuedAt"]) > AllowOnceTtlMs
            || o["revokedAt"] is not null && Time(o["revokedAt"]) < Time(o["issuedAt"]))
            throw Fail("invalid-account-host-session-grant", "账号 Host 短时授权时间边界无效。");
        return (JsonObject)o.DeepClone();
    }

    /// <summary>
    /// Reject is the only kind allowed an empty capability list; every other kind must include
    /// visual.view.
    /// </summary>
    public static JsonObject ValidateDecision(JsonNode? node)
    {
        // Read before the shape check so the Kinds test works on the string kind value even when the
        // node is not an object.
        var kind = node is JsonObject objectNode ? JsJson.Str(objectNode["kind"]) ?? "" : "";
        if (node is not JsonObject o || !JsJson.HasExactKeys(o,
            "schemaVersion", "decisionId", "requestId", "kind", "decidedAt", "accountId", "controllerDeviceId", "capabilities")
            || JsJson.Num(o["schemaVersion"]) != SchemaVersion || !Test(DecisionId(), o["decisionId"]) || !Test(RequestId(), o["requestId"])
            || !Kinds.Contains(kind) || !Iso(o["decidedAt"]) || !Test(AccountId(), o["accountId"]) || !Test(DeviceId(), o["controllerDeviceId"])
            || !Capabilities(o["capabilities"], JsJson.Str(o["kind"]) == "reject")
            || JsJson.Str(o["kind"]) != "reject" && !Includes(o["capabilities"], "visual.view"))
            throw Fail("invalid-host-authorization-decision", "Host 授权决定记录无效。");
        // The cast cannot fail here because Capabilities already required a JsonArray.
        var capabilities = (JsonArray)o["capabilities"]!;
        // A reject must carry exactly zero capabilities, and view-only exactly ["visual.view"].
        // Allow-once and always-allow may carry any valid set that contains visual.view.
        if ((JsJson.Str(o["kind"]) == "reject" && capabilities.Count != 0)
            || (JsJson.Str(o["kind"]) == "view-only" && (capabilities.Count != 1 || JsJson.Str(capabilities[0]) != "visual.view")))
            throw Fail("invalid-host-authorization-decision", "Host 授权决定的能力边界无效。");
        return (JsonObject)o.DeepClone();
    }

    public static JsonObject ValidateResolution(JsonNode? node, JsonObject? expectedRequest = null)
    {
        if (node is not JsonObject o || !JsJson.HasExactKeys(o, "schemaVersion", "requestId", "state", "decision", "sessionGrant", "updatedAt")
            || JsJson.Num(o["schemaVersion"]) != SchemaVersion || !Test(RequestId(), o["requestId"])
            || JsJson.Str(o["state"]) is not ("pending" or "decided") || !Iso(o["updatedAt"]))
            throw Fail("invalid-host-authorization-resolution", "Host 授权结果结构无效。");
        // Binds the resolution to the caller's original request by requestId before any nested
        // content is examined.
        if (expectedRequest is not null && JsJson.Str(o["requestId"]) != JsJson.Str(expectedRequest["requestId"]))
            throw Fail("host-authorization-resolution-request-mismatch", "Host 授权结果未绑定原始请求。");
        // The exact-key check guarantees both properties exist, so a pending resolution must hold
        // explicit nulls for the decision and the grant.
        if (JsJson.Str(o["state"]) == "pending")
        {
            if (!JsJson.IsNullProperty(o, "decision") || !JsJson.IsNullProperty(o, "sessionGrant"))
                throw Fail("invalid-host-authorization-resolution", "待处理 Host 授权结果不得携带决定或 Grant。");
            return (JsonObject)o.DeepClone();
        }
        if (JsJson.IsNullProperty(o, "decision")) throw Fail("invalid-host-authorization-resolution", "已处理 Host 授权结果缺少决定。");
        var decision = ValidateDecision(o["decision"]);
        // A decided resolution may omit the grant, but one that is present must pass full grant
        // validation.
        var grant = JsJson.IsNullProperty(o, "sessionGrant") ? null : ValidateSessionGrant(o["sessionGrant"]);
        // The timestamps must match as exact strings, not parsed instants. A grant must exist
        // exactly when the kind is not reject: allow-once with a null grant gives false != true
        // and is refused.
        if (JsJson.Str(decision["requestId"]) != JsJson.Str(o["requestId"]) || JsJson.Str(o["updatedAt"]) != JsJson.Str(decision["decidedAt"])
            || (JsJson.Str(decision["kind"]) == "reject") != (grant is null))
            throw Fail("invalid-host-authorization-resolution", "Host 授权结果的决定和 Grant 不一致。");
        // Without a controllerIdentity object on the request, the comparisons below are made
        // against null.
        var expectedController = expectedRequest?["controllerIdentity"] as JsonObject;
        if (expectedRequest is not null && (JsJson.Str(decision["accountId"]) != JsJson.Str(expectedRequest["account"]?["accountId"]) || JsJson.Str(decision["controllerDeviceId"]) != JsJson.Str(expectedController?["deviceId"])))
            throw Fail("host-authorization-resolution-subject-mismatch", "Host 授权结果账号或控制端身份不匹配。");
        if (grant is not null)
        {
            var grantCapabilities = (JsonArray)grant["capabilities"]!;
            var decisionCapabilities = (JsonArray)decision["capabilities"]!;
            // Capabilities are compared position by position, so the same set in a different order
            // is refused. With a request supplied, the grant must also copy the host and the
            // controller's name, platform and key exactly.
            if (JsJson.Str(grant["requestId"]) != JsJson.Str(decision["requestId"]) || JsJson.Str(grant["accountId"]) != JsJson.Str(decision["accountId"])
                || JsJson.Str(grant["controllerDeviceId"]) != JsJson.Str(decision["controllerDeviceId"]) || grantCapabilities.Count != decisionCapabilities.Count
                || grantCapabilities.Select((capability, index) => JsJson.Str(capability) != JsJson.Str(decisionCapabilities[index])).Any(differs => differs)
                || (expectedRequest is not null && (JsJson.Str(grant["hostDeviceId"]) != JsJson.Str(expectedRequest["hostDeviceId"])
                    || JsJson.Str(grant["controllerDisplayName"]) != JsJson.Str(expectedController?["displayName"])
                    || JsJson.Str(grant["controllerPlatform"]) != JsJson.Str(expectedController?["platform"])
                    || JsJson.Str(grant["controllerPublicKeySpkiBase64"]) != JsJson.Str(expectedController?["publicKeySpkiBase64"])
                    || JsJson.Str(grant["controllerPublicKeyFingerprintSha256"]) != JsJson.Str(expectedController?["publicKeyFingerprintSha256"]))))
                throw Fail("host-authorization-resolution-grant-mismatch", "Host 授权 Grant 未绑定决定或原始设备身份。");
        }
        // The validated clones replace the raw nested objects in the returned copy.
        var result = (JsonObject)o.DeepClone();
        result["decision"] = decision;
        result["sessionGrant"] = grant;
        return result;
    }
}
