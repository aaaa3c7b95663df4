/*
 * Calls the public signalling service over HTTP as one fixed account and device: creating and
 * abandoning sessions, submitting and long-polling signals, requesting TURN credentials, polling
 * and deciding host authorizations, and refreshing the host's release version. Every call goes
 * through AuthorizedFetch, which fetches a bearer token, applies a timeout, refuses redirects and
 * turns send failures into one ContractException code. Each method then requires an exact status
 * and checks the JSON body for an exact key set with schemaVersion 1. It rejects any payload not
 * bound to this client's account and device. Long polls widen the timeout by the requested wait.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Prirovia.Desktop.Host.Authorization;
using Prirovia.Desktop.Kernel;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Signal;

public sealed class PublicSignalServiceClient : IPublicSignalClient, IAccountHostAuthorizationClient
{
    /// <summary>
    /// Timeouts are in milliseconds. The constructor accepts 1 to MaxRequestTimeoutMs.
    /// </summary>
    public const int DefaultRequestTimeoutMs = 10000;
    public const int MaxRequestTimeoutMs = 60000;

    private readonly string baseUrl;
    private readonly string accountId;
    private readonly string deviceId;
    private readonly Func<Task<string>> getAccessToken;
    private readonly HttpClient http;
    private readonly int requestTimeoutMs;

    public PublicSignalServiceClient(
        string baseUrl,
        string accountId,
        string deviceId,
        Func<Task<string>> getAccessToken,
        HttpClient http,
        int requestTimeoutMs = DefaultRequestTimeoutMs)
    {
        // The identifiers are checked before anything is stored, because every binding check below
        // compares against them.
        if (!PublicSignalTransport.AccountId().IsMatch(accountId) || !PublicSignalTransport.DeviceId().IsMatch(deviceId))
            throw new ContractException("invalid-public-signal-client-subject", "公网信令客户端账号或设备标识无效。");
        this.baseUrl = PublicDeviceAccess.NormalizeBaseUrl(baseUrl);
        this.accountId = accountId;
        this.deviceId = deviceId;
        this.getAccessToken = getAccessToken;
        this.http = http;
        if (requestTimeoutMs < 1 || requestTimeoutMs > MaxRequestTimeoutMs)
            throw new ContractException("invalid-public-signal-request-timeout", "公网信令请求超时配置无效。");
        this.requestTimeoutMs = requestTimeoutMs;
    }

    public async Task<JsonArray> PollPendingAccountHostAuthorizations()
        => (await WaitPendingAccountHostAuthorizations(0, CancellationToken.None)).Requests;

    /// <summary>
    /// waitMs must be 0 to 25000. A value of 0 omits the query string and asks for an immediate
    /// answer.
    /// </summary>
    public async Task<AccountHostAuthorizationWaitResult> WaitPendingAccountHostAuthorizations(int waitMs, CancellationToken signal)
    {
        if (waitMs < 0 || waitMs > 25000)
            throw new ContractException("invalid-authorization-wait", "授权等待参数无效。");
        // The timeout is waitMs plus requestTimeoutMs, so with the defaults a 25000 ms wait allows
        // 35000 ms before the linked token cancels.
        string query = waitMs > 0 ? $"?waitMs={waitMs}" : "";
        using HttpResponseMessage response = await AuthorizedFetch(
            HttpMethod.Get,
            "/v1/account/host-authorizations/pending" + query,
            null,
            "application/json",
            signal,
            waitMs + requestTimeoutMs).ConfigureAwait(false);
        if (response.StatusCode != HttpStatusCode.OK)
            await ThrowAuthorizationStatus(response, signal).ConfigureAwait(false);
        // More than 32 requests, any extra key, or a non-array requests field rejects the whole
        // response.
        if (await ReadJson(response, "Host 待处理账号授权响应结构无效。", signal).ConfigureAwait(false) is not JsonObject body
            || !JsJson.HasExactKeys(body, new[] { "schemaVersion", "requests" })
            || JsJson.Num(body["schemaVersion"]) != 1
            || body["requests"] is not JsonArray requests
            || requests.Count > 32)
            throw new ContractException("invalid-public-signal-response", "Host 待处理账号授权响应结构无效。");
        // One timestamp validates every request. Each request must belong to this account and
        // device, or the whole batch fails.
        double now = ServerClock.NowMs();
        // The flag is true only when the wait header carries the single value events-v1.
        return new AccountHostAuthorizationWaitResult(
            new JsonArray(requests
                .Select(request => AccountHostAuthorization.ValidateRequest(request, now, accountId, deviceId))
                .ToArray()),
            response.Headers.TryGetValues("X-Prirovia-Authorization-Wait", out IEnumerable<string>? waitModes)
                && waitModes.SingleOrDefault() == "events-v1");
    }

    public async Task<JsonObject> DecideAccountHostAuthorization(string requestId, JsonObject resolutionValue)
    {
        // The resolution is validated and bound to requestId before sending. The server's returned
        // resolution goes through the same two checks.
        JsonObject resolution = AccountHostAuthorization.ValidateResolution(resolutionValue, null);
        if (JsJson.Str(resolution["requestId"]) != requestId)
            throw AuthorizationBindingMismatch();
        using HttpResponseMessage response = await AuthorizedFetch(
            HttpMethod.Post,
            "/v1/account/host-authorizations/decision",
            new JsonObject
            {
                ["schemaVersion"] = 1,
                ["requestId"] = requestId,
                ["resolution"] = resolution
            },
            "application/json",
            CancellationToken.None).ConfigureAwait(false);
        if (response.StatusCode != HttpStatusCode.OK)
            await ThrowAuthorizationStatus(response, CancellationToken.None).ConfigureAwait(false);
        if (await ReadJson(response, "Host 授权决定响应结构无效。", CancellationToken.None).ConfigureAwait(false) is not JsonObject body
            || !JsJson.HasExactKeys(body, new[] { "schemaVersion", "resolution" })
            || JsJson.Num(body["schemaVersion"]) != 1)
            throw new ContractException("invalid-public-signal-response", "Host 授权决定响应结构无效。");
        JsonObject decided = AccountHostAuthorization.ValidateResolution(body["resolution"], null);
        if (JsJson.Str(decided["requestId"]) != requestId)
            throw AuthorizationBindingMismatch();
        return decided;
    }

    private static ContractException AuthorizationBindingMismatch()
        => new("public-signal-client-account-authorization-binding-mismatch", "Host 授权决定没有绑定请求编号。");

    /// <summary>
    /// Always throws. A well-formed error body with code account-host-not-bound becomes that
    /// specific code. An unreadable body is swallowed, and so is a body of any other shape, and the
    /// numeric HTTP status code is thrown instead. Cancellation from the body read is not caught
    /// and passes through.
    /// </summary>
    private static async Task ThrowAuthorizationStatus(HttpResponseMessage response, CancellationToken cancellation)
    {
        try
        {
            if (await ReadJson(response, "Host 账号授权响应无效。", cancellation).ConfigureAwait(false) is JsonObject body
                && JsJson.HasExactKeys(body, new[] { "schemaVersion", "error" })
                && JsJson.Num(body["schemaVersion"]) == 1
                && body["error"] is JsonObject error
                && JsJson.HasExactKeys(error, new[] { "code" })
                && JsJson.Str(error["code"]) == "account-host-not-bound")
                throw new ContractException("account-host-not-bound", "这台电脑已不再绑定当前账号。");
        }
        catch (ContractException exception) when (exception.Code == "invalid-public-signal-response")
        {
        }
        throw Status(response);
    }

    public async Task CreateSession(JsonObject route, CancellationToken cancellation = default)
    {
        // Only routes where this client is the controller in its own account may be created.
        // Success is 204 with no body, so no Accept header is sent.
        if (JsJson.Str(route["accountId"]) != accountId || JsJson.Str(route["controllerDeviceId"]) != deviceId)
            throw new ContractException("public-signal-client-session-binding-mismatch", "客户端只能创建以自身为 Controller 的同账号会话。");
        using HttpResponseMessage response = await AuthorizedFetch(HttpMethod.Post, "/v1/sessions", route, null, cancellation).ConfigureAwait(false);
        if (response.StatusCode != HttpStatusCode.NoContent)
            throw Status(response);
    }

    public async Task AbandonSession(string sessionId, CancellationToken cancellation = default)
    {
        // The id is appended to the URL path, so it must match the session pattern first.
        if (!PublicSignalTransport.SessionId().IsMatch(sessionId))
            throw new ContractException("invalid-public-signaling-session", "公网信令会话标识无效。");
        using HttpResponseMessage response = await AuthorizedFetch(HttpMethod.Delete, "/v1/sessions/" + sessionId, null, "application/json", cancellation).ConfigureAwait(false);
        if (response.StatusCode != HttpStatusCode.NoContent)
            throw Status(response);
    }

    public async Task Submit(JsonNode envelopeValue, CancellationToken cancellation = default)
    {
        // The envelope is validated before sending and must come from this device. Only 202
        // Accepted counts as success.
        JsonObject envelope = PublicSignalTransport.ValidateEnvelope(envelopeValue);
        JsonNode payload = envelope["payload"]!;
        if (JsJson.Str(payload["accountId"]) != accountId || JsJson.Str(payload["fromDeviceId"]) != deviceId)
            throw new ContractException("public-signal-client-envelope-binding-mismatch", "客户端不能提交其他账号或设备的信令。");
        using HttpResponseMessage response = await AuthorizedFetch(HttpMethod.Post, "/v1/signals", envelope, null, cancellation).ConfigureAwait(false);
        if (response.StatusCode != HttpStatusCode.Accepted)
            throw Status(response);
    }

    /// <summary>
    /// waitMs defaults to the 25000 maximum, so with the default timeout a default poll may hold
    /// the connection for 35000 ms.
    /// </summary>
    public async Task<List<JsonObject>> Poll(int waitMs = 25000, CancellationToken cancellation = default)
    {
        if (waitMs < 0 || waitMs > 25000)
            throw new ContractException("invalid-public-signal-wait", "公网信令等待时间无效。");
        using HttpResponseMessage response = await AuthorizedFetch(
            HttpMethod.Get,
            $"/v1/signals?waitMs={waitMs}",
            null,
            "application/json",
            cancellation,
            waitMs + requestTimeoutMs).ConfigureAwait(false);
        if (response.StatusCode != HttpStatusCode.OK)
            throw Status(response);
        if (await ReadJson(response, "公网信令服务响应不是有效 JSON。", cancellation).ConfigureAwait(false) is not JsonObject body
            || !JsJson.HasExactKeys(body, new[] { "schemaVersion", "envelopes" })
            || JsJson.Num(body["schemaVersion"]) != 1
            || body["envelopes"] is not JsonArray envelopes
            || envelopes.Count > 256)
            throw new ContractException("invalid-public-signal-response", "公网信令取件响应结构无效。");
        // At most 256 envelopes are accepted, and each must be addressed to this device. One
        // mismatch throws and discards the whole batch, including the valid envelopes.
        return envelopes.Select(item =>
        {
            JsonObject envelope = PublicSignalTransport.ValidateEnvelope(item);
            JsonNode payload = envelope["payload"]!;
            if (JsJson.Str(payload["accountId"]) != accountId || JsJson.Str(payload["toDeviceId"]) != deviceId)
                throw new ContractException("public-signal-client-envelope-binding-mismatch", "取件响应包含其他账号或设备的信令。");
            return envelope;
        }).ToList();
    }

    /// <summary>
    /// The feature header is sent with this request only.
    /// </summary>
    public async Task<JsonObject> RequestTurnCredential(string sessionId, CancellationToken cancellation = default)
    {
        if (!PublicSignalTransport.SessionId().IsMatch(sessionId))
            throw new ContractException("invalid-turn-credential-request", "TURN 凭据会话标识无效。");
        using HttpResponseMessage response = await AuthorizedFetch(
            HttpMethod.Post,
            "/v1/turn-credentials",
            new JsonObject { ["sessionId"] = sessionId },
            "application/json",
            cancellation,
            null,
            new[] { ("x-prirovia-kernel-features", "nat-probe-urls-v1") }).ConfigureAwait(false);
        if (response.StatusCode != HttpStatusCode.OK)
            throw Status(response);
        if (await ReadJson(response, "TURN 凭据服务响应不是有效 JSON。", cancellation).ConfigureAwait(false) is not JsonObject body
            || !JsJson.HasExactKeys(body, new[] { "schemaVersion", "credential" })
            || JsJson.Num(body["schemaVersion"]) != 1)
            throw new ContractException("invalid-public-signal-response", "TURN 凭据服务响应结构无效。");
        JsonObject credential = PublicSignalTransport.ValidateTurnCredential(body["credential"]);
        // && binds tighter than ||, so the session must match and this device must be either the
        // controller or the host. Example: for a credential with controllerDeviceId A and
        // hostDeviceId B, device B passes and device C fails.
        if (JsJson.Str(credential["sessionId"]) != sessionId
            || JsJson.Str(credential["controllerDeviceId"]) != deviceId && JsJson.Str(credential["hostDeviceId"]) != deviceId)
            throw new ContractException("public-signal-client-turn-binding-mismatch", "TURN 凭据没有绑定当前设备和会话。");
        return credential;
    }

    public async Task RefreshOwnHostReleaseVersion(string appVersion, CancellationToken cancellation = default)
    {
        // The version needs three dot-separated decimal parts with no leading zeros. 1.2.3 and
        // 0.10.0 pass, while 01.2.3 and 1.2 fail, and \z rejects a trailing newline.
        if (!Regex.IsMatch(appVersion, "^(0|[1-9][0-9]*)\\.(0|[1-9][0-9]*)\\.(0|[1-9][0-9]*)\\z"))
            throw new ContractException("invalid-account-host-release-refresh", "Host 发布版本重申请求无效。");
        using HttpResponseMessage response = await AuthorizedFetch(
            HttpMethod.Post,
            "/v1/devices/self-release",
            new JsonObject
            {
                ["schemaVersion"] = 1,
                ["appVersion"] = appVersion
            },
            null,
            cancellation).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.NoContent)
            return;
        // For any status other than 204 the body is read best-effort. Read failures, including
        // cancellation, are ignored, so the numeric status is thrown instead.
        string? stable = null;
        try
        {
            byte[] bytes = await response.Content.ReadAsByteArrayAsync(cancellation).ConfigureAwait(false);
            if (JsJson.TryParseFetchJson(bytes, out JsonNode? parsed)
                && parsed is JsonObject body
                && JsJson.HasExactKeys(body, new[] { "schemaVersion", "error" })
                && JsJson.Num(body["schemaVersion"]) == 1
                && body["error"] is JsonObject error
                && JsJson.HasExactKeys(error, new[] { "code" })
                && JsJson.Str(error["code"]) == "account-host-release-refresh-unavailable")
                stable = "account-host-release-refresh-unavailable";
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or OperationCanceledException)
        {
        }
        if (stable is not null)
            throw new ContractException(stable, "这台电脑当前不能更新自己的发布版本。");
        throw Status(response);
    }

    /// <summary>
    /// A failed body read and a failed JSON parse both become invalid-public-signal-response with
    /// the caller's message. Cancellation is not caught and passes through. Callers pattern-match
    /// the result, so a null node fails their shape checks.
    /// </summary>
    private static async Task<JsonNode?> ReadJson(HttpResponseMessage response, string message, CancellationToken cancellation)
    {
        byte[] bytes;
        try
        {
            bytes = await response.Content.ReadAsByteArrayAsync(cancellation).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException)
        {
            throw new ContractException("invalid-public-signal-response", message);
        }
        if (!JsJson.TryParseFetchJson(bytes, out JsonNode? node))
            throw new ContractException("invalid-public-signal-response", message);
        return node;
    }

    /// <summary>
    /// For example, a 503 response yields code public-signal-http-503.
    /// </summary>
    private static ContractException Status(HttpResponseMessage response)
        => new($"public-signal-http-{(int)response.StatusCode}", "公网信令服务拒绝了请求。");

    private async Task<HttpResponseMessage> AuthorizedFetch(
        HttpMethod method,
        string path,
        JsonNode? jsonBody,
        string? accept,
        CancellationToken cancellation,
        int? timeoutMs = null,
        (string Name, string Value)[]? extraHeaders = null)
    {
        // Cancellation is checked before and after the token fetch, outside the try block. It
        // therefore surfaces as OperationCanceledException rather than
        // public-signal-service-unavailable. Errors from the token fetch also pass through
        // unchanged.
        cancellation.ThrowIfCancellationRequested();
        string token = await getAccessToken().ConfigureAwait(false);
        cancellation.ThrowIfCancellationRequested();
        // Tokens shorter than 32 or longer than 512 characters, or matching the forbidden pattern,
        // are refused before any request is built.
        if (token.Length < 32 || token.Length > 512 || PublicDeviceAccess.TokenForbidden().IsMatch(token))
            throw new ContractException("invalid-public-signal-device-token", "公网信令短时设备令牌无效。");
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // The linked source cancels on either the caller's token or the timeout. Long polls pass a
        // larger timeoutMs, and every other call uses requestTimeoutMs.
        timeout.CancelAfter(timeoutMs ?? requestTimeoutMs);
        try
        {
            using HttpRequestMessage message = new(method, baseUrl + path);
            if (jsonBody is not null)
            {
                message.Content = new ByteArrayContent(JsJson.StringifyUtf8(jsonBody));
                message.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            }
            if (accept is not null)
                message.Headers.Accept.ParseAdd(accept);
            foreach ((string name, string value) in extraHeaders ?? Array.Empty<(string, string)>())
                message.Headers.TryAddWithoutValidation(name, value);
            FetchSemantics.NoStore(message);
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // ResponseHeadersRead returns as soon as headers arrive. The caller owns the response,
            // reads the body itself and disposes it.
            HttpResponseMessage response = await http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
            int status = (int)response.StatusCode;
            // A 3xx with a Location header is disposed and treated as an error, which the catch
            // below maps to service-unavailable. A 3xx without Location is returned, and every
            // caller's exact-status check then rejects it.
            if (status >= 300 && status <= 399 && response.Headers.Location is not null)
            {
                response.Dispose();
                throw new HttpRequestException("redirect mode is set to error");
            }
            return response;
        }
        catch (Exception exception) when (exception is not ContractException)
        {
            // Every other failure maps to this single code, including timeout and caller
            // cancellation during the send.
            throw new ContractException("public-signal-service-unavailable", "公网信令服务暂时不可用。");
        }
    }
}
