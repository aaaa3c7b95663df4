/*
 * Validates host-binding approval requests and receipts held as JSON, and derives the hash that
 * ties a receipt to its request. ValidateCanonicalRequest checks a request's shape, its
 * identifiers, the controller identity and its time window. SerializeApprovalRequest writes the
 * request's eight fields through JsJson.Canonical, and RequestHash takes a URL-safe base64 SHA-256
 * of that text. ValidateReceipt checks the receipt's own fields, validates the embedded request
 * again, and then requires the receipt's ids, hash and approval time to agree with that request.
 * Failures throw AccountDeviceEnrollmentException with a machine code and a user message, and
 * validated values come back as deep clones.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Prirovia.Desktop.Account;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.Authorization;

/// <summary>
/// Carries a stable error code next to the human-readable message, both passed on to
/// ContractException.
/// </summary>
public sealed class AccountDeviceEnrollmentException : ContractException {
    public AccountDeviceEnrollmentException(string code, string message) : base(code, message) {
    }
}

public static partial class HostBindingApprovalProtocol {
    /// <summary>
    /// Accepted values for a controller identity's platform field, matched by exact string
    /// equality.
    /// </summary>
    static readonly string[] Platforms = ["windows", "macos", "linux", "unknown", "android", "ios", "harmonyos"];

    /// <summary>
    /// Longest allowed span in milliseconds between requestedAt and expiresAt; 300000 ms is five
    /// minutes.
    /// </summary>
    public const double HostBindingOfferTtlMs = 300000;

    /// <summary>
    /// Binding ids are "binding_" followed by 16 to 96 letters, digits, '_' or '-'. The \z anchor
    /// rejects a trailing newline, which $ would let through.
    /// </summary>
    [GeneratedRegex("^binding_[A-Za-z0-9_-]{16,96}\\z")]
    private static partial Regex BindingId();

    static AccountDeviceEnrollmentException Fail(string code, string message) {
        return new AccountDeviceEnrollmentException(code, message);
    }

    /// <summary>
    /// Requires exactly the eleven listed keys, schema version 1 and a platform from Platforms. It
    /// also needs one or two distinct roles, each "controller" or "host", an ed25519 key whose SPKI
    /// base64 is at most 512 characters, a fingerprint and ISO timestamps. It returns false rather
    /// than throwing, so each caller picks its own error code.
    /// </summary>
    static bool PublicIdentity(JsonNode? node) {
        if (node is not JsonObject value || !JsJson.HasExactKeys(value, ["schemaVersion", "deviceId", "displayName", "platform", "appVersion", "roles", "publicKeyAlgorithm", "publicKeySpkiBase64", "publicKeyFingerprintSha256", "createdAt", "updatedAt"])) {
            return false;
        }
        return JsJson.Num(value["schemaVersion"]) == 1 && AccountRules.Test(AccountRules.DeviceId(), value["deviceId"]) && AccountRules.BoundedText(value["displayName"], 64) && JsJson.Str(value["platform"]) is { } platform && Platforms.Contains(platform) && AccountRules.BoundedText(value["appVersion"], 32) && value["roles"] is JsonArray roles && roles.Count is >= 1 and <= 2 && AccountRules.Distinct(roles) && roles.All(role => JsJson.Str(role) is "controller" or "host") && JsJson.Str(value["publicKeyAlgorithm"]) == "ed25519" && JsJson.Str(value["publicKeySpkiBase64"]) is { } spki && spki.Length <= 512 && AccountRules.Base64().IsMatch(spki)
            && AccountRules.Test(AccountRules.Fingerprint(), value["publicKeyFingerprintSha256"])
            && AccountRules.IsIso(value["createdAt"]) && AccountRules.IsIso(value["updatedAt"]);
    }

    /// <summary>
    /// The controller identity must also hold the "controller" role, and expiresAt must be strictly
    /// after requestedAt by at most HostBindingOfferTtlMs. For example, a gap of 301000 ms fails.
    /// The current clock is not consulted.
    /// </summary>
    public static JsonObject ValidateCanonicalRequest(JsonNode? node) {
        if (node is not JsonObject value || !JsJson.HasExactKeys(value, ["schemaVersion", "service", "bindingId", "accountId", "hostDeviceId", "controllerIdentity", "requestedAt", "expiresAt"]) || JsJson.Num(value["schemaVersion"]) != 1 || JsJson.Str(value["service"]) != "prirovia-host-binding-approval" || !AccountRules.Test(BindingId(), value["bindingId"]) || !AccountRules.Test(AccountRules.AccountId(), value["accountId"]) || !AccountRules.Test(AccountRules.DeviceId(), value["hostDeviceId"]) || !PublicIdentity(value["controllerIdentity"]) || !AccountHostAuthorizationHostProtocol.Includes(value["controllerIdentity"]!["roles"], "controller") || !AccountRules.IsIso(value["requestedAt"]) || !AccountRules.IsIso(value["expiresAt"]) || AccountRules.ParseTime(value["expiresAt"]) <= AccountRules.ParseTime(value["requestedAt"]) || AccountRules.ParseTime(value["expiresAt"]) - AccountRules.ParseTime(value["requestedAt"]) > HostBindingOfferTtlMs) {
            throw Fail("invalid-host-binding-approval-request", "Host 绑定确认请求无效。");
        }
        // A deep clone detaches the returned object from the caller's tree, so later edits to one
        // do not reach the other.
        return (JsonObject)value.DeepClone();
    }

    /// <summary>
    /// Copies only these eight fields, listed in alphabetical order, into a fresh object. Any extra
    /// keys on the input are dropped, so the hashed text covers exactly these fields.
    /// </summary>
    public static string SerializeApprovalRequest(JsonObject value) {
        return JsJson.Canonical(new JsonObject {
            ["accountId"] = value["accountId"]?.DeepClone(),
            ["bindingId"] = value["bindingId"]?.DeepClone(),
            ["controllerIdentity"] = value["controllerIdentity"]?.DeepClone(),
            ["expiresAt"] = value["expiresAt"]?.DeepClone(),
            ["hostDeviceId"] = value["hostDeviceId"]?.DeepClone(),
            ["requestedAt"] = value["requestedAt"]?.DeepClone(),
            ["schemaVersion"] = value["schemaVersion"]?.DeepClone(),
            ["service"] = value["service"]?.DeepClone()
        });
    }

    /// <summary>
    /// ValidateReceipt recomputes this value and compares it as a plain string with the receipt's
    /// requestHashSha256. Any change to the serialized text therefore breaks every existing
    /// receipt.
    /// </summary>
    public static string RequestHash(JsonObject request) {
        return NodeBase64.EncodeUrl(SHA256.HashData(Encoding.UTF8.GetBytes(SerializeApprovalRequest(request))));
    }

    /// <summary>
    /// When given, the optional expected ids pin the receipt to that account and host. Null skips
    /// that comparison.
    /// </summary>
    public static JsonObject ValidateReceipt(JsonNode? node, string? expectedAccountId = null, string? expectedHostDeviceId = null) {
        if (node is not JsonObject value || !JsJson.HasExactKeys(value, ["schemaVersion", "service", "bindingId", "accountId", "hostDeviceId", "controllerDeviceId", "requestHashSha256", "request", "approvedAt"]) || JsJson.Num(value["schemaVersion"]) != 1 || JsJson.Str(value["service"]) != "prirovia-host-binding-approval-receipt" || !AccountRules.Test(BindingId(), value["bindingId"]) || !AccountRules.Test(AccountRules.AccountId(), value["accountId"]) || !AccountRules.Test(AccountRules.DeviceId(), value["hostDeviceId"]) || !AccountRules.Test(AccountRules.DeviceId(), value["controllerDeviceId"]) || !AccountRules.Test(AccountRules.Fingerprint(), value["requestHashSha256"]) || !AccountRules.IsIso(value["approvedAt"]) || (expectedAccountId is not null && JsJson.Str(value["accountId"]) != expectedAccountId) || (expectedHostDeviceId is not null && JsJson.Str(value["hostDeviceId"]) != expectedHostDeviceId)) {
            throw Fail("invalid-host-binding-approval-receipt", "Host 绑定确认回执无效或已过期。");
        }
        // The embedded request must pass full request validation. A bad request here throws the
        // request error code, not the receipt one.
        var request = ValidateCanonicalRequest(value["request"]);
        // The binding, account and host ids, the controller device id and the hash must all match
        // the request. approvedAt must fall within [requestedAt, expiresAt), so approval exactly
        // at expiresAt is rejected.
        if (JsJson.Str(request["bindingId"]) != JsJson.Str(value["bindingId"]) || JsJson.Str(request["accountId"]) != JsJson.Str(value["accountId"]) || JsJson.Str(request["hostDeviceId"]) != JsJson.Str(value["hostDeviceId"]) || JsJson.Str(request["controllerIdentity"]!["deviceId"]) != JsJson.Str(value["controllerDeviceId"]) || RequestHash(request) != JsJson.Str(value["requestHashSha256"]) || AccountRules.ParseTime(value["approvedAt"]) < AccountRules.ParseTime(request["requestedAt"]) || AccountRules.ParseTime(value["approvedAt"]) >= AccountRules.ParseTime(request["expiresAt"])) {
            throw Fail("host-binding-approval-receipt-mismatch", "Host 绑定确认回执没有绑定同一请求。");
        }
        return (JsonObject)value.DeepClone();
    }
}

/// <summary>
/// Groups an account id with a host identity object and a directory object. It has no members
/// beyond the record's three properties.
/// </summary>
public sealed record SameAccountControllerContext(
    string AccountId,
    JsonObject HostIdentity,
    JsonObject Directory
);
