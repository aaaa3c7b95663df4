using Prirovia.Desktop.Account;
using Prirovia.Desktop.Ui.Contracts;

namespace Prirovia.Desktop.Ui.ViewModels;

/// <summary>《系统设置》的 体验期-卡 (邀请码) block, owned by the settings model. It carries the
///  status, the entered code, its hidden/loading/submitting/error state and the confirm binding;
///  a refresh or submit resolving after the signed-in account changed does not apply its result.</summary>
public sealed class ReferralViewModel(IAccountState account, Action changed)
{
    public ReferralStatus Status { get; private set; } = ReferralStatus.Unavailable;
    public string Code { get; private set; } = "";
    private readonly IAccountState account = account;
    private readonly Action changed = changed;
    /// <summary>
    /// Captured once at construction; a later sign-out or account switch makes Current false for
    /// good, so a fresh model is needed per account.
    /// </summary>
    private readonly string? accountId = account.Account.SignedIn ? account.Account.AccountId : null;
    private bool hidden;
    private string? errorCode;

    /// <summary>Fires when the entered code or its error changes (SetCode).</summary>
    public event EventHandler? FieldChanged;

    public bool Loading { get; private set; }
    public bool Submitting { get; private set; }
    /// <summary>
    /// False when no account was signed in at construction, so a model made while signed out never
    /// loads, shows or submits.
    /// </summary>
    private bool Current => accountId != null && account.Account.SignedIn && account.Account.AccountId == accountId;

    // Shown only while this account is signed in and not hidden (disabled),
    //  and only when the status is bindable or already bound.
    public bool RowVisible => Current && !hidden && (Status.CanBind || Status.Bound);

    // Unbound: the enter-code title with the days left; 已绑定: the binding title with the partner name.
    public string RowTitle { get => Status.Bound ? UiL10n.Text("referral.title") : UiL10n.Text("referral.enter_title"); }
    /// <summary>
    /// An unbound status with no remaining days reads as zero days rather than failing.
    /// </summary>
    public string RowValue => Status.Bound ? Status.Binding!.PartnerName : DaysLeft(Status.RemainingDays ?? 0);

    /// <summary>The remaining-days wording, singular for one day.</summary>
    public static string DaysLeft(int days) =>
        days == 1 ? UiL10n.Text("referral.day_left") : UiL10n.Format("referral.days_left", days);

    /// <summary>Reads the referral status for the current account; a bound status is kept.</summary>
    public async Task LoadAsync()
    {
        // A second load while one is in flight is dropped, not queued.
        if (!Current || Loading) { return; }
        Loading = true;
        ReferralStatus status;
        try
        {
            status = await account.ReadReferralAsync();
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            status = ReferralStatus.Unavailable;
        }
        Loading = false;
        // A bound status set by a successful submit is never overwritten by a slower or stale
        // read.
        if (!Status.Bound)
        {
            // If the account changed while the read was pending, the result is discarded in favour
            // of Unavailable.
            Status = Current ? status : ReferralStatus.Unavailable;
        }
        changed();
    }

    public bool ShowsBinding => Status.Bound;
    public string PageTitle { get => Status.Bound ? UiL10n.Text("referral.title") : UiL10n.Text("referral.enter_title"); }
    public static string Note { get => UiL10n.Text("referral.note"); }

    /// <summary>An API error code paints in place of the default note.</summary>
    public string? Error { get => errorCode == null ? null : ErrorText(errorCode); }
    public string NoteLine { get => Error ?? Note; }

    /// <summary>体验内容 — shown while binding is possible and the perk grants days.</summary>
    public bool PerkVisible { get => Status.CanBind && Status.PerkDays > 0; }
    public string PerkLead { get => UiL10n.Text("referral.perk_lead"); }
    public string PerkDays { get => UiL10n.Format("referral.perk_days", Status.PerkDays); }

    /// <summary>The confirm needs a code, no submit in flight, the block not hidden and binding possible.</summary>
    public bool ConfirmEnabled { get => Code.Length > 0 && !Submitting && !hidden && Status.CanBind; }
    public static string ConfirmLabel => UiL10n.Text("common.confirm");
    public static string AddedLabel => UiL10n.Text("referral.added");

    /// <summary>已绑定 account: the inviter and code rows, plus the Pro row when the binding
    ///  granted days. Empty on an unbound account.</summary>
    public IReadOnlyList<(string Label, string Value, bool Pro)> BindingRows
    {
        get
        {
            var binding = Status.Binding;
            // A status without a binding yields an empty list, never null.
            if (binding == null) { return []; }
            List<(string, string, bool)> rows = [(UiL10n.Text("referral.invited_by"), binding.PartnerName, false), (UiL10n.Text("referral.title"), binding.Code, false)];
            if (binding.PerkDays > 0)
            {
                rows.Add((UiL10n.Text("referral.pro"), UiL10n.Format("referral.days_added", binding.PerkDays), true));
            }
            return rows;
        }
    }

    /// <summary>The message for an API error code — not found, expiry, already bound,
    ///  self-referral, rate limit, signed out; anything else is the generic failure.</summary>
    public static string ErrorText(string? code) => code switch
    {
        "invalid-referral-code" or "referral-code-not-found" => UiL10n.Text("referral.error.not_found"),
        "referral-window-expired" => UiL10n.Text("referral.error.expired"),
        "referral-already-bound" => UiL10n.Text("referral.error.already_bound"),
        "referral-self-referral" => UiL10n.Text("referral.error.self"),
        "referral-rate-limited" => UiL10n.Text("referral.error.rate_limited"),
        "referral-auth-required" => UiL10n.Text("account.security.signed_out"),
        _ => UiL10n.Text("referral.error.failed"),
    };

    /// <summary>Field input — normalizes the code and clears the error; FieldChanged fires only
    ///  when something changed.</summary>
    public void SetCode(string text)
    {
        var normalized = Referral.NormalizeCode(text);
        // Re-entering the same normalized code with no error showing is a no-op, so FieldChanged
        // does not fire.
        if (normalized == Code && errorCode == null)
        {
            return;
        }
        Code = normalized;
        errorCode = null;
        FieldChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The confirm binding: success switches to the binding view and refreshes the
    ///  account commerce (its failure never surfaces here); a disabled referral hides the block.</summary>
    public async Task SubmitAsync()
    {
        // Also blocks a second submit while one is in flight, since ConfirmEnabled requires
        // Submitting to be false.
        if (!ConfirmEnabled || !Current)
        {
            return;
        }
        // Busy is raised before the await so the confirm renders disabled at once.
        Submitting = true;
        errorCode = null;
        changed();
        ReferralBindResult result;
        try
        {
            result = await account.BindReferralAsync(Code);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            result = new ReferralBindResult(null, "referral-bind-failed");
        }
        Submitting = false;
        // The account changed during the call: the busy state is cleared on screen but the result
        // is not applied.
        if (!Current)
        {
            changed();
            return;
        }
        if (result.Binding is { } binding)
        {
            // Built locally from the bind result instead of re-reading, so the binding view
            // appears without a second round trip.
            Status = new ReferralStatus(true, "bound", null, 0, binding);
            changed(); // inline flip → the binding view
            try
            {
                // Runs after the view has flipped; any non-cancel failure is swallowed so a bound
                // code never shows as an error.
                await account.RefreshCommerceAsync();
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
            }
            return;
        }
        // A result with neither binding nor code still shows the generic failure.
        errorCode = result.ErrorCode ?? "referral-bind-failed";
        // A disabled referral hides the block for the rest of this model's life; nothing here
        // clears hidden.
        if (errorCode == "referral-disabled")
        {
            hidden = true;
        }
        changed();
    }

    /// <summary>Leaving the subpage — the entered code and error are dropped unless a submit is
    ///  in flight. The Status survives.</summary>
    public void Leave()
    {
        // Keeps the code while a submit is pending so the result still applies to what was sent.
        if (Submitting)
        {
            return;
        }
        Code = "";
        errorCode = null;
    }
}
