/*
 * Claims the local device for an account in two authenticated POST round trips. It sends the
 * device ID to get a challenge payload, has the injected callback sign a serialization of that
 * payload together with the local identity, and exchanges the validated claim for a device
 * directory and a self-registration record. Claim drives this sequence, and Post sends both
 * requests, fetching a fresh access token each time, capping the response size and turning
 * failures into typed exceptions. The returned records are accepted only if they match the
 * challenged account and the local identity that was signed.
 */
namespace Prirovia.Desktop.Account;

using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;

/// <summary>账号设备认领 HTTP 客户端；访问令牌在每次请求时获取。</summary>
public sealed class AccountDeviceClaimHttpClient
{
    /// <summary>
    /// Default request timeout of 10 seconds; the constructor accepts only values from 1000 to
    /// 60000 ms.
    /// </summary>
    private const int DefaultTimeoutMs = 10000;
    private readonly string baseUrl;
    private readonly Func<Task<string>> accessToken;
    private readonly Func<Task<JsonObject>> identity;
    private readonly Func<string, Task<string>> signSerializedProof;
    private readonly Func<Task<JsonObject>>? clientInfo;
    private readonly HttpClient http;
    private readonly int timeoutMs;
    private readonly IClock clock;
    /// <summary>注入 HttpClient、本机身份与签名回调。</summary>
    public AccountDeviceClaimHttpClient(
        string baseUrl, Func<Task<string>> accessToken,
        Func<Task<JsonObject>> identity, Func<string, Task<string>> signSerializedProof,
        HttpClient http, Func<Task<JsonObject>>? clientInfo = null,
        IClock? clock = null, int timeoutMs = DefaultTimeoutMs)
    {
        // The base URL is normalized once here, and every request path is appended to this
        // normalized value.
        this.baseUrl = JsUrl.NormalizeAccountBase(baseUrl,
            "invalid-account-device-claim-url", "账号设备认领地址无效。",
            "账号设备认领必须使用 HTTPS；仅本机开发允许 HTTP 回环地址。");
        this.accessToken = accessToken;
        this.identity = identity;
        this.signSerializedProof = signSerializedProof;
        this.clientInfo = clientInfo;
        this.http = http;
        this.timeoutMs = timeoutMs;
        // When no clock is supplied, claim validation reads the system clock.
        this.clock = clock ?? SystemClock.Instance;
        // The range is checked after the fields are assigned, so a value such as 500 or 61000
        // aborts construction with a contract exception.
        if (timeoutMs is < 1000 or > 60000) throw Fail("invalid-account-device-claim-timeout", "账号设备认领超时设置无效。");
    }

    /// <summary>
    /// Every failure built here is an AccountDeviceContractException, which the first catch in Post
    /// rethrows unchanged instead of reporting it as a network failure.
    /// </summary>
    private static AccountDeviceContractException Fail(string code, string message) => new(code, message);

    public async Task<AccountDeviceClaimResult> Claim()
    {
        // Cloning the identity keeps the final checks on the copy that was signed, even if the
        // callback's object changes later.
        var local = (JsonObject)(await identity().ConfigureAwait(false)).DeepClone();
        var challengeEnvelope = await Post("/v1/account/device-claims",
            new JsonObject { ["schemaVersion"] = 1, ["deviceId"] = local["deviceId"]?.DeepClone() })
            .ConfigureAwait(false) as JsonObject;
        // The challenge envelope must have exactly the keys schemaVersion and payload, with
        // version 1 and an object payload; a null response or an extra key fails the same way.
        if (challengeEnvelope is null || !JsJson.HasExactKeys(challengeEnvelope, "schemaVersion", "payload")
            || JsJson.Num(challengeEnvelope["schemaVersion"]) != 1
            || challengeEnvelope["payload"] is not JsonObject rawPayload) throw Fail("invalid-account-device-claim-response", "账号设备认领挑战响应无效。");
        // A JsonNode can have only one parent, so the payload is detached from the envelope by
        // cloning and is cloned again wherever it is inserted into another object.
        var payload = (JsonObject)rawPayload.DeepClone();
        var serialized = AccountDeviceContract.SerializeClaimProof(payload, local);
        string signature;
        // Any exception from the signing callback is replaced by a signing-failed contract error,
        // and its details are not passed on.
        try { signature = await signSerializedProof(serialized).ConfigureAwait(false); }
        catch (Exception) { throw Fail("account-device-claim-signing-failed", "账号设备认领证明签名失败。"); }
        // The claim is validated against the current clock time before it is sent.
        var claim = AccountDeviceContract.ValidateClaim(new JsonObject
        {
            ["payload"] = payload.DeepClone(),
            ["identity"] = local.DeepClone(),
            ["signatureAlgorithm"] = "ed25519",
            ["signatureBase64"] = signature,
        }, clock.NowMs());
        var info = clientInfo is null ? null : await clientInfo().ConfigureAwait(false);
        var exchangeRequest = new JsonObject { ["schemaVersion"] = 1, ["claim"] = claim.DeepClone() };
        // Client info is optional; when it is supplied, it is validated before it is attached to
        // the request.
        if (info is not null) exchangeRequest["clientInfo"] = LoginDevicesContract.ValidateClientInfo(info);
        // The exchange passes its own forbidden code, so a plain 403 here is reported differently
        // from a 403 on the challenge request.
        var exchangeEnvelope = await Post("/v1/account/device-claims/exchange", exchangeRequest,
            "account-device-claim-exchange-forbidden")
            .ConfigureAwait(false) as JsonObject;
        // The exchange envelope must contain exactly schemaVersion, directory and
        // selfRegistration, with version 1.
        if (exchangeEnvelope is null || !JsJson.HasExactKeys(exchangeEnvelope, "schemaVersion", "directory", "selfRegistration")
            || JsJson.Num(exchangeEnvelope["schemaVersion"]) != 1) throw Fail("invalid-account-device-claim-response", "账号设备认领交换响应无效。");
        var directory = AccountDeviceContract.ValidateDirectory(exchangeEnvelope["directory"]);
        var self = AccountDeviceContract.ValidateSelfRegistration(exchangeEnvelope["selfRegistration"]);
        var accountId = JsJson.Str(claim["payload"]!["accountId"]);
        // A local identity without a roles array counts as having no roles, so a server record
        // that lists any role then fails the comparison.
        var localRoles = (local["roles"] as JsonArray)?.Select(JsJson.Str).ToArray() ?? [];
        var selfRoles = ((JsonArray)self["roles"]!).Select(JsJson.Str).ToArray();
        // Roles are compared in order, so [a, b] against [b, a] is a mismatch, and a verifiedAt
        // earlier than the claim's issuedAt is rejected.
        if (JsJson.Str(directory["accountId"]) != accountId || JsJson.Str(self["accountId"]) != accountId
            || JsJson.Str(self["deviceId"]) != JsJson.Str(local["deviceId"])
            || JsJson.Str(self["platform"]) != JsJson.Str(local["platform"])
            || selfRoles.Length != localRoles.Length || selfRoles.Where((role, index) => role != localRoles[index]).Any()
            || JsJson.Str(self["publicKeySpkiBase64"]) != JsJson.Str(local["publicKeySpkiBase64"])
            || JsJson.Str(self["publicKeyFingerprintSha256"]) != JsJson.Str(local["publicKeyFingerprintSha256"])
            || AccountRules.ParseTime(self["verifiedAt"]) < AccountRules.ParseTime(claim["payload"]!["issuedAt"]))
            throw Fail("account-device-claim-result-mismatch", "账号设备认领结果未绑定当前账号与本机身份。");
        return new AccountDeviceClaimResult(directory, self);
    }
    private async Task<JsonNode> Post(string path, JsonObject body,
        string forbiddenCode = "account-device-claim-forbidden")
    {
        // The token is fetched on each call, so the challenge and the exchange can use different
        // tokens if the provider refreshes between them.
        var token = await accessToken().ConfigureAwait(false);
        if (!AccountRules.OwnerToken(token)) throw Fail("invalid-account-device-claim-token", "账号设备认领凭据无效。");
        try
        {
            var response = await AccountFetch.SendJson(http, HttpMethod.Post, baseUrl + path,
                new Dictionary<string, string> { ["Accept"] = "application/json", ["Authorization"] = "Bearer " + token },
                body, timeoutMs).ConfigureAwait(false);
            var text = response.Text();
            // The cap is 4 * 1024 * 1024 = 4194304 UTF-8 bytes. It is checked before the status,
            // so oversized error bodies are rejected as well.
            if (Encoding.UTF8.GetByteCount(text) > 4 * 1024 * 1024)
                throw Fail("account-device-claim-response-too-large", "账号设备认领响应超过安全上限。");
            if (!response.Ok)
            {
                // 结构化拒绝优先于通用错误码，并原样传播
                var failure = LoginDevicesContract.ParseFailure(response.Status, text);
                // Rejections are matched in a fixed order: device removal, legacy revocation,
                // device limit, ownership refusal, stale session, and then a generic status code.
                if (response.Status == 403 && failure.Code == "account-device-removed")
                    throw new LoginDeviceRequestException(failure,
                        "这台设备已在账号的登录设备里被删除。");
                // The rewritten failure also drops its Removal detail.
                if (response.Status == 403 && failure.Code == "account-device-revoked")
                    // 遗留的撤销码统一按删除码处理
                    throw new LoginDeviceRequestException(failure with { Code = "account-device-removed", Removal = null },
                        "这台设备已在账号的登录设备里被删除。");
                // Device-limit errors are recognized from the body alone, whatever the status.
                var limit = AccountDeviceLimits.ParseFailure(text);
                if (limit is not null) throw new AccountDeviceLimitException(limit.Value.Code, limit.Value.Current);
                if (response.Status == 403
                    && failure.Code == "account-device-claim-not-authorized")
                    throw Fail("account-device-claim-not-authorized", "设备账号归属校验未通过。");
                // The body is parsed again for the stale-session check, and text that is not valid
                // JSON skips it.
                if (JsJson.TryParse(Encoding.UTF8.GetBytes(text), out var staleAnswer)
                    && HttpAccountDeviceProvider.IsStaleAnswer(response.Status, staleAnswer))
                    throw HttpAccountDeviceProvider.SessionStale();
                // Fallback: 401 maps to auth-required, 403 to the caller's forbidden code, and any
                // other status, such as 500, to http-failed.
                throw Fail(response.Status == 401 ? "account-device-claim-auth-required"
                    : response.Status == 403 ? forbiddenCode : "account-device-claim-http-failed",
                    "账号设备认领请求被拒绝。");
            }
            // A successful status still requires a body that parses as JSON.
            if (!JsJson.TryParse(Encoding.UTF8.GetBytes(text), out var json))
                throw Fail("invalid-account-device-claim-response", "账号设备认领响应不是有效 JSON。");
            return json;
        }
        catch (AccountDeviceContractException) { throw; }
        catch (AccountFetch.TimeoutException) { throw Fail("account-device-claim-timeout", "账号设备认领服务不可用。"); }
        catch (Exception) { throw Fail("account-device-claim-network-failed", "账号设备认领服务不可用。"); }
    }
}
