using Prirovia.Desktop.Account;

namespace Prirovia.Desktop.Ui.Contracts;

/// <summary>
/// Value equality from the record lets callers compare a loaded preference with Default directly.
/// </summary>
public sealed record StartupPreferences(bool AutomaticAccountRestore, bool LaunchAtLogin)
{
    /// <summary>
    /// Both startup options default to on, so a missing or unreadable preference enables account
    /// restore and launch at login.
    /// </summary>
    public static readonly StartupPreferences Default = new(AutomaticAccountRestore: true, LaunchAtLogin: true);
}

/// <summary>Local (never-uploaded) crash-reporting opt-in. Off by default with no expiry; when enabled the renderer
/// passes a 7-day deadline derived from <see cref="ExpiresAt"/> so the preference self-clears after the diagnostic
/// window (mirrors the macOS app).</summary>
public sealed record DiagnosticOptIn(bool Enabled, DateTimeOffset? ExpiresAt)
{
    /// <summary>
    /// The shared off state carries no expiry, so a deadline is only meaningful while Enabled is
    /// true.
    /// </summary>
    public static readonly DiagnosticOptIn Disabled = new(false, null);
}

/// <summary>
/// Position and size are kept as whole numbers in one record so a saved window can be restored in a
/// single assignment.
/// </summary>
public sealed record WindowBounds(int X, int Y, int Width, int Height);

/// <summary>Read-only account state shared by the Home entry card and the Settings → 账户 tab.</summary>
public sealed record AccountSnapshot(
    AccountStatus Status,
    string? AccountId = null,
    /// <summary>Account-owned present title (e.g. "未命名"); null when unset. Always client-read.</summary>
    string? Title = null,
    /// <summary>Commerce phase keyword the client gates on (cloud-derived, e.g. "未开通"/"purchasing"/"开通"); null until
    /// settled.</summary>
    string? CommercePhase = null,
    /// <summary>Paid-plan display label from <see cref="Prirovia.Desktop.Account.MembershipDisplay.LabelFor"/>.
    /// Always client-read; never server-decided until settled.</summary>
    MembershipKind Membership = MembershipKind.Standard,
    /// <summary>Cloud-priced one-click purchase options keyed by commerce membership phase. Empty while the phase/options are still
    /// loading or every loaded option was rejected; no selector is shown until real IDN products are available.</summary>
    IReadOnlyList<CommerceProduct>? Products = null,
    /// <summary>Account-settled display tier (七月兔版 / 八月兔版 …), present only for a settled account; legacy rows legitimately lack
    /// it. Gates the paid UI as a secondary condition alongside membership/phase; null pre-settlement.</summary>
    string? PlanTier = null,
    /// <summary>Cloud-owned membership marketing detail (expiry/trial), self-hidden when empty. Always client-read.</summary>
    string? MembershipDetail = null,
    /// <summary>Cloud deletion state. A pending account remains signed in for the post-deletion e-mail code and
    /// deletion-exempt account writes, but Desktop keeps the purchase/trial commands locked until the server returns
    /// the normal unsettled snapshot or the caller starts a new sign-in.</summary>
    bool AccountDeletionPending = false)
{
    /// <summary>
    /// An empty title value stands for a phone number that cannot be shown; consumers compare
    /// against this constant instead of treating every empty title as unset.
    /// </summary>
    public const string PhoneUnavailableTitle = "";

    /// <summary>
    /// The shared initial snapshot has Unsettled status and every optional field at its default, so
    /// Configured, AccountDeletionSupported and MembershipKind.Standard still apply here.
    /// </summary>
    public static readonly AccountSnapshot Unsettled = new(AccountStatus.Unsettled);

    /// <summary>
    /// Only AccountStatus.SignedIn counts as signed in; every other status, including Unsettled,
    /// reads as signed out.
    /// </summary>
    public bool SignedIn => Status == AccountStatus.SignedIn;

    /// <summary>False only in the local-dev/not-configured scenario.</summary>
    public bool Configured { get; init; } = true;

    /// <summary>How this record got its (possibly current) Standard tier, condensed from the cloud source of truth:
    /// null when the membership hasn't settled yet (shown as a guarded "同步中" row, NEVER a Standard claim), the
    /// cached tier when a live membership is stale/failed (priority: cache over 普通版), honored invite /
    /// promotion / cancel-period labels, or the canonical 普通版 for a genuinely unentitled account.</summary>
    public string? MembershipLabel { get; init; }

    /// <summary>Cloud commerce options are still loading for the current membership phase. A not-purchased account starts in this state and never renders
    /// a concrete-price fallback while its phase/options are unavailable; a stale trial row may briefly show its current Home surface while refreshing.</summary>
    public bool CommerceLoading { get; init; } = false;

    /// <summary>True when the Cloud capability row includes the Account-owned deletion workflow. Pre-rollout servers
    /// omit the field on both web and native streams, so its absence hides the menu/deletion sheet. A confirmed
    /// pending-deletion account can still expose the post-deletion code-reset flow.</summary>
    public bool AccountDeletionSupported { get; init; } = true;

    /// <summary>A settled, authorized, non-trial, buyable account may open its own one-time trial. Wire true is the
    /// only opener; an absent/false/undecodable trial-state decision on a current settled stream locks it (paid
    /// semantics). Lifecycle, not upsell cadence, governs visibility.</summary>
    public bool PurchaseOpen { get; init; } = false;

    /// <summary>The client-owned snapshot shown while Desktop/macOS is distinguishing an already-caching signed-in
    /// account from a stale direct-cloud trial. This is not server proof.</summary>
    public bool HighFpsTrial { get; init; } = false;

    /// <summary>Cloud-confirmed intake/task-list notification preference; null while pre-population or legacy rows
    /// have no backend truth (both toggles stay disabled). Written by the control plane; personal, not entitlement.</summary>
    public bool? TaskNotifications { get; init; } = null;

    /// <summary>Cloud-owned degrade/trial promo rows for the membership sheet card. Absent on pre-population,
    /// legacy, or entitled accounts — the sheet then keeps its stable functional layout.</summary>
    public MembershipPromoCopy PromoCopy { get; init; }

    /// <summary>The account-owned capability that gates the desktop purchase path by itself (buy action, trial
    /// expired, locked state), before Cloud commerce options arrive. False unless the writer sets it.</summary>
    public bool PurchaseHere { get; init; }
}

/// <summary>
/// Both fields hold text ready for display; the price is kept as a string so the record does no
/// number or currency formatting of its own.
/// </summary>
public sealed record CommerceProduct(string DisplayName, string DisplayPrice);
