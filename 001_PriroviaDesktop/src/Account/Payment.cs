/*
 * Turns commerce server JSON into display state for the desktop account surface. Present builds a
 * ready view from catalog, entitlement and policy objects, Failure builds a failed view from an
 * error code, and Unavailable and Idle cover the states before a read. Identity then reduces a
 * view to a compact membership identity by its Phase and its exact Title text, so the titles in
 * Present and the cases in Identity must change together. The subscription helpers derive tier and
 * billing from a product id by regex, pick the live subscription, and find the first one that
 * warrants a renewal notice.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Account;

// ============================================================================
// Desktop commerce presentation: the native payment order record (WeChat
// Native Pay or Alipay page-pay), the entitlement view shown on the account
// surface, the compact membership identity, and subscription renewal notices.
// ----------------------------------------------------------------------------

public sealed record DesktopNativeOrder(
    string OrderId,
    string ProviderProductId,
    long AmountMinor,
    string Currency,
    // For WeChat: the payment deep link, rendered as a QR code. For Alipay
    // page-pay: the page to open in the user's browser, with Channel set to
    // "alipay-page-pay".
    string CodeUrl,
    string ExpiresAt,
    // The payment channel of this order; defaults to WeChat Native Pay.
    string Channel = "wechat-native-pay")
{
    /// <summary>
    /// The deep link is a web URL, not QR content, when this is true.
    /// Clients must open it instead of rendering it as a QR code.
    /// </summary>
    public bool PagePay => Channel == "alipay-page-pay";
}

/// <summary>Contract violation in desktop native payment.</summary>
public sealed class DesktopPaymentContractException(string code, string message)
    : ContractException(code, message)
{
}

/// <summary>
/// Phases produced here are "unavailable", "idle", "ready" and "failed"; Identity also accepts
/// "loading". Products is non-empty only for a ready view without entitlement, and ResourcePolicy
/// is null unless the view is ready and the status is not pending.
/// </summary>
public sealed record DesktopCommerceView(
    bool Configured,
    string Phase,
    string Title,
    string Detail,
    IReadOnlyList<(string Name, string Price)> Products,
    (int Hosts, int Sessions)? ResourcePolicy);

/// <summary>
/// Structured presentation identity for the desktop status surface:
/// the kind, the display label and an optional period detail.
/// </summary>
public sealed record DesktopMembershipIdentity(
    string Kind,
    string Label,
    string? Period);

public static partial class DesktopCommerce
{
    /// <summary>
    /// Matches flagship only as a whole dot-separated segment: "x.flagship.annual" and "flagship"
    /// match, while "superflagship" or "flagship2" do not.
    /// </summary>
    [GeneratedRegex("(?:^|\\.)flagship(?:\\.|$)")]
    private static partial Regex FlagshipProduct();

    /// <summary>
    /// Case-insensitive substring match, so "yearly" or "ANNUAL" anywhere in the id counts.
    /// </summary>
    [GeneratedRegex("annual|year", RegexOptions.IgnoreCase)]
    private static partial Regex AnnualProduct();

    [GeneratedRegex("month", RegexOptions.IgnoreCase)]
    private static partial Regex MonthProduct();

    /// <summary>
    /// Only these states count as live in LiveSubscription; any other state is skipped even when
    /// its validUntil is still in the future.
    /// </summary>
    private static readonly string[] LiveStates = ["active", "grace", "billing-retry"];

    /// <summary>Commerce is not configured.</summary>
    public static readonly DesktopCommerceView Unavailable =
        new(false, "unavailable", "", null, [], null);

    /// <summary>No entitlement read has happened yet.</summary>
    public static readonly DesktopCommerceView Idle =
        new(true, "idle", "尚未读取权益", null, [], null);

    /// <summary>
    /// Assumes 100 minor units per major unit and always prints two decimals. CNY gets the yuan
    /// sign, USD gets "US$", and any other code is used as the prefix itself: ("CNY", 123456) gives
    /// "¥1,234.56", while ("EUR", 100) gives "EUR1.00".
    /// </summary>
    public static string DisplayPrice(string currency, long amountMinor)
    {
        var code = currency switch
        {
            "CNY" => "\u00A5",
            "USD" => "US$",
            _ => currency,
        };

        // The sign is split off so the division and modulo work on the magnitude: -150 becomes "-"
        // plus 1 and 50, giving "-¥1.50" rather than a negative cents part.
        var sign = amountMinor < 0 ? "-" : "";
        long absolute = Math.Abs(amountMinor);
        var major = (absolute / 100).ToString("#,0", CultureInfo.InvariantCulture);
        var cents = (absolute % 100).ToString("00", CultureInfo.InvariantCulture);
        return $"{sign}{code}{major}.{cents}";
    }

    public static string RemainingDays(string validUntil, double nowMs)
    {
        double expiry = JsDate.Parse(validUntil);
        // The difference is in milliseconds and rounded up to whole days, so 36 hours left shows 2
        // days. A past expiry clamps to 0, which shows the due-today text instead of a negative
        // count.
        double days = Math.Max(0, Math.Ceiling((expiry - nowMs) / 86_400_000d));
        return days == 0
            ? "今天到期"
            : $"剩余 {days.ToString(CultureInfo.InvariantCulture)} 天";
    }

    public static DesktopCommerceView Present(
        JsonObject catalog,
        JsonObject entitlementResponse,
        JsonObject policyResponse,
        double nowMs)
    {
        // The entitlement and policy objects are cast directly, so a missing or non-object value
        // throws here instead of producing a Failure view.
        var entitlement = (JsonObject)entitlementResponse["entitlement"]!;
        var status = JsJson.Str(entitlement["status"]);
        // Active and grace show the remaining days only when validUntil is present. Any status
        // outside the listed ones falls to the multi-channel attention message.
        var validUntil = JsJson.Str(entitlement["validUntil"]);
        (string title, string? detail) = status switch
        {
            "none" => ("当前无有效权益", null),
            "pending" => ("权益正在确认", "渠道确认完成前不会开通付费权益"),
            "active" => ("个人版已生效", validUntil is null ? null : RemainingDays(validUntil, nowMs)),
            "grace" => ("个人版暂时可用", validUntil is null ? null : RemainingDays(validUntil, nowMs)),
            "expired" => ("权益已到期", null),
            "revoked" => ("权益已撤销", "退款或渠道撤销后权益不会继续生效"),
            _ => ("权益需要处理", "检测到多渠道权益，请勿重复购买"),
        };
        // Purchasable products are listed only when nothing is active or pending, and App Store
        // products are left out. Each product needs a currency and a numeric amountMinor, or the
        // null-forgiving accesses throw.
        var products = status is "none" or "expired" or "revoked"
            ? catalog["products"]!.AsArray().OfType<JsonObject>()
                .Where(product => JsJson.Str(product["provider"]) != "apple-app-store")
                .Select(product => (
                    JsJson.Str(product["displayName"]),
                    DisplayPrice(JsJson.Str(product["currency"])!, (long)JsJson.Num(product["amountMinor"])!.Value)))
                .ToList()
            : [];
        // The policy object is read for every status, but the host and session limits are reported
        // only when the entitlement is not pending.
        var authorization = (JsonObject)policyResponse["policy"]!;
        return new(
            true,
            "ready",
            title,
            detail,
            products,
            status == "pending"
                ? null
                : ((int)JsJson.Num(authorization["maxHosts"])!.Value,
                   (int)JsJson.Num(authorization["maxConcurrentRemoteSessions"])!.Value));
    }

    public static DesktopCommerceView Failure(string code)
    {
        // Authentication, rate-limit and validation codes get specific messages; any other code,
        // including an unknown one, gets the generic retry text.
        string detail = code switch
        {
            "commerce-auth-required"
            or "invalid-commerce-token" => "账号登录已失效，请重新登录",
            "commerce-rate-limited" => "请求过于频繁，请稍后重试",
            "invalid-commerce-catalog-response"
            or "invalid-commerce-entitlement-response"
            or "invalid-account-resource-policy-response" => "权益数据未通过安全校验",
            _ => "暂时无法读取权益，请稍后重试",
        };
        return new(true, "failed", "读取未完成", detail, [], null);
    }

    /// <summary>
    /// Compact membership identity from the current view. A failed read
    /// carries no success detail into the identity.
    /// </summary>
    public static DesktopMembershipIdentity Identity(
        DesktopCommerceView? view,
        string? tier) =>
        view is null || view.Phase == "idle"
            ? new DesktopMembershipIdentity("pending", "权益尚未读取", null)
            : view.Phase == "unavailable"
                ? new DesktopMembershipIdentity("unavailable", "专业版暂未开放", null)
                : view.Phase == "failed"
                    ? new DesktopMembershipIdentity("failed", "权益暂不可用", null)
                    : view.Phase == "loading"
                        ? new DesktopMembershipIdentity("pending", "正在读取权益…", null)
                        : view.Title switch
                        {
                            "个人版已生效" or "个人版暂时可用" =>
                                new DesktopMembershipIdentity(
                                    "vip",
                                    tier == "flagship"
                                        ? AccountPlans.Names["flagship"]
                                        : AccountPlans.Names["pro"],
                                    view.Detail),
                            "权益正在确认" =>
                                new DesktopMembershipIdentity(
                                    "pending",
                                    "权益确认中",
                                    null),
                            "权益需要处理" =>
                                new DesktopMembershipIdentity(
                                    "attention",
                                    "权益需处理",
                                    null),
                            "当前无有效权益" or "权益已到期" or "权益已撤销" =>
                                new DesktopMembershipIdentity(
                                    "standard",
                                    "免费版",
                                    null),
                            _ => new DesktopMembershipIdentity(
                                "standard",
                                view.Title.Length > 0
                                    ? view.Title
                                    : "免费版",
                                view.Detail),
                        };

    /// <summary>
    /// Identity drops the detail of a failed view, so the settings surface restores it here.
    /// Otherwise it shows the identity's period, which is set for vip identities and for the
    /// fallback title case.
    /// </summary>
    public static string? SettingsDetail(
        DesktopCommerceView? view,
        DesktopMembershipIdentity identity) =>
        view is not null && view.Phase == "failed"
            ? view.Detail
            : identity.Period;

    /// <summary>Billing kind of a product: annual or monthly auto-renewal.</summary>
    public static string? ProductBilling(string productId)
    {
        // Annual is tested first, so an id matching both patterns, such as "month.annual", is
        // billed as annual.
        if (AnnualProduct().IsMatch(productId))
        {
            return "annual";
        }
        if (MonthProduct().IsMatch(productId))
        {
            return "monthly-auto";
        }
        return null;
    }

    /// <summary>
    /// Tier comes from the flagship segment and billing from ProductBilling. "a.flagship.annual"
    /// gives flagship and annual, while an id with neither billing word returns null without
    /// looking up the catalog.
    /// </summary>
    public static AccountPlanOffer? ProductOffer(AccountPlanCatalog catalog, JsonObject subscription)
    {
        // A missing product id becomes the empty string, which matches no pattern and so yields a
        // pro tier with no billing, and therefore no offer.
        string productId = JsJson.Str(subscription["providerProductId"]) ?? "";
        string tier = FlagshipProduct().IsMatch(productId)
            ? "flagship"
            : "pro";
        string? billing = ProductBilling(productId);
        return billing is null
            ? null
            : AccountPlans.ChannelOffer(
                catalog,
                JsJson.Str(subscription["provider"]) ?? "",
                tier,
                billing);
    }

    /// <summary>
    /// Missing state and validUntil values become empty strings rather than nulls.
    /// </summary>
    public static PlanSubscriptionFacts Facts(JsonObject subscription) =>
        new(
            JsJson.Str(subscription["state"]) ?? "",
            JsJson.Bool(subscription["autoRenewEnabled"]),
            JsJson.Str(subscription["validUntil"]) ?? "",
            JsJson.Bool(subscription["introductoryTrial"]));

    /// <summary>
    /// Keeps subscriptions in a live state whose validUntil is strictly after now, then returns the
    /// one that expires last, or null when none qualify.
    /// </summary>
    public static JsonObject? LiveSubscription(IEnumerable<JsonObject> subscriptions, double nowMs)
    {
        return subscriptions
            .Where(item =>
                LiveStates.Contains(JsJson.Str(item["state"]))
                && JsDate.Parse(JsJson.Str(item["validUntil"]) ?? "") > nowMs)
            .OrderByDescending(item => JsDate.Parse(JsJson.Str(item["validUntil"])))
            .FirstOrDefault();
    }

    /// <summary>
    /// Yields the empty string when no subscription needs a notice.
    /// </summary>
    public static string RenewalReminder(
        IEnumerable<JsonObject> subscriptions,
        AccountPlanCatalog catalog,
        double nowMs) =>
        RenewalNotice(subscriptions, catalog, nowMs)?.Display(nowMs) ?? "";

    public static AccountPlanRenewalNotice? RenewalNotice(
        IEnumerable<JsonObject> subscriptions,
        AccountPlanCatalog catalog,
        double nowMs)
    {
        // Input order decides which notice wins, because the first subscription whose reminder
        // text is non-empty is returned.
        foreach (var subscription in subscriptions)
        {
            var offer = ProductOffer(catalog, subscription);
            // The offer price is passed as null when no offer matched, so the reminder is computed
            // without a price. Facts are rebuilt for the returned notice from the same JSON.
            if (AccountPlans.RenewalReminder(
                Facts(subscription),
                nowMs,
                offer is null ? null : AccountPlans.OfferPriceText(offer)).Length > 0)
            {
                return new AccountPlanRenewalNotice(Facts(subscription), offer);
            }
        }
        return null;
    }
}
