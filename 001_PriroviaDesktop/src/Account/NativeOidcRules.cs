/*
 * Validates a native OIDC client configuration and supplies helpers for the sign-in flow: shape
 * checks for identifiers and secrets, endpoint and loopback-redirect normalization, ISO time
 * formatting, token-error mapping, constant-time comparison and query parsing. Validate runs each
 * endpoint through NormalizeEndpoint and the redirect through NormalizeRedirectUri, then returns a
 * copy holding the normalized values. Every rejection is raised as an
 * AccountDeviceContractException built by Fail. The constants bound timeouts, response sizes and
 * lifetimes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Prirovia.Desktop;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Account;

public static partial class NativeOidcRules
{
    /// <summary>
    /// 300,000 ms is five minutes.
    /// </summary>
    public const double CallbackTtlMs = 300_000.0;
    public const int MaxResponseBytes = 65_536;
    public const int DefaultTimeoutMs = 10_000;
    public const int MinAccessTokenLifetimeSeconds = 60;
    public const int MaxAccessTokenLifetimeSeconds = 86_400;
    /// <summary>
    /// 30 days × 86,400 s × 1000 gives 2,592,000,000 ms; the maximum on the next line is three
    /// times that, 90 days.
    /// </summary>
    public const double DefaultSessionMaxAgeMs = 30 * 24 * 60 * 60.0 * 1000.0;
    public const double MaxSessionMaxAgeMs = DefaultSessionMaxAgeMs * 3.0;
    /// <summary>
    /// The first character is a lowercase letter, followed by 1–63 more, so 2–64 characters in
    /// total.
    /// </summary>
    [GeneratedRegex("^[a-z][a-z0-9-]{1,63}\\z")] public static partial Regex ProviderId();
    [GeneratedRegex("^[\\u0021-\\u007e]{1,256}\\z")] public static partial Regex ClientId();
    [GeneratedRegex("^[A-Za-z0-9._:-]{1,64}\\z")] public static partial Regex Scope();
    /// <summary>
    /// Accepts 24 to 16,384 characters with no whitespace or control characters.
    /// </summary>
    [GeneratedRegex("^[^\\u0000-\\u001f\\u007f\\s]{24,16384}\\z")] public static partial Regex OpaqueSecret();
    /// <summary>
    /// Accepts 43–128 characters from the base64url alphabet, the PKCE verifier length range.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9_-]{43,128}\\z")] public static partial Regex CodeVerifier();
    [GeneratedRegex("[\\u0000-\\u001f\\u007f\\s]")] public static partial Regex WhitespaceOrControl();
    internal static AccountDeviceContractException Fail(string code, string message) => new(code, message);
    internal static string FixedIso(double ms)
    {
        // 8.64E15 ms is the ECMAScript Date range limit, so any larger or non-finite value is
        // rejected before formatting.
        if (!double.IsFinite(ms) || Math.Abs(ms) > 8.64E15) throw Fail("invalid-native-oidc-time", "OIDC 本地会话时间无效。");
        return JsDate.ToIsoString(ms);
    }
    /// <summary>
    /// Only literal loopback IPs match (IPv6 in its bracketed hostname form); "localhost" does not.
    /// </summary>
    static bool IsLoopbackHost(JsUrl url) => url.Hostname is "127.0.0.1" or "[::1]";
    internal static string NormalizeEndpoint(string value, bool allowInsecureLoopback, string name)
    {
        var u = JsUrl.Parse(value) ?? throw Fail("invalid-native-oidc-config", name + " 必须是绝对 URL。");
        // && binds tighter than ||, so plain http is allowed only when the flag is set and the
        // host is loopback.
        bool secure = u.Protocol == "https:" || allowInsecureLoopback && u.Protocol == "http:" && IsLoopbackHost(u);
        if (!secure || u.Username != "" || u.Password != "" || u.Search != "" || u.Hash != "") throw Fail("invalid-native-oidc-config", name + " 必须是无凭据、查询和片段的安全 URL。");
        var normalized = u.Origin + (u.Pathname == "" ? "/" : u.Pathname);
        return normalized.EndsWith('/') ? normalized[..^1] : normalized;
    }
    internal static string NormalizeRedirectUri(string value)
    {
        var u = JsUrl.Parse(value) ?? throw Fail("invalid-native-oidc-config", "OIDC 原生回调地址无效。");
        // Port is empty when it is omitted or is the default, so an explicit non-default port is
        // required.
        if (u.Protocol != "http:" || !IsLoopbackHost(u) || u.Port == "" || u.Username != "" || u.Password != "" || u.Search != "" || u.Hash != "") throw Fail("invalid-native-oidc-config", "OIDC 原生回调必须使用带随机端口的精确 loopback HTTP 地址。");
        // Unlike endpoints, the trailing slash is kept so that the redirect stays exact.
        return u.Origin + (u.Pathname == "" ? "/" : u.Pathname);
    }
    internal static NativeOidcConfig Validate(NativeOidcConfig value)
    {
        bool insecureLoopback = value.AllowInsecureLoopback;
        // Requires 1–16 distinct (ordinal) scopes including "openid", a prompt of null, "consent"
        // or "login", and a max age of 0–86,400 seconds when given.
        if (!ProviderId().IsMatch(value.ProviderId) || !ClientId().IsMatch(value.ClientId) || value.Scopes.Count < 1 || value.Scopes.Count > 16 || value.Scopes.Distinct(StringComparer.Ordinal).Count() != value.Scopes.Count || !value.Scopes.Contains("openid") || !value.Scopes.All(scope => Scope().IsMatch(scope)) || value.Prompt is not (null or "consent" or "login") || value.MaxAgeSeconds is not null and not (>= 0 and <= MaxAccessTokenLifetimeSeconds)) throw Fail("invalid-native-oidc-config", "OIDC 原生客户端配置无效。");
        int timeout = value.RequestTimeoutMs ?? DefaultTimeoutMs;
        // Allowed range is 1–30 s, with a default of 10 s.
        if (timeout is < 1_000 or > 30_000) throw Fail("invalid-native-oidc-config", "OIDC 请求超时无效。");
        string issuer = NormalizeEndpoint(value.Issuer, insecureLoopback, "issuer");
        string authorization = NormalizeEndpoint(value.AuthorizationEndpoint, insecureLoopback, "authorization endpoint");
        string token = NormalizeEndpoint(value.TokenEndpoint, insecureLoopback, "token endpoint");
        string? revocation = value.RevocationEndpoint is null ? null : NormalizeEndpoint(value.RevocationEndpoint, insecureLoopback, "revocation endpoint");
        var issuerUrl = JsUrl.Parse(issuer)!;
        // An http issuer is only possible with the loopback flag; in that case every non-null
        // endpoint must share its exact origin.
        if (issuerUrl.Protocol == "http:") foreach (var endpoint in new[] { authorization, token, revocation }) if (endpoint is not null && JsUrl.Parse(endpoint)!.Origin != issuerUrl.Origin) throw Fail("invalid-native-oidc-config", "本机测试 OIDC 端点必须与 loopback issuer 同源。");
        // An empty Resource is treated as absent, and Scopes are copied into a FixedList.
        return value with { Issuer = issuer, AuthorizationEndpoint = authorization, TokenEndpoint = token, RevocationEndpoint = revocation, RedirectUri = NormalizeRedirectUri(value.RedirectUri), Scopes = new FixedList<string>(value.Scopes.ToArray()), Resource = string.IsNullOrEmpty(value.Resource) ? null : NormalizeEndpoint(value.Resource, insecureLoopback, "resource indicator"), RequestTimeoutMs = timeout };
    }
    internal static string RequireSecret(JsonNode? value, string code)
    {
        var secret = JsJson.Str(value);
        if (secret is null || !OpaqueSecret().IsMatch(secret)) throw Fail(code, "OIDC 令牌响应无效。");
        return secret;
    }
    /// <summary>
    /// Non-object bodies, a missing error field and unlisted codes all map to
    /// "native-oidc-token-rejected".
    /// </summary>
    internal static string StableTokenError(JsonNode? value) => value is JsonObject o ? JsJson.Str(o["error"]) is { } code ? code switch { "invalid_grant" => "native-oidc-credential-invalid", "invalid_client" => "native-oidc-client-rejected", "temporarily_unavailable" => "native-oidc-provider-unavailable", _ => "native-oidc-token-rejected" } : "native-oidc-token-rejected" : "native-oidc-token-rejected";
    // String equality can peel timing information from State. Compare complete
    // UTF-8 buffers; length is an inherent exact-state boundary, bytes do not leak.
    internal static bool EqualSecret(string left, string right) { var a = Encoding.UTF8.GetBytes(left); var b = Encoding.UTF8.GetBytes(right); return a.Length == b.Length && CryptographicOperations.FixedTimeEquals(a, b); }
    /// <summary>
    /// Keeps order and duplicates, skips empty segments and gives an empty value to names without
    /// '='; "?a=1&amp;&amp;b" yields (a,"1"), (b,"").
    /// </summary>
    internal static List<(string name, string value)> ParseQuery(string query)
    {
        // '+' becomes a space before percent-decoding, so an encoded "%2B" still decodes to a
        // literal plus sign.
        static string Decode(string text) => Uri.UnescapeDataString(text.Replace('+', ' '));
        var pairs = new List<(string, string)>();
        if (query.StartsWith('?')) query = query[1..];
        foreach (var raw in query.Split('&'))
        {
            if (raw.Length == 0) continue;
            int i = raw.IndexOf('=');
            string name = i < 0 ? raw : raw[..i], value = i < 0 ? "" : raw[(i + 1)..];
            pairs.Add((Decode(name), Decode(value)));
        }
        return pairs;
    }
}
