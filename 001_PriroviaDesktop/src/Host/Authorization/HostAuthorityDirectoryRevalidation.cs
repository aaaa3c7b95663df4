using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Account;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.Authorization;

/// <summary>
/// Reads the host's account directory view from the account service. The request carries a proof signed with
/// the host's Ed25519 identity, and the response is classified and checked against that identity.
/// </summary>
public static partial class HostAuthorityDirectoryRevalidation
{
    /// <summary>Account directory view endpoint (host only, by proof + identity signature).</summary>
    public const string HostDirectoryViewPath = "/v1/account/host-directory-view";

    public const string HostDirectoryViewService = "prirovia-account-host-directory-view";
    /// <summary>Refresh interval of the directory view.</summary>
    public const double HostDirectoryViewIntervalMs = 25000;
    /// <summary>Back-off after an unsupported view answer.</summary>
    public const double HostDirectoryViewUnsupportedBackoffMs = 30 * 60 * 1000;
    /// <summary>Retry delay used for a rate-limited answer without a usable Retry-After value.</summary>
    public const double HostDirectoryViewTokenMarginMs = 60 * 1000;

    /// <summary>Largest response body accepted.</summary>
    public const int MaxResponseBytes = 4 * 1024 * 1024;

    private static string? S(JsonNode? node) => JsJson.Str(node);

    // -- host adapter ---------------------------------------------------------

    /// <summary>
    /// Canonical serialization of {identity, payload}: the exact signed bytes of the host-directory-view proof.
    /// </summary>
    public static string SerializeHostDirectoryViewProof(JsonObject payload, JsonNode identity)
    {
        // The identity and payload are cloned, so the caller's nodes keep their parents and stay
        // usable; only this root is serialized and signed.
        var root = new JsonObject { ["identity"] = identity.DeepClone(), ["payload"] = payload.DeepClone() };
        return JsJson.Canonical(root);
    }

    /// <summary>Base64url SHA-256 of the canonical {accountId, devices, self} view; null when the snapshot,
    /// directory and registration don't bind to the signed-in account and the host identity.</summary>
    public static string? HostAuthorityViewKey(
        JsonObject snapshot, JsonObject directory, JsonObject registration, JsonObject identity)
    {
        string? accountId = JsJson.Str(snapshot["status"]) == "signed-in" ? JsJson.Str(snapshot["account"]?["accountId"]) : null;
        // Null is returned unless the snapshot is signed in and the directory, registration and
        // identity all name the same account, device and public key.
        if (accountId == null
            || directory is null || registration is null || identity is null
            || JsJson.Str(directory["accountId"]) != accountId
            || JsJson.Str(registration["accountId"]) != accountId
            || JsJson.Str(registration["deviceId"]) != JsJson.Str(identity["deviceId"])
            || JsJson.Str(registration["publicKeySpkiBase64"]) != JsJson.Str(identity["publicKeySpkiBase64"])
            || JsJson.Str(registration["publicKeyFingerprintSha256"]) != JsJson.Str(identity["publicKeyFingerprintSha256"]))
        {
            return null;
        }
        // The registration's verifiedAt is dropped, and so are each device's updatedAt and
        // presence below, so the key changes only when the binding data changes, not on every
        // refresh.
        var self = (JsonObject)registration.DeepClone();
        self.Remove("verifiedAt");
        var devices = new JsonArray();
        var directoryDevices = directory["devices"] as JsonArray ?? new JsonArray();
        // Devices are sorted by deviceId under the invariant culture, with a missing id sorting as
        // empty, so the server's order cannot change the hash. Entries that are not objects are
        // skipped.
        foreach (JsonObject device in directoryDevices.OfType<JsonObject>().OrderBy(device => JsJson.Str(device["deviceId"]) ?? "", StringComparer.InvariantCulture))
        {
            var d = (JsonObject)device.DeepClone();
            d.Remove("updatedAt");
            d.Remove("presence");
            devices.Add(d);
        }
        var view = new JsonObject
        {
            ["accountId"] = (JsonNode)accountId,
            ["devices"] = devices,
            ["self"] = self
        };
        // The key is the base64url SHA-256 of the canonical view text. A 32-byte digest gives a
        // 43-character key.
        return NodeBase64.EncodeUrl(SHA256.HashData(Encoding.UTF8.GetBytes(JsJson.Canonical(view))));
    }

    /// <summary>
    /// JavaScript Number(String) parity for a Retry-After value. Only JavaScript whitespace is trimmed;
    /// null, empty or whitespace → 0; the Infinity forms are accepted; 0x/0o/0b radix literals (either case, no sign)
    /// are read with ASCII digits and letters; otherwise the whole string must be a decimal literal, else NaN.
    /// </summary>
    internal static double JsNumberFromString(string? text)
    {
        if (text == null) return 0;
        // Only the whitespace set that JavaScript trims is removed. .NET's Trim() would strip
        // other Unicode spaces and so accept values that Number() rejects.
        string body = text.Trim(' ', '\t', '\n', '\u000b', '\u000c', '\r', '\u00a0', '\ufeff', '\u2028', '\u2029');
        if (body.Length == 0) return 0;
        if (body == "Infinity" || body == "+Infinity") return double.PositiveInfinity;
        if (body == "-Infinity") return double.NegativeInfinity;
        // Length > 2 requires at least one digit after the prefix, so "0x" alone falls through to
        // the decimal check and yields NaN. A sign before the prefix also fails that check.
        if (body.Length > 2 && body[0] == '0' && (body[1] is 'b' or 'B' or 'o' or 'O' or 'x' or 'X'))
        {
            // Only ASCII digits and letters count as radix digits; anything else, or a digit ≥ radix, is NaN.
            int radix = body[1] is 'x' or 'X' ? 16 : body[1] is 'o' or 'O' ? 8 : 2;
            double value = 0;
            foreach (char character in body[2..])
            {
                // Any character other than an ASCII digit or letter maps to 99. This is never a
                // valid digit, so it always returns NaN.
                int digit = char.IsAsciiDigit(character) ? character - '0' : char.IsAsciiLetter(character) ? char.ToLowerInvariant(character) - 'a' + 10 : 99;
                if (digit >= radix) return double.NaN;
                value = value * radix + digit;
            }
            return value;
        }
        if (!DecimalLiteral().IsMatch(body)) return double.NaN;
        return double.Parse(body, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
    }

    private static string? ErrorCode(JsonNode? body)
    {
        // A missing code, a malformed code, or a body that is not an object all collapse to
        // "unknown", so server text outside the pattern never reaches the result.
        string? code = body is JsonObject b && b["error"] is JsonObject error ? JsJson.Str(error["code"]) : null;
        return code != null && ErrorCodePattern().IsMatch(code) ? code : "unknown";
    }

    /// <summary>Quoted v1 ETag. \z (absolute end) so a trailing \n does not match.</summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^""v1-[A-Za-z0-9_-]{43}""\z")]
    private static partial System.Text.RegularExpressions.Regex Etag();

    /// <summary>
    /// Lowercase letters, digits and hyphens only, 1 to 96 characters. \z rejects a trailing
    /// newline.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^[a-z0-9-]{1,96}\z")]
    private static partial System.Text.RegularExpressions.Regex ErrorCodePattern();

    /// <summary>
    /// Decimal literals with optional sign and exponent (the 0x/0o/0b branch is checked separately, before this runs).
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^[+-]?(\d+\.?\d*|\.\d+)([eE][+-]?\d+)?\z")]
    private static partial System.Text.RegularExpressions.Regex DecimalLiteral();

    // -- transport ------------------------------------------------------------

    /// <summary>
    /// Single read of the dedicated directory-view endpoint. Proof = {payload, identity,
    /// signatureAlgorithm:"ed25519", signatureBase64} where sign resolves with the base64 signature of the canonical
    /// proof; ifNoneMatch is sent along in the request body.
    /// </summary>
    public static async Task<HostDirectoryViewReadResult> ReadHostDirectoryView(
        string baseUrl, string accessToken, string accountId, JsonObject identity,
        Func<string, Task<string>> sign, string? ifNoneMatch, System.Net.Http.HttpClient http,
        double? timeoutMs = null, Func<double>? now = null)
    {
        // Key order: schemaVersion, service, accountId, deviceId, issuedAt, nonce.
        var payload = new JsonObject
        {
            ["schemaVersion"] = 1,
            ["service"] = HostDirectoryViewService,
            ["accountId"] = accountId,
            ["deviceId"] = JsJson.Str(identity["deviceId"]),
            ["issuedAt"] = JsDate.ToIsoString(now?.Invoke() ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()),
            ["nonce"] = NodeBase64.RandomUrl(24)
        };
        string signature;
        byte[] body;
        try
        {
            // A throwing signer and a failure while serializing the body both end in
            // "signing-failed", and no request is sent.
            signature = await sign(SerializeHostDirectoryViewProof(payload, identity));
            body = JsJson.StringifyUtf8(new JsonObject
            {
                ["schemaVersion"] = 1,
                ["proof"] = new JsonObject
                {
                    ["payload"] = payload.DeepClone(),
                    ["identity"] = identity.DeepClone(),
                    ["signatureAlgorithm"] = "ed25519",
                    ["signatureBase64"] = signature
                },
                ["ifNoneMatch"] = ifNoneMatch
            });
        }
        catch (Exception)
        {
            return new HostDirectoryViewReadResult("unavailable", null, null, "signing-failed");
        }
        JsonNode? respJson = null;
        string respText;
        int status;
        string? retryAfter;
        try
        {
            string url = (baseUrl.EndsWith('/') ? baseUrl[..^1] : baseUrl) + HostDirectoryViewPath;
            var response = await AccountFetch.Send(
                http, HttpMethod.Post, url,
                new Dictionary<string, string> { ["Accept"] = "application/json", ["Authorization"] = $"Bearer {accessToken}" },
                body, "application/json", (int)(timeoutMs ?? 5000));
            status = response.Status;
            retryAfter = response.Header("retry-after");
            respText = response.Text();
            // The size limit is checked on the decoded text after it has been read in full, so it
            // bounds parsing, not the download.
            if (Encoding.UTF8.GetByteCount(respText) > MaxResponseBytes)
            {
                return new HostDirectoryViewReadResult("unavailable", null, null, "response-too-large");
            }
            // An empty body and an unparseable body are both kept as null. The status code still
            // decides the outcome, and ErrorCode then reports "unknown".
            try { respJson = respText == "" ? null : JsJson.Parse(respText); }
            catch (Exception) { respJson = null; }
        }
        catch (AccountFetch.TimeoutException)
        {
            return new HostDirectoryViewReadResult("unavailable", null, null, "timeout");
        }
        catch (Exception)
        {
            return new HostDirectoryViewReadResult("unavailable", null, null, "network");
        }

        // These statuses mean the server has no such endpoint. The caller can apply the
        // unsupported back-off instead of retrying every interval.
        if (status is 404 or 405 or 410 or 501)
        {
            return new HostDirectoryViewReadResult("unsupported", null, null, null);
        }
        if (status == 429)
        {
            double seconds = JsNumberFromString(retryAfter);
            // Retry-After is read in seconds and capped at one hour. For example, "120" gives
            // 120000 ms and "7200" gives 3600000 ms. NaN, infinite, zero and negative values fall
            // back to 60000 ms. An HTTP-date form parses as NaN, so it also falls back.
            double? retryAfterMs = double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds <= 0
                ? HostDirectoryViewTokenMarginMs
                : Math.Min(seconds, 3600) * 1000;
            return new HostDirectoryViewReadResult("rate-limited", null, null, null, retryAfterMs);
        }
        if (status is 401 or 403 or 409)
        {
            return new HostDirectoryViewReadResult("refused", null, null, ErrorCode(respJson));
        }
        if (status == 400)
        {
            // Only the stale-proof code is treated as clock skew and retried later, with 300000 ms
            // carried in the result. Every other 400 is classed as unsupported.
            return ErrorCode(respJson) == "account-host-directory-view-proof-stale"
                ? new HostDirectoryViewReadResult("unavailable", null, null, "clock-skew", null, 300000)
                : new HostDirectoryViewReadResult("unsupported", null, null, null);
        }
        if (status is not 200)
        {
            return new HostDirectoryViewReadResult(
                "unavailable", null, null, $"http-{(status is >= 500 and <= 599 ? "5xx" : "other")}");
        }
        // A single malformed-response result is shared by every shape and binding check below.
        var refused = new HostDirectoryViewReadResult("refused", null, null, "malformed-response");
        if (respJson is not JsonObject resp
            || JsJson.Num(resp["schemaVersion"]) != 1 || JsJson.Str(resp["service"]) != HostDirectoryViewService
            || JsJson.Str(resp["etag"]) is not { } etag || !Etag().IsMatch(etag))
        {
            return refused;
        }
        if (JsJson.Bool(resp["notModified"]) == true)
        {
            // A not-modified answer must carry exactly these four keys and echo the ETag that was
            // sent. An unsolicited not-modified answer counts as malformed.
            return JsJson.HasExactKeys(resp, "schemaVersion", "service", "etag", "notModified") && ifNoneMatch != null && etag == ifNoneMatch
                ? new HostDirectoryViewReadResult("not-modified", etag, null, null)
                : refused;
        }
        // A notModified value that is missing or not a boolean is refused, as is any extra or
        // missing key on a full view.
        if (JsJson.Bool(resp["notModified"]) != false
            || !JsJson.HasExactKeys(resp, "schemaVersion", "service", "etag", "notModified", "snapshot", "directory", "selfRegistration"))
        {
            return refused;
        }
        try
        {
            var serverSnapshot = AccountDeviceContract.ValidateSnapshot(resp["snapshot"]);
            var serverDirectory = AccountDeviceContract.ValidateDirectory(resp["directory"]);
            var serverRegistration = AccountDeviceContract.ValidateSelfRegistration(resp["selfRegistration"]);
            var roles = (JsonArray)serverRegistration["roles"]!;
            var identityRoles = identity["roles"] as JsonArray ?? new JsonArray();
            // The platform and the role list, compared in order, must match the local identity.
            // The account and key binding are checked again inside HostAuthorityViewKey.
            if (S(serverSnapshot["account"]?["accountId"]) != accountId
                || S(serverRegistration["platform"]) != S(identity["platform"])
                || roles.Count != identityRoles.Count
                || roles.Select((role, index) => S(role) != S(identityRoles[index])).Any(differs => differs))
            {
                return new HostDirectoryViewReadResult("refused", null, null, "response-binding-mismatch");
            }
            // The key can be null even after these checks, for example when the snapshot is not
            // signed in. The view is still returned, carrying the ETag and a null key.
            string? key = HostAuthorityViewKey(serverSnapshot, serverDirectory, serverRegistration, identity);
            return new HostDirectoryViewReadResult("view", etag, key);
        }
        catch (Exception)
        {
            // Any exception thrown by the contract validators is reported as a malformed response
            // rather than propagated.
            return refused;
        }
    }
}
