/*
 * Checks the JSON responses for the product catalog, an entitlement, subscriptions, purchase
 * eligibility, the account resource policy and membership access against exact shapes, and hands
 * back a deep clone of the response once it passes. Each public Validate method first demands an
 * exact key set and a schemaVersion of 1, then applies field rules through private predicates and
 * the generated regexes. Cross-field rules tie hasAccess to the status and fix the order of
 * timestamps. The failure types differ: most methods throw through Fail, the resource policy
 * throws ContractException, and membership access throws InvalidOperationException.
 * MembershipPlanTier expects a response that has already passed ValidateMembershipAccess.
 */
using System.Collections.Frozen;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Account;

/// <summary>
/// 商品目录、权益、订阅、购买资格、账号资源策略与会员权限响应的严格结构验证；
/// 验证通过后返回响应的深拷贝。
/// </summary>
public static partial class CommerceRead
{
    public const int SchemaVersion = 1;
    public const int MaxResponseBytes = 1 * 1024 * 1024;
    /// <summary>
    /// Upper bound, 30 × 1000, on recheckAt minus checkedAt in ValidateMembershipAccess; the two
    /// parsed times are compared directly against it.
    /// </summary>
    public const double MembershipRecheckMaxMs = 30 * 1000;

    /// <summary>
    /// Visible ASCII only, so no spaces or control characters, between 24 and 8192 characters long.
    /// </summary>
    [GeneratedRegex("^[\\x21-\\x7e]{24,8192}\\z")]
    internal static partial Regex SafeToken();
    /// <summary>
    /// Starts with a lowercase letter and allows 2 to 32 characters in total, so a one-letter
    /// provider such as "a" is rejected.
    /// </summary>
    [GeneratedRegex("^[a-z][a-z0-9-]{1,31}\\z")]
    private static partial Regex Provider();
    /// <summary>
    /// Same shape as Provider but also allows '.' and '_', with 2 to 64 characters in total.
    /// </summary>
    [GeneratedRegex("^[a-z][a-z0-9._-]{1,63}\\z")]
    private static partial Regex CatalogId();
    /// <summary>
    /// Any 1 to 192 visible ASCII characters, with no other structure required.
    /// </summary>
    [GeneratedRegex("^[\\x21-\\x7e]{1,192}\\z")]
    private static partial Regex OpaqueId();
    /// <summary>
    /// Only the exact form YYYY-MM-DDTHH:MM:SS.mmmZ matches: exactly three millisecond digits and a
    /// literal Z, with no offset allowed.
    /// </summary>
    [GeneratedRegex("^\\d{4}-\\d{2}-\\d{2}T\\d{2}:\\d{2}:\\d{2}\\.\\d{3}Z\\z")]
    private static partial Regex CanonicalTimeText();

    /// <summary>
    /// Needs both the fixed text shape and AccountRules.IsIso, so it is stricter than NullableTime,
    /// which only calls IsIso.
    /// </summary>
    private static bool CanonicalTime(JsonNode? value)
        => JsJson.Str(value) is { } text && CanonicalTimeText().IsMatch(text) && AccountRules.IsIso(value);

    /// <summary>
    /// Only builds the exception; callers must throw it themselves.
    /// </summary>
    private static CommerceReadContractException Fail(string code, string message) => new(code, message);

    /// <summary>
    /// A missing or JSON-null time counts as valid here; the callers apply any presence rules.
    /// </summary>
    private static bool NullableTime(JsonNode? value) => value is null || AccountRules.IsIso(value);

    /// <summary>
    /// 商品目录最多 100 个商品，且 (provider, providerProductId) 在目录中必须唯一。
    /// </summary>
    public static JsonObject ValidateCatalog(JsonNode value)
    {
        // Every element is confirmed by ValidProduct before the duplicate pass below, which relies
        // on that when it reads provider and providerProductId without checks.
        if (value is not JsonObject obj || !JsJson.HasExactKeys(obj, "schemaVersion", "products")
            || JsJson.Num(obj["schemaVersion"]) != 1 || obj["products"] is not JsonArray products
            || products.Count > 100 || !products.All(ValidProduct))
            throw Fail("invalid-commerce-catalog-response", "商品目录响应结构无效。");
        // provider 与 providerProductId 之间的 '\0' 由 provider 正则 ^[a-z][a-z0-9-]{1,31}$ 排除，
        // 因此拼接后的键与 (provider, providerProductId) 元组一一对应。
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var product in products)
            if (!seen.Add($"{JsJson.Str(product!["provider"])}\0{JsJson.Str(product!["providerProductId"])}"))
                throw Fail("invalid-commerce-catalog-response", "商品目录包含重复商品。");
        // The clone gives the caller a tree that is detached from the input node.
        return (JsonObject)obj.DeepClone();
    }

    /// <summary>
    /// amountMinor must be a safe integer of at least 0, so a free product with amountMinor 0
    /// passes. displayName must be 1 to 96 characters with no surrounding whitespace under
    /// JsTrimmed.
    /// </summary>
    private static bool ValidProduct(JsonNode? value)
        => value is JsonObject o && JsJson.HasExactKeys(o, "provider", "providerProductId", "planId", "entitlementCode", "displayName", "currency", "amountMinor")
            && AccountRules.Test(Provider(), o["provider"]) && AccountRules.Test(OpaqueId(), o["providerProductId"])
            && AccountRules.Test(CatalogId(), o["planId"]) && AccountRules.Test(CatalogId(), o["entitlementCode"])
            && JsJson.Str(o["displayName"]) is { Length: >= 1 and <= 96 } d && LoginDevicesContract.JsTrimmed(d)
            && JsJson.Str(o["currency"]) is "CNY" or "USD" && JsJson.IsSafeInteger(JsJson.Num(o["amountMinor"]))
            && JsJson.Num(o["amountMinor"]) is { } amount && amount >= 0;

    public static JsonObject ValidateEntitlement(JsonNode value)
    {
        if (value is not JsonObject obj || !JsJson.HasExactKeys(obj, "schemaVersion", "entitlement")
            || JsJson.Num(obj["schemaVersion"]) != 1 || !ValidEntitlement(obj["entitlement"]))
            throw Fail("invalid-commerce-entitlement-response", "权益响应结构无效。");
        return (JsonObject)obj.DeepClone();
    }

    /// <summary>
    /// Returns false instead of throwing, so ValidateEntitlement can report a single error code for
    /// every structural or cross-field failure.
    /// </summary>
    private static bool ValidEntitlement(JsonNode? value)
    {
        if (value is not JsonObject o || !JsJson.HasExactKeys(o,
                "entitlementCode", "status", "hasAccess", "validFrom", "validUntil", "revision", "updatedAt")
            || !AccountRules.Test(CatalogId(), o["entitlementCode"])
            || !EntitlementStatuses.Contains(JsJson.JsString(o["status"]))
            || JsJson.Bool(o["hasAccess"]) is not { } hasAccess
            || !NullableTime(o["validFrom"]) || !NullableTime(o["validUntil"])
            || !JsJson.IsSafeInteger(JsJson.Num(o["revision"]))
            || JsJson.Num(o["revision"]) is not { } revision || revision < 0 || !AccountRules.IsIso(o["updatedAt"]))
            return false;
        var status = JsJson.Str(o["status"]);
        // hasAccess must match the status: for example, "pending" with hasAccess true fails, and
        // "grace" with hasAccess false also fails.
        if (hasAccess != (status is "active" or "grace" or "conflict"))
            return false;
        // Without access, both validity bounds must be null. With access, both must be present and
        // validUntil must be strictly later, so equal times are rejected.
        return !hasAccess
            ? o["validFrom"] is null && o["validUntil"] is null
            : o["validFrom"] is not null && o["validUntil"] is not null
                && AccountRules.ParseTime(o["validUntil"]) > AccountRules.ParseTime(o["validFrom"]);
    }

    public static JsonObject ValidateSubscriptions(JsonNode value)
    {
        if (value is not JsonObject obj || !JsJson.HasExactKeys(obj, "schemaVersion", "subscriptions")
            || JsJson.Num(obj["schemaVersion"]) != 1 || obj["subscriptions"] is not JsonArray subs
            || subs.Count > 256 || !subs.All(ValidSubscription))
            throw Fail("invalid-commerce-subscriptions-response", "订阅响应结构无效。");
        return (JsonObject)obj.DeepClone();
    }

    /// <summary>
    /// provider here is limited to three fixed store names rather than the Provider regex. A trial
    /// implies trialUsed, so introductoryTrial true with trialUsed false is rejected.
    /// </summary>
    private static bool ValidSubscription(JsonNode? item)
        => item is JsonObject o && JsJson.HasExactKeys(o, "provider", "providerProductId", "state", "autoRenewEnabled",
                "nextProviderProductId", "validUntil", "introductoryTrial", "trialUsed")
            && JsJson.Str(o["provider"]) is "apple-app-store" or "wechat-app-pay" or "alipay-app-pay"
            && AccountRules.Test(OpaqueId(), o["providerProductId"])
            && JsJson.Str(o["state"]) is "active" or "grace" or "billing-retry" or "expired" or "revoked"
            && (o["autoRenewEnabled"] is null || JsJson.Bool(o["autoRenewEnabled"]) is not null)
            && (o["nextProviderProductId"] is null || AccountRules.Test(OpaqueId(), o["nextProviderProductId"]))
            && AccountRules.IsIso(o["validUntil"])
            && JsJson.Bool(o["introductoryTrial"]) is { } intro && JsJson.Bool(o["trialUsed"]) is { } used
            && (!intro || used);

    public static JsonObject ValidateEligibility(JsonNode value)
    {
        // reason must be null exactly when canStartPurchase is true. For example, false with a
        // null reason fails, and true with "membership-active" also fails.
        if (value is not JsonObject obj || !JsJson.HasExactKeys(obj, "schemaVersion", "eligibility")
            || JsJson.Num(obj["schemaVersion"]) != 1 || obj["eligibility"] is not JsonObject e
            || !JsJson.HasExactKeys(e, "canStartPurchase", "reason", "accountTrialAvailable")
            || JsJson.Bool(e["canStartPurchase"]) is not { } can || JsJson.Bool(e["accountTrialAvailable"]) is null
            || e["reason"] is not null && JsJson.Str(e["reason"]) is not ("membership-active" or "renewal-still-enabled" or "renewal-state-unconfirmed")
            || can == (e["reason"] is not null))
            throw Fail("invalid-commerce-eligibility-response", "购买资格响应结构无效。");
        return (JsonObject)obj.DeepClone();
    }

    /// <summary>
    /// Accepts only entitlementCode "personal", with maxHosts from 1 to 10000 and
    /// maxConcurrentRemoteSessions from 1 to 8, both inclusive.
    /// </summary>
    public static JsonObject ValidateResourcePolicy(JsonNode value)
    {
        if (value is not JsonObject obj || !JsJson.HasExactKeys(obj, "schemaVersion", "policy")
            || JsJson.Num(obj["schemaVersion"]) != 1 || obj["policy"] is not JsonObject p
            || !JsJson.HasExactKeys(p, "entitlementCode", "maxHosts", "maxConcurrentRemoteSessions")
            || JsJson.Str(p["entitlementCode"]) != "personal"
            || !JsJson.IsSafeInteger(JsJson.Num(p["maxHosts"])) || JsJson.Num(p["maxHosts"])! is < 1 or > 10000
            || !JsJson.IsSafeInteger(JsJson.Num(p["maxConcurrentRemoteSessions"])) || JsJson.Num(p["maxConcurrentRemoteSessions"])! is < 1 or > 8)
            throw new ContractException("invalid-account-resource-policy-response", "账号资源策略响应结构无效。");
        return (JsonObject)obj.DeepClone();
    }

    /// <summary>
    /// Compares by position, so the same names in a different order, or one extra entry, fail.
    /// </summary>
    private static bool ExactList(JsonNode? value, IReadOnlyList<string> expected)
        => value is JsonArray array && array.Count == expected.Count
            && expected.Select((key, index) => JsJson.Str(array[index]) == key).All(ok => ok);

    /// <summary>
    /// 会员权限响应的 fail-closed 验证：能力列表必须与 MemberCapabilities / ExemptCapabilities 逐项一致；
    /// hasAccess 当且仅当 entitlementStatus 为 active / grace / conflict；recheckAt 必须晚于 checkedAt，
    /// 且间隔不超过 MembershipRecheckMaxMs；有权限时 validUntil 必须晚于 checkedAt 且不早于 recheckAt。
    /// </summary>
    public static JsonObject ValidateMembershipAccess(JsonNode value)
    {
        static Exception Bad() => new InvalidOperationException("会员权限响应结构无效。");
        // The two-key top level is checked by count plus containment rather than by HasExactKeys.
        if (value is not JsonObject obj || obj.Count != 2 || !obj.ContainsKey("schemaVersion") || !obj.ContainsKey("access")
            || JsJson.Num(obj["schemaVersion"]) != 1 || obj["access"] is not JsonObject access) throw Bad();
        var keys = new List<string>
        {
            "entitlementStatus", "hasAccess", "validUntil", "checkedAt", "recheckAt", "revision",
            "memberCapabilities", "exemptCapabilities",
        };
        // planTier 为可选键：active / grace / conflict 时只允许 "pro" 或 "flagship"，其余状态时必须为 null。
        if (access.ContainsKey("planTier")) keys.Add("planTier");
        // Equal counts plus containment of every expected key means the key set is exact: no
        // extras and nothing missing.
        if (access.Count != keys.Count || !keys.All(access.ContainsKey)) throw Bad();
        // A non-string status is mapped to "\0", which is never among EntitlementStatuses, so
        // Contains returns false.
        if (!EntitlementStatuses.Contains(JsJson.Str(access["entitlementStatus"]) ?? "\0")
            || JsJson.Bool(access["hasAccess"]) is not { } hasAccess || !CanonicalTime(access["checkedAt"])
            || !CanonicalTime(access["recheckAt"])
            || !JsJson.IsSafeInteger(JsJson.Num(access["revision"]))
            || JsJson.Num(access["revision"]) is not { } revision || revision < 0
            || !ExactList(access["memberCapabilities"], MemberCapabilities) || !ExactList(access["exemptCapabilities"], ExemptCapabilities)
            || access["validUntil"] is not null && !CanonicalTime(access["validUntil"])) throw Bad();
        var checkedAt = AccountRules.ParseTime(access["checkedAt"]);
        var recheckAt = AccountRules.ParseTime(access["recheckAt"]);
        var active = JsJson.Str(access["entitlementStatus"]) is "active" or "grace" or "conflict";
        if (access.ContainsKey("planTier") && (active ? JsJson.Str(access["planTier"]) is not ("pro" or "flagship") : access["planTier"] is not null)) throw Bad();
        // If checkedAt is T, recheckAt T+30000 passes and T+30001 fails. With access, validUntil
        // must be later than checkedAt and no earlier than recheckAt, so validUntil equal to
        // recheckAt passes.
        if (hasAccess != active || recheckAt <= checkedAt || recheckAt - checkedAt > MembershipRecheckMaxMs
            || hasAccess && (access["validUntil"] is null
                || AccountRules.ParseTime(access["validUntil"]) <= checkedAt
                || recheckAt > AccountRules.ParseTime(access["validUntil"])))
            throw Bad();
        return (JsonObject)obj.DeepClone();
    }

    /// <summary>
    /// 从已经 ValidateMembershipAccess 验证的响应读取会员档位：无权限时为 null，
    /// 有权限但未携带 planTier 时为 "pro"。
    /// </summary>
    public static string? MembershipPlanTier(JsonObject response)
    {
        // The cast and the null-forgiving operator rely on the response having passed
        // ValidateMembershipAccess first.
        var access = (JsonObject)response["access"]!;
        if (JsJson.Bool(access["hasAccess"]) != true) return null;
        return JsJson.Str(access["planTier"]) ?? "pro";
    }

    /// <summary>
    /// The order of entries matters, because ExactList checks the response lists against these
    /// element by element.
    /// </summary>
    public static readonly IReadOnlyList<string> MemberCapabilities
        = new FixedList<string>(new[] { "remote-control", "desktop-reminders", "microphone-input", "remote-power" });
    public static readonly IReadOnlyList<string> ExemptCapabilities
        = new FixedList<string>(new[] { "account-management", "security-management", "purchase-management", "support" });
    /// <summary>
    /// Seven statuses are listed; only active, grace and conflict grant access in the cross-field
    /// checks above.
    /// </summary>
    private static readonly string[] EntitlementStatuses = { "none", "pending", "active", "grace", "expired", "revoked", "conflict" };
}
