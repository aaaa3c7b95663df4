/*
 * Obtains a short-lived device access grant from a public signaling service through a
 * challenge-response exchange. PublicDeviceAccessClient.Authenticate posts the device id and gets
 * a challenge back, which PublicDeviceAccess validates for structure and time window. It
 * serializes the challenge in a fixed key order, has the injected delegate sign that text, and
 * posts the signed challenge for exchange. The grant that comes back is validated and must match
 * the device and the challenge's account. Static helpers also verify signed challenges against an
 * Ed25519 SPKI key and normalize the base URL, and refusals carry the HTTP status plus any
 * well-formed service error code.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Prirovia.Desktop.Crypto;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Signal;

public sealed record PublicDeviceAccessGrant(
    string AccountId,
    string DeviceId,
    string AccessToken,
    string ExpiresAt)
{
    /// <summary>
    /// Leaves AccessToken out of the text form, so printing or logging a grant shows only account,
    /// device and expiry.
    /// </summary>
    public override string ToString() => $"PublicDeviceAccessGrant({AccountId}, {DeviceId}, {ExpiresAt})";
}

public static partial class PublicDeviceAccess
{
    /// <summary>
    /// Longest allowed span between issuedAt and expiresAt, 120000 ms, which is two minutes.
    /// </summary>
    public const double ChallengeTtlMs = 120_000;
    /// <summary>
    /// Exact key set a challenge must have; SerializeChallengePayload also emits keys in this
    /// order, so signer and verifier produce identical text whatever order the input used.
    /// </summary>
    private static readonly string[] ChallengeKeys =
    [
        "schemaVersion", "service", "challengeId", "accountId", "deviceId", "nonce", "issuedAt", "expiresAt"
    ];

    /// <summary>
    /// The \z anchor matches only at the true end of input, so a trailing newline is rejected,
    /// unlike with $.
    /// </summary>
    [GeneratedRegex("^account_[A-Za-z0-9_-]{8,80}\\z")] private static partial Regex AccountId();
    [GeneratedRegex("^device_[A-Za-z0-9_-]{8,80}\\z")] private static partial Regex DeviceId();
    [GeneratedRegex("^challenge_[A-Za-z0-9_-]{24,96}\\z")] private static partial Regex ChallengeId();
    [GeneratedRegex("^[A-Za-z0-9_-]{32,128}\\z")] private static partial Regex Nonce();
    /// <summary>
    /// Matches any control character, space or DEL; one hit anywhere disqualifies an access token.
    /// </summary>
    [GeneratedRegex("[\\x00-\\x20\\x7f]")] internal static partial Regex TokenForbidden();

    /// <summary>
    /// False when JsJson.Str yields null for the node, so numbers, objects and missing values never
    /// match.
    /// </summary>
    private static bool Matches(Regex pattern, JsonNode? value)
    {
        var text = JsJson.Str(value);
        return text is not null && pattern.IsMatch(text);
    }

    public static JsonObject ValidateChallengePayload(JsonNode? value, double nowMs)
    {
        if (value is not JsonObject source || !JsJson.HasExactKeys(source, ChallengeKeys) ||
            JsJson.Num(source["schemaVersion"]) != 1 ||
            JsJson.Str(source["service"]) != "arc-public-device-access-challenge" ||
            !Matches(ChallengeId(), source["challengeId"]) ||
            !Matches(AccountId(), source["accountId"]) ||
            !Matches(DeviceId(), source["deviceId"]) ||
            !Matches(Nonce(), source["nonce"]))
        {
            throw new ContractException("invalid-public-device-access-challenge", "公网设备访问挑战结构无效。");
        }
        // Example with nowMs 1000000: issuedAt 1025000 and expiresAt 1100000 pass (span 75000,
        // issue within the 30000 ms skew). issuedAt 1031000 fails as too far ahead, and expiresAt
        // at or before 1000000 fails as expired.
        var issued = JsDate.FixedTime(JsJson.Str(source["issuedAt"]));
        var expires = JsDate.FixedTime(JsJson.Str(source["expiresAt"]));
        if (issued is null || expires is null || expires <= issued ||
            expires - issued > ChallengeTtlMs || issued > nowMs + 30_000 || expires <= nowMs)
        {
            throw new ContractException("invalid-public-device-access-challenge-lifetime", "公网设备访问挑战已过期或时间边界无效。");
        }
        // Returns a deep copy, so later changes to the result do not touch the caller's node.
        return (JsonObject)source.DeepClone();
    }

    public static string SerializeChallengePayload(JsonNode? value, double nowMs)
    {
        // Validates again against nowMs, so an expired or malformed challenge is never serialized
        // for signing or verification.
        var source = ValidateChallengePayload(value, nowMs);
        var canonical = new JsonObject();
        foreach (var key in ChallengeKeys) canonical[key] = source[key]!.DeepClone();
        return JsJson.Stringify(canonical);
    }

    public static PublicDeviceAccessGrant ValidateGrant(JsonNode? value, double nowMs)
    {
        // Besides shape checks, the token must be 32 to 512 characters with no whitespace or
        // control characters. expiresAt must pass FixedTime and parse to a time strictly after
        // nowMs.
        if (value is not JsonObject grant || !JsJson.HasExactKeys(grant,
                "schemaVersion", "accountId", "deviceId", "accessToken", "expiresAt") ||
            JsJson.Num(grant["schemaVersion"]) != 1 ||
            !Matches(AccountId(), grant["accountId"]) || !Matches(DeviceId(), grant["deviceId"]) ||
            JsJson.Str(grant["accessToken"]) is not { } accessToken || accessToken.Length is < 32 or > 512 ||
            TokenForbidden().IsMatch(accessToken) ||
            JsJson.Str(grant["expiresAt"]) is not { } expiresText ||
            JsDate.FixedTime(expiresText) is null || JsDate.Parse(expiresText) <= nowMs)
        {
            throw new ContractException("invalid-public-device-access-grant", "公网设备短时访问授权无效。");
        }
        // expiresText is kept exactly as received rather than reformatted.
        return new(JsJson.Str(grant["accountId"])!, JsJson.Str(grant["deviceId"])!, accessToken, expiresText);
    }

    public static JsonObject VerifySignedChallenge(
        JsonNode? value, string publicKeySpkiBase64, double nowMs)
    {
        // The length gate of 80 to 128 characters bounds input before decoding; a 64-byte
        // signature encodes to 88 base64 characters.
        if (value is not JsonObject signed || !JsJson.HasExactKeys(signed,
                "payload", "signatureAlgorithm", "signatureBase64") ||
            JsJson.Str(signed["signatureAlgorithm"]) != "ed25519" ||
            JsJson.Str(signed["signatureBase64"]) is not { } signatureBase64 ||
            signatureBase64.Length is < 80 or > 128)
        {
            throw new ContractException("invalid-signed-public-device-access-challenge", "公网设备访问挑战签名结构无效。");
        }
        // The payload passes the same structure and lifetime checks as an unsigned challenge
        // before any cryptography runs.
        var payload = ValidateChallengePayload(signed["payload"], nowMs);
        var signature = NodeBase64.Decode(signatureBase64);
        // Re-encoding and comparing with the input rejects any alternative base64 spelling that
        // would decode to the same 64 bytes.
        if (signature.Length != 64 || Convert.ToBase64String(signature) != signatureBase64)
        {
            throw new ContractException("invalid-public-device-access-challenge-signature", "公网设备访问挑战签名编码无效。");
        }
        var spki = NodeBase64.Decode(publicKeySpkiBase64);
        // A null result means the SPKI bytes did not yield a raw Ed25519 key.
        var raw = Curve25519Ct.Ed25519RawFromSpki(spki);
        if (raw is null) throw new ContractException("invalid-public-device-access-public-key", "公网设备访问公钥无效。");
        // The signature is checked over the canonical serialization, not over the received JSON
        // text, matching what the client signs.
        var canonical = Encoding.UTF8.GetBytes(SerializeChallengePayload(payload, nowMs));
        if (!Curve25519Ct.Ed25519Verify(raw, canonical, signature))
        {
            throw new ContractException("public-device-access-challenge-signature-mismatch", "公网设备访问挑战签名不匹配。");
        }
        // Built from the validated copy, so the caller gets a fresh object rather than the input
        // node.
        return new() { ["payload"] = payload, ["signatureAlgorithm"] = "ed25519", ["signatureBase64"] = signatureBase64 };
    }

    public static string NormalizeBaseUrl(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var url))
        {
            throw new ContractException("invalid-public-signal-url", "公网信令服务地址无效。");
        }
        // Uri.Host keeps the brackets for IPv6, which is why "[::1]" is compared with them.
        var loopback = url.Host is "127.0.0.1" or "localhost" or "[::1]";
        if ((url.Scheme != "https" && !(loopback && url.Scheme == "http")) || url.UserInfo != "" ||
            url.Query != "" || url.Fragment != "")
        {
            throw new ContractException("invalid-public-signal-url", "公网信令必须使用 HTTPS；仅本机开发允许 HTTP。");
        }
        return url.AbsoluteUri.EndsWith('/')
            ? url.AbsoluteUri[..^1]
            : url.AbsoluteUri;
    }
}

public sealed class PublicDeviceAccessClient : IPublicDeviceAccessAuthenticator
{
    private readonly string baseUrl;
    private readonly string deviceId;
    /// <summary>
    /// Receives the canonical challenge text and must return the base64 signature sent as
    /// signatureBase64.
    /// </summary>
    private readonly Func<string, string> signSerializedPayload;
    /// <summary>
    /// Supplied by the caller and never disposed by this class.
    /// </summary>
    private readonly HttpClient http;

    public PublicDeviceAccessClient(
        string baseUrl,
        string deviceId,
        Func<string, string> signSerializedPayload,
        HttpClient http)
    {
        // Same pattern as PublicDeviceAccess.DeviceId, checked before any request is made.
        if (!Regex.IsMatch(deviceId, "^device_[A-Za-z0-9_-]{8,80}\\z"))
        {
            throw new ContractException("invalid-public-device-access-subject", "公网设备身份无效。");
        }
        this.baseUrl = PublicDeviceAccess.NormalizeBaseUrl(baseUrl);
        this.deviceId = deviceId;
        this.signSerializedPayload = signSerializedPayload;
        this.http = http;
    }

    /// <summary>
    /// A single nowMs serves for both challenge and grant validation, so the whole exchange is
    /// judged against one clock reading.
    /// </summary>
    public async Task<PublicDeviceAccessGrant> Authenticate(
        double nowMs,
        CancellationToken cancellation = default)
    {
        var challengeResponse = await Post(
            "/v1/device-access/challenge",
            new()
            {
                ["schemaVersion"] = 1,
                ["deviceId"] = deviceId
            },
            cancellation).ConfigureAwait(false);
        if (challengeResponse is not JsonObject response ||
            !JsJson.HasExactKeys(response, "schemaVersion", "challenge") ||
            JsJson.Num(response["schemaVersion"]) != 1)
        {
            throw new ContractException("invalid-public-device-access-response", "公网设备访问挑战响应无效。");
        }
        var challenge = PublicDeviceAccess.ValidateChallengePayload(response["challenge"], nowMs);
        // A valid challenge issued for a different device is refused before anything is signed.
        if (JsJson.Str(challenge["deviceId"]) != deviceId)
        {
            throw new ContractException("public-device-access-subject-mismatch", "公网设备访问挑战未绑定当前设备。");
        }
        var serializedChallenge = PublicDeviceAccess.SerializeChallengePayload(challenge, nowMs);
        var signature = signSerializedPayload(serializedChallenge);
        // The payload sent is a clone of the validated challenge whose serialization was signed.
        var exchangeResponse = await Post(
            "/v1/device-access/exchange",
            new()
            {
                ["schemaVersion"] = 1,
                ["signedChallenge"] = new JsonObject
                {
                    ["payload"] = challenge.DeepClone(),
                    ["signatureAlgorithm"] = "ed25519",
                    ["signatureBase64"] = signature
                }
            },
            cancellation).ConfigureAwait(false);
        if (exchangeResponse is not JsonObject exchange ||
            !JsJson.HasExactKeys(exchange, "schemaVersion", "grant") ||
            JsJson.Num(exchange["schemaVersion"]) != 1)
        {
            throw new ContractException("invalid-public-device-access-response", "公网设备访问交换响应无效。");
        }
        var grant = PublicDeviceAccess.ValidateGrant(exchange["grant"], nowMs);
        // The account is checked against the challenge's accountId, since the client only knows
        // its device id.
        if (grant.DeviceId != deviceId || grant.AccountId != JsJson.Str(challenge["accountId"]))
        {
            throw new ContractException("public-device-access-subject-mismatch", "公网设备短时授权未绑定当前设备和账号。");
        }
        return grant;
    }

    private async Task<JsonNode?> Post(string path, JsonObject body, CancellationToken cancellation)
    {
        HttpResponseMessage response;
        try
        {
            // The request is disposed when the try block ends; the response outlives it and is
            // disposed in the using block below.
            using var request = new HttpRequestMessage(HttpMethod.Post, baseUrl + path);
            request.Content = new ByteArrayContent(JsJson.StringifyUtf8(body));
            request.Headers.Accept.ParseAdd("application/json");
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            FetchSemantics.NoStore(request);
            response = await http.SendAsync(request, cancellation).ConfigureAwait(false);
            // A 3xx carrying a Location header is treated as failure instead of being followed;
            // the exception thrown here is caught below and reported as unavailable.
            if ((int)response.StatusCode is >= 300 and <= 399 && response.Headers.Location is not null)
            {
                response.Dispose();
                throw new HttpRequestException("redirect mode is set to error");
            }
        }
        catch (Exception exception) when (exception is not ContractException)
        {
            throw new ContractException(
                "public-signal-service-unavailable", "公网信令服务暂时不可用。");
        }
        using (response)
        {
            // Any status other than 200 counts as a refusal, including other 2xx codes.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                var status = (int)response.StatusCode;
                var code = await PublicDeviceAccessRefusedException
                    .ReadServiceCode(response, cancellation)
                    .ConfigureAwait(false);
                throw new PublicDeviceAccessRefusedException(status, code);
            }
            if (!JsJson.TryParseFetchJson(
                await response.Content.ReadAsByteArrayAsync(cancellation).ConfigureAwait(false),
                out var parsed))
            {
                throw new ContractException("invalid-public-device-access-response", "公网设备访问响应不是有效 JSON。");
            }
            return parsed;
        }
    }
}

public sealed partial class PublicDeviceAccessRefusedException : ContractException
{
    /// <summary>
    /// Largest error body, in bytes, that ReadServiceCode will try to parse.
    /// </summary>
    private const int MaxBodyBytes = 4096;
    /// <summary>
    /// The service's own error code, when it sent a valid one, is kept apart from the status.
    /// </summary>
    public PublicDeviceAccessRefusedException(int httpStatus, string? serviceCode)
        : base(serviceCode ?? $"public-device-access-http-{httpStatus}", "公网设备访问被服务拒绝。")
    {
        // When serviceCode is null, the base code becomes a status-based form; a 403 without a
        // valid code yields "public-device-access-http-403".
        HttpStatus = httpStatus;
        ServiceCode = serviceCode;
    }

    public int HttpStatus { get; }
    public string? ServiceCode { get; }

    /// <summary>
    /// Accepts lowercase letters, digits and hyphens, 1 to 128 characters, not starting with a
    /// hyphen.
    /// </summary>
    [GeneratedRegex("^[a-z0-9][a-z0-9-]{0,127}\\z")]
    private static partial Regex StableCode();

    /// <summary>
    /// Returns null rather than throwing on any failure, so reading the body never hides the
    /// refusal itself.
    /// </summary>
    internal static async Task<string?> ReadServiceCode(
        HttpResponseMessage response, CancellationToken cancellation)
    {
        try
        {
            var bytes = await response.Content.ReadAsByteArrayAsync(cancellation).ConfigureAwait(false);
            // Empty bodies, bodies over 4096 bytes and non-JSON bodies all give null.
            if (bytes.Length > MaxBodyBytes || bytes.Length == 0 ||
                !JsJson.TryParseFetchJson(bytes, out var parsed))
            {
                return null;
            }
            // Extra keys are allowed here, unlike the success responses; only schemaVersion 1 and
            // an error object are required.
            if (parsed is not JsonObject body ||
                JsJson.Num(body["schemaVersion"]) != 1 ||
                body["error"] is not JsonObject error)
            {
                return null;
            }
            var code = JsJson.Str(error["code"]);
            // A code that fails StableCode is discarded, so the status-based fallback is used
            // instead.
            return code is not null && StableCode().IsMatch(code) ? code : null;
        }
        catch (Exception)
        {
            return null;
        }
    }
}

public sealed record PublicDeviceAccessTokenStatus(
    bool Authenticated,
    string AccountId,
    string DeviceId,
    string ExpiresAt);
