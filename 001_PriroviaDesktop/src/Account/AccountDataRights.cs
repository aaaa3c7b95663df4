/*
 * Fetches and strictly validates an account service's data-rights policy and account-deletion
 * status over HTTPS, returning deep-cloned JsonObjects or throwing a coded
 * AccountDeviceContractException. HttpClientV1's public methods validate their input locally, then
 * call Request, which gets a bearer token, sends JSON, caps and parses the reply, and maps
 * non-success statuses through MappedFailure. The parsed body then goes to ParseRights or
 * ParseDeletionStatus, which accept only exact key sets and fixed policy values.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Account;

public static partial class AccountDataRights
{
    public const string ReauthenticationRequiredCode = "account-deletion-reauthentication-required";
    public const string RequestPath = "/v1/account/deletion-requests";
    /// <summary>
    /// Service error codes that are passed through unchanged when a 4xx body carries one of them;
    /// any other code falls back to the status-based mapping.
    /// </summary>
    private static readonly string[] DeletionServiceCodes = { ReauthenticationRequiredCode, "account-deletion-not-cancellable", "account-deletion-confirmation-required", "account-deletion-capacity", "qr-session-requires-phone" };
    private const int DefaultTimeoutMs = 10000;
    /// <summary>
    /// Matches "delete_" followed by 16 to 96 letters, digits, underscores or hyphens; \z rejects a
    /// trailing newline, which $ would allow.
    /// </summary>
    [GeneratedRegex("^delete_[A-Za-z0-9_-]{16,96}\\z")] internal static partial Regex RequestId();
    [GeneratedRegex("^[a-z0-9-]{1,80}\\z")] private static partial Regex SafeCode();
    /// <summary>
    /// One or more printable ASCII characters with no space, used to vet access tokens.
    /// </summary>
    [GeneratedRegex("^[\\x21-\\x7e]+\\z")] private static partial Regex Printable();
    private static AccountDeviceContractException Fail(string code, string message) => new(code, message);
    /// <summary>
    /// A missing or JSON-null value passes, so optional timestamps are accepted.
    /// </summary>
    private static bool NullableTime(JsonNode? value) => value == null || AccountRules.IsIso(value);

    public static JsonObject ParseRights(JsonNode? value)
    {
        // The key sets must match exactly, the schema version must be 1, and providerIssuer must
        // be a string of 1 to 512 characters.
        if (!(value is JsonObject root && root.HasExactKeys("schemaVersion", "correction", "deletion", "retention") &&
              root["schemaVersion"].Num() == 1 && root["correction"] is JsonObject c && c.HasExactKeys("accountProfileAuthority", "providerIssuer", "priroviaDeviceNamesEditableLocally") && c["accountProfileAuthority"].Str() == "oidc-provider" && root["correction"]!["providerIssuer"].Str() is { Length: >= 1 and <= 512 } && c["priroviaDeviceNamesEditableLocally"].Bool() == true && root["deletion"] is JsonObject d && d.HasExactKeys("supported", "state", "minimumSecurityDelayHours"))) throw Fail("invalid-account-data-rights-response", "账号数据权利响应结构无效。");
        var supported = d["supported"].Bool();
        var state = d["state"].JsString();
        // supported must be a boolean equal to whether state is "available", so true with a
        // pending state is rejected. The delay (24), retention days (180) and recording flag
        // (false) must equal those fixed values, not merely fall in a range.
        if (supported == null || state != "available" && state != "provider-and-local-deletion-runtime-pending" || d["minimumSecurityDelayHours"].Num() != 24 || supported != (d["state"].Str() == "available") || root["retention"] is not JsonObject r || !r.HasExactKeys("securityEventMetadataDays", "remoteSessionRecording") || r["securityEventMetadataDays"].Num() != 180 || r["remoteSessionRecording"].Bool() != false) throw Fail("invalid-account-data-rights-response", "账号数据权利响应结构无效。");
        // The returned object is a detached copy, so caller edits never touch the parsed response
        // tree.
        return (JsonObject)root.DeepClone();
    }

    public static JsonObject ParseDeletionStatus(JsonNode? value)
    {
        // The gap between executeAfter and requestedAt must be exactly 86,400,000 (24 hours in
        // milliseconds). lastFailureCode may be null or a lowercase code of up to 80 characters.
        if (!(value is JsonObject root && root.HasExactKeys("schemaVersion", "requestId", "state", "requestedAt", "executeAfter", "cancellable", "completedAt", "lastFailureCode") && root["schemaVersion"].Num() == 1 && AccountRules.Test(RequestId(), root["requestId"]) && root["state"].JsString() is "scheduled" or "provider-deletion-pending" or "local-deletion-pending" or "completed" or "cancelled") || !AccountRules.IsIso(root["requestedAt"]) || !AccountRules.IsIso(root["executeAfter"]) || AccountRules.ParseTime(root["executeAfter"]!) - AccountRules.ParseTime(root["requestedAt"]!) != 86_400_000 || root["cancellable"].Bool() == null || !NullableTime(root["completedAt"]) || root["lastFailureCode"] != null && !AccountRules.Test(SafeCode(), root["lastFailureCode"])) throw Fail("invalid-account-deletion-response", "账号注销状态响应结构无效。");
        return (JsonObject)root.DeepClone();
    }
    /// <summary>
    /// True only for a non-null status that is neither cancelled nor completed and whose
    /// cancellable flag is true.
    /// </summary>
    public static bool CancellablePending(JsonObject? status) => status != null && status["state"].Str() is not ("cancelled" or "completed") && status["cancellable"].Bool() == true;

    internal static AccountDeviceContractException MappedFailure(int status, JsonNode? value)
    {
        // The code is read only from an {"error":{"code":...}} shape; any other body leaves it
        // null.
        string? code = value is JsonObject root && root["error"] is JsonObject err ? err["code"].Str() : null;
        // A stale-session answer takes precedence over every other mapping.
        if (HttpAccountDeviceProvider.IsStaleAnswer(status, value)) return HttpAccountDeviceProvider.SessionStale();
        // For example, a 409 carrying "account-deletion-capacity" keeps that code, while a 500
        // with the same code falls to the generic failure.
        if (status is >= 400 and < 500 && code != null && DeletionServiceCodes.Contains(code)) return Fail(code, "账号注销请求未完成。");
        return status switch { 401 => Fail("account-provider-auth-required", "账号登录已失效，请重新登录。"), 404 => Fail("account-deletion-unavailable", "账号注销尚未配置。"), 429 => Fail("account-provider-rate-limited", "账号服务请求过于频繁，请稍后重试。"), _ => Fail("account-data-rights-http-failed", "账号数据权利请求失败。"), };
    }

    public sealed class HttpClientV1
    {
        private readonly string baseUrl;
        private readonly Func<Task<string>> accessToken;
        private readonly HttpClient http;
        private readonly int timeoutMs;
        public HttpClientV1(string baseUrl, Func<Task<string>> accessToken, HttpClient http, int timeoutMs = DefaultTimeoutMs)
        {
            this.baseUrl = JsUrl.NormalizeAccountBase(baseUrl, "invalid-account-provider-url", "账号服务地址无效。", "账号服务必须使用 HTTPS；仅本机开发允许 HTTP 回环地址。");
            this.accessToken = accessToken;
            this.http = http;
            this.timeoutMs = timeoutMs;
            // The timeout must be 1,000 to 60,000 ms; the URL is validated first, so a bad URL is
            // reported before a bad timeout.
            if (timeoutMs is < 1000 or > 60000) throw AccountDataRights.Fail("invalid-account-provider-timeout", "账号服务超时设置无效。");
        }
        public async Task<JsonObject> FetchRights() => AccountDataRights.ParseRights(await Request("/v1/account/data-rights", HttpMethod.Get).ConfigureAwait(false));
        /// <summary>
        /// The reply is an envelope whose request member may be null, meaning no deletion request
        /// exists; that returns null instead of throwing.
        /// </summary>
        public async Task<JsonObject?> DeletionStatus() { if (await Request("/v1/account/deletion-request", HttpMethod.Get).ConfigureAwait(false) is not JsonObject root || !root.HasExactKeys("schemaVersion", "request") || root["schemaVersion"].Num() != 1) throw AccountDataRights.Fail("invalid-account-deletion-response", "账号注销状态响应结构无效。"); return root["request"] == null ? null : AccountDataRights.ParseDeletionStatus(root["request"]); }
        /// <summary>
        /// Confirmation must be exactly "DELETE" and is checked before any network call.
        /// </summary>
        public async Task<JsonObject> RequestDeletion(string confirmation) { if (confirmation != "DELETE") throw AccountDataRights.Fail("account-deletion-confirmation-required", "账号注销需要精确确认。"); return AccountDataRights.ParseDeletionStatus(await Request(RequestPath, HttpMethod.Post, new JsonObject { ["schemaVersion"] = 1, ["confirmation"] = confirmation }).ConfigureAwait(false)); }
        /// <summary>
        /// The ID is checked against the same pattern used to validate status responses, so
        /// malformed IDs never reach the service.
        /// </summary>
        public async Task<JsonObject> CancelDeletion(string requestId) { if (requestId is null || !RequestId().IsMatch(requestId)) throw AccountDataRights.Fail("invalid-account-deletion-request", "账号注销事务标识无效。"); return AccountDataRights.ParseDeletionStatus(await Request("/v1/account/deletion-requests/cancel", HttpMethod.Post, new JsonObject { ["schemaVersion"] = 1, ["requestId"] = requestId }).ConfigureAwait(false)); }
        private async Task<JsonNode?> Request(string path, HttpMethod method, JsonObject? body = null)
        {
            // The contract exception is rethrown unchanged. Timeouts and every other exception,
            // including token-provider failures, become coded provider errors.
            try
            {
                var token = await accessToken().ConfigureAwait(false);
                // Tokens must be 24 to 8,192 printable non-space ASCII characters.
                if (token == null || token.Length is < 24 or > 8192 || !Printable().IsMatch(token)) throw AccountDataRights.Fail("invalid-account-provider-token", "账号访问凭据无效。");
                var headers = new Dictionary<string, string> { ["Accept"] = "application/json", ["Authorization"] = "Bearer " + token };
                var response = await AccountFetch.SendJson(http, method, baseUrl + path, headers, body, timeoutMs).ConfigureAwait(false);
                // The 4 MiB cap is measured on the UTF-8 byte count of the decoded text.
                var text = response.Text(); if (Encoding.UTF8.GetByteCount(text) > 4_194_304) throw AccountDataRights.Fail("account-provider-response-too-large", "账号服务响应超过安全上限。");
                // JSON is parsed before the status check so an error body can inform
                // MappedFailure. A non-JSON error body is therefore reported as invalid JSON, not
                // as an HTTP failure.
                if (!JsJson.TryParse(Encoding.UTF8.GetBytes(text), out var value)) throw AccountDataRights.Fail("invalid-account-data-rights-response", "账号服务响应不是有效 JSON。");
                if (!response.Ok) throw AccountDataRights.MappedFailure(response.Status, value);
                return value;
            }
            catch (AccountDeviceContractException) { throw; }
            catch (AccountFetch.TimeoutException) { throw AccountDataRights.Fail("account-provider-timeout", "账号服务请求超时。"); }
            catch (Exception) { throw AccountDataRights.Fail("account-provider-network-failed", "无法连接账号服务。"); }
        }
    }
}
