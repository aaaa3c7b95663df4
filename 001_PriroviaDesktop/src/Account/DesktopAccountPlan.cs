/*
 * Fetches an account's plan and the public plan catalog over HTTP, and holds the results in memory
 * keyed by account. FetchPlan and FetchCatalog build their address with AccountUrl and then call
 * GetJson. GetJson turns session-ending or 401 answers to token-bearing requests into
 * AccountDeviceContractException, rejects any other failure, and parses the body. The service
 * validators then check the parsed JSON. DesktopAccountPlanCache tags each remembered value with
 * its account id, so reads for another or null account fall back to empty or false. The catalog is
 * shared across accounts and aged by an injectable clock.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Services;

namespace Prirovia.Desktop.Account;

/// <summary>查询账号权益。令牌只进请求头；失败如实抛错，绝不伪造套餐。</summary>
public static class DesktopAccountPlan
{
    public const int MaxBytes = 65536;
    const int TimeoutMs = 10000;
    public const string AuthRefusedCode = "desktop-account-plan-auth-refused";
    static string AccountUrl(string baseUrl, string path)
    {
        var url = JsUrl.Parse(baseUrl);
        // Only https is allowed, or plain http when the parsed URL is loopback. Credentials, query
        // and fragment are refused because callers append their own path and query.
        if (url is null
            || (url.Protocol != "https:"
                && (url.Protocol != "http:" || !url.Loopback)
                || url.Username != "" || url.Password != "" || url.Search != "" || url.Hash != ""))
            throw new InvalidOperationException("desktop-account-plan-url-invalid");
        var trailing = url.Pathname is "" ? "/" : url.Pathname;
        return url.Origin + (trailing.EndsWith('/') ? trailing[..^1] : trailing) + path;
    }

    static async Task<JsonNode> GetJson(HttpClient http, string url, string? accessToken)
    {
        var headers = new Dictionary<string, string> { ["Accept"] = "application/json" };
        if (accessToken is not null) headers["Authorization"] = "Bearer " + accessToken;
        var r = await AccountFetch.Send(http, HttpMethod.Get, url, headers, null, null, TimeoutMs).ConfigureAwait(false);
        var text = r.Text();
        // 账号服务以带顶层 code 的非 200 响应表达 refresh/设备会话失效。它们是同一种
        // need-login 状态，不能伪装成可自动重试的服务故障。
        if (r.Status != 200 && accessToken is not null)
        {
            // The coded session-ending check runs before the generic 401 mapping, so its specific
            // code wins. Both checks need a token, so catalog failures always end as plain
            // unavailable.
            var ending = HttpAccountDeviceProvider.SessionEndingAnswer(r.Status, text);
            if (ending is not null)
                throw new AccountDeviceContractException(ending, "登录已失效，请重新登录。");
            if (r.Status == (int)HttpStatusCode.Unauthorized)
                throw new AccountDeviceContractException(AuthRefusedCode, "账号登录已失效，请重新登录。");
        }
        // Even a 200 answer is refused when the body text is longer than 65536.
        if (r.Status != 200 || text.Length > MaxBytes)
            throw new InvalidOperationException("desktop-account-plan-unavailable");
        return JsJson.Parse(text);
    }

    public static async Task<AccountPlanResponse> FetchPlan(
        string baseUrl, string accessToken, HttpClient http)
    {
        // A missing, short (under 16 characters) or non-printable token fails here, before any
        // request is sent.
        if (accessToken is null || accessToken.Length < 16
            || !AccountRules.PrintableToken().IsMatch(accessToken))
            throw new InvalidOperationException("desktop-account-plan-auth-required");
        return AccountPlans.ValidateResponse(
            await GetJson(http, AccountUrl(baseUrl, "/v1/account/plan") + "?schemaVersion=3", accessToken).ConfigureAwait(false));
    }

    public static async Task<AccountPlanCatalog> FetchCatalog(string baseUrl, HttpClient http) =>
        AccountPlans.ValidateCatalog(
            await GetJson(http, AccountUrl(baseUrl, "/v1/account/plan-catalog"), null).ConfigureAwait(false));
}

/// <summary>账号运行期记忆。登录变化只覆盖同一账号，退出和账号变化必须清空。</summary>
public sealed class DesktopAccountPlanCache
{
    /// <summary>
    /// The clock is read only to time the catalog, in Unix milliseconds by default.
    /// </summary>
    readonly Func<double> now;
    (string AccountId, AccountPlanResponse Plan)? plan;
    (string AccountId, string Text)? reminder;
    (string AccountId, bool Available)? trial;
    (string AccountId, IReadOnlyList<JsonObject> Value)? subscriptions;
    (AccountPlanCatalog Value, double LoadedAt)? catalog;

    public DesktopAccountPlanCache(Func<double>? now = null)
    {
        this.now = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    public AccountPlanLimits? Plan(string? accountId) => Response(accountId)?.Plan;

    /// <summary>购买与续费是否可用。由服务端权益响应给出；无当前账号的响应时为否。</summary>
    public bool PurchaseOpen(string? accountId) => Response(accountId)?.PurchaseOpen ?? false;
    public bool HighFpsTrial(string? accountId) => Response(accountId)?.HighFpsTrial ?? false;

    /// <summary>
    /// Returns null when no account is given or the stored plan belongs to another account, so
    /// Plan, PurchaseOpen and HighFpsTrial fall back to null or false.
    /// </summary>
    AccountPlanResponse? Response(string? accountId) =>
        accountId is not null && plan?.AccountId == accountId ? plan.Value.Plan : null;

    public void RememberPlan(string accountId, AccountPlanResponse value) => plan = (accountId, value);
    /// <summary>
    /// Clears every per-account entry but keeps the catalog, which is not tied to an account.
    /// </summary>
    public void ForgetPlan()
    {
        plan = null;
        reminder = null;
        trial = null;
        subscriptions = null;
    }

    /// <summary>账号续费提醒只供当前会话展示；另一账号或退出后读不到上一账号内容。</summary>
    public string Reminder(string? accountId) =>
        accountId is not null && reminder?.AccountId == accountId ? reminder.Value.Text : "";

    /// <summary>
    /// Stores at most the first 200 characters.
    /// </summary>
    public void RememberReminder(string accountId, string text) =>
        reminder = (accountId, text.Length > 200 ? text[..200] : text);

    /// <summary>永久试用按账号记在内存里；另一账号读不到上一账号的状态。
    /// 未知状态按"可领取"处理，由服务端给出准确拒绝。</summary>
    public bool TrialAvailable(string? accountId) =>
        accountId is null || trial?.AccountId != accountId || trial.Value.Available;

    public void RememberTrialAvailable(string accountId, bool available) =>
        trial = (accountId, available);

    public IReadOnlyList<JsonObject> Subscriptions(string? accountId) =>
        accountId is null || subscriptions?.AccountId != accountId
            ? Array.Empty<JsonObject>()
            : subscriptions.Value.Value;

    /// <summary>
    /// Keeps only the first 16 entries, copied into a new list, so later changes to the caller's
    /// list are not seen here.
    /// </summary>
    public void RememberSubscriptions(string accountId, IReadOnlyList<JsonObject> value) =>
        subscriptions = (accountId, value.Take(16).ToList());

    public AccountPlanCatalog? Catalog() => catalog?.Value;

    /// <summary>10 分钟内复用规格表，不为轻量刷新再发一次请求。</summary>
    public bool CatalogFresh()
    {
        if (catalog is null) return false;
        var age = now() - catalog.Value.LoadedAt;
        // Example: loaded at 1,000,000 ms, it is still fresh at 1,599,999 and stale from
        // 1,600,000.
        return age < 600000;
    }

    public void RememberCatalog(AccountPlanCatalog value) => catalog = (value, now());
}
