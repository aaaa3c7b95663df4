/*
 * Runs an OIDC authorization-code sign-in with PKCE for a desktop app that receives the redirect
 * on a local URL. BeginAuthorization makes a random state, nonce and code verifier and packs them,
 * with the authorization URL, into a transaction that expires 300000 ms after creation. The caller
 * keeps that transaction and passes it back with the callback URL to CompleteAuthorization, which
 * re-checks it and exchanges the code. CompleteAuthorization and Refresh both go through
 * TokenRequest, which posts a form via Fetch and turns a size-limited JSON reply into a token set;
 * Revoke posts to an optional revocation endpoint.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Account
{
    /// <summary>完整 OIDC authorization-code + PKCE 客户端；不存储 token 或 nonce 原文。</summary>
    public sealed class NativeOidcPkceClient
    {
        private readonly HttpClient http;
        private readonly IClock clock;
        /// <summary>
        /// Source of secure random bytes; tests can inject one, otherwise
        /// RandomNumberGenerator.GetBytes is used.
        /// </summary>
        private readonly Func<int, byte[]> randomBytes;
        public NativeOidcPkceClient(NativeOidcConfig config, HttpClient http, IClock clock = null, Func<int, byte[]> randomBytes = null)
        {
            // Config is validated once here and read by every later method, so transactions stay
            // checkable only while it is unchanged.
            Config = NativeOidcRules.Validate(config);
            this.http = http;
            this.clock = clock ?? SystemClock.Instance;
            this.randomBytes = randomBytes ?? RandomNumberGenerator.GetBytes;
        }
        public NativeOidcConfig Config { get; }
        /// <summary>
        /// Requires exactly size bytes from the source, so a short or null result fails instead of
        /// producing a weaker value; the bytes are returned base64url-encoded.
        /// </summary>
        private string Random(int size) { var value = randomBytes(size); if (value == null || value.Length != size) throw NativeOidcRules.Fail("native-oidc-random-source-failed", "OIDC 安全随机源不可用。"); return NodeBase64.EncodeUrl(value.AsSpan()); }
        private string AuthorizationUrl(string state, string nonce, string codeVerifier)
        {
            // S256 challenge: SHA-256 over the ASCII bytes of the verifier, base64url-encoded.
            var challenge = NodeBase64.EncodeUrl(SHA256.HashData(Encoding.ASCII.GetBytes(codeVerifier)));
            var query = new List<(string key, string value)> {
                ("response_type", "code"), ("client_id", Config.ClientId), ("redirect_uri", Config.RedirectUri), ("scope", string.Join(" ", Config.Scopes)),
                ("state", state), ("nonce", nonce), ("code_challenge", challenge), ("code_challenge_method", "S256")
            };
            // Optional parameters are added only when configured, so the URL depends only on
            // Config plus state, nonce and verifier, which lets ValidateTransaction rebuild and
            // compare it exactly.
            if (!string.IsNullOrEmpty(Config.Resource)) query.Add(("resource", Config.Resource)); if (!string.IsNullOrEmpty(Config.Prompt)) query.Add(("prompt", Config.Prompt));
            if (Config.MaxAgeSeconds is int maxAge) query.Add(("max_age", maxAge.ToString(CultureInfo.InvariantCulture)));
            var parsed = JsUrl.Parse(Config.AuthorizationEndpoint);
            var search = Encoding.UTF8.GetString(AccountFetch.Form(query));
            // Any query or fragment already on the configured endpoint is dropped, and an empty
            // path becomes "/".
            return parsed.Origin + (parsed.Pathname == "" ? "/" : parsed.Pathname) + "?" + search;
        }
        public NativeOidcAuthorizationTransaction BeginAuthorization()
        {
            var created = clock.NowMs(); var state = Random(32); var nonce = Random(32); var verifier = Random(64);
            // Expiry is fixed at creation plus 300000 ms; ValidateTransaction rejects any other
            // gap.
            return new NativeOidcAuthorizationTransaction(Config.ProviderId, AuthorizationUrl(state, nonce, verifier), Config.RedirectUri, state, nonce, verifier, NativeOidcRules.FixedIso(created), NativeOidcRules.FixedIso(created + 300000d));
        }
        public async Task<NativeOidcTokenSet> CompleteAuthorization(string callbackUrl, NativeOidcAuthorizationTransaction transaction)
        {
            ValidateTransaction(transaction);
            // Expired once now reaches the limit: created at 1000 gives expiry 301000, and a
            // callback at 301000 is refused.
            if (clock.NowMs() >= JsDate.Parse(transaction.ExpiresAt)) throw NativeOidcRules.Fail("native-oidc-authorization-expired", "OIDC 登录回调已过期。");
            var callback = JsUrl.Parse(callbackUrl) ?? throw NativeOidcRules.Fail("invalid-native-oidc-callback", "OIDC 登录回调地址无效。");
            var redirect = JsUrl.Parse(Config.RedirectUri);
            // The callback must hit the exact redirect origin (including the local port) and path,
            // with no fragment or user info.
            if (callback.Origin != redirect.Origin || callback.Pathname != redirect.Pathname || callback.Hash != "" || callback.Username != "" || callback.Password != "")
                throw NativeOidcRules.Fail("native-oidc-callback-mismatch", "OIDC 登录回调未绑定本次本地端口和路径。");
            var pairs = NativeOidcRules.ParseQuery(callback.Search);
            var keys = pairs.Select(pair => pair.Item1).Distinct().OrderBy(key => key, StringComparer.Ordinal);
            // Sorted distinct keys must be exactly "code,state" and each must occur once, so an
            // extra "error" key or a repeated state fails; state is compared through EqualSecret.
            if (string.Join(",", keys) != "code,state" || pairs.Count(pair => pair.Item1 == "code") != 1 || pairs.Count(pair => pair.Item1 == "state") != 1 || !NativeOidcRules.EqualSecret(pairs.First(pair => pair.Item1 == "state").Item2, transaction.State)) throw NativeOidcRules.Fail("invalid-native-oidc-callback", "OIDC 登录回调参数或 state 无效。");
            var code = pairs.First(pair => pair.Item1 == "code").Item2;
            // The code must be 8 to 4096 characters with no whitespace or control characters.
            if (code.Length < 8 || code.Length > 4096 || NativeOidcRules.WhitespaceOrControl().IsMatch(code)) throw NativeOidcRules.Fail("invalid-native-oidc-callback", "OIDC 授权码无效。");
            var body = new List<(string key, string value)> { ("grant_type", "authorization_code"), ("code", code), ("redirect_uri", Config.RedirectUri), ("client_id", Config.ClientId), ("code_verifier", transaction.CodeVerifier) };
            if (!string.IsNullOrEmpty(Config.Resource)) body.Add(("resource", Config.Resource));
            // No prior refresh token is passed, so the token response must contain refresh_token
            // or it is rejected.
            return await TokenRequest(body, null).ConfigureAwait(false);
        }
        public Task<NativeOidcTokenSet> Refresh(string refreshToken)
        {
            // The current token is passed as the prior one, so a response without refresh_token
            // keeps it.
            var refresh = NativeOidcRules.RequireSecret(refreshToken, "invalid-native-oidc-refresh-credential");
            var body = new List<(string key, string value)> { ("grant_type", "refresh_token"), ("refresh_token", refresh), ("client_id", Config.ClientId), ("scope", string.Join(" ", Config.Scopes)) };
            if (!string.IsNullOrEmpty(Config.Resource)) body.Add(("resource", Config.Resource));
            return TokenRequest(body, refresh);
        }
        public async Task<string> Revoke(string refreshToken)
        {
            // Without a revocation endpoint it returns "not-configured" before checking the token.
            var endpoint = Config.RevocationEndpoint; if (endpoint == null) return "not-configured";
            var refresh = NativeOidcRules.RequireSecret(refreshToken, "invalid-native-oidc-refresh-credential");
            var response = await Fetch(endpoint, AccountFetch.Form(new FixedList<(string, string)>(new[] { ("token", refresh), ("token_type_hint", "refresh_token"), ("client_id", Config.ClientId) }))).ConfigureAwait(false);
            // The response body is not read; any non-success status fails.
            if (!response.Ok) throw NativeOidcRules.Fail("native-oidc-revocation-failed", "OIDC 远程退出失败。");
            return "succeeded";
        }
        private void ValidateTransaction(NativeOidcAuthorizationTransaction transaction)
        {
            // Fields must match Config and the secret patterns, and both timestamps must parse and
            // be exactly 300000 ms apart.
            if (transaction.ProviderId != Config.ProviderId || transaction.RedirectUri != Config.RedirectUri || !NativeOidcRules.OpaqueSecret().IsMatch(transaction.State) || !NativeOidcRules.OpaqueSecret().IsMatch(transaction.Nonce) || !NativeOidcRules.CodeVerifier().IsMatch(transaction.CodeVerifier) || double.IsNaN(JsDate.Parse(transaction.CreatedAt)) || double.IsNaN(JsDate.Parse(transaction.ExpiresAt)) || JsDate.Parse(transaction.ExpiresAt) - JsDate.Parse(transaction.CreatedAt) != 300000d)
                throw NativeOidcRules.Fail("invalid-native-oidc-transaction", "OIDC 本地登录事务无效。");
            // Rebuilding the URL from the stored state, nonce and verifier shows whether the URL
            // or those values were changed.
            if (transaction.AuthorizationUrl != AuthorizationUrl(transaction.State, transaction.Nonce, transaction.CodeVerifier)) throw NativeOidcRules.Fail("invalid-native-oidc-transaction", "OIDC 本地登录事务被修改。");
        }
        private async Task<AccountFetch.Response> Fetch(string url, byte[] form)
        {
            // Timeout defaults to 10000 ms; only network and timeout failures become
            // provider-unavailable, other exceptions pass through.
            try { return await AccountFetch.Send(http, HttpMethod.Post, url, new Dictionary<string, string> { ["Accept"] = "application/json" }, form, "application/x-www-form-urlencoded", Config.RequestTimeoutMs ?? 10000).ConfigureAwait(false); }
            catch (Exception exception) when (exception is AccountFetch.NetworkException || exception is AccountFetch.TimeoutException) { throw NativeOidcRules.Fail("native-oidc-provider-unavailable", "OIDC 服务当前不可用。"); }
        }
        private async Task<NativeOidcTokenSet> TokenRequest(List<(string key, string value)> body, string priorRefreshToken)
        {
            var response = await Fetch(Config.TokenEndpoint, AccountFetch.Form(body)).ConfigureAwait(false);
            // The body is parsed before the status check so a rejection can report a stable error
            // code taken from the JSON.
            var json = ReadBoundedJson(response);
            if (!response.Ok) throw NativeOidcRules.Fail(NativeOidcRules.StableTokenError(json), "OIDC 令牌请求被拒绝。");
            // The reply must be a JSON object with at most 16 members.
            if (json is not JsonObject obj || obj.Count > 16) throw NativeOidcRules.Fail("invalid-native-oidc-response", "OIDC 令牌响应结构无效。");
            var access = NativeOidcRules.RequireSecret(obj["access_token"], "invalid-native-oidc-response");
            var refresh = !obj.ContainsKey("refresh_token") ? priorRefreshToken : NativeOidcRules.RequireSecret(obj["refresh_token"], "invalid-native-oidc-response");
            var expires = JsJson.Num(obj["expires_in"]); var type = JsJson.Str(obj["token_type"]);
            // token_type must be "bearer" in any case, and expires_in a safe integer from 60 to
            // 86400 seconds.
            if (refresh is null || type is null || type.ToLowerInvariant() != "bearer" || !JsJson.IsSafeInteger(expires) || expires < 60 || expires > 86400) throw NativeOidcRules.Fail("invalid-native-oidc-response", "OIDC 令牌响应字段无效。");
            IReadOnlyList<string> scopes;
            if (obj.ContainsKey("scope"))
            {
                var raw = JsJson.Str(obj["scope"]);
                // A non-string scope yields an empty list, which the next check rejects; splitting
                // on single spaces and dropping empty pieces tolerates repeated spaces.
                scopes = raw is null ? Array.Empty<string>() : raw.Split(' ').Where(item => item.Length > 0).ToArray();
            }
            else scopes = Config.Scopes.ToArray();
            // Scopes must number 1 to 16, be distinct, match the scope pattern and include
            // "openid".
            if (scopes.Count < 1 || scopes.Count > 16 || scopes.Distinct(StringComparer.Ordinal).Count() != scopes.Count || !scopes.All(item => NativeOidcRules.Scope().IsMatch(item)) || !scopes.Contains("openid")) throw NativeOidcRules.Fail("invalid-native-oidc-response", "OIDC 返回的权限范围无效。");
            // Expiry becomes absolute: expires_in 3600 at now T gives T + 3600000 ms.
            return new NativeOidcTokenSet(access, refresh, NativeOidcRules.FixedIso(clock.NowMs() + expires!.Value * 1000), scopes);
        }
        private static JsonNode ReadBoundedJson(AccountFetch.Response response)
        {
            // A declared Content-Length over 65536 is refused early; an unparsable header is
            // ignored and the real body length is checked next.
            var length = response.Header("content-length"); if (length != null && long.TryParse(length.Trim(), out var parsed) && parsed > 65536L) throw NativeOidcRules.Fail("native-oidc-response-too-large", "OIDC 响应超过安全上限。");
            if (response.Body.Length > 65536) throw NativeOidcRules.Fail("native-oidc-response-too-large", "OIDC 响应超过安全上限。");
            // Decodes as strict UTF-8 and strips one leading BOM; any decoding or parsing failure
            // is reported as an invalid response.
            try { var text = Utf8.Strict.GetString(response.Body); if (text.Length > 0 && text[0] == '\uFEFF') text = text.Substring(1); return JsJson.Parse(text); }
            catch (Exception) { throw NativeOidcRules.Fail("invalid-native-oidc-response", "OIDC 响应无法解码。"); }
        }
    }
}
