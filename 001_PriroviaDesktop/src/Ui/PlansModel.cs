/*
 * Builds the /plans page model from a PlanFacts snapshot and the current time. Build first decides
 * whether the subscription is live. It then reads the billing and plan id from the product id with
 * the regexes below and asks AccountPlans for the price, the status and the reminder text. From
 * there it returns one of three page shapes: purchase closed, purchase options present, or an
 * offers list. The offers path filters the pro catalog's offers and attaches either a CNY campaign
 * or an annual-saving chip, while Membership and LongDay format the hero's membership lines.
 */
using System.Text.RegularExpressions;
using Prirovia.Desktop.Account;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Ui.Contracts;

namespace Prirovia.Desktop.Ui;

/// <summary>An already-chosen purchase action of the page: a wallet provider or an SJ-pay channel.</summary>
public sealed record PlansPayChoice(string Channel, string Label);

/// <summary>The /plans page model, computed from the PlanFacts wire type: the reminder text,
/// the plan-price product-id matching, membership copy, the offers list, price splitting
/// and the campaign saving.</summary>
public static partial class PlansPages
{
    /// <summary>
    /// The order here matters, because Build uses the index as its secondary sort key, so annual
    /// comes before monthly-auto when both are equally recommended.
    /// </summary>
    private static readonly string[] ShownBillings = { "annual", "monthly-auto" };
    /// <summary>
    /// A subscription in any other state is treated as not live, even if its ValidUntil lies in the
    /// future.
    /// </summary>
    private static readonly string[] LiveStates = { "active", "grace", "billing-retry" };

    /// <summary>The provider ids that count as the phone catalog's one.</summary>
    public static readonly IReadOnlyList<string> PhoneCatalogProviders =
    [
        "wechat-app-pay", "alipay-app-pay",
    ];

    /// <summary>The Renewal Reminder text — the record's present wording, or the
    /// fact's pre-computed note. Evaluated at view time.</summary>
    public static string Reminder(PlanFacts facts, DateTimeOffset now)
    {
        // A RenewalNotice is rendered against now in Unix milliseconds; without one, the
        // precomputed RenewalReminder is returned, which may still be null, and Build checks for
        // that.
        var notice = facts.RenewalNotice;
        return notice == null ? facts.RenewalReminder! : notice.Display(now.ToUnixTimeMilliseconds());
    }

    /// <summary>
    /// Splits a price such as "¥128/year" into the amount "128" (group 1) and the period "/year"
    /// (group 2); text with no slash after the amount does not match.
    /// </summary>
    [GeneratedRegex("^¥([^/]+)(/.+)\\z")]
    private static partial Regex YenPrice();
    /// <summary>
    /// Matches a case-insensitive substring, so both "Annual" and "yearly" inside a product id
    /// match.
    /// </summary>
    [GeneratedRegex("annual|year", RegexOptions.IgnoreCase)]
    private static partial Regex AnnualProduct();
    [GeneratedRegex("month", RegexOptions.IgnoreCase)]
    private static partial Regex MonthProduct();
    /// <summary>
    /// Matches flagship only as a whole dot-separated segment: "x.flagship.monthly" matches,
    /// "xflagship" does not.
    /// </summary>
    [GeneratedRegex("(?:^|\\.)flagship(?:\\.|$)")]
    private static partial Regex FlagshipProduct();

    /// <summary>The member plan's billing read from the subscription's own
    /// product id, or null when it names neither an annual nor a monthly plan.</summary>
    public static string? ProductBilling(string? productId)
    {
        // Annual is checked first, so an id that contains both "year" and "month" resolves to
        // annual.
        if (productId is { } id && AnnualProduct().IsMatch(id)) { return "annual"; }
        if (productId is { } m && MonthProduct().IsMatch(m)) { return "monthly-auto"; }
        return null;
    }

    public static PlansPage Build(PlanFacts facts, DateTimeOffset now)
    {
        var nowMs = now.ToUnixTimeMilliseconds();
        (string Title, string Copy, string Note)? status = null;
        string renewalReminder = "";
        var subscription = facts.Subscription;
        // Live needs all three conditions; a ValidUntil that fails to parse makes the subscription
        // not live.
        var live = subscription is { } sub && LiveStates.Contains(sub.State)
            && DateTimeOffset.TryParse(sub.ValidUntil, out var validUntilInst) && validUntilInst > now;
        // Only live Apple App Store subscriptions set this flag.
        var appleC = live && facts.SubscriptionProvider == "apple-app-store";
        string? price = null;
        if (live)
        {
            var billing = ProductBilling(facts.SubscriptionProductId);
            // The plan id is "pro" unless a flagship segment appears, including when there is no
            // product id at all.
            var productPlanId = facts.SubscriptionProductId is { } pid && FlagshipProduct().IsMatch(pid)
                ? "flagship" : "pro";
            // An unknown billing skips the catalog lookup, which leaves price null; a missing
            // provider is passed as an empty string.
            var channelPlan = billing == null ? null
                : AccountPlans.ChannelOffer(facts.Catalog, facts.SubscriptionProvider ?? "", productPlanId, billing);
            price = channelPlan == null ? null : AccountPlans.OfferPriceText(channelPlan);
            status = AccountPlans.Status(subscription!, nowMs, price,
                billing == null ? null : AccountPlans.BillingNames[billing], facts.SubscriptionProvider != "wechat-app-pay");
            renewalReminder = AccountPlans.RenewalReminder(subscription!, nowMs, price);
        }
        else if ((facts.Tier == "pro" || facts.Tier == "flagship") && facts.PurchaseOpen)
        {
            // A pro or flagship tier without a live subscription still gets a status, and that
            // status later suppresses the offers list.
            status = AccountPlans.Status(null, nowMs, null, null, true);
        }

        var reminder = Reminder(facts, now);
        // A non-null fact reminder replaces the AccountPlans reminder, even when the subscription
        // is not live.
        if (reminder != null) { renewalReminder = reminder; }
        var membership = Membership(facts, status, live, price, renewalReminder);
        // The valid-until value reaches the purchase copy only for a live subscription.
        var purchase = DesktopPurchaseCopy.Build(facts,
            live ? subscription!.ValidUntil : null, nowMs);

        if (!facts.PurchaseOpen)
        {
            // With purchase closed, no offers are shown; the beta notice appears only when there
            // is no status.
            return new PlansPage(AccountPlans.PageTitle, renewalReminder, status, Array.Empty<PlansOffer>(),
                status == null ? AccountPlans.BetaNotice : "", false,
                AccountPlans.ComparisonRows, AccountPlans.QualityFootnote, false,
                purchase, appleC, membership, null);
        }
        if (purchase?.Options is { Count: > 0 })
        {
            // When the purchase copy carries options, those options take the place of the offers
            // list.
            return new PlansPage(AccountPlans.PageTitle, renewalReminder, status, Array.Empty<PlansOffer>(), "", false,
                AccountPlans.ComparisonRows, AccountPlans.QualityFootnote, true,
                purchase, appleC, membership, null);
        }

        // Offers are listed only when there is no status, and a missing catalog or pro entry gives
        // an empty list; recommended offers sort first, so a recommended monthly comes before a
        // non-recommended annual.
        var offers = status == null
            ? (facts.Catalog?.Plans.FirstOrDefault(entry => entry.Tier == "pro")?.Offers
               ?? Array.Empty<AccountPlanOffer>()).Where(offer => ShownBillings.Contains(offer.Billing))
                .OrderByDescending(offer => offer.Recommended).ThenBy(offer => Array.IndexOf(ShownBillings, offer.Billing)).ToList()
            : new List<AccountPlanOffer>();
        var annual = offers.FirstOrDefault(offer => offer.Billing == "annual");
        // The campaign is fixed only for a CNY catalog that has an annual offer, and only when it
        // applies at nowMs across the phone catalog providers.
        var fixedCampaign = annual != null && facts.Catalog?.Currency == "CNY"
                            && MembershipCampaigns.AppliesToAll(facts.Campaign, nowMs, PhoneCatalogProviders,
                                annual.Billing, annual.PriceMinor)
            ? facts.Campaign
            : null;
        // The saving is computed only with no fixed campaign, a CNY catalog and exactly two
        // offers; annual maps to "yearly" and any other billing to "monthly".
        var saving = fixedCampaign != null || facts.Catalog?.Currency != "CNY" || offers.Count != 2
            ? null
            : UiPresentation.AnnualSaving(new[]
            {
                new CommerceProduct(offers[0].Billing == "annual" ? "yearly" : "monthly",
                    DesktopCommerce.DisplayPrice("CNY", offers[0].PriceMinor)),
                new CommerceProduct(offers[1].Billing == "annual" ? "yearly" : "monthly",
                    DesktopCommerce.DisplayPrice("CNY", offers[1].PriceMinor)),
            });
        var built = offers.Select(offer =>
        {
            // A price that does not match leaves both the amount and the period empty.
            var split = YenPrice().Match(AccountPlans.OfferPriceYen(offer));
            var amount = split.Success ? split.Groups[1].Value : "";
            var per = split.Success ? split.Groups[2].Value : "";
            var name = offer.Billing == "monthly-auto"
                ? UiL10n.Text("purchase.billing.monthly") : AccountPlans.BillingNames[offer.Billing];
            // A campaign-priced annual offer takes its label and note from the campaign option,
            // and its only chip is the plain recommended one.
            if (offer.Billing == "annual" && fixedCampaign != null)
            {
                var (_, label, note) = MembershipCampaigns.Option(fixedCampaign);
                return new PlansOffer(name, offer.Recommended,
                    AccountPlans.FormatYuan(offer.PriceMinor), label,
                    offer.Recommended ? UiL10n.Text("plan.recommended") : null, note);
            }
            string? chip;
            // An annual offer with a saving shows a percent chip, worded for recommended or not;
            // other recommended offers get the plain recommended chip.
            if (offer.Billing == "annual" && saving is { } basis) { chip = UiL10n.Format(offer.Recommended ? "plan.recommended_saving" : "plan.saving", basis.Percent); }
            else if (!offer.Recommended) { chip = null; }
            else { chip = UiL10n.Text("plan.recommended"); }
            return new PlansOffer(name, offer.Recommended, amount, per, chip, null);
        }).ToList();

        return new PlansPage(AccountPlans.PageTitle, renewalReminder, status, built,
            "", !status.HasValue && built.Count == 0,
            AccountPlans.ComparisonRows, AccountPlans.QualityFootnote, true, purchase, appleC, membership,
            saving is { } savingBasis
                ? UiL10n.Format("plan.annual_saving_basis", DesktopPurchaseCopy.Yen(savingBasis.SavingMinor),
                    DesktopPurchaseCopy.Yen(savingBasis.AnnualMinor), DesktopPurchaseCopy.Yen(savingBasis.MonthlyTotalMinor))
                : null);
    }

    /// <summary>The hero's membership pile: the plan name with its billing cycle,
    /// the valid-through day, and the membership health note — the standing Renewal
    /// Reminder, else the purchase, renewal or cancel line; a billing retry always
    /// shows its own line. Null when there is no status.</summary>
    private static PlansMembership? Membership(PlanFacts facts,
        (string Title, string Copy, string Note)? status, bool live, string? price, string? reminder)
    {
        if (status is not { } hero) return null;
        // A status without a live subscription, such as a tier-only status, shows the generic pro
        // name and no date.
        if (!live || facts.Subscription is not { } sub) return new PlansMembership(AccountPlans.Names["pro"],
            PlansPage.ActiveLabel, null, "", false);
        var apple = facts.SubscriptionProvider == "apple-app-store";
        var trial = sub.IntroductoryTrial == true;
        var billing = ProductBilling(facts.SubscriptionProductId);
        // A trial keeps the hero title; otherwise the title comes from the billing, with Apple
        // wording for auto-renewing cycles.
        var title = trial ? hero.Title
            : billing switch
            {
                "annual" => UiL10n.Text(apple ? "plan.cycle.yearly_auto" : "plan.period.year"),
                "monthly-auto" => UiL10n.Text(apple ? "plan.cycle.monthly_auto" : "plan.period.month"),
                _ => AccountPlans.Names["pro"],
            };
        var wallet = facts.SubscriptionProvider != "wechat-app-pay";
        // Outside a trial, billing-retry shows the retry line, auto-renew on shows renew/cancel,
        // off shows a no-renew line and unknown shows nothing. In a trial with auto-renew not on,
        // WeChat shows the no-charge line and other providers show no-auto-renew or nothing. In a
        // trial with auto-renew on, the purchase note with the price is shown, else renew/cancel.
        var cycle = !trial
            ? sub.State == "billing-retry"
                ? UiL10n.Text("plan.billing_retry")
                : sub.AutoRenewEnabled != true
                    ? (sub.AutoRenewEnabled == false ? UiL10n.Text(apple ? "plan.no_auto_renew" : "plan.once_no_renew") : "")
                    : UiL10n.Text("plan.renew_cancel")
            : sub.AutoRenewEnabled != true
                ? (wallet ? (sub.AutoRenewEnabled == false ? UiL10n.Text("plan.no_auto_renew") : "") : UiL10n.Text("plan.trial_no_charge"))
                : price is { Length: > 0 } ? UiL10n.Format("plan.purchase_note", price) : UiL10n.Text("plan.renew_cancel");
        // A non-empty reminder takes the note slot unless the subscription is in billing retry.
        var health = reminder is { Length: > 0 } && sub.State != "billing-retry";
        // The hero copy replaces the active label only for a trial whose copy is non-empty.
        return new PlansMembership(title, trial && hero.Copy.Length > 0 ? hero.Copy : PlansPage.ActiveLabel,
            LongDay(sub.ValidUntil), health ? reminder! : cycle, health);
    }

    /// <summary>The customer-facing long day — “Feb 28, 2026” in English,
    /// “2026 年 5 月 7 日” in Chinese.</summary>
    public static string? LongDay(string? iso)
    {
        var ms = JsDate.Parse(iso);
        // NaN marks an unparsable or missing value.
        if (double.IsNaN(ms)) { return null; }
        // Adds eight hours before reading the calendar day, so an instant at 20:00 UTC shows as
        // the following day.
        var date = DateTime.UnixEpoch.AddMilliseconds(ms + 8 * 3600_000);
        return DisplayLanguage.IsChinese
            ? $"{date.Year} 年 {date.Month} 月 {date.Day} 日"
            : date.ToString("MMM d, yyyy", UiL10n.Culture);
    }
}
