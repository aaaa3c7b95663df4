/*
 * Talks to an account service over HTTP to enroll a host computer under an account, deactivate it,
 * cancel a pending activation, and let the host log itself out. A shared transport sends each JSON
 * request with a bearer credential fetched fresh for that call. It treats redirect statuses as
 * network failures, caps each response at 16384 bytes and 12 seconds, and calls an isCurrent
 * callback at several points so that stale work ends with a cancellation failure. The
 * controller-side client validates requests with the contract helpers, rejects challenges from
 * another account, and checks returned challenges, receipts and cancellations against expectations
 * built from the request. The self client does the same with the host's own stored identity and
 * adds a logout loop: challenge, local signature, verification, deactivation, with up to three
 * attempts.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Prirovia.Desktop.Account;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.Enrollment;

/// <summary>
/// Shared by both clients. It holds no per-request state, so one instance can serve several
/// requests, each with its own linked timeout source and freshly fetched credential.
/// </summary>
internal sealed class HostAccountEnrollmentTransport
{
    private readonly string baseUrl;
    private readonly Func<Task<string>> credentialProvider;
    /// <summary>
    /// Failure code raised when the provider returns an empty, over-long or multi-line credential.
    /// Each client passes its own code so callers can tell an account-token problem from a
    /// device-token problem.
    /// </summary>
    private readonly string unavailableCode;
    /// <summary>
    /// Returning false means the account state has changed. AssertCurrent then turns every later
    /// checkpoint of an in-flight request into a cancellation failure.
    /// </summary>
    private readonly Func<bool> isCurrent;
    private readonly HttpClient http;
    /// <summary>
    /// Linked into every request's timeout source alongside the caller token. The default token
    /// never cancels, so without it only the caller and the 12-second limit apply.
    /// </summary>
    private readonly CancellationToken requestBound;

    public HostAccountEnrollmentTransport(string baseUrl,
        Func<Task<string>> credential,
        string credentialUnavailableCode,
        Func<bool> isCurrent,
        HttpClient http,
        CancellationToken requestBound = default)
    {
        this.baseUrl = baseUrl;
        credentialProvider = credential;
        unavailableCode = credentialUnavailableCode;
        this.isCurrent = isCurrent;
        this.http = http;
        this.requestBound = requestBound;
    }

    /// <summary>
    /// Checks only the caller token, not the linked timeout token. A timeout therefore surfaces as
    /// a network failure, not as a cancellation.
    /// </summary>
    public void AssertCurrent(CancellationToken caller)
    {
        if (!isCurrent() || caller.IsCancellationRequested)
        {
            throw HostAccountEnrollmentContract.Fail("host-account-enrollment-cancelled", "账号状态已变化，已停止本次电脑登记。");
        }
    }

    public async Task<JsonNode> Request(HttpMethod method, string path, JsonNode body, CancellationToken caller = default)
    {
        // The linked token cancels on whichever comes first: the caller token, requestBound, or
        // 12000 ms from this point. That limit covers both sending and reading the body.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(caller, requestBound);
        timeout.CancelAfter(12000);
        var signal = timeout.Token;
        AssertCurrent(caller);
        var credential = await credentialProvider().ConfigureAwait(true);
        // Checked again because fetching the credential is awaited, and the account may have
        // changed while it ran.
        AssertCurrent(caller);
        // The credential goes into a header through TryAddWithoutValidation, so this test is the
        // only check on it. It must be non-empty, at most 32768 characters, and free of CR and LF,
        // which would otherwise split the header.
        if (string.IsNullOrEmpty(credential) || credential.Length > 32768
            || credential.Contains('\r') || credential.Contains('\n'))
        {
            throw HostAccountEnrollmentContract.Fail(unavailableCode, "Prirovia 账号或设备授权状态不可用。");
        }
        HttpResponseMessage response;
        try
        {
            using var request = new HttpRequestMessage(method, baseUrl + path);
            request.Headers.TryAddWithoutValidation("Accept", "application/json");
            request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + credential);
            FetchSemantics.NoStore(request);
            // Only POST carries a body. Status sends GET with a null body, and that null is never
            // serialized.
            if (method == HttpMethod.Post)
            {
                request.Content = new ByteArrayContent(JsJson.StringifyUtf8(body));
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            }
            // ResponseHeadersRead returns once the headers arrive. The body is then read through
            // ReadBounded under the size cap instead of being buffered whole by HttpClient.
            response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, signal).ConfigureAwait(true);
            // A 301, 302, 303, 307 or 308 response is disposed here because it will not be
            // returned. The exception thrown next is caught below and reported as a network
            // failure.
            if (response.StatusCode is HttpStatusCode.MovedPermanently or HttpStatusCode.Redirect or HttpStatusCode.SeeOther or HttpStatusCode.TemporaryRedirect or HttpStatusCode.PermanentRedirect)
            {
                response.Dispose();
                throw new HttpRequestException("redirect mode is set to error");
            }
        }
        catch (Exception)
        {
            // Any send failure, including timeout cancellation and the redirect case, lands here.
            // Checking currency first means a request made stale by an account change reports
            // cancellation rather than a network error.
            AssertCurrent(caller);
            throw HostAccountEnrollmentContract.Fail("host-account-enrollment-network-failed", "暂时无法连接账号服务。");
        }
        string text;
        using (response)
        {
            try
            {
                text = await ReadBounded(response, signal, caller).ConfigureAwait(true);
            }
            catch (AccountDeviceContractException)
            {
                throw;
            }
            catch (Exception)
            {
                AssertCurrent(caller);
                throw HostAccountEnrollmentContract.Fail("host-account-enrollment-network-failed", "账号服务响应中断。");
            }
        }
        AssertCurrent(caller);
        // The body is read before the status is tested so that FailureCode can derive an error
        // code from the text of a rejection. Any status other than exactly 200 is a rejection,
        // including other 2xx codes.
        var status = (int)response.StatusCode;
        if (status != 200)
        {
            throw new HostAccountEnrollmentRequestException(
                HostAccountEnrollmentContract.FailureCode(status, text),
                "账号服务拒绝了本次电脑登记请求。",
                status);
        }
        // The decoded text is re-encoded to UTF-8 for the parser. A body that is not parseable
        // JSON fails as response-invalid.
        if (!JsJson.TryParse(Encoding.UTF8.GetBytes(text), out var parsed))
        {
            throw HostAccountEnrollmentContract.Fail("host-account-enrollment-response-invalid", "账号服务响应无效。");
        }
        return parsed!;
    }

    /// <summary>
    /// Reads in 4096-byte chunks into memory. The size check runs before each write. For example,
    /// with 16000 bytes held, a 4096-byte read totals 20096, which exceeds 16384, so it throws; a
    /// body of exactly 16384 bytes is accepted.
    /// </summary>
    private async Task<string> ReadBounded(HttpResponseMessage response, CancellationToken signal, CancellationToken caller)
    {
        await using var stream = await response.Content.ReadAsStreamAsync(signal).ConfigureAwait(true);
        using var joined = new MemoryStream();
        var buffer = new byte[4096];
        while (true)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(), signal).ConfigureAwait(true);
            // Checked after every chunk, so an account change during a slow download stops it at
            // the next chunk.
            AssertCurrent(caller);
            // Catches a cancellation that arrives just after a read completes normally. A
            // cancellation that interrupts ReadAsync itself throws instead and is mapped by the
            // caller.
            if (signal.IsCancellationRequested)
            {
                throw HostAccountEnrollmentContract.Fail("host-account-enrollment-network-failed", "账号服务响应超时。");
            }
            if (read == 0) break;
            if (joined.Length + read > 16384L)
            {
                throw HostAccountEnrollmentContract.Fail("host-account-enrollment-response-too-large", "账号服务响应超过安全上限。");
            }
            joined.Write(buffer, 0, read);
        }
        try
        {
            // The decoder is created with throwOnInvalidBytes set, so malformed UTF-8 raises
            // DecoderFallbackException instead of being replaced. GetBuffer avoids a copy, and
            // Length limits decoding to the bytes actually written.
            var text = new UTF8Encoding(false, true).GetString(joined.GetBuffer(), 0, (int)joined.Length);
            // Strips a single leading U+FEFF mark. An empty body stays an empty string and later
            // fails JSON parsing.
            return text.Length > 0 && text[0] == '\uFEFF' ? text[1..] : text;
        }
        catch (DecoderFallbackException)
        {
            throw HostAccountEnrollmentContract.Fail("host-account-enrollment-response-invalid", "账号服务响应编码无效。");
        }
    }
}

/// <summary>
/// Client for enrollment actions made with the account's access token. The constructor normalizes
/// the base URL with AccountBase and rejects an account id that AccountIdPattern does not match. It
/// passes account-auth-required as the credential failure code and sets no requestBound.
/// </summary>
public sealed class HostAccountEnrollmentHttpClient
{
    private readonly string accountId;
    private readonly HostAccountEnrollmentTransport transport;

    public HostAccountEnrollmentHttpClient(string accountBaseUrl, string accountId, Func<Task<string>> accessToken, Func<bool> isCurrent, HttpClient http)
    {
        var baseUrl = HostAccountEnrollmentContract.AccountBase(accountBaseUrl);
        if (!HostAccountEnrollmentContract.AccountIdPattern().IsMatch(accountId))
        {
            throw HostAccountEnrollmentContract.Fail("host-account-enrollment-account-mismatch", "Host 账号登记的账号无效。");
        }
        this.accountId = accountId;
        transport = new HostAccountEnrollmentTransport(baseUrl, accessToken, "account-auth-required", isCurrent, http);
    }

    /// <summary>
    /// The expected host device, controller device and operation are taken from the validated
    /// request, not from the raw input. The returned challenge must match what was asked for.
    /// </summary>
    public async Task<JsonObject> RequestChallenge(JsonNode requestValue, CancellationToken signal = default)
    {
        var request = HostAccountEnrollmentContract.ValidateChallengeRequest(requestValue);
        var response = await transport.Request(HttpMethod.Post, "/v1/account/host-enrollments/challenge", request, signal).ConfigureAwait(true);
        if (!HostAccountEnrollmentContract.Record(response, "schemaVersion", "challenge"))
        {
            throw HostAccountEnrollmentContract.Fail("host-account-enrollment-response-invalid", "账号服务没有返回有效登记挑战。");
        }
        try
        {
            return HostAccountEnrollmentContract.ValidateChallenge(
                response!["challenge"],
                new HostAccountEnrollmentChallengeExpectation(
                    accountId,
                    JsJson.Str(request["hostDeviceId"]),
                    JsJson.Str(request["controllerDeviceId"]),
                    JsJson.Str(request["operation"])));
        }
        catch (AccountDeviceContractException exception) when (exception.Code == "host-account-enrollment-challenge-mismatch")
        {
            throw;
        }
        catch (Exception)
        {
            throw HostAccountEnrollmentContract.Fail("host-account-enrollment-response-invalid", "账号服务没有返回有效登记挑战。");
        }
    }

    public async Task<JsonObject> Activate(JsonNode requestValue, CancellationToken signal = default)
    {
        var request = HostAccountEnrollmentContract.ValidateActivationRequest(requestValue);
        var challenge = (JsonObject)request["challenge"]!;
        // Rejected before any network call, so a challenge issued to another account is never
        // submitted under this account's token.
        if (JsJson.Str(challenge["accountId"]) != accountId)
        {
            throw HostAccountEnrollmentContract.Fail("host-account-enrollment-challenge-mismatch", "登记挑战不属于当前账号。");
        }
        var response = await transport.Request(HttpMethod.Post, "/v1/account/host-enrollments/activate", request, signal).ConfigureAwait(true);
        // The receipt must name this account, the challenge's host and controller, the fingerprint
        // from the request's hostIdentity, state active, and the challenge's host state epoch.
        return Receipt(response, new HostAccountEnrollmentReceiptExpectation(
            accountId,
            JsJson.Str(challenge["hostDeviceId"]),
            JsJson.Str(request["hostIdentity"]!["publicKeyFingerprintSha256"]),
            JsJson.Str(challenge["controllerDeviceId"]),
            "active",
            JsJson.Num(challenge["hostStateEpoch"])));
    }

    /// <summary>
    /// The deactivation request carries no host identity, so the caller supplies the expected
    /// fingerprint. The receipt must show state inactive, and no controller device id is expected.
    /// </summary>
    public async Task<JsonObject> Deactivate(JsonNode requestValue, string hostPublicKeyFingerprintSha256, CancellationToken signal = default)
    {
        var request = HostAccountEnrollmentContract.ValidateDeactivationRequest(requestValue);
        var challenge = (JsonObject)request["challenge"]!;
        if (JsJson.Str(challenge["accountId"]) != accountId)
        {
            throw HostAccountEnrollmentContract.Fail("host-account-enrollment-challenge-mismatch", "退出挑战不属于当前账号。");
        }
        var response = await transport.Request(HttpMethod.Post, "/v1/account/host-enrollments/deactivate", request, signal).ConfigureAwait(true);
        return Receipt(response, new HostAccountEnrollmentReceiptExpectation(
            accountId,
            JsJson.Str(challenge["hostDeviceId"]),
            hostPublicKeyFingerprintSha256,
            null,
            "inactive",
            JsJson.Num(challenge["hostStateEpoch"])));
    }

    public async Task<JsonObject> CancelActivation(JsonNode requestValue, CancellationToken signal = default)
    {
        var request = HostAccountEnrollmentContract.ValidateCancellationRequest(requestValue);
        var challenge = (JsonObject)request["challenge"]!;
        if (JsJson.Str(challenge["accountId"]) != accountId)
        {
            throw HostAccountEnrollmentContract.Fail("host-account-enrollment-challenge-mismatch", "取消的登记挑战不属于当前账号。");
        }
        var response = await transport.Request(HttpMethod.Post, "/v1/account/host-enrollments/cancel", request, signal).ConfigureAwait(true);
        if (!HostAccountEnrollmentContract.Record(response, "schemaVersion", "cancellation"))
        {
            throw HostAccountEnrollmentContract.Fail("host-account-enrollment-response-invalid", "账号服务没有返回有效登记取消结果。");
        }
        // The cancellation must refer to the same account, host, controller and challengeId as the
        // challenge that was sent.
        return HostAccountEnrollmentContract.ValidateCancellation(
            response!["cancellation"],
            accountId,
            JsJson.Str(challenge["hostDeviceId"]),
            JsJson.Str(challenge["controllerDeviceId"]),
            JsJson.Str(challenge["challengeId"]));
    }

    /// <summary>
    /// Shared by Activate and Deactivate. Record must accept the response with schemaVersion and
    /// receipt before ValidateReceipt compares it with the expectation.
    /// </summary>
    private static JsonObject Receipt(JsonNode response, HostAccountEnrollmentReceiptExpectation expected)
    {
        if (!HostAccountEnrollmentContract.Record(response, "schemaVersion", "receipt"))
        {
            throw HostAccountEnrollmentContract.Fail("host-account-enrollment-response-invalid", "账号服务没有返回有效登记回执。");
        }
        return HostAccountEnrollmentContract.ValidateReceipt(response["receipt"], expected);
    }
}

/// <summary>
/// Logout produces four Outcome values. deactivated and already-inactive carry Deactivation,
/// superseded carries Status, and retirement-incomplete carries neither.
/// </summary>
public sealed record HostAccountEnrollmentSelfLogoutOutcome(
    string Outcome,
    JsonObject? Deactivation,
    JsonObject? Status);

public sealed class HostAccountEnrollmentSelfHttpClient
{
    /// <summary>
    /// When Deactivate fails with one of these codes, Logout checks the enrollment status and may
    /// fetch a fresh challenge and try again. Every other contract code ends the logout
    /// immediately.
    /// </summary>
    private static readonly string[] RetryableLogoutChallengeCodes =
    [
        "host-account-enrollment-challenge-unavailable",
        "host-account-enrollment-challenge-expired",
        "host-account-enrollment-challenge-stale"
    ];

    private readonly string accountId;
    private readonly JsonObject hostIdentity;
    private readonly HostAccountEnrollmentTransport transport;

    public HostAccountEnrollmentSelfHttpClient(
        string accountBaseUrl,
        string accountId,
        JsonObject hostIdentity,
        Func<Task<string>> deviceAccessToken,
        Func<bool> isCurrent,
        HttpClient http,
        CancellationToken requestBound = default)
    {
        var baseUrl = HostAccountEnrollmentContract.AccountBase(accountBaseUrl);
        if (!HostAccountEnrollmentContract.AccountIdPattern().IsMatch(accountId))
        {
            throw HostAccountEnrollmentContract.Fail("host-account-enrollment-account-mismatch", "Host 自身退出的账号无效。");
        }
        this.accountId = accountId;
        // The identity is deep-cloned before validation, so later changes to the caller's object
        // cannot alter the device id, fingerprint or public key used here.
        this.hostIdentity = HostAccountEnrollmentContract.ValidateHostIdentity(hostIdentity.DeepClone());
        transport = new HostAccountEnrollmentTransport(
            baseUrl,
            deviceAccessToken,
            "host-account-enrollment-device-access-unavailable",
            isCurrent,
            http,
            requestBound);
    }

    private string HostDeviceId => JsJson.Str(hostIdentity["deviceId"])!;
    private string HostFingerprint => JsJson.Str(hostIdentity["publicKeyFingerprintSha256"])!;

    /// <summary>
    /// A GET with no body. Besides contract validation against the account and device id, the
    /// service's recorded fingerprint must equal the local one, or identity-mismatch is raised.
    /// </summary>
    public async Task<JsonObject> Status(CancellationToken signal = default)
    {
        var response = await transport.Request(HttpMethod.Get, "/v1/account/host-enrollments/self", null, signal).ConfigureAwait(true);
        if (!HostAccountEnrollmentContract.Record(response, "schemaVersion", "status"))
        {
            throw HostAccountEnrollmentContract.Fail("host-account-enrollment-response-invalid", "账号服务没有返回有效电脑登记状态。");
        }
        var status = HostAccountEnrollmentContract.ValidateStatus(response!["status"], accountId, HostDeviceId);
        if (JsJson.Str(status["hostPublicKeyFingerprintSha256"]) != HostFingerprint)
        {
            throw HostAccountEnrollmentContract.Fail("host-account-enrollment-identity-mismatch", "账号中的这台电脑身份与本机不一致。");
        }
        return status;
    }

    public async Task<JsonObject> RequestDeactivationChallenge(CancellationToken signal = default)
    {
        // The body is fixed: schema version 1 and operation deactivate. The service identifies the
        // host from the device access token.
        var response = await transport.Request(HttpMethod.Post, "/v1/account/host-enrollments/self/challenge", new JsonObject
        {
            ["schemaVersion"] = 1,
            ["operation"] = "deactivate"
        }, signal).ConfigureAwait(true);
        if (!HostAccountEnrollmentContract.Record(response, "schemaVersion", "challenge"))
        {
            throw HostAccountEnrollmentContract.Fail("host-account-enrollment-response-invalid", "账号服务没有返回有效自身退出挑战。");
        }
        try
        {
            return HostAccountEnrollmentContract.ValidateSelfChallenge(
                response!["challenge"],
                accountId,
                HostDeviceId,
                HostFingerprint);
        }
        catch (AccountDeviceContractException exception) when (exception.Code == "host-account-enrollment-challenge-mismatch")
        {
            throw;
        }
        catch (Exception)
        {
            throw HostAccountEnrollmentContract.Fail("host-account-enrollment-response-invalid", "账号服务没有返回有效自身退出挑战。");
        }
    }

    public async Task<JsonObject> Deactivate(JsonNode requestValue, CancellationToken signal = default)
    {
        var request = HostAccountEnrollmentContract.ValidateSelfDeactivationRequest(requestValue);
        var challenge = (JsonObject)request["challenge"]!;
        // All three fields must match this host before sending. A challenge for another account,
        // device or key is rejected locally as challenge-mismatch.
        if (JsJson.Str(challenge["accountId"]) != accountId ||
            JsJson.Str(challenge["hostDeviceId"]) != HostDeviceId ||
            JsJson.Str(challenge["hostPublicKeyFingerprintSha256"]) != HostFingerprint)
        {
            throw HostAccountEnrollmentContract.Fail("host-account-enrollment-challenge-mismatch", "自身退出挑战不属于这台电脑。");
        }
        var response = await transport.Request(HttpMethod.Post, "/v1/account/host-enrollments/self/deactivate", request, signal).ConfigureAwait(true);
        if (!HostAccountEnrollmentContract.Record(response, "schemaVersion", "deactivation"))
        {
            throw HostAccountEnrollmentContract.Fail("host-account-enrollment-response-invalid", "账号服务没有返回有效自身退出结果。");
        }
        // The result is validated against the host state epoch of the submitted challenge, tying
        // it to the enrollment state that challenge described.
        return HostAccountEnrollmentContract.ValidateSelfDeactivation(
            response!["deactivation"],
            accountId,
            HostDeviceId,
            HostFingerprint,
            JsJson.Num(challenge["hostStateEpoch"]));
    }

    public async Task<HostAccountEnrollmentSelfLogoutOutcome> Logout(
        Func<string, Task<string>> signSelfProof,
        CancellationToken signal = default)
    {
        Exception? lastError = null;
        // Each attempt fetches a new challenge and signs it. A retryable failure on attempt three
        // exits the loop and is rethrown.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            var challenge = await RequestDeactivationChallenge(signal).ConfigureAwait(true);
            var serialized = HostAccountEnrollmentContract.SerializeSelfProof(challenge, hostIdentity);
            string signature;
            try
            {
                signature = await signSelfProof(serialized).ConfigureAwait(true);
            }
            catch (Exception)
            {
                transport.AssertCurrent(signal);
                throw HostAccountEnrollmentContract.Fail(
                    "host-account-enrollment-host-proof-unavailable",
                    "本机被控端暂时无法完成退出证明。");
            }
            transport.AssertCurrent(signal);
            // The signature is checked locally against the identity's SPKI public key, so a proof
            // from the wrong key is never sent to the service.
            if (!HostAccountEnrollmentContract.VerifySignature(
                    JsJson.Str(hostIdentity["publicKeySpkiBase64"])!,
                    serialized,
                    signature))
            {
                throw HostAccountEnrollmentContract.Fail(
                    "host-account-enrollment-host-signature-invalid",
                    "本机被控端退出签名与公开身份不一致。");
            }
            try
            {
                var deactivation = await Deactivate(new JsonObject
                {
                    ["schemaVersion"] = 1,
                    ["challenge"] = challenge.DeepClone(),
                    ["hostSignatureBase64"] = signature
                }, signal).ConfigureAwait(true);
                // changed equal to true maps to deactivated. False or a missing value maps to
                // already-inactive, meaning the host was not active.
                return new HostAccountEnrollmentSelfLogoutOutcome(
                    JsJson.Bool(deactivation["changed"]) == true ? "deactivated" : "already-inactive",
                    deactivation,
                    null);
            }
            catch (Exception exception) when (exception is AccountDeviceContractException contract)
            {
                if (contract.Code == "host-account-enrollment-retirement-incomplete")
                {
                    return new HostAccountEnrollmentSelfLogoutOutcome(
                        "retirement-incomplete",
                        null,
                        null);
                }
                if (contract.Code is null || !Array.Exists(RetryableLogoutChallengeCodes, item => item == contract.Code))
                {
                    throw;
                }
                lastError = exception;
            }
            // After a retryable failure, an active enrollment with a different epoch counts as
            // superseded. For example, a challenge at epoch 4 and a status of active at epoch 5
            // returns superseded. An inactive status, or an active one at epoch 4, moves on to the
            // next attempt.
            var status = await Status(signal).ConfigureAwait(true);
            if (JsJson.Str(status["state"]) == "active" &&
                JsJson.Num(status["epoch"]) != JsJson.Num(challenge["hostStateEpoch"]))
            {
                return new HostAccountEnrollmentSelfLogoutOutcome("superseded", null, status);
            }
        }
        // The loop reaches this line only after each attempt stored a retryable error, so
        // lastError is set. The third one is rethrown.
        throw lastError!;
    }
}
