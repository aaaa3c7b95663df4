/*
 * Opens and uses an encrypted LAN session with a paired host. Connect checks the discovered host
 * against the paired record and signs a session request carrying a fresh X25519 ephemeral key and
 * nonce. It posts that request with retries on transient failures and validates the host's signed
 * grant. It then derives a session key through ECDH and HKDF, decrypts the session token with
 * AES-GCM, and returns a ControllerLanSession whose channel is keyed from that same session key.
 * SendChannelRequest then seals each inner request through that channel and opens the bounded
 * encrypted reply.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using Microsoft.Win32;
using static Prirovia.Desktop.Protocol.JsJson;
using Prirovia.Desktop.Crypto;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Lan
{
public sealed partial class PairedLanSessionClient
{
    /// <summary>
    /// A request lives 30 s. A grant may span at most 610,000 ms (TTL plus skew), and its issuedAt
    /// may run at most 10 s ahead of the local clock.
    /// </summary>
    public const int SessionProtocolVersion = 2, RequestTtlMs = 30_000, GrantTtlMs = 600_000, MaxFutureClockSkewMs = 10_000;
    public const string SessionKeyInfo = "ARC-LAN-SESSION-V1";
    public const int RequestTimeoutMs = 7000;
    /// <summary>
    /// The clock, delay, ephemeral key factory and nonce source are injected so tests can fix them;
    /// each is set once in the constructor.
    /// </summary>
    private readonly IDeviceSigner identity; private readonly HttpClient http; private readonly Func<int, CancellationToken, Task> wait;
    private readonly Action<PairedLanTransportAttempt, string>? onTransportAttempt;
    private readonly Func<double> now; private readonly Func<X25519KeyPair> ephemeral; private readonly Func<string> controllerNonce;
    public PairedLanSessionClient(IDeviceSigner identity, HttpClient http, Func<int, CancellationToken, Task>? wait = null, Action<PairedLanTransportAttempt, string>? onTransportAttempt = null, Func<double>? now = null, Func<X25519KeyPair>? ephemeral = null, Func<string>? controllerNonce = null)
    {
        // Defaults: Task.Delay for waits, the Unix-millisecond wall clock, a newly generated
        // X25519 pair per Connect, and NodeBase64.RandomUrl(24) for the controller nonce.
        this.identity = identity; this.http = http; this.wait = wait ?? ((delay, token) => Task.Delay(delay, token)); this.onTransportAttempt = onTransportAttempt; this.now = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()); this.ephemeral = ephemeral ?? X25519KeyPair.Generate; this.controllerNonce = controllerNonce ?? (() => NodeBase64.RandomUrl(24));
    }
    [GeneratedRegex(@"^(?:(?:25[0-5]|2[0-4][0-9]|1[0-9][0-9]|[1-9]?[0-9])\.){3}(?:25[0-5]|2[0-4][0-9]|1[0-9][0-9]|[1-9]?[0-9])\z")] private static partial Regex Ipv4Pattern();
    /// <summary>
    /// Only checks 36 characters of lowercase hex or hyphens after the prefix, not where the
    /// hyphens sit.
    /// </summary>
    [GeneratedRegex(@"^grant_[0-9a-f-]{36}\z")] private static partial Regex GrantIdPattern();
    [GeneratedRegex(@"^[A-Za-z0-9_-]{22,64}\z")] private static partial Regex HostNoncePattern();
    /// <summary>
    /// The decrypted session token must be exactly 43 characters from the URL-safe base64 alphabet.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9_-]{43}\z")] private static partial Regex TokenPattern();
    public static bool IsIpv4(string? value) => value != null && Ipv4Pattern().IsMatch(value);
    /// <summary>
    /// Two entries allow at most two retries, so a request gets three attempts in total.
    /// </summary>
    public static readonly int[] TransientRetryDelaysMs = [150, 500];
    public static async Task<HttpResponseMessage> FetchWithRetry(
        Func<CancellationToken, Task<HttpResponseMessage>> fetch,
        Func<int, CancellationToken, Task> wait,
        Action<PairedLanTransportAttempt>? onAttempt,
        CancellationToken cancellation)
    {
        // Trace: attempt 0 throws HttpRequestException, waits 150 ms; attempt 1 throws, waits 500
        // ms; attempt 2 has no delay left, reports "failed" and rethrows. Attempt numbers are
        // reported 1-based.
        for (var attempt = 0; ; attempt += 1)
        {
            Notify(onAttempt, new(attempt + 1, "started", null, null, null));
            try
            {
                var response = await fetch(cancellation).ConfigureAwait(false);
                Notify(onAttempt, new(attempt + 1, "response", null, null, (int)response.StatusCode));
                return response;
            }
            catch (Exception error)
            {
                int? delay = attempt < TransientRetryDelaysMs.Length ? TransientRetryDelaysMs[attempt] : null;
                // Only HttpRequestException retries, and only while the token is not cancelled;
                // timeouts and cancellations fail immediately.
                var willRetry = IsTypeError(error, cancellation) && delay is not null;
                Notify(onAttempt, new(attempt + 1, willRetry ? "retrying" : "failed", willRetry ? delay : null,
                    TransportFailureCode(error, cancellation), null));
                // A bare throw keeps the original exception and stack for FailureCheckpoint and
                // callers.
                if (!willRetry) throw;
                // The wait takes the same token, so a timeout during the back-off ends the loop
                // with a cancellation exception.
                await wait(delay!.Value, cancellation).ConfigureAwait(false);
            }
        }
    }
    private static void Notify(Action<PairedLanTransportAttempt>? observer, PairedLanTransportAttempt value)
    {
        // Observer exceptions are swallowed so a faulty progress callback cannot abort or alter
        // the fetch.
        try { observer?.Invoke(value); } catch (Exception) { }
    }
    internal static bool IsTypeError(Exception error, CancellationToken cancellation) =>
        error is HttpRequestException && !cancellation.IsCancellationRequested;
    private static bool IsTimeout(Exception error) =>
        error is TaskCanceledException or OperationCanceledException or TimeoutException;
    internal static string TransportFailureCode(Exception error, CancellationToken cancellation)
    {
        if (IsTimeout(error)) return "timeout";
        // The socket error is looked for one or two levels down the InnerException chain, where
        // HttpClient typically wraps it.
        var socket = error.InnerException as SocketException ?? error.InnerException?.InnerException as SocketException;
        if (socket?.SocketErrorCode == SocketError.HostUnreachable) return "ehostunreach";
        if (socket?.SocketErrorCode == SocketError.NetworkUnreachable) return "enetunreach";
        if (socket?.SocketErrorCode == SocketError.ConnectionRefused) return "econnrefused";
        // Anything else retryable is "type-error"; the rest, including a request error after
        // cancellation, is "other".
        return IsTypeError(error, cancellation) ? "type-error" : "other";
    }
    // Classifies where a pairing failure originated without changing the
    // user-facing error messages the callers already throw.
    public static string FailureCheckpoint(Exception? error)
    {
        if (error is null) return "unknown";
        // Matching is by exact message text, so any change to the messages thrown in Connect or
        // ValidateGrant must be made here too or the error falls to "unknown".
        var message = error.Message;
        if (message == "Host 尚未开放已配对局域网会话。" || message == "配对记录没有远程画面权限。") return "precondition";
        if (message.StartsWith("Host 会话授权失败（HTTP ", StringComparison.Ordinal)) return "host-http";
        if (message == "Host 会话授权封装无效。") return "grant-envelope";
        if (message == "Host 会话授权字段无效。") return "grant-fields";
        if (message == "Host 会话授权已过期或时长无效。") return "grant-clock";
        if (message == "Host 会话授权签名无效。") return "grant-signature";
        if (message == "Host 临时密钥无效。") return "grant-key";
        if (message == "Host 会话令牌解密结果无效。") return "grant-decrypt";
        // Transport failures that reach the caller are reported as "transport".
        if (IsTimeout(error) || error is HttpRequestException) return "transport";
        return "unknown";
    }
    public static string SerializeForSignature(JsonNode value) => JsJson.Canonical(value);
    /// <summary>
    /// HKDF-SHA256 to 32 bytes, with both nonces joined by NUL as salt and the label plus both
    /// device ids as info. Both sides therefore get the same key only with matching nonces and
    /// identities.
    /// </summary>
    private static byte[] CreateSessionKey(byte[] sharedSecret, string controllerNonce, string hostNonce, string hostDeviceId, string controllerDeviceId) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, sharedSecret, 32, Encoding.UTF8.GetBytes($"{controllerNonce}\0{hostNonce}"), Encoding.UTF8.GetBytes($"{SessionKeyInfo}\0{hostDeviceId}\0{controllerDeviceId}"));
    /// <summary>
    /// A missing field contributes an empty string, keeping the NUL separators in place.
    /// </summary>
    private static string JoinPart(JsonNode? node) => node is null ? "" : JsJson.JsString(node);
    /// <summary>
    /// The AAD binds the ciphertext to these grant fields in this fixed order; changing any field
    /// or the order makes AES-GCM authentication fail.
    /// </summary>
    private static byte[] CreateSessionAad(JsonObject payload) =>
        Encoding.UTF8.GetBytes(string.Join("\0", [
            SessionKeyInfo,
            JoinPart(payload["grantId"]),
            JoinPart(payload["hostDeviceId"]),
            JoinPart(payload["controllerDeviceId"]),
            JoinPart(payload["controllerNonce"]),
            JoinPart(payload["hostNonce"]),
            JoinPart(payload["remotePort"]),
            JoinPart(payload["expiresAt"])
        ]));
    /// <summary>
    /// A session asks for what the pairing granted, leaving out input control when the host
    /// announces neither pointer nor keyboard input.
    /// </summary>
    private static List<string> RequestedCapabilities(DiscoveredLanHost host, PairedDevice paired) =>
        [.. paired.GrantedCapabilities.Where(capability => capability != "input.control" || host.PointerCapability || host.KeyboardCapability)];
    public async Task<ControllerLanSession> Connect(DiscoveredLanHost host, PairedDevice paired, double? nowMs = null, CancellationToken cancellation = default)
    {
        // An explicit nowMs lets callers and tests pin the time used for issuedAt, expiresAt and
        // grant validation.
        var connectNow = nowMs ?? now();
        // The host must advertise paired LAN mode with a port and IPv4 address, match the paired
        // record's id and key fingerprint, and the pairing must be trusted, unrevoked and allow
        // "lan".
        if (host.ConnectionMode != "lan-paired" || host.RemotePort is null || !IsIpv4(host.NetworkAddress) || paired.DeviceId != host.IdentityDeviceId || paired.PublicKeyFingerprintSha256 != host.IdentityPublicKeyFingerprintSha256 || paired.TrustState != "trusted" || paired.RevokedAt is not null || !paired.AllowedTransports.Contains("lan"))
            throw new PairedLanException("Host 尚未开放已配对局域网会话。");
        var requested = RequestedCapabilities(host, paired);
        // The check runs after filtering, so a pairing without "visual.view" never sends a
        // request.
        if (!requested.Contains("visual.view")) throw new PairedLanException("配对记录没有远程画面权限。");
        // The ephemeral private key is disposed when Connect returns or throws.
        using var ephemeralKey = ephemeral();
        var controllerNonce = this.controllerNonce();
        var payload = new JsonObject
        {
            ["protocolVersion"] = SessionProtocolVersion, ["service"] = "arc-lan-session-request", ["controllerDeviceId"] = identity.DeviceId,
            ["hostDeviceId"] = paired.DeviceId, ["requestedCapabilities"] = new JsonArray([.. requested.Select(c => (JsonNode?)c)]),
            ["controllerEphemeralPublicKeySpkiBase64"] = Convert.ToBase64String(ephemeralKey.PublicKeySpki), ["controllerNonce"] = controllerNonce,
            ["issuedAt"] = JsDate.ToIsoString(connectNow), ["expiresAt"] = JsDate.ToIsoString(connectNow + RequestTtlMs)
        };
        // The payload is cloned because a JsonNode can have only one parent. The original stays
        // free to be read by ValidateGrant, and the signature covers its canonical serialization.
        var wrapped = new JsonObject { ["payload"] = payload.DeepClone(), ["signatureAlgorithm"] = "ed25519", ["signatureBase64"] = identity.SignPayload(SerializeForSignature(payload)) };
        var url = $"http://{host.NetworkAddress}:{JsJson.NumberToString(host.RemotePort!.Value)}/v1/remote/session";
        var body = JsJson.StringifyUtf8(wrapped);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // One 7000 ms budget covers all retry attempts, back-off waits and the body read.
        timeout.CancelAfter(RequestTimeoutMs);
        using var response = await FetchWithRetry(async token =>
        {
            using var message = new HttpRequestMessage(HttpMethod.Post, url) { Content = new ByteArrayContent(body) };
            message.Headers.Accept.ParseAdd("application/json");
            message.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            FetchSemantics.NoStore(message);
            return await http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
        }, wait, attempt => onTransportAttempt?.Invoke(attempt, paired.DeviceId), timeout.Token).ConfigureAwait(false);
        JsonNode? responseJson = null;
        // Body read or parse failures leave responseJson null, so the status check still runs
        // first; a null grant is then rejected as an invalid envelope.
        try { responseJson = JsJson.TryParseFetchJson(await response.Content.ReadAsByteArrayAsync(timeout.Token).ConfigureAwait(false), out var parsed) ? parsed : null; } catch (Exception error) when (error is HttpRequestException or IOException) { }
        if (!response.IsSuccessStatusCode) throw new PairedLanException($"Host 会话授权失败（HTTP {(int)response.StatusCode}）。");
        // ValidateGrant throws on any bad field, clock or signature, so every field read below has
        // already been checked for presence.
        var grant = (JsonObject)ValidateGrant(responseJson, host, paired, payload, connectNow)["payload"]!;
        var hostEphemeralPublicKey = NodeBase64.Decode(Str(grant["hostEphemeralPublicKeySpkiBase64"]));
        var hostPublicKey = Curve25519Ct.X25519RawFromSpki(hostEphemeralPublicKey);
        // A key that is not X25519 but parses as Ed25519 SPKI gets the user-facing key message;
        // anything else undecodable surfaces as a CryptographicException.
        if (hostPublicKey == null)
        {
            if (Curve25519Ct.Ed25519RawFromSpki(hostEphemeralPublicKey) is not null) throw new PairedLanException("Host 临时密钥无效。");
            throw new CryptographicException("host-ephemeral-key-decode-failed");
        }
        var sharedSecret = ephemeralKey.SharedSecret(hostPublicKey);
        var sessionKey = CreateSessionKey(sharedSecret, controllerNonce, Str(grant["hostNonce"])!, paired.DeviceId, identity.DeviceId);
        // The raw shared secret is zeroed as soon as the session key exists.
        CryptographicOperations.ZeroMemory(sharedSecret);
        var encryptedToken = (JsonObject)grant["encryptedToken"]!;
        byte[] iv = NodeBase64.Decode(Str(encryptedToken["ivBase64"])), tag = NodeBase64.Decode(Str(encryptedToken["authTagBase64"])), ciphertext = NodeBase64.Decode(Str(encryptedToken["ciphertextBase64"]));
        var decrypted = new byte[ciphertext.Length];
        // Tag lengths of 12–16 bytes are passed through and others fall back to 16; the next line
        // then rejects IVs that are not 12 bytes and tags outside that range.
        using (var aes = new AesGcm(sessionKey, tag.Length is 12 or 13 or 14 or 15 or 16 ? tag.Length : 16))
        {
            if (iv.Length != 12 || tag.Length is < 12 or > 16) throw new CryptographicException("Unsupported state or unable to authenticate data");
            // Decrypt throws if the ciphertext, tag or any AAD grant field was altered.
            aes.Decrypt(iv, ciphertext, tag, decrypted, CreateSessionAad(grant));
        }
        var token = Utf8.Lenient.GetString(decrypted);
        CryptographicOperations.ZeroMemory(decrypted);
        if (!TokenPattern().IsMatch(token)) throw new PairedLanException("Host 会话令牌解密结果无效。");
        // The channel keys come from the session key and grant id, so the session key is no longer
        // needed once they are derived.
        var channel = new LanChannelClientSession(
            LanSecureChannel.DeriveKeys(sessionKey, Str(grant["grantId"])!));
        CryptographicOperations.ZeroMemory(sessionKey);
        // The grant's port was already checked to equal host.RemotePort, so this URL targets the
        // discovered host.
        var remote = "http://" + host.NetworkAddress + ":" + JsJson.JsString(grant["remotePort"]);
        var granted = ((JsonArray)grant["grantedCapabilities"]!).Select(node => Str(node)!).ToList();
        return new ControllerLanSession(channel)
        {
            ServiceUrl = granted.Any(c => c is "transfer.upload" or "transfer.download") ? remote : "",
            RemoteServiceUrl = remote,
            Token = token,
            DeviceName = host.IdentityDisplayName,
            PairedDeviceId = paired.DeviceId,
            ExpiresAt = Str(grant["expiresAt"])!,
            GrantedCapabilities = granted
        };
    }
    /// <summary>
    /// Checks run in the order envelope, fields, clock, paired key, signature; the signature is
    /// verified last, over the payload exactly as received.
    /// </summary>
    internal static JsonObject ValidateGrant(JsonNode? value, DiscoveredLanHost host, PairedDevice paired, JsonObject request, double nowMs)
    {
        if (value is not JsonObject wrapped || Str(wrapped["signatureAlgorithm"]) != "ed25519" || Str(wrapped["signatureBase64"]) is null) throw new PairedLanException("Host 会话授权封装无效。");
        var payload = wrapped["payload"] as JsonObject;
        var encryptedToken = payload?["encryptedToken"] as JsonObject;
        var requestCapabilities = ((JsonArray)request["requestedCapabilities"]!).Select(node => Str(node)!).ToList();
        var granted = payload?["grantedCapabilities"] as JsonArray;
        var hostNonce = payload is null ? null : Str(payload["hostNonce"]);
        var hostEphemeralPublicKeySpkiBase64 = payload is null ? null : Str(payload["hostEphemeralPublicKeySpkiBase64"]);
        // A missing grantId becomes "undefined" and fails the pattern. Granted capabilities must
        // be non-empty, distinct, and present in both the request and the pairing. The port must
        // equal the advertised one, and workspacePort must pass JsJson.IsNullProperty.
        if (payload is null || Num(payload["protocolVersion"]) != SessionProtocolVersion || Str(payload["service"]) != "arc-lan-session-grant" ||
            !GrantIdPattern().IsMatch(payload.ContainsKey("grantId") ? JsJson.JsString(payload["grantId"]) : "undefined") ||
            Str(payload["hostDeviceId"]) != paired.DeviceId || Str(payload["controllerDeviceId"]) != Str(request["controllerDeviceId"]) ||
            Str(payload["controllerNonce"]) != Str(request["controllerNonce"]) || granted is not { Count: >= 1 } || !DistinctValues(granted) ||
            !granted.All(node => Str(node) is { } capability && requestCapabilities.Contains(capability) && paired.GrantedCapabilities.Contains(capability)) ||
            Num(payload["remotePort"]) is not { } remotePort || remotePort != host.RemotePort || !JsJson.IsNullProperty(payload, "workspacePort") ||
            hostNonce is null || !HostNoncePattern().IsMatch(hostNonce) || hostEphemeralPublicKeySpkiBase64 is null || hostEphemeralPublicKeySpkiBase64.Length > 512 || encryptedToken is null ||
            Str(encryptedToken["algorithm"]) != "aes-256-gcm" || Str(encryptedToken["ivBase64"]) is null || Str(encryptedToken["ciphertextBase64"]) is null ||
            Str(encryptedToken["authTagBase64"]) is null || double.IsNaN(JsDate.Parse(StringCoerce(payload, "issuedAt"))) || double.IsNaN(JsDate.Parse(StringCoerce(payload, "expiresAt"))))
            throw new PairedLanException("Host 会话授权字段无效。");
        var issuedAt = JsDate.Parse(StringCoerce(payload, "issuedAt")); var expiresAt = JsDate.Parse(StringCoerce(payload, "expiresAt"));
        // Example with nowMs = 1,000,000: issuedAt 1,005,000 passes (limit 1,010,000), and
        // expiresAt 1,615,000 is accepted (span 610,000); expiresAt 1,615,001 is rejected.
        if (issuedAt > nowMs + MaxFutureClockSkewMs || expiresAt <= nowMs || expiresAt <= issuedAt || expiresAt - issuedAt > GrantTtlMs + MaxFutureClockSkewMs) throw new PairedLanException("Host 会话授权已过期或时长无效。");
        // A stored key that does not decode as Ed25519 SPKI throws CryptographicException, which
        // FailureCheckpoint reports as "unknown".
        if (Curve25519Ct.Ed25519RawFromSpki(NodeBase64.Decode(paired.PublicKeySpkiBase64)) is null)
            throw new CryptographicException("paired-host-public-key-invalid");
        if (!Ed25519Spki.Verify(paired.PublicKeySpkiBase64, Encoding.UTF8.GetBytes(SerializeForSignature(payload)), Str(wrapped["signatureBase64"])!)) throw new PairedLanException("Host 会话授权签名无效。");
        return wrapped;
    }
    /// <summary>
    /// A missing key is passed on as the text "undefined" rather than null.
    /// </summary>
    private static string StringCoerce(JsonObject obj, string key) => obj.ContainsKey(key) ? JsJson.JsString(obj[key]) : "undefined";
    private static bool DistinctValues(JsonArray values)
    {
        // Ordinal comparison keeps keys differing only by case distinct.
        var set = new HashSet<string>(StringComparer.Ordinal);
        foreach (var node in values)
        {
            // SameValueZero-equivalent key: numbers by value, strings as-is,
            // containers by identity (mirrors a Set of arbitrary JS values).
            string key = node is null ? "null"
                : node is JsonValue scalar
                    ? (Str(scalar) is { } s ? "s:" + s : "p:" + JsJson.Stringify(scalar))
                    : "o:" + RuntimeHelpers.GetHashCode(node);
            // The first repeated key returns false, so ["a","a"] fails the grant.
            if (!set.Add(key)) return false;
        }
        return true;
    }
    public async Task<PairedLanResponse> SendChannelRequest(ControllerLanSession session, PairedLanChannelRequest request, CancellationToken cancellation = default)
    {
        // A session without a channel cannot send; the caller must Connect again.
        var channel = session.Channel ?? throw new InvalidOperationException("局域网加密通道不可用，请重新连接。");
        // Only an absolute http URL whose host is an IPv4 literal is accepted, matching what
        // Connect built.
        if (!Uri.TryCreate(session.RemoteServiceUrl, UriKind.Absolute, out var serviceUri) || serviceUri.Scheme != "http" || !IsIpv4(serviceUri.Host))
            throw new InvalidOperationException("局域网加密通道地址无效。");
        // The counter returned here must be handed back to OpenResponse below to pair the reply
        // with this request.
        var (counter, body) = channel.SealRequest(new LanChannelInnerRequest(
            request.Method, request.Path, request.ContentType, request.Body ?? []));
        using var message = new HttpRequestMessage(HttpMethod.Post, new Uri(serviceUri, "/v1/remote/channel"))
        {
            Content = new ByteArrayContent(body)
        };
        message.Headers.Accept.ParseAdd("application/vnd.prirovia.lan-channel.v1");
        message.Content.Headers.ContentType = new MediaTypeHeaderValue("application/vnd.prirovia.lan-channel.v1");
        // The grant id tells the host which session keys to use for this body.
        message.Headers.TryAddWithoutValidation("x-prirovia-lan-grant", channel.GrantId);
        FetchSemantics.NoStore(message);
        using var outer = await http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancellation)
            .ConfigureAwait(false);
        // A redirect carrying a Location header is treated as a transport error rather than
        // followed.
        if ((int)outer.StatusCode is >= 300 and <= 399 && outer.Headers.Location != null)
            throw new HttpRequestException("redirect mode is set to error");
        // Only the lowercased media type is compared; parameters such as charset are dropped.
        var contentType = outer.Content.Headers.ContentType?.ToString().Split(';', 2)[0].Trim().ToLowerInvariant();
        int status = (int)outer.StatusCode;
        // Any non-200 status or wrong content type becomes a synthesized JSON error; a 200 with
        // the wrong type is reported as 502.
        if (status != 200 || contentType != "application/vnd.prirovia.lan-channel.v1")
            return ChannelRejected(status == 200 ? 502 : status);
        // A declared length over the limit is rejected before reading; ReadBounded enforces the
        // same limit while streaming when no length is sent.
        if (outer.Content.Headers.ContentLength > 16842752)
            throw new InvalidOperationException("局域网加密响应过大。");
        var encrypted = await ReadBounded(outer, 16842752, cancellation).ConfigureAwait(false);
        var inner = channel.OpenResponse(counter, encrypted);
        // An empty body, or status 204 or 304, yields a null body.
        var nullBody = inner.Body.Length == 0 || inner.Status is 204 or 304;
        // Inner statuses below 200 are rejected; a 205 that carries a body is rejected next.
        if (inner.Status < 200)
            throw new ArgumentOutOfRangeException(nameof(request), "init[\"status\"] must be in the range of 200 to 599, inclusive.");
        if (!nullBody && inner.Status == 205)
            throw new InvalidOperationException("Response constructor: Invalid response status code 205");
        return new PairedLanResponse(inner.Status, inner.ContentType, nullBody ? null : inner.Body);
    }
    private static PairedLanResponse ChannelRejected(int status)
    {
        // Only 401 gets its own error code; every other rejection shares one code.
        var code = status == 401 ? "unauthorized" : "lan-channel-rejected";
        var body = JsJson.StringifyUtf8(new JsonObject
        {
            ["error"] = new JsonObject { ["code"] = code, ["message"] = "局域网加密通道拒绝了请求。" }
        });
        // Statuses outside 400–599 become 502, so a 302 without Location is returned as 502.
        return new(status is >= 400 and <= 599 ? status : 502, "application/json; charset=utf-8", body);
    }
    private static async Task<byte[]> ReadBounded(HttpResponseMessage response, int maximumBytes, CancellationToken cancellation)
    {
        await using var stream = await response.Content.ReadAsStreamAsync(cancellation).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[64 * 1024]; int read;
        // The size check runs before each write, so the buffer never grows past maximumBytes.
        while ((read = await stream.ReadAsync(chunk, cancellation).ConfigureAwait(false)) > 0)
        {
            if (buffer.Length + read > maximumBytes) throw new InvalidOperationException("局域网加密响应过大。");
            buffer.Write(chunk, 0, read);
        }
        return buffer.ToArray();
    }
}
}
