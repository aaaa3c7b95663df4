/*
 * Holds the data for the plan page and derives which variant it shows from Status (an active plan)
 * and PurchaseOpen. Heading and Subheading pick active or upgrade wording, Comparison marks the
 * paid-upgrade layout, and BetaCard covers the case where purchase is closed, no plan is active
 * and Notice is non-empty. The static members only fetch localized strings through UiL10n.
 * BenefitRows builds Pro/Free value pairs from the limits in AccountPlans, so the numbers shown
 * follow those limits.
 */
using Prirovia.Desktop.Account;

namespace Prirovia.Desktop.Ui;

/// <summary>
/// A non-null Status means a plan is active. When Status is null, Subheading uses the upgrade
/// wording whether or not PurchaseOpen is set, while Heading falls back to Title unless
/// PurchaseOpen is true.
/// </summary>
public sealed record PlansPage(string Title, string Reminder,
    (string Badge, string Line, string Period)? Status,
    IReadOnlyList<PlansOffer> Offers, string Notice, bool PricesUnavailable,
    IReadOnlyList<(string Name, string Value, string Note)> Rows, string Footnote,
    bool PurchaseOpen = false, PlansPurchase? Purchase = null,
    bool ManageInStore = false, PlansMembership? Membership = null,
    string? SavingLine = null)
{
    /// <summary>Active / Upgrade の見出しを、状態から決める。どちらでもなければ Title。</summary>
    public string Heading => Status is not null ? UiL10n.Text("plan.active_title") : PurchaseOpen ? UiL10n.Text("plan.upgrade_title") : Title;

    /// <summary>補助文も、見出しと同じ Active / Upgrade で 1 組にする。</summary>
    public string Subheading => Status is null ? UiL10n.Text("plan.upgrade_subtitle") : UiL10n.Text("plan.active_subtitle");

    /// <summary>比較の Extras 列は、有料ページでだけ出す。</summary>
    public bool Comparison => Status is null && PurchaseOpen;

    /// <summary>Beta カードを出すか。購入は未開通かつ有料状態でなく、Notice があるときだけ。</summary>
    public bool BetaCard => !PurchaseOpen && Status is null && Notice.Length > 0;

    /// <summary>Beta カードの本文。</summary>
    public static string BetaDetail { get => UiL10n.Text("plan.beta_detail"); }

    /// <summary>特典欄の見出し。</summary>
    public static string BenefitsTitle { get => UiL10n.Text("plan.benefits_title"); }

    /// <summary>有料ページの Extras 列の見出し。</summary>
    public static string ExtrasTitle { get => UiL10n.Text("plan.benefits_extras_title"); }

    /// <summary>特典欄の見出し。比較時は Extras 列の見出しを使う。</summary>
    public static string BenefitsHeading(bool comparison) { return comparison ? ExtrasTitle : BenefitsTitle; }

    /// <summary>基本機能の注意書き。</summary>
    public static string BasicsNote { get => UiL10n.Text("plan.benefit.basics"); }

    /// <summary>ステータスカード上部の固定文言。</summary>
    public static string ActiveLabel { get => UiL10n.Text("plan.status.active"); }

    /// <summary>有効期限の行の項目名。</summary>
    public static string ValidUntilLabel { get => UiL10n.Text("plan.status.valid_until_label"); }

    /// <summary>
    /// 特典欄の行（Pro の値と Free の値）。比較時は通知の行を外す。
    /// </summary>
    public static IReadOnlyList<(string Name, string Value)> BenefitRows(bool comparison)
    {
        // 画質の表記を実装上限の高さから引く。
        static string Picture(int height) => height switch
        {
            1440 => "2K",
            2160 => "4K",
            _ => height + "p",
        };
        // Both columns are read from the plan tables rather than fixed text, so changing a limit
        // there changes the copy shown here.
        var pro = AccountPlans.Defaults["pro"];
        var free = AccountPlans.PublishedFree;
        // The Pro frame rate comes from the last entry of FpsCeilings, not from pro.MaxFps, while
        // Free uses its own MaxFps. For example, a height of 2160 is shown as "4K" and a height of
        // 1080 as "1080p".
        var quality = (UiL10n.Format("plan.benefit.quality", Picture(pro.MaxVideoHeight), AccountPlans.FpsCeilings[^1]),
            UiL10n.Format("plan.benefit.quality_free", Picture(free.MaxVideoHeight), free.MaxFps));
        var computers = (UiL10n.Format("plan.benefit.computers", pro.MaxHosts), UiL10n.Format("plan.benefit.computers_free", free.MaxHosts));
        var terminals = (UiL10n.Format("plan.benefit.terminals", pro.TerminalsPerHost), UiL10n.Format("plan.benefit.terminals_free", free.TerminalsPerHost));
        var lanQuality = (UiL10n.Text("plan.benefit.lan_quality"), UiL10n.Text("plan.benefit.lan_quality_free"));
        var relay = (UiL10n.Text("plan.benefit.relay"), UiL10n.Text("plan.benefit.relay_free"));
        // Notifications has no Free counterpart, so its second value is an empty string.
        var notifications = (UiL10n.Text("plan.benefit.notifications"), "");
        // Outside comparison the list has six rows, with notifications between terminals and
        // relay. The comparison layout drops that row and keeps the other five in the same order.
        if (!comparison) return [quality, lanQuality, computers, terminals, notifications, relay];
        return [quality, lanQuality, computers, terminals, relay];
    }

    /// <summary>規約文書へのリンク（キーと表示名）。</summary>
    public static IReadOnlyList<(string Key, string Label)> LegalDocumentLinks =>
    [
        ("terms", UiL10n.Text("legal.terms")),
        ("privacy", UiL10n.Text("legal.privacy")),
    ];

    /// <summary>プラン窓のタイトル。</summary>
    public static string WindowTitle => UiL10n.Text("plan.window");

    /// <summary>境界文言。</summary>
    public static string Boundary => UiL10n.Text("plan.boundary");

    /// <summary>境界文言の補足。</summary>
    public static string BoundaryHint => UiL10n.Text("plan.boundary_hint");

    /// <summary>プラン管理へのリンク文言。</summary>
    public static string ManageHint => UiL10n.Text("plan.manage");

    /// <summary>価格を取得できなかったときの文言。</summary>
    public static string PricesUnavailableCopy => UiL10n.Text("plan.unavailable");

    /// <summary>比較図の列名（Free / Pro）。翻訳しない。</summary>
    public static (string Free, string Pro) Columns => (AccountPlans.Names["free"], AccountPlans.Names["pro"]);
}
