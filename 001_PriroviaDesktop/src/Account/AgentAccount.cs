/*
 * Validates the JSON documents that the account service returns and that a device sends when it
 * claims a place in an account: session snapshots, device directories, self-registration proofs,
 * public device identities and signed claims. Each validator requires an exact key set, then
 * checks every field. On failure it throws AccountDeviceContractException with a short code and a
 * message; on success it returns a deep clone, leaving the caller's input untouched.
 * HttpAccountDeviceProvider issues bearer-token GET requests to the account service, caps and
 * parses each answer, maps error statuses to the same exception type, and hands the unwrapped body
 * to the matching validator.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Account;

/// <summary>
/// Validates the account-service identity surface and the exact
/// device-claim challenge.
/// </summary>
public static class AccountDeviceContract {
  /// <summary>
  /// Schema version that ValidateDirectory requires; the other documents compare against a literal
  /// 1 instead.
  /// </summary>
  public const int DirectorySchemaVersion = 1;
  /// <summary>
  /// Largest allowed gap between a claim's issuedAt and expiresAt: 300,000 ms, which is five
  /// minutes.
  /// </summary>
  public const double ClaimTtlMs = 300_000;
  /// <summary>
  /// Platform names accepted by the directory, self-registration and identity checks, matched by
  /// exact string equality.
  /// </summary>
  static readonly string[] Platforms = {
    "windows", "macos", "linux", "unknown", "android", "ios", "harmonyos"
  };
  /// <summary>
  /// Role names that ValidRoles accepts; a device may list one or both, but not the same role
  /// twice.
  /// </summary>
  static readonly string[] Roles = { "controller", "host" };

  static AccountDeviceContractException Fail(string code, string message)
      => new(code, message);
  /// <summary>
  /// Produces the canonical JSON text of the claim payload alone. SerializeClaimProof wraps
  /// identity and payload in one object. It deep-clones both because a System.Text.Json node can
  /// belong to only one parent, and adding the caller's nodes directly would throw.
  /// </summary>
  public static string SerializeClaimPayload(JsonObject payload)
      => JsJson.Canonical(payload);
  public static string SerializeClaimProof(
      JsonObject payload, JsonObject identity)
      => JsJson.Canonical(new JsonObject {
        ["identity"] = identity.DeepClone(),
        ["payload"] = payload.DeepClone()
      });

  /// <summary>
  /// Accepts only a snapshot whose six keys are all present, including those whose value is null.
  /// diagnosticCode may be null or 1–64 characters of lowercase letters, digits and hyphens.
  /// </summary>
  public static JsonObject ValidateSnapshot(JsonNode value) {
    if (value is not JsonObject snapshot || !JsJson.HasExactKeys(
          snapshot,
          "schemaVersion", "mode", "status", "account", "refreshedAt", "diagnosticCode"))
      throw Fail("invalid-account-snapshot", "账号状态结构无效。");
    var mode = JsJson.Str(snapshot["mode"]);
    var status = JsJson.JsString(snapshot["status"]);
    var diagnostic = snapshot["diagnosticCode"];
    if (!(JsJson.Num(snapshot["schemaVersion"]) == 1
        && (mode is "local-only" or "account")
        && status is "signed-out" or "signed-in" or "recovery-required" or "unavailable"
        && AccountRules.IsIso(snapshot["refreshedAt"])
        && (diagnostic is null
            || Regex.IsMatch(JsJson.JsString(diagnostic), "^[a-z0-9-]{1,64}\\z"))))
      throw Fail("invalid-account-snapshot", "账号状态字段无效。");
    var account = snapshot["account"];
    if (account is not null) {
      if (account is not JsonObject summary || !JsJson.HasExactKeys(
            summary, "accountId", "displayName")
          || !AccountRules.Test(AccountRules.AccountId(), summary["accountId"])
          || !AccountRules.BoundedText(summary["displayName"], 64))
        throw Fail("invalid-account-summary", "账号公开摘要无效。");
    }
    // An account summary must be present exactly when status is signed-in, and local-only mode
    // never carries one. For example, mode "local-only" with status "signed-in" fails, and so does
    // mode "account" with status "signed-out" plus a summary.
    var expectsSummary = status == "signed-in";
    if (expectsSummary != (account is not null)
        || (mode == "local-only" && (expectsSummary || account is not null))
        || (mode == "account" && status == "signed-out" && account is not null))
      throw Fail("inconsistent-account-snapshot", "账号模式和登录状态不一致。");
    // The clone is what callers keep, so later edits to the parsed response cannot alter it.
    return (JsonObject)snapshot.DeepClone();
  }

  /// <summary>
  /// An "online" presence must carry an expiresAt strictly after observedAt. An "offline" or
  /// "unknown" presence must have a null expiresAt. So online with observedAt equal to expiresAt is
  /// rejected.
  /// </summary>
  static bool ValidPresence(JsonNode value) {
    if (value is not JsonObject presence || !JsJson.HasExactKeys(
          presence, "status", "observedAt", "expiresAt")
        || JsJson.JsString(presence["status"]) is not ("online" or "offline" or "unknown")
        || !AccountRules.IsIso(presence["observedAt"])
        || presence["expiresAt"] is not null && !AccountRules.IsIso(presence["expiresAt"]))
      return false;
    return JsJson.Str(presence["status"]) == "online"
        ? presence["expiresAt"] is not null
          && AccountRules.ParseTime(presence["expiresAt"])
              > AccountRules.ParseTime(presence["observedAt"])
        : presence["expiresAt"] is null;
  }
  /// <summary>
  /// Requires a JSON array of one or two distinct entries, each a string in Roles. An empty array,
  /// or one with three entries, fails.
  /// </summary>
  static bool ValidRoles(JsonNode value)
      => value is JsonArray roles && roles.Count is >= 1 and <= 2
      && AccountRules.Distinct(roles)
      && roles.All(role => JsJson.Str(role) is { } item && Roles.Contains(item));
  /// <summary>
  /// Checks one directory device. The key must be an ed25519 SPKI string of at most 512 base64
  /// characters. Beyond the per-field checks, updatedAt and any revokedAt may not fall before
  /// claimedAt; equal times pass.
  /// </summary>
  static bool ValidDirectoryEntry(JsonNode value) {
    if (value is not JsonObject device || !JsJson.HasExactKeys(
          device, "deviceId", "displayName", "platform", "appVersion", "roles",
          "publicKeyAlgorithm", "publicKeySpkiBase64",
          "publicKeyFingerprintSha256", "claimedAt", "updatedAt",
          "revokedAt", "presence")
        || !AccountRules.Test(AccountRules.DeviceId(), device["deviceId"])
        || !AccountRules.BoundedText(device["displayName"], 64)
        || JsJson.Str(device["platform"]) is not { } platform
        || !Platforms.Contains(platform)
        || !AccountRules.BoundedText(device["appVersion"], 32)
        || !ValidRoles(device["roles"])
        || JsJson.Str(device["publicKeyAlgorithm"]) != "ed25519"
        || JsJson.Str(device["publicKeySpkiBase64"]) is not { } key
        || key.Length > 512
        || !AccountRules.Base64().IsMatch(key)
        || !AccountRules.Test(AccountRules.Fingerprint(), device["publicKeyFingerprintSha256"])
        || !AccountRules.IsIso(device["claimedAt"])
        || !AccountRules.IsIso(device["updatedAt"])
        || (device["revokedAt"] is not null && !AccountRules.IsIso(device["revokedAt"]))
        || !ValidPresence(device["presence"]))
      return false;
    if (AccountRules.ParseTime(device["updatedAt"])
        < AccountRules.ParseTime(device["claimedAt"]))
      return false;
    return device["revokedAt"] is null || AccountRules.ParseTime(device["revokedAt"])
        >= AccountRules.ParseTime(device["claimedAt"]);
  }

  /// <summary>
  /// Caps the directory at 2200 devices and requires revision to be a non-negative safe integer.
  /// Every entry must pass ValidDirectoryEntry before the duplicate check runs.
  /// </summary>
  public static JsonObject ValidateDirectory(JsonNode value) {
    if (value is not JsonObject document || !JsJson.HasExactKeys(
          document, "schemaVersion", "accountId", "revision", "generatedAt", "devices")
        || JsJson.Num(document["schemaVersion"]) != DirectorySchemaVersion
        || !AccountRules.Test(AccountRules.AccountId(), document["accountId"])
        || !JsJson.IsSafeInteger(JsJson.Num(document["revision"]))
        || JsJson.Num(document["revision"]) < 0
        || !AccountRules.IsIso(document["generatedAt"])
        || document["devices"] is not JsonArray { Count: <= 2200 } devices
        || !devices.All(ValidDirectoryEntry))
      throw Fail("invalid-device-directory", "账号设备目录无效。");
    // Device IDs are compared ordinally, so IDs differing only in case count as distinct. Repeated
    // IDs get their own error code, separate from structural failure.
    var ids = devices.Select(device => JsJson.Str(device["deviceId"])).ToList();
    if (ids.Distinct(StringComparer.Ordinal).Count() != ids.Count)
      throw Fail("duplicate-directory-device", "账号设备目录包含重复设备。");
    return (JsonObject)document.DeepClone();
  }
  /// <summary>
  /// Compared with directory entries, the self-registration key must also be 40–512 characters long
  /// and a multiple of 4. verifiedAt may not precede registeredAt, and status must be exactly
  /// "active".
  /// </summary>
  public static JsonObject ValidateSelfRegistration(JsonNode value) {
    if (value is not JsonObject registration || !JsJson.HasExactKeys(
          registration, "schemaVersion", "service", "accountId", "deviceId",
          "platform", "roles", "publicKeySpkiBase64",
          "publicKeyFingerprintSha256", "registeredAt", "verifiedAt",
          "status")
        || JsJson.Num(registration["schemaVersion"]) != 1
        || JsJson.Str(registration["service"]) != "prirovia-account-device-self-registration"
        || !AccountRules.Test(AccountRules.AccountId(), registration["accountId"])
        || !AccountRules.Test(AccountRules.DeviceId(), registration["deviceId"])
        || JsJson.Str(registration["platform"]) is not { } platform
        || !Platforms.Contains(platform)
        || !ValidRoles(registration["roles"])
        || JsJson.Str(registration["publicKeySpkiBase64"]) is not { } key
        || key.Length is < 40 or > 512
        || key.Length % 4 != 0
        || !AccountRules.Base64().IsMatch(key)
        || !AccountRules.Test(
            AccountRules.Fingerprint(), registration["publicKeyFingerprintSha256"])
        || !AccountRules.IsIso(registration["registeredAt"])
        || !AccountRules.IsIso(registration["verifiedAt"])
        || AccountRules.ParseTime(registration["verifiedAt"])
            < AccountRules.ParseTime(registration["registeredAt"])
        || JsJson.Str(registration["status"]) != "active")
      throw Fail(
          "invalid-account-device-self-registration",
          "The private account device self-registration proof is invalid.");
    return (JsonObject)registration.DeepClone();
  }

  /// <summary>
  /// Downgrades a stale online presence to "unknown" at read time. With expiresAt at 1,000 ms and
  /// nowMs at 1,000, the result is "unknown", because the expiry must be strictly later than now.
  /// Offline, unknown and unexpired online values are returned as stored. The input is assumed to
  /// have passed ValidPresence already.
  /// </summary>
  public static string EffectivePresence(JsonObject presence, double nowMs)
      => JsJson.Str(presence["status"]) is "online"
          && presence["expiresAt"] is not null
          && !(AccountRules.ParseTime(presence["expiresAt"]) > nowMs)
        ? "unknown"
        : JsJson.Str(presence["status"]);
  /// <summary>
  /// Shares the field rules of a directory entry but adds schemaVersion and uses createdAt and
  /// updatedAt. Unlike directory entries, nothing checks the order of the two timestamps.
  /// ValidateClaim relies on this check for the embedded identity.
  /// </summary>
  public static bool IsValidDeviceIdentityPublic(JsonNode value) {
    if (value is not JsonObject identity || !JsJson.HasExactKeys(
          identity, "schemaVersion", "deviceId", "displayName", "platform",
          "appVersion", "roles", "publicKeyAlgorithm",
          "publicKeySpkiBase64", "publicKeyFingerprintSha256",
          "createdAt", "updatedAt")
        || JsJson.Num(identity["schemaVersion"]) != 1
        || !AccountRules.Test(AccountRules.DeviceId(), identity["deviceId"])
        || !AccountRules.BoundedText(identity["displayName"], 64)
        || JsJson.Str(identity["platform"]) is not { } platform
        || !Platforms.Contains(platform)
        || !AccountRules.BoundedText(identity["appVersion"], 32)
        || !ValidRoles(identity["roles"])
        || JsJson.Str(identity["publicKeyAlgorithm"]) != "ed25519"
        || JsJson.Str(identity["publicKeySpkiBase64"]) is not { } key
        || key.Length > 512
        || !AccountRules.Base64().IsMatch(key)
        || !AccountRules.Test(AccountRules.Fingerprint(), identity["publicKeyFingerprintSha256"])
        || !AccountRules.IsIso(identity["createdAt"])
        || !AccountRules.IsIso(identity["updatedAt"]))
      return false;
    return true;
  }

  /// <summary>
  /// Throwing wrapper around IsValidDeviceIdentityPublic that returns a detached copy.
  /// </summary>
  public static JsonObject ValidateDeviceIdentityPublic(JsonNode value) {
    if (!IsValidDeviceIdentityPublic(value))
      throw Fail("invalid-device-identity", "设备公开身份无效。");
    return (JsonObject)value.DeepClone();
  }

  /// <summary>
  /// First stage: the claim's outer structure, a 64–256 character base64 signature, the payload's
  /// exact key set and the embedded identity. Only shape and timing are checked here; the signature
  /// bytes are not verified against the key.
  /// </summary>
  public static JsonObject ValidateClaim(JsonNode value, double nowMs) {
    if (value is not JsonObject claim || !JsJson.HasExactKeys(
          claim, "payload", "identity", "signatureAlgorithm", "signatureBase64")
        || JsJson.Str(claim["signatureAlgorithm"]) != "ed25519"
        || JsJson.Str(claim["signatureBase64"]) is not { } signature
        || signature.Length is < 64 or > 256
        || !AccountRules.Base64().IsMatch(signature)
        || claim["payload"] is not JsonObject payload
        || !JsJson.HasExactKeys(
          payload, "schemaVersion", "service", "accountId", "deviceId",
          "challengeNonce", "issuedAt", "expiresAt")
        || !IsValidDeviceIdentityPublic(claim["identity"])) {
      throw Fail("invalid-device-claim", "账号设备认领结构无效。");
    }
    // Both times are parsed before the IsIso checks below. Those checks still reject the payload
    // through the shared condition, so a malformed value never passes.
    var issuedAt = JsDate.Parse(JsJson.JsString(payload["issuedAt"]));
    var expiresAt = JsDate.Parse(JsJson.JsString(payload["expiresAt"]));
    // Second stage: the payload must name the same deviceId as the identity. Its window must be
    // positive, not yet expired and no longer than ClaimTtlMs. With issuedAt T, an expiresAt of
    // T+300,000 passes, T+300,001 fails, and any expiresAt at or before nowMs fails.
    if (JsJson.Num(payload["schemaVersion"]) != 1
        || JsJson.Str(payload["service"]) != "arc-account-device-claim"
        || !AccountRules.Test(AccountRules.AccountId(), payload["accountId"])
        || !AccountRules.Test(AccountRules.DeviceId(), payload["deviceId"])
        || JsJson.Str(payload["deviceId"])
        != JsJson.Str(((JsonObject)claim["identity"])["deviceId"])
        || !AccountRules.Test(AccountRules.Nonce(), payload["challengeNonce"])
        || !AccountRules.IsIso(payload["issuedAt"])
        || !AccountRules.IsIso(payload["expiresAt"])
        || expiresAt <= issuedAt
        || expiresAt <= nowMs
        || expiresAt - issuedAt > ClaimTtlMs) {
      throw Fail("invalid-device-claim-payload", "账号设备认领挑战无效或已经过期。");
    }
    return (JsonObject)claim.DeepClone();
  }
}

/// <summary>
/// Read-only client for the account service's session and device-directory endpoints. A fresh
/// access token is requested from the supplied delegate on every call.
/// </summary>
public sealed class HttpAccountDeviceProvider {
  const int DefaultTimeoutMs = 10_000;
  readonly string baseUrl;
  readonly Func<Task<string>> accessToken;
  readonly HttpClient http;
  readonly int timeoutMs;

  public HttpAccountDeviceProvider(
      string baseUrl,
      Func<Task<string>> accessToken,
      HttpClient http,
      int timeoutMs = DefaultTimeoutMs) {
    // The base URL is normalized once here and concatenated with each endpoint path. Per the
    // messages passed in, HTTPS is required, and plain HTTP is allowed only for loopback
    // development.
    this.baseUrl = JsUrl.NormalizeAccountBase(
        baseUrl, "invalid-account-provider-url",
        "账号服务地址无效。",
        "账号服务必须使用 HTTPS；仅本机开发允许 HTTP 回环地址。");
    this.accessToken = accessToken;
    this.http = http;
    this.timeoutMs = timeoutMs;
    // The timeout must lie between 1,000 and 60,000 ms; the default of 10,000 ms passes. The check
    // runs after the fields are assigned, but an out-of-range value still aborts construction.
    if (timeoutMs < 1_000 || timeoutMs > 60_000)
      throw Fail("invalid-account-provider-timeout", "账号服务超时设置无效。");
  }

  static AccountDeviceContractException Fail(string code, string message)
      => new(code, message);

  /// <summary>
  /// Expects a {schemaVersion: 1, snapshot} envelope; the inner snapshot then goes through
  /// ValidateSnapshot.
  /// </summary>
  public async Task<JsonObject> FetchSnapshot() {
    if (await Request("/v1/account/session").ConfigureAwait(false)
        is not JsonObject answer
        || !JsJson.HasExactKeys(
          answer, "schemaVersion", "snapshot")
        || JsJson.Num(answer["schemaVersion"]) != 1)
      throw Fail("invalid-account-provider-response", "账号状态响应结构无效。");
    return AccountDeviceContract.ValidateSnapshot(answer["snapshot"]);
  }

  /// <summary>
  /// Same envelope pattern as FetchSnapshot, with the directory under a "directory" key and checked
  /// by ValidateDirectory.
  /// </summary>
  public async Task<JsonObject> FetchDeviceDirectory() {
    if (await Request("/v1/account/devices").ConfigureAwait(false)
        is not JsonObject answer
        || !JsJson.HasExactKeys(
          answer, "schemaVersion", "directory")
        || JsJson.Num(answer["schemaVersion"]) != 1)
      throw Fail("invalid-account-provider-response", "账号设备目录响应结构无效。");
    return AccountDeviceContract.ValidateDirectory(answer["directory"]);
  }

  // oidc-account-auth-stale stays on the 401-branch mapping in
  // MappedHttpFailure.
  public const string SessionStaleCode = "account-session-stale";
  /// <summary>
  /// Error code the server sends in a 401 body for a stale login. It is translated to
  /// SessionStaleCode before it reaches callers.
  /// </summary>
  public const string StaleWireCode = "oidc-account-auth-stale";
  public const string AccountDeletedCode = "account-deleted";

  /// <summary>
  /// True only for a 401 whose body is an object with error.code equal to StaleWireCode. A null or
  /// non-object body yields false rather than throwing.
  /// </summary>
  public static bool IsStaleAnswer(int status, JsonNode value)
      => status == 401 && value is JsonObject envelope
      && envelope["error"] is JsonObject error
      && JsJson.Str(error["code"]) == StaleWireCode;

  public static AccountDeviceContractException SessionStale()
      => Fail(SessionStaleCode, "登录已失效，请重新登录。");

  // The auth service's own signed-out answers for a refresh/revoked
  // session (401 + account-error envelope) and the device guard
  // (403/410 account-error envelopes). Exact code + status pairs
  // only: any other answer keeps the plain failure path.
  public static string? SessionEndingAnswer(int status, string body) {
    // Any other status, a body over 65,536 UTF-8 bytes, or text that is not JSON returns null, so
    // the caller keeps its ordinary failure handling.
    if (status is not (401 or 403 or 410)
        || Encoding.UTF8.GetByteCount(body) > 65536
        || !JsJson.TryParse(Encoding.UTF8.GetBytes(body), out var value))
      return null;
    var code = value is JsonObject envelope
        && envelope["error"] is JsonObject error
        ? JsJson.Str(error["code"])
        : null;
    // Maps three exact status/code pairs. A 401 with either stale code becomes SessionStaleCode. A
    // 403 for a removed or revoked device becomes "account-device-removed". A 410 with
    // "account-deleted" keeps that code. A 403 carrying "account-deleted" returns null.
    return status switch {
      401 when code is StaleWireCode or SessionStaleCode =>
          SessionStaleCode,
      403 when code is "account-device-removed" or "account-device-revoked" =>
          "account-device-removed",
      410 when code is AccountDeletedCode => AccountDeletedCode,
      _ => null
    };
  }

  /// <summary>
  /// Turns a non-success status into a coded failure. Only 401 looks at the body, to tell a stale
  /// session from a general auth failure. Unlisted statuses fall to "account-provider-http-failed".
  /// </summary>
  static Exception MappedHttpFailure(int status, JsonNode? value = null)
      => status switch {
        401 => IsStaleAnswer(status, value!)
            ? SessionStale()
            : Fail("account-provider-auth-required", "账号登录已失效，请重新登录。"),
        403 => Fail("account-provider-forbidden", "当前账号无权读取设备目录。"),
        404 or 503 => Fail("account-provider-unavailable", "账号服务暂不可用。"),
        429 => Fail("account-provider-rate-limited", "账号服务请求过于频繁，请稍后重试。"),
        _ => Fail("account-provider-http-failed", "账号服务请求失败。")
      };

  /// <summary>
  /// Requires a token of 24–8,192 characters matching PrintableToken before any request is sent; a
  /// null token fails the same way.
  /// </summary>
  async Task<JsonNode> Request(string path) {
    var token = await accessToken().ConfigureAwait(false);
    if (token is null || token.Length < 24 || token.Length > 8192
        || !AccountRules.PrintableToken().IsMatch(token))
      throw Fail("invalid-account-provider-token", "账号访问凭据无效。");

    try {
      var response = await AccountFetch.Send(
          http, HttpMethod.Get, baseUrl + path,
          new Dictionary<string, string> {
            ["Accept"] = "application/json",
            ["Authorization"] = "Bearer " + token
          }, null, null, timeoutMs).ConfigureAwait(false);
      // Precedence groups the first three tests together. So either a declared Content-Length or
      // the actual body length above 4 MiB (4,194,304 bytes) rejects the response. A missing or
      // unparsable header falls through to the body check.
      if (response.Header("content-length") is { } declared
          && double.TryParse(declared, NumberStyles.Float, CultureInfo.InvariantCulture, out var declaredLength)
          && declaredLength > 4 * 1024 * 1024
          || response.Body.Length > 4 * 1024 * 1024)
        throw Fail("account-provider-response-too-large", "账号服务响应超过安全上限。");
      // JSON parsing happens before the status check. An error response with a non-JSON body
      // therefore reports an invalid response, not the mapped HTTP failure.
      if (!JsJson.TryParse(Encoding.UTF8.GetBytes(response.Text()), out var value))
        throw Fail("invalid-account-provider-response", "账号服务响应不是有效 JSON。");
      if (!response.Ok) throw MappedHttpFailure(response.Status, value);
      return value;
    } catch (AccountDeviceContractException) {
      // Rethrowing coded failures first matters: without this catch, the exceptions thrown above
      // would reach the general catch and be reported as network failures.
      throw;
    } catch (AccountFetch.TimeoutException) {
      throw Fail("account-provider-timeout", "账号服务请求超时。");
    } catch (Exception) {
      throw Fail("account-provider-network-failed", "无法连接账号服务。");
    }
  }
}

/// <summary>The first stage of the combined account/device flow.</summary>
public sealed record AccountDeviceClaimResult(
    JsonObject Directory,
    JsonObject SelfRegistration);
