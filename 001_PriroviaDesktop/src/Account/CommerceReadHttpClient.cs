/*
 * Reads commerce data (catalog, entitlements, resource policy, subscriptions, eligibility,
 * membership access, referral status) from one HTTPS origin, and binds referrals. Every reader
 * funnels through the private Request helper, which attaches a bearer token when asked, caps the
 * body size, parses it as JSON and maps failures to CommerceReadContractException codes. The
 * public helpers then pass the parsed node to a matching CommerceRead or Referral validator.
 * MembershipPromo and Campaign skip Request: they send no credentials and apply a tighter size
 * cap. BindReferral posts JSON and reports most server rejections as a result value rather than an
 * exception.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Account;

public sealed class CommerceReadHttpClient
{
    /// <summary>
    /// Ten seconds; the constructor only accepts values from 1,000 to 60,000 ms.
    /// </summary>
    private const int DefaultTimeoutMs = 10_000;
    private readonly string baseUrl;
    private readonly Func<Task<string>> accessToken;
    private readonly HttpClient http;
    private readonly int timeoutMs;

    public CommerceReadHttpClient(
        string baseUrl,
        Func<Task<string>> accessToken,
        HttpClient http,
        int timeoutMs = DefaultTimeoutMs)
    {
        // A null from Parse means the string could not be read as a URL at all, and it is reported
        // with the same code as a rejected scheme or shape.
        JsUrl url = JsUrl.Parse(baseUrl)
            ?? throw new CommerceReadContractException("invalid-commerce-url", "权益服务地址无效。");
        if ((url.Protocol != "https:" && (url.Protocol != "http:" || !url.Loopback))
            || url.Username != "" || url.Password != "" || url.Search != "" || url.Hash != ""
            || (url.Pathname != "" && url.Pathname != "/"))
        {
            throw new CommerceReadContractException(
                "invalid-commerce-url",
                "权益服务必须使用HTTPS；仅本机开发允许HTTP回环地址。");
        }
        // Only the origin is kept, so each call builds its URL as origin + "/v1/...".
        this.baseUrl = url.Origin;
        this.accessToken = accessToken;
        this.http = http;
        this.timeoutMs = timeoutMs;
        // This check runs after the fields are assigned, but a throw here still leaves no usable
        // instance.
        if (timeoutMs is < 1000 or > 60_000)
        {
            throw new CommerceReadContractException("invalid-commerce-timeout", "权益服务超时设置无效。");
        }
    }

    /// <summary>
    /// The catalog is the only Request-based read sent without a token; the other readers and
    /// ReferralMe set authenticated to true.
    /// </summary>
    public async Task<JsonObject> Catalog() =>
        CommerceRead.ValidateCatalog(await Request("/v1/catalog", authenticated: false).ConfigureAwait(false));

    public async Task<JsonObject> Entitlement() =>
        CommerceRead.ValidateEntitlement(await Request("/v1/entitlements/me", authenticated: true).ConfigureAwait(false));

    public async Task<JsonObject> ResourcePolicy() =>
        CommerceRead.ValidateResourcePolicy(await Request("/v1/resource-policy/me", authenticated: true).ConfigureAwait(false));

    public async Task<JsonObject> Subscriptions() =>
        CommerceRead.ValidateSubscriptions(await Request("/v1/subscriptions/all-channels/me", authenticated: true).ConfigureAwait(false));

    public async Task<JsonObject> PurchaseEligibility() =>
        CommerceRead.ValidateEligibility(await Request("/v1/subscriptions/eligibility/me", authenticated: true).ConfigureAwait(false));

    public async Task<JsonObject> MembershipAccess() =>
        CommerceRead.ValidateMembershipAccess(
            await Request("/v1/membership-access/me", authenticated: true).ConfigureAwait(false));

    /// <summary>
    /// True for codes meaning the promo is absent or malformed, as opposed to transient codes such
    /// as commerce-timeout, commerce-rate-limited or commerce-http-failed.
    /// </summary>
    public static bool PromoDefinitive(string code) =>
        code == "membership-promo-not-found" || code == "invalid-membership-promo-response";

    /// <summary>
    /// 会员横幅文案：公开只读、不带凭据、不触碰会话自愈。
    /// </summary>
    public async Task<MembershipPromoCopy> MembershipPromo()
    {
        AccountFetch.Response response;
        try
        {
            // No Authorization header is sent, so no session-ending check is made on failure.
            response = await AccountFetch.Send(http, HttpMethod.Get, baseUrl + "/v1/membership/promo",
                new Dictionary<string, string> { ["Accept"] = "application/json" },
                null, null, timeoutMs, default).ConfigureAwait(false);
        }
        catch (AccountFetch.TimeoutException)
        {
            throw new CommerceReadContractException("commerce-timeout", "权益服务请求超时。");
        }
        catch (Exception)
        {
            throw new CommerceReadContractException("commerce-network-failed", "无法连接权益服务。");
        }
        // Status 404 gets its own code before the generic non-OK check, which lets PromoDefinitive
        // recognise it.
        if (response.Status == 404)
        {
            throw new CommerceReadContractException("membership-promo-not-found", "会员横幅文案不存在。");
        }
        if (response.Status == 429)
        {
            throw new CommerceReadContractException("commerce-rate-limited", "权益服务请求过于频繁，请稍后重试。");
        }
        if (!response.Ok)
        {
            throw new CommerceReadContractException("commerce-http-failed", "权益服务请求失败。");
        }
        string body = response.Text();
        // The cap is 16,384 UTF-8 bytes, far below the 1,048,576 used by Request. A 16,385-byte
        // body fails with invalid-membership-promo-response, just like non-JSON.
        if (Encoding.UTF8.GetByteCount(body) > 16_384
            || !JsJson.TryParse(Encoding.UTF8.GetBytes(body), out JsonNode? copy))
        {
            throw PromoResponseError();
        }
        // A null from Validate (a wrong shape) maps to the same response error as an oversized or
        // unparseable body.
        return MembershipPromoCopy.Validate(copy) ?? throw PromoResponseError();
    }

    /// <summary>
    /// The campaign counterpart of PromoDefinitive: not-found and malformed-response codes are
    /// final, while all other codes are transient.
    /// </summary>
    public static bool CampaignDefinitive(string code) =>
        code == "membership-campaign-not-found" || code == "invalid-membership-campaign-response";

    /// <summary>
    /// 限时活动价：公开只读、不带凭据、不触碰会话自愈。响应是单一 JSON（不是 SSE）。
    /// </summary>
    public async Task<MembershipCampaign> Campaign()
    {
        AccountFetch.Response response;
        try
        {
            response = await AccountFetch.Send(http, HttpMethod.Get, baseUrl + "/v1/membership/campaign",
                new Dictionary<string, string> { ["Accept"] = "application/json" },
                null, null, timeoutMs, default).ConfigureAwait(false);
        }
        catch (AccountFetch.TimeoutException)
        {
            throw new CommerceReadContractException("commerce-timeout", "权益服务请求超时。");
        }
        catch (Exception)
        {
            throw new CommerceReadContractException("commerce-network-failed", "无法连接权益服务。");
        }
        if (response.Status == 404)
        {
            throw new CommerceReadContractException("membership-campaign-not-found", "活动价不存在。");
        }
        if (response.Status == 429)
        {
            throw new CommerceReadContractException("commerce-rate-limited", "权益服务请求过于频繁，请稍后重试。");
        }
        if (!response.Ok)
        {
            throw new CommerceReadContractException("commerce-http-failed", "权益服务请求失败。");
        }
        string body = response.Text();
        if (Encoding.UTF8.GetByteCount(body) > 16_384
            || !JsJson.TryParse(Encoding.UTF8.GetBytes(body), out JsonNode? copy))
        {
            throw CampaignResponseError();
        }
        // The parser reports a bad shape by throwing, so that exception is turned into the same
        // code CampaignDefinitive treats as final.
        try
        {
            return MembershipCampaigns.Parse(copy);
        }
        catch (MembershipCampaignContractException)
        {
            throw CampaignResponseError();
        }
    }

    private async Task<JsonNode> Request(string path, bool authenticated)
    {
        try
        {
            Dictionary<string, string> headers = new() { ["Accept"] = "application/json" };
            if (authenticated)
            {
                // The token is fetched on every call. A null token, or one that fails the
                // SafeToken pattern, is rejected before any network traffic.
                string? token = await accessToken().ConfigureAwait(false);
                if (token == null || !CommerceRead.SafeToken().IsMatch(token))
                {
                    throw new CommerceReadContractException(
                        "invalid-commerce-token",
                        "账号访问凭据无效。");
                }
                headers["Authorization"] = $"Bearer {token}";
            }
            AccountFetch.Response response = await AccountFetch.Send(
                http,
                HttpMethod.Get,
                baseUrl + path,
                headers,
                null,
                null,
                timeoutMs,
                default).ConfigureAwait(false);
            string body = response.Text();
            // The body is capped at 1 MiB (1,048,576 UTF-8 bytes), measured before parsing.
            if (Encoding.UTF8.GetByteCount(body) > 1_048_576)
            {
                throw new CommerceReadContractException("commerce-response-too-large", "权益服务响应超过安全上限。");
            }
            // JSON is parsed before the status is inspected, so an error status with a non-JSON
            // body surfaces as invalid-commerce-json rather than an HTTP code.
            if (!JsJson.TryParse(Encoding.UTF8.GetBytes(body), out JsonNode? value))
            {
                throw new CommerceReadContractException("invalid-commerce-json", "权益服务响应不是有效JSON。");
            }
            // For authenticated calls, a session-ending answer derived from status and body takes
            // precedence over the plain 401 mapping below.
            if (!response.Ok && authenticated)
            {
                var dead = HttpAccountDeviceProvider.SessionEndingAnswer(response.Status, body);
                if (dead != null)
                {
                    throw new CommerceReadContractException(dead, "登录已失效，请重新登录。");
                }
            }
            if (!response.Ok)
            {
                // Statuses 401 and 429 get specific codes; every other non-OK status becomes
                // commerce-http-failed.
                throw response.Status switch
                {
                    401 => new CommerceReadContractException("commerce-auth-required", "账号登录已失效，请重新登录。"),
                    429 => new CommerceReadContractException("commerce-rate-limited", "权益服务请求过于频繁，请稍后重试。"),
                    _ => new CommerceReadContractException("commerce-http-failed", "权益服务请求失败。"),
                };
            }
            return value;
        }
        catch (CommerceReadContractException)
        {
            throw;
        }
        catch (AccountFetch.TimeoutException)
        {
            throw new CommerceReadContractException("commerce-timeout", "权益服务请求超时。");
        }
        catch (Exception)
        {
            throw new CommerceReadContractException("commerce-network-failed", "无法连接权益服务。");
        }
    }

    /// <summary>
    /// Same authenticated path as the other readers, with platform fixed to windows in the query
    /// string.
    /// </summary>
    public async Task<ReferralStatus> ReferralMe() =>
        Referral.Parse(await Request("/v1/referral/me?platform=windows", authenticated: true).ConfigureAwait(false));

    /// <summary>
    /// The token is checked the same way as in Request, but the JSON body is posted. Apart from
    /// session-ending answers and 401, a rejected bind comes back as a ReferralBindResult carrying
    /// an error code rather than an exception.
    /// </summary>
    public async Task<ReferralBindResult> BindReferral(string code, string clientBuild, string deviceId)
    {
        AccountFetch.Response response;
        try
        {
            string? token = await accessToken().ConfigureAwait(false);
            if (token == null || !CommerceRead.SafeToken().IsMatch(token))
            {
                throw new CommerceReadContractException(
                    "invalid-commerce-token",
                    "账号访问凭据无效。");
            }
            Dictionary<string, string> headers = new()
            {
                ["Accept"] = "application/json",
                ["Authorization"] = $"Bearer {token}",
            };
            response = await AccountFetch.SendJson(
                http,
                HttpMethod.Post,
                baseUrl + "/v1/referral/bind",
                headers,
                Referral.BindBody(code, clientBuild, deviceId),
                timeoutMs,
                default).ConfigureAwait(false);
        }
        catch (CommerceReadContractException)
        {
            throw;
        }
        catch (AccountFetch.TimeoutException)
        {
            throw new CommerceReadContractException("commerce-timeout", "权益服务请求超时。");
        }
        catch (Exception)
        {
            throw new CommerceReadContractException("commerce-network-failed", "无法连接权益服务。");
        }
        string body = response.Text();
        JsonNode? value = null;
        // Parsing is skipped for bodies over 1 MiB; in that case, or for non-JSON, parsed is false
        // and value stays null.
        bool parsed = Encoding.UTF8.GetByteCount(body) <= 1_048_576
            && JsJson.TryParse(Encoding.UTF8.GetBytes(body), out value);
        if (!response.Ok)
        {
            var dead = HttpAccountDeviceProvider.SessionEndingAnswer(response.Status, body);
            if (dead != null)
            {
                throw new CommerceReadContractException(dead, "登录已失效，请重新登录。");
            }
        }
        if (response.Status == 401)
        {
            throw new CommerceReadContractException("commerce-auth-required", "账号登录已失效，请重新登录。");
        }
        if (!response.Ok)
        {
            // The server's own error code is used when the body parses and supplies one; otherwise
            // referral-bind-failed.
            string error = parsed
                ? Referral.ErrorCode(value) ?? "referral-bind-failed"
                : "referral-bind-failed";
            return new ReferralBindResult(null, error);
        }
        // Success needs an OK status, a JSON object, and a binding field that ParseBinding
        // accepts. Anything less yields referral-bind-failed.
        if (parsed && value is JsonObject result && Referral.ParseBinding(result["binding"]) is { } binding)
        {
            return new ReferralBindResult(binding, null);
        }
        return new ReferralBindResult(null, "referral-bind-failed");
    }

    /// <summary>
    /// These shared factories keep the codes that PromoDefinitive and CampaignDefinitive test in
    /// one place.
    /// </summary>
    internal static CommerceReadContractException PromoResponseError() =>
        new("invalid-membership-promo-response", "会员横幅文案响应结构无效。");

    internal static CommerceReadContractException CampaignResponseError() =>
        new("invalid-membership-campaign-response", "活动价数据无效。");
}
