using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Ui;

namespace Prirovia.Desktop.Account;

/// <summary>
/// The membership campaign a server attaches to its answer: one Pro annual
/// membership at a promotional price, open to the channels it names.
///
/// This type only reads, checks and words it; it never charges.
/// </summary>
public sealed record MembershipCampaign(
    string Id,
    int PriceMinor,
    int RenewalPriceMinor,
    string StartsAt,
    string EndsAt,
    IReadOnlyList<string> Providers)
{
    public const string Tier = "pro";
    public const string Billing = "annual";

    /// <summary>
    /// Providers is a list, so record equality would compare references; this compares the channels
    /// in order, and GetHashCode joins them the same way to stay consistent with it.
    /// </summary>
    public bool Equals(MembershipCampaign? other) =>
        other is not null && Id == other.Id && PriceMinor == other.PriceMinor
        && RenewalPriceMinor == other.RenewalPriceMinor
        && StartsAt == other.StartsAt && EndsAt == other.EndsAt
        && Providers.SequenceEqual(other.Providers);

    public override int GetHashCode() =>
        HashCode.Combine(Id, PriceMinor, RenewalPriceMinor, StartsAt, EndsAt, string.Join(",", Providers));

    /// <summary>
    /// Writes the same envelope Parse reads, so a valid campaign can be parsed back from its own
    /// JSON.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["schemaVersion"] = MembershipCampaigns.SchemaVersion,
        ["campaign"] = new JsonObject
        {
            ["id"] = Id,
            ["tier"] = Tier,
            ["billing"] = Billing,
            ["priceMinor"] = PriceMinor,
            ["renewalPriceMinor"] = RenewalPriceMinor,
            ["startsAt"] = StartsAt,
            ["endsAt"] = EndsAt,
            ["providers"] = new JsonArray([.. Providers.Select(p => (JsonNode?)JsonValue.Create(p))])
        }
    };
}

/// <summary>
/// Parse, gate and word a campaign.
/// </summary>
public static partial class MembershipCampaigns
{
    /// <summary>The campaign endpoint.</summary>
    public const string Path = "/v1/membership/campaign";
    /// <summary>The campaign schema version this build understands.</summary>
    public const int SchemaVersion = 1;
    /// <summary>The largest campaign answer read, in bytes.</summary>
    public const int MaxResponseBytes = 16384;
    /// <summary>The longest campaign window, in days.</summary>
    public const int MaxDays = 92;

    /// <summary>
    /// The channels a campaign may name.
    /// </summary>
    public static readonly IReadOnlyList<string> Providers =
        ["apple-app-store", "wechat-app-pay", "alipay-app-pay", "wechat-native-pay", "alipay-page-pay"];

    // The campaign's own instant grammar: a UTC millisecond ISO string.
    [GeneratedRegex(@"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}\.\d{3}Z\z")]
    private static partial Regex IsoMs();
    [GeneratedRegex(@"^[a-z0-9][a-z0-9-]{2,63}\z")]
    private static partial Regex CampaignId();

    /// <summary>One integer price, inside the server's own ceiling.</summary>
    private static bool Minor(JsonNode? value)
    {
        // Num returns null for a non-number, which fails the pattern match.
        var n = JsJson.Num(value);
        return n is { } v && JsJson.IsSafeInteger(v) && v >= 1 && v <= 1_000_000;
    }

    /// <summary>A UTC millisecond instant, NaN when the value is not one.</summary>
    private static double Instant(JsonNode? value)
    {
        var s = JsJson.Str(value);
        // The pattern pins the exact millisecond UTC form; the read-back check below also rejects
        // impossible dates such as month 13 that the pattern lets through.
        if (s is null || !IsoMs().IsMatch(s)) return double.NaN;
        var t = JsDate.Parse(s);
        // An instant out of JsDate's range, or one that does not read back as
        // the same string, is not one.
        return double.IsNaN(t) || Math.Abs(t) > 8.64e15
            || JsDate.ToIsoString(t) != s ? double.NaN : t;
    }

    /// <summary>
    /// Parse the campaign answer. An entry {"campaign":null} is the
    /// no-campaign answer; anything off the contract throws.
    /// </summary>
    public static MembershipCampaign? Parse(JsonNode? body)
    {
        // Both levels require exactly the named keys, so an extra or missing field, or any other
        // schema version, throws rather than being read in part.
        if (body is not JsonObject envelope
            || !JsJson.HasExactKeys(envelope, ["schemaVersion", "campaign"])
            || JsJson.Num(envelope["schemaVersion"]) != SchemaVersion)
            throw new MembershipCampaignContractException();
        // A campaign key holding JSON null is the one valid no-campaign answer; a missing key
        // already failed the exact-key check above.
        if (envelope["campaign"] is null) return null;

        if (envelope["campaign"] is not JsonObject c
            || !JsJson.HasExactKeys(c,
                ["id", "tier", "billing", "priceMinor", "renewalPriceMinor",
                 "startsAt", "endsAt", "providers"]))
            throw new MembershipCampaignContractException();

        var startsAt = Instant(c["startsAt"]);
        var endsAt = Instant(c["endsAt"]);
        // A non-array providers value yields null here and is rejected below; a non-string element
        // becomes null and is rejected too.
        var providers = (c["providers"] as JsonArray)?.Select(JsJson.Str).ToList();

        if (JsJson.Str(c["id"]) is not { } id || !CampaignId().IsMatch(id)
            || JsJson.Str(c["tier"]) != MembershipCampaign.Tier
            || JsJson.Str(c["billing"]) != MembershipCampaign.Billing
            || !Minor(c["priceMinor"])
            || !Minor(c["renewalPriceMinor"])
            || JsJson.Num(c["priceMinor"])! >= JsJson.Num(c["renewalPriceMinor"])!
            || double.IsNaN(startsAt) || double.IsNaN(endsAt) || endsAt <= startsAt
            || endsAt - startsAt > MaxDays * 86_400_000d
            || providers is null || providers.Count is < 1 or > 5
            || providers.Count != providers.Distinct().Count()
            || providers.Any(name => name is null || !Providers.Contains(name)))
            throw new MembershipCampaignContractException();

        // The original strings are kept, not the parsed instants; Instant already proved they read
        // back unchanged, so Active and LastDay can parse them again without a NaN.
        return new MembershipCampaign(id, (int)JsJson.Num(c["priceMinor"])!,
            (int)JsJson.Num(c["renewalPriceMinor"])!,
            JsJson.Str(c["startsAt"])!, JsJson.Str(c["endsAt"])!,
            [.. providers.Select(name => name!)]);
    }

    /// <summary>A read-out of the campaign; an invalid one reads as absent.</summary>
    public static MembershipCampaign? Read(JsonNode? body)
    {
        // Only contract failures are turned into absence; any other exception still propagates.
        try { return Parse(body); }
        catch (MembershipCampaignContractException) { return null; }
    }

    /// <summary>True while the server's own window is open.</summary>
    public static bool Active(MembershipCampaign? campaign, double nowMs) =>
        campaign is not null && !double.IsNaN(nowMs)
        && JsDate.Parse(campaign.StartsAt) <= nowMs && nowMs < JsDate.Parse(campaign.EndsAt);

    /// <summary>
    /// True when the offer may be shown or recorded for this channel: the
    /// window is open, the purchase is annual, the campaign names the channel,
    /// and the channel's price is exactly what the server named.
    /// </summary>
    public static bool Applies(MembershipCampaign? campaign, double nowMs,
        string provider, string billing, long? channelPriceMinor) =>
        Active(campaign, nowMs) && billing == MembershipCampaign.Billing
        && campaign!.Providers.Contains(provider)
        && channelPriceMinor == campaign.PriceMinor;

    /// <summary>
    /// The plan picker turns the discounted prices on only when every channel
    /// may buy the campaign, so one price is never shown that some channel
    /// would not honour.
    /// </summary>
    public static bool AppliesToAll(MembershipCampaign? campaign, double nowMs,
        IReadOnlyCollection<string> providers, string billing, long? channelPriceMinor) =>
        providers.Count > 0 && providers.All(provider =>
            Applies(campaign, nowMs, provider, billing, channelPriceMinor));

    /// <summary>
    /// Every price text goes through here, so all labels show the same server figures in the same
    /// format.
    /// </summary>
    private static string Yen(long minor) => UiL10n.Format("campaign.yen", AccountPlans.FormatYuan(minor));

    /// <summary>The campaign's last day in UTC+8: the day holding the window's final second.</summary>
    public static string LastDay(MembershipCampaign campaign)
    {
        // Subtracting one second turns the exclusive end into the last covered second before
        // shifting to UTC+8. An end of 2000-01-02T16:00:00.000Z is midnight in UTC+8, so the last
        // day shown is January 2, not January 3.
        var last = DateTime.UnixEpoch.AddMilliseconds(JsDate.Parse(campaign.EndsAt) - 1000 + 8 * 3600e3);
        return DisplayLanguage.IsChinese
            ? $"{last.Month} 月 {last.Day} 日"
            : last.ToString("MMM d", UiL10n.Culture);
    }

    /// <summary>(price label, billing unit, grey line).</summary>
    public static (string Display, string Unit, string Sub) Option(MembershipCampaign campaign) =>
        (Yen(campaign.PriceMinor), UiL10n.Text("campaign.unit"),
         UiL10n.Format("campaign.line", Yen(campaign.RenewalPriceMinor), LastDay(campaign)));

    /// <summary>The campaign card's sentence.</summary>
    public static string Summary(MembershipCampaign campaign) =>
        UiL10n.Format("campaign.summary", Yen(campaign.PriceMinor),
            Yen(campaign.RenewalPriceMinor), LastDay(campaign));

    /// <summary>
    /// The promoted period's auto-renew rule, every figure from the server's
    /// campaign.
    /// </summary>
    public static string AutoRenewRule(MembershipCampaign campaign) =>
        UiL10n.Format("campaign.rule_auto", Yen(campaign.PriceMinor), Yen(campaign.RenewalPriceMinor));

    /// <summary>The one-time purchase rule, same server figures.</summary>
    public static string OneTimeRule(MembershipCampaign campaign) =>
        UiL10n.Format("campaign.rule_once", Yen(campaign.PriceMinor), Yen(campaign.RenewalPriceMinor));

    /// <summary>The campaign banner's action label.</summary>
    public static string Button(MembershipCampaign campaign) =>
        UiL10n.Format("campaign.button", Yen(campaign.PriceMinor));
}

/// <summary>The promotion banner's copy.</summary>
public sealed record PromoBannerText(string Headline, string FallbackHeadline, string Action);
