/*
 * Decides whether this host's account enrollment is still valid, and runs the host's own logout
 * and status calls against the account service. The verifier runs one round at a time. Each round
 * gets a device-access grant, then asks the account service for this host's self view and turns
 * the result into a verdict string. A "reconfirm" answer on the first round triggers one more
 * round. The service takes a snapshot of the host identity, authenticates, builds a self HTTP
 * client and runs either logout or status through a signer that refuses to sign once the identity
 * key has changed. Every HttpClient here shares the caller's handler without disposing it, and
 * every body is read through the 16 KiB bound in BoundedText.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Account;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Signal;

namespace Prirovia.Desktop.Host.Enrollment;

/// <summary>
/// The authority bases a host-side self operation needs, resolved from the
/// account origin. <see cref="DeviceAccessBaseUrl"/> is a distinct origin
/// from the account API.
/// </summary>
public sealed record HostAccountOrigins(string AccountBaseUrl, string DeviceAccessBaseUrl);

/// <summary>
/// Host-side account enrollment self operations. Two gates:
/// <list type="bullet">
///   <item><description><see cref="CreateVerifier"/>: device-access
///   authentication, then the account's self view of this host's
///   enrollment decides the verdict.</description></item>
///   <item><description><see cref="CreateService"/>: an account-confirmed
///   logout and status.</description></item>
/// </list>
/// A refused self access on the first round re-authenticates once.
/// </summary>
public static class HostAccountEnrollmentSelf
{
    /// <summary>
    /// Limit for BoundedText: 16 * 1024 = 16384 bytes, so a body of 16385 bytes yields null, which
    /// callers treat as unavailable.
    /// </summary>
    private const int MaxSelfResponseBytes = 16 * 1024;

    /// <summary>
    /// Device-access refusals that prove the address or identity stale.
    /// The stable error code is only readable through a refusal-capture
    /// inner handler, because the inner client maps every non-OK response
    /// to a status-only contract code.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> DeviceAccessRefusals =
        new Dictionary<string, string>
        {
            ["404 public-device-access-device-unavailable"] = "inactive",
            ["403 public-device-access-challenge-signature-mismatch"] = "mismatch",
        };

    /// <summary>
    /// Keys take the form "status code". In the verifier this one key yields "reconfirm", which
    /// leads to a second round, and never to a table lookup.
    /// </summary>
    private const string SelfAccessRefusal =
        "401 public-signal-device-auth-invalid";

    /// <summary>Host-self refusals after the device-access grant succeeds.</summary>
    public static readonly IReadOnlyDictionary<string, string> SelfRefusals =
        new Dictionary<string, string>
        {
            ["400 invalid-account-device-presence"] = "inactive",
            ["403 account-device-revoked"] = "inactive",
            ["404 host-account-enrollment-host-unavailable"] = "inactive",
        };

    /// <summary>
    /// Default clock: milliseconds since the Unix epoch, passed to Authenticate when no clock is
    /// injected.
    /// </summary>
    private static double NowMs() =>
        DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// disposeHandler false keeps the shared handler usable after each short-lived client is
    /// disposed. The infinite timeout leaves time limits to the linked cancellation tokens.
    /// </summary>
    private static HttpClient Client(HttpMessageHandler handler) =>
        new(handler, disposeHandler: false)
        {
            Timeout = Timeout.InfiniteTimeSpan,
        };

    /// <summary>
    /// Returns null instead of throwing in four cases: cancellation, a body over the limit, invalid
    /// UTF-8, or any read failure. Callers therefore see one null case for every bad body.
    /// </summary>
    internal static async Task<string?> BoundedText(
        HttpResponseMessage response,
        CancellationToken signal)
    {
        try
        {
            await using var stream = await response.Content.ReadAsStreamAsync(signal);
            using var joined = new MemoryStream();
            var buffer = new byte[4096];
            while (true)
            {
                var read = await stream.ReadAsync(buffer.AsMemory(), signal);
                // Checked after each read, so a cancellation that lands during a completed read
                // still yields null rather than partial text.
                if (signal.IsCancellationRequested) return null;
                if (read == 0) break;
                // Checked before writing, so the buffer never exceeds the limit. Example: 16000
                // buffered plus a 4096-byte read gives 20096, which is over 16384, so the result
                // is null.
                if (joined.Length + read > MaxSelfResponseBytes) return null;
                joined.Write(buffer, 0, read);
            }
            // throwOnInvalidBytes makes malformed UTF-8 throw into the catch below, giving null.
            // GetBuffer can be longer than the data, so only Length bytes are decoded.
            var text = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true)
                .GetString(joined.GetBuffer(), 0, (int)joined.Length);
            // Strips only a single leading byte order mark; any later BOM characters stay in the
            // text.
            return text.Length > 0 && text[0] == '\uFEFF' ? text[1..] : text;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Sits between the device-access client and the shared handler and records the status and
    /// stable code of the last non-OK response. Each new refusal overwrites the one before.
    /// </summary>
    private sealed class RefusalCapture(
        HttpMessageHandler inner,
        CancellationToken signal) : DelegatingHandler(inner)
    {
        public (int Status, string? Code)? Refusal { get; private set; }

        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            // OK responses pass through untouched, so successful device-access exchanges are not
            // altered.
            var response = await base.SendAsync(request, cancellationToken);
            if (response.StatusCode == HttpStatusCode.OK) return response;
            using (response)
            {
                // The body is read under the verifier's bounded signal rather than the per-request
                // token, so reading a refusal also respects the overall verification deadline.
                var code = HostAccountEnrollmentContract.StableErrorCode(
                    await HostAccountEnrollmentSelf.BoundedText(response, signal));
                Refusal = ((int)response.StatusCode, code);
                // The refusal body is consumed here, so an empty response
                // carries only the status on to the inner client.
                return new HttpResponseMessage(response.StatusCode)
                {
                    Content = new ByteArrayContent([]),
                };
            }
        }
    }

    /// <summary>
    /// Thrown only to send a redirect status into the surrounding catch, which answers
    /// "unavailable".
    /// </summary>
    private sealed class FetchRejected : Exception;

    /// <summary>
    /// Builds the admission verifier consumed by the local runtime.
    /// Returns <c>active</c>, <c>inactive</c>, <c>unavailable</c>,
    /// <c>mismatch</c>, or <c>account-mismatch</c>.
    /// </summary>
    public static Func<HostEnrollmentVerificationExpectation, CancellationToken, Task<string>> CreateVerifier(
        string accountBaseUrl,
        string deviceAccessBaseUrl,
        string deviceId,
        Func<string, string> sign,
        HttpMessageHandler fetch,
        double timeoutMs = 12000,
        Func<double>? now = null)
    {
        // Injectable clock; its value is given to Authenticate at the start of each round.
        Func<double> clock = now ?? NowMs;
        return async (expected, callerSignal) =>
        {
            // Checked before any network call; a verifier for another device answers "mismatch"
            // right away.
            if (expected.HostDeviceId != deviceId) return "mismatch";
            var accountBase = HostAccountEnrollmentContract.HttpsBase(accountBaseUrl);
            // When HttpsBase gives no base, no request is made at all.
            if (accountBase is null) return "unavailable";
            // Created once per verification, so the timeout covers both rounds together, not each
            // round on its own.
            using var bounded = CancellationTokenSource.CreateLinkedTokenSource(callerSignal);
            bounded.CancelAfter(TimeSpan.FromMilliseconds(timeoutMs));
            var signal = bounded.Token;

            // A refused self access answers reconfirm; the caller decides
            // whether another round is taken.
            async Task<string> Round()
            {
                // A new capture per round keeps a first-round refusal from being read during the
                // second round.
                var capture = new RefusalCapture(fetch, signal);
                using var deviceAccessHttp = new HttpClient(capture, disposeHandler: false)
                {
                    Timeout = Timeout.InfiniteTimeSpan,
                };
                PublicDeviceAccessGrant grant;
                try
                {
                    grant = await new PublicDeviceAccessClient(
                        deviceAccessBaseUrl,
                        deviceId,
                        sign,
                        deviceAccessHttp).Authenticate(clock(), signal);
                }
                catch (Exception error)
                {
                    // A non-contract exception leaves the code empty, so it matches nothing and
                    // ends as "unavailable".
                    var code = (error as ContractException)?.Code ?? "";
                    if (code == "public-device-access-subject-mismatch") return "mismatch";
                    // A captured refusal is mapped only when the client's code names the same
                    // status. Example: the capture saw 404 and the code is
                    // public-device-access-http-404, giving the key "404
                    // public-device-access-device-unavailable", which maps to "inactive". A
                    // missing code becomes the literal key "... null", which falls back to
                    // "unavailable".
                    if (capture.Refusal is { } refusal
                        && code == $"public-device-access-http-{refusal.Status}")
                    {
                        return DeviceAccessRefusals.GetValueOrDefault(
                            $"{refusal.Status} {refusal.Code ?? "null"}", "unavailable");
                    }
                    return "unavailable";
                }
                // The grant must name this device and the activation's account.
                if (grant.DeviceId != deviceId)
                {
                    return "mismatch";
                }
                if (grant.AccountId != expected.AccountId)
                {
                    return "account-mismatch";
                }
                HttpResponseMessage response;
                try
                {
                    using var request = new HttpRequestMessage(
                        HttpMethod.Get,
                        $"{accountBase}/v1/account/host-enrollments/self");
                    request.Headers.TryAddWithoutValidation("Accept", "application/json");
                    request.Headers.TryAddWithoutValidation(
                        "Authorization", $"Bearer {grant.AccessToken}");
                    FetchSemantics.NoStore(request);
                    // A redirect is outside the typed account self contract.
                    using var http = Client(fetch);
                    response = await http.SendAsync(
                        request, HttpCompletionOption.ResponseHeadersRead, signal);
                    var status = (int)response.StatusCode;
                    // Pattern precedence reads (301..303) or 307 or 308. Other non-OK statuses go
                    // on to the refusal lookup below.
                    if (status is >= 301 and <= 303 or 307 or 308)
                    {
                        response.Dispose();
                        throw new FetchRejected();
                    }
                }
                catch (Exception)
                {
                    return "unavailable";
                }
                using (response)
                {
                    // The body is read even for non-OK statuses, because the stable error code
                    // used for the refusal lookup comes from it.
                    var text = await BoundedText(response, signal);
                    if (text is null) return "unavailable";
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        // Example: 401 with public-signal-device-auth-invalid gives "reconfirm";
                        // 403 with account-device-revoked gives "inactive"; any other pairing
                        // gives "unavailable".
                        var key = $"{(int)response.StatusCode} {HostAccountEnrollmentContract.StableErrorCode(text) ?? "null"}";
                        if (key == SelfAccessRefusal) return "reconfirm";
                        return SelfRefusals.GetValueOrDefault(key, "unavailable");
                    }
                    JsonObject state;
                    try
                    {
                        // The sorted key join must equal "schemaVersion,status" exactly, so an
                        // extra or missing top-level key fails. schemaVersion must be the number
                        // 1.
                        if (!JsJson.TryParse(Encoding.UTF8.GetBytes(text), out var body)
                            || body is not JsonObject root
                            || string.Join(",", root.Select(pair => pair.Key).Order(StringComparer.Ordinal)) != "schemaVersion,status"
                            || JsJson.Num(root["schemaVersion"]) != 1)
                        {
                            return "mismatch";
                        }
                        // ValidateStatus throwing lands in the catch and gives "mismatch", the
                        // same as a malformed envelope.
                        state = HostAccountEnrollmentContract.ValidateStatus(
                            root["status"], expected.AccountId, expected.HostDeviceId);
                    }
                    catch (Exception)
                    {
                        return "mismatch";
                    }
                    // The fingerprint is checked before state, so a key mismatch wins over
                    // "inactive". The enrollment id and epoch matter only once the state is
                    // "active".
                    if (JsJson.Str(state["hostPublicKeyFingerprintSha256"]) != expected.HostPublicKeyFingerprintSha256) return "mismatch";
                    if (JsJson.Str(state["state"]) != "active") return "inactive";
                    if (JsJson.Str(state["enrollmentId"]) != expected.EnrollmentId || JsJson.Num(state["epoch"]) != expected.Epoch) return "mismatch";
                    return "active";
                }
            }

            // At most two rounds run, one initial round and one retry.
            var first = await Round();
            if (first != "reconfirm") return first;
            // A second reconfirm outcome is definitive.
            var second = await Round();
            // Any verdict from the second round other than "reconfirm" is returned as it is.
            return second == "reconfirm" ? "inactive" : second;
        };
    }

    /// <summary>
    /// Two identities are the same key only when deviceId, fingerprint and SPKI all match; a null
    /// other never matches.
    /// </summary>
    private static bool SameKey(JsonObject identity, JsonObject? other) =>
        other is not null
        && JsJson.Str(identity["deviceId"]) == JsJson.Str(other["deviceId"])
        && JsJson.Str(identity["publicKeyFingerprintSha256"]) == JsJson.Str(other["publicKeyFingerprintSha256"])
        && JsJson.Str(identity["publicKeySpkiBase64"]) == JsJson.Str(other["publicKeySpkiBase64"]);

    /// <summary>
    /// Failures carry a stable code for callers; the messages are user-facing text.
    /// </summary>
    private static Exception Fail(string code, string message) =>
        new AccountDeviceContractException(code, message);

    /// <summary>Builds the host-side self service consumed by the runtime.</summary>
    public static HostAccountEnrollmentSelfPort CreateService(
        Func<Task<HostAccountOrigins>> origins,
        Func<JsonObject?> identity,
        Func<string, string> sign,
        HttpMessageHandler fetch,
        double timeoutMs = 30000,
        Func<double>? now = null)
    {
        Func<double> clock = now ?? NowMs;

        // Shared pipeline for logout and status: snapshot the identity, resolve the origins, check
        // the context, authenticate the device, bind the grant to the account, then run the body
        // with a self client and a proof signer.
        async Task<T> Authenticated<T>(
            string accountId,
            Func<bool> isCurrent,
            CancellationToken callerSignal,
            Func<HostAccountEnrollmentSelfHttpClient, Func<string, Task<string>>, CancellationToken, Task<T>> body)
        {
            // This snapshot is the reference that every later signature is compared against.
            var current = identity() ?? throw Fail(
                "host-account-enrollment-host-unavailable",
                "本机被控端身份不可用。");
            var origin = await origins();
            var accountBase = origin is null
                ? null
                : HostAccountEnrollmentContract.HttpsBase(origin.AccountBaseUrl);
            if (origin is null || accountBase is null)
                throw Fail("host-account-enrollment-unavailable", "账号服务地址不可用。");

            // Checked after awaiting the origins, since the context may have moved on during that
            // await.
            if (!isCurrent() || callerSignal.IsCancellationRequested)
            {
                throw Fail(
                    "host-account-enrollment-cancelled",
                    "已停止本次电脑退出。");
            }
            // The explicit self bound is independent of the wall clock.
            using var bounded = CancellationTokenSource.CreateLinkedTokenSource(callerSignal);
            bounded.CancelAfter(TimeSpan.FromMilliseconds(timeoutMs));
            using var http = Client(fetch);

            // Both device-access challenges and self proofs are signed through this check, so
            // neither can be signed with a replaced key.
            string SignCurrent(string text)
            {
                // Signing stops if the host identity changed since the snapshot.
                var live = identity();
                if (live is null || !SameKey(current, live))
                    throw new InvalidOperationException(
                        "host-account-enrollment-identity-changed");
                return sign(text);
            }

            var deviceId = JsJson.Str(current["deviceId"]);
            var deviceGrant = await new PublicDeviceAccessClient(
                origin.DeviceAccessBaseUrl,
                deviceId,
                SignCurrent,
                http).Authenticate(clock(), bounded.Token);
            // Checked again because authentication awaited network calls.
            if (!isCurrent() || callerSignal.IsCancellationRequested)
            {
                throw Fail(
                    "host-account-enrollment-cancelled",
                    "已停止本次电脑退出。");
            }
            // The grant must name this device and the target account.
            if (deviceGrant.DeviceId != deviceId
                || deviceGrant.AccountId != accountId)
                throw Fail(
                    "host-account-enrollment-account-mismatch",
                    "本机设备授权不属于该账号。");
            // The token lives in a local, so the client's token provider always returns this one
            // grant's token and never re-authenticates.
            string accessToken = deviceGrant.AccessToken;
            var client = new HostAccountEnrollmentSelfHttpClient(
                accountBase,
                accountId,
                current,
                () => Task.FromResult(accessToken),
                isCurrent,
                http,
                bounded.Token);
            // The trailing newline belongs to the required prefix; text that lacks it is refused.
            var prefix = "prirovia-host-account-enrollment-host-self-proof-v1\n";
            Task<string> SignSelfProof(string serialized)
            {
                // Only a self-proof wrapper within the size bound is signed.
                if (serialized is null
                    || !serialized.StartsWith(prefix, StringComparison.Ordinal)
                    || serialized.Length > 4096)
                    throw new InvalidOperationException(
                        "host-account-self-proof-rejected");
                // The identity check in SignCurrent still applies after the prefix and length
                // checks. The 4096 limit counts UTF-16 characters.
                return Task.FromResult(SignCurrent(serialized));
            }
            return await body(
                client,
                SignSelfProof,
                // The caller's signal is forwarded, not the bounded one.
                callerSignal);
        }

        // Logout and Status both run through Authenticated and differ only in the body passed to
        // it.
        return new HostAccountEnrollmentSelfPort
        {
            Logout = (accountId, isCurrent, signal) => Authenticated(
                accountId,
                isCurrent,
                signal,
                async (client, signSelfProof, caller) =>
                    (await client.Logout(signSelfProof, caller)).Outcome),
            Status = (accountId, isCurrent, signal) => Authenticated(
                accountId,
                isCurrent,
                signal,
                async (client, _, caller) =>
                {
                    // The status body must carry epoch as a number; when Num gives null, .Value
                    // throws InvalidOperationException.
                    var b = await client.Status(caller);
                    return new HostSelfStatus(
                        JsJson.Str(b["state"]),
                        JsJson.Num(b["epoch"])!.Value);
                }),
        };
    }
}
