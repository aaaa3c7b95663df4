using System.Text.Json;

namespace Prirovia.Desktop.Account;

/// <summary>Subscription fields for renewal copy.</summary>
/// <param name="State">Subscription state (<c>active</c>, <c>free</c>, …).</param>
/// <param name="AutoRenewEnabled">Whether auto-renew is on, when known.</param>
/// <param name="ValidUntil">ISO-8601 paid access end when present.</param>
/// <param name="IntroductoryTrial">App Store / Play introductory trial window.</param>
public sealed record PlanSubscriptionFacts(
    string State,
    bool? AutoRenewEnabled,
    string? ValidUntil,
    bool? IntroductoryTrial = null);

/// <summary>Renewal banner model from <see cref="AccountPlans.TryGetRenewalNotice"/>.</summary>
/// <param name="Subscription">Host subscription facts.</param>
/// <param name="Offer">Current plan catalog offer when known.</param>
public sealed record AccountPlanRenewalNotice(
    PlanSubscriptionFacts Subscription,
    AccountPlanOffer? Offer)
{
    /// <summary>Sidebar renewal line for the given clock time.</summary>
    /// <param name="nowMs">Unix epoch milliseconds.</param>
    /// <returns>Localized reminder text.</returns>
    public string Display(double nowMs) =>
        AccountPlans.RenewalReminder(Subscription, nowMs, Offer is null ? null : AccountPlans.OfferPriceText(Offer));
}
