using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Prirovia.Desktop.Account;
using Prirovia.Desktop.Ui.ViewModels;

namespace Prirovia.Desktop.Ui.Contracts;

/// <summary>
/// The user's current plan, supplied by whichever host ran the source. The token state belongs to
/// `Prirovia.Desktop.Account.AccountContracts`; this seam only derives membership from it, so the shell need not
/// reference the API client.
/// </summary>
public sealed record PlanFacts(string Tier, AccountPlanCatalog Catalog, PlanSubscriptionFacts Subscription,
    string? SubscriptionProvider = null, string? SubscriptionProductId = null, bool TrialAvailable = true,
    string? RenewalReminder = null, bool PurchaseOpen = false,
    AccountPlanRenewalNotice? RenewalNotice = null,
    DesktopPurchaseFacts? Purchase = null, MembershipCampaign? Campaign = null);

/// <summary>
/// The desktop purchase products on offer, whether a trial is available, and the state of the current attempt.
/// </summary>
public sealed record DesktopPurchaseFacts(
    IReadOnlyList<DesktopPurchaseProduct> Products,
    bool TrialAvailable,
    DesktopPurchaseState Attempt)
{
    /// <summary>
    /// Shared empty value: no products, no trial and an idle attempt, so callers can read Products
    /// without a null check.
    /// </summary>
    public static readonly DesktopPurchaseFacts None = new([], false, DesktopPurchaseState.Idle);
}

/// <summary>The user's plan plus how to change it. Owns change and purchase orchestration so the shell holds no
/// provider references and never reaches a service directly. A source changes as the account changes (sign-in,
/// sign-out, another account), so the shell rebinds its navigation item and chrome on `Changed` instead of on a
/// one-shot event, which would wire the badge once to a stale source and lose the signed-out to pro change.</summary>
public interface IPlanSource
{
    /// <summary>
    /// Replaced as the account changes, so bind to this after each Changed rather than caching the
    /// first value.
    /// </summary>
    PlanFacts Plan { get; }

    /// <summary>
    /// Raised when Plan may differ; handlers rebind the navigation badge and chrome from the
    /// current Plan.
    /// </summary>
    event EventHandler? Changed;
    /// <summary>
    /// Reloads Plan for the current account; consumers learn of a new value through Changed.
    /// </summary>
    Task RefreshAsync();

    /// <summary>Start or finish a desktop purchase path.</summary>
    Task PurchaseAsync(PurchaseAction action, string? productId = null, string? channel = null)
        => Task.CompletedTask;
}

/// <summary>Modal page chrome so shared UI notifications do not need to depend on the Avalonia page type.</summary>
public interface IUiHost
{
    /// <summary>
    /// The callback receives a status writer and returns the final status; the default SheetAsync
    /// routes each step's Status through it, dropping button labels and the dismiss token.
    /// </summary>
    Task<bool> ConfirmAsync(ConfirmOptions options, Func<Action<string>, Task<string?>>? onConfirm = null);

    /// <summary>Labelled, validated text fields in one modal. Validation is sync per field and revalidates on every keystroke or change: empty is "required" (trimmed); a non-empty value must match its field pattern's first template, whole value anchored. Password fields have a reveal toggle; file fields a “Choose…” that runs the system picker and writes the picked path back into the same box. Confirm stays disabled until every field is valid. Null on cancel or backdrop dismiss; otherwise the field texts in order. A set PlaceholderExample wins the placeholder; otherwise the pattern's first template backfills it. A set DefaultText wins for the initial value; otherwise field.Example backfills an empty box.</summary>
    Task<IReadOnlyList<string>?> FormAsync(FormOptions options);

    /// <summary>
    /// Fire-and-forget notice with no result, so use ConfirmAsync when the user must acknowledge.
    /// </summary>
    void Toast(string text);
    /// <summary>
    /// Puts text on the system clipboard; nothing is returned to say whether the write landed.
    /// </summary>
    void CopyText(string text);
    /// <summary>
    /// Navigates to the plans page, the target for upgrade prompts fed from PlanFacts.
    /// </summary>
    void OpenPlans();
    /// <summary>
    /// The document argument picks which legal text opens; the host resolves it.
    /// </summary>
    void OpenLegal(string document);
    /// <summary>
    /// Resolves true only when the sheet's verification completed; false covers cancel and failure
    /// alike.
    /// </summary>
    Task<bool> VerifyPhoneAsync(PhoneVerificationViewModel sheet);

    /// <summary>The system Save picker with its native overwrite confirmation: the final path — extension applied
    /// when the typed name had none — or null on cancel. Hosts without native pickers return a temp path so smoke runs
    /// unattended.</summary>
    Task<string?> ChooseSavePathAsync(SaveFileRequest request);

    /// <summary>
    /// Hands url to the system, so the host leaves the app rather than navigating in place.
    /// </summary>
    void OpenExternal(string url);

    /// <summary>A confirm sheet whose go-action stays open while it runs and closes only on a non-null result: one
    /// status line and one confirm/cancel pair from first render to last, never a second geometry. `null` aborts
    /// and closes as a cancel. `dismiss` is the caller's cancellation: the sheet ends with a cancel result instead
    /// of a pending confirm stranding the dialog cancel was meant to leave, so a caller never observes `true`
    /// after its own cancellation without that result having caused it. Ordinary hosts inherit this shape—progress
    /// is drawn into the same card, never a second dialog.</summary>
    Task<bool> SheetAsync(ConfirmOptions options, Func<Action<SheetStep>, Task<SheetStep?>> onConfirm,
        CancellationToken dismiss = default)
        => ConfirmAsync(options, async progress => (await onConfirm(step => progress(step.Status)))?.Status);
}

/// <summary>One render of a sheet mid-run: its status line and, optionally, what the confirm and cancel buttons read
/// for the step that follows. Null falls back to the prompt's labels, so steps that share a button write nothing.
/// `HideConfirm` omits the confirm button for the step that owns no button, so the pair never disables.</summary>
public sealed record SheetStep(string Status, string? Confirm = null, bool HideConfirm = false, string? Cancel = null);

/// <summary>What an export sheet passes to <see cref="IUiHost.ChooseSavePathAsync"/>. Pure data: the Desktop layer owns the picker registration and the name
/// heuristics, so a filter name and its extensions can
/// never drift apart across call sites. A cancel returns `null` as "user aborted" with no error path.</summary>
public sealed record SaveFileRequest(
    string Title,
    string DefaultName,
    string FilterName,
    IReadOnlyList<string> Extensions,
    string? ButtonLabel = null);
