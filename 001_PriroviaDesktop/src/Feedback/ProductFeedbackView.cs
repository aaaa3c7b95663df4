/*
 * Turns a ProductFeedbackDesktopView into the values a host renders, and keeps the panel's field
 * values and local mail/copy status in step with incoming views. The panel state's Render stores
 * each new view. Every visible property then re-runs Present on that stored view, which maps the
 * phase, the sign-in flag and the notice to one ProductFeedbackPresentation. Field values are
 * replaced from the view's draft when the scope changes, when editability flips, or while the form
 * is read-only. Local status text comes from mail and copy results and is cleared on a scope
 * change, an edit, a close, or when the mail option is hidden.
 */
namespace Prirovia.Desktop.Feedback;

// C17 presentation truth for the Web host. Every ready visible fact is produced here.
public sealed record ProductFeedbackPresentation(
    bool Editable,
    bool ShowFields,
    string Status,
    string Tone,
    string Detail,
    string PrimaryAction,
    string PrimaryLabel,
    bool PrimaryEnabled,
    bool StartOver,
    bool Mail);

public static class ProductFeedbackDesktopPresentation
{
    /// <summary>
    /// Any notice code not listed, including an empty one, yields null, which Present treats as
    /// having no notice.
    /// </summary>
    public static string? NoticeText(string notice) => notice switch
    {
        "unavailable" => ProductFeedback.SubmitCopy.Unavailable,
        "limited" => ProductFeedback.SubmitCopy.Limited,
        "busy" => ProductFeedback.SubmitCopy.Busy,
        "signed-out" => ProductFeedback.SubmitCopy.SignedOut,
        "rejected" => ProductFeedback.SubmitCopy.Invalid,
        "failed" => ProductFeedback.SubmitCopy.Failed,
        "not-found" => ProductFeedback.SubmitCopy.NotFound,
        _ => null
    };

    /// <summary>
    /// Phase is checked before sign-in, so the submitting, processing, unknown and accepted phases
    /// look the same whether signed in or not. Other phases give the editable form: signed-out
    /// shows sign-in, otherwise a notice such as "busy" becomes the status with "error" tone and
    /// the mail option shown.
    /// </summary>
    public static ProductFeedbackPresentation Present(ProductFeedbackDesktopView view)
    {
        var notice = NoticeText(view.Notice);
        // Any Busy value other than "retry" or "refresh", including null, is treated as a submit.
        var busyAction = view.Busy == "retry" ? "retry" : view.Busy == "refresh" ? "refresh" : "submit";
        return view.Phase switch
        {
            "submitting" => new ProductFeedbackPresentation(
                false, true, busyAction == "refresh" ? ProductFeedback.SubmitCopy.Refreshing : ProductFeedback.SubmitCopy.Submitting, "progress",
                null!, busyAction,
                busyAction == "retry" ? ProductFeedback.SubmitCopy.Retry : busyAction == "refresh" ? ProductFeedback.SubmitCopy.Refresh : ProductFeedback.SubmitCopy.Submit,
                false, false, false),
            "processing" => new ProductFeedbackPresentation(
                false, true, ProductFeedback.SubmitCopy.Sending, "neutral",
                notice!, "refresh", ProductFeedback.SubmitCopy.Refresh, view.SignedIn, false, false),
            "unknown" => new ProductFeedbackPresentation(
                false, true, ProductFeedback.SubmitCopy.Unknown, "warning",
                notice!, "retry", ProductFeedback.SubmitCopy.Retry, view.SignedIn, !view.Retryable, true),
            "accepted" => new ProductFeedbackPresentation(
                false, false, ProductFeedback.SubmitCopy.Accepted, "success",
                null!, "new", ProductFeedback.SubmitCopy.NewFeedback, true, false, false),
            _ when !view.SignedIn => new ProductFeedbackPresentation(
                true, true, ProductFeedback.SubmitCopy.SignedOut, "neutral",
                null!, "sign-in", ProductFeedback.SubmitCopy.SignIn, true, false, true),
            _ => new ProductFeedbackPresentation(
                true, true, notice!, notice is null ? "neutral" : "error",
                null!, "submit", ProductFeedback.SubmitCopy.Submit, true, false, notice is not null)
        };
    }

    /// <summary>
    /// "opened" picks its text by whether the body reached the mail client; statuses such as
    /// "blocked" or "invalid" give null.
    /// </summary>
    public static string? MailText(ProductFeedbackMailResult result) => result.Status switch
    {
        "opened" => result.BodyIncluded ? ProductFeedback.Copy.HandedToMailClient : ProductFeedback.Copy.HandedToMailClientPasteBody,
        "not-opened" => ProductFeedback.Copy.NotOpened,
        _ => null
    };

    /// <summary>
    /// Only "copied" and "failed" produce text; every other status gives null.
    /// </summary>
    public static string? CopyText(ProductFeedbackCopyResult result) => result.Status switch
    {
        "copied" => ProductFeedback.Copy.Copied,
        "failed" => ProductFeedbackDesktop.CopyFailed,
        _ => null
    };
}

// C17 mirror of the Web panel's state + transitions (the host renders
// ProductFeedbackPresentation verbatim; visible text has no English fallbacks).
public sealed class ProductFeedbackPanelState
{
    public const int DraftSyncDelayMs = 250;
    public static string BackLabel => ProductFeedbackDesktop.CopyBack;

    public string Kind { get; set; } = "suggestion";
    public string Details { get; set; } = "";
    public string ReplyEmail { get; set; } = "";

    public ProductFeedbackDesktopView View { get; private set; } = null!;
    public bool Attempted { get; private set; }
    public bool InFlight { get; set; }

    /// <summary>
    /// A Kind that IsKind rejects is read as "suggestion", so a draft never carries an unknown
    /// kind.
    /// </summary>
    public ProductFeedbackDraft ReadDraft() => new(ProductFeedback.IsKind(Kind) ? Kind : "suggestion", Details, ReplyEmail);

    /// <summary>
    /// Returns true only when the scope differs from the last rendered one; a null view is ignored
    /// and returns false, leaving all state as it was.
    /// </summary>
    public bool Render(ProductFeedbackDesktopView next)
    {
        if (next is null) return false;
        var scopeChanged = renderedScope != next.Scope;
        if (scopeChanged)
        {
            Attempted = false;
            localStatus = null;
        }
        View = next;
        var presentation = ProductFeedbackDesktopPresentation.Present(next);
        // renderedEditable starts null, so the first Render always copies the draft. While the
        // form stays editable within one scope, the user's typing is kept rather than overwritten.
        if (scopeChanged || renderedEditable != presentation.Editable || !presentation.Editable)
        {
            Kind = next.Draft.Kind;
            Details = next.Draft.Details;
            ReplyEmail = next.Draft.ReplyEmail;
        }
        renderedScope = next.Scope;
        renderedEditable = presentation.Editable;
        // Local status survives a render only while the presentation still offers mail.
        if (!presentation.Mail) localStatus = null;
        return scopeChanged;
    }

    /// <summary>
    /// Recomputed on every access; before the first Render it is null and the properties below fall
    /// back to their defaults.
    /// </summary>
    ProductFeedbackPresentation? Presentation => View is null ? null : ProductFeedbackDesktopPresentation.Present(View);

    public bool FieldsVisible => Presentation?.ShowFields ?? true;
    public bool Editable => Presentation?.Editable ?? false;

    public int Length => ProductFeedback.DetailsLength(Details);
    public string Counter => ProductFeedback.CounterText(Length);
    /// <summary>
    /// Compares against DetailsLength rather than the raw string length, so the counter and this
    /// limit of 2000 agree.
    /// </summary>
    public bool CounterOver => Length > 2000;

    // Verbatim mirror state: NEVER a concatenation of null+null (which would invent "undefined<br>undefined").
    (string? Details, string? ReplyEmail) ErrorText => ProductFeedback.FieldErrorText(
        (renderedEditable ?? false) ? ProductFeedback.VisibleErrors(ReadDraft(), Attempted) : ProductFeedbackFieldErrors.None);
    /// <summary>
    /// ErrorText yields errors only when the last render was editable. Read-only or never-rendered
    /// state passes None, so both properties are null.
    /// </summary>
    public string? DetailsError => ErrorText.Details;
    public string? ReplyEmailError => ErrorText.ReplyEmail;

    /// <summary>
    /// A structured Identity wins over the plain IdentityLine; the footer is empty until a view has
    /// been rendered.
    /// </summary>
    public string Footer => View is { } currentView
        ? ProductFeedback.Copy.FooterPrefix + (currentView.Identity is { } identity ? ProductFeedback.DisplayIdentity(identity) : currentView.IdentityLine)
        : "";

    public string StatusText => Presentation?.Status ?? "";
    public string StatusTone => Presentation?.Tone ?? "neutral";
    public string? StatusDetail => Presentation?.Detail;
    public string PrimaryLabel => Presentation?.PrimaryLabel ?? ProductFeedback.SubmitCopy.Submit;
    public string PrimaryAction => Presentation?.PrimaryAction ?? "submit";
    /// <summary>
    /// False before the first render and while InFlight is set, whatever the presentation says.
    /// </summary>
    public bool PrimaryEnabled => Presentation is { PrimaryEnabled: true } && !InFlight;
    public bool PrimaryBusy => View?.Phase == "submitting";
    public bool StartOverVisible => Presentation?.StartOver ?? false;
    public string StartOverLabel => ProductFeedback.SubmitCopy.StartOver;
    public bool MailVisible => Presentation?.Mail ?? false;
    public string Recipient => View?.Recipient ?? "support@feedback-help.example";
    public string MailStatusText => localStatus?.Text() ?? "";
    public string MailStatusTone => localStatus?.Tone ?? "neutral";

    /// <summary>
    /// Returns false without touching status unless the last render was editable. Otherwise it
    /// clears the mail/copy message so it does not outlive the typing.
    /// </summary>
    public bool Edited()
    {
        if (renderedEditable != true) return false;
        localStatus = null;
        return true;
    }

    // Gate a submit on visible-field truth (Attempted only changes errors/aria, not action enablement).
    public string? BlockedByFields()
    {
        var errors = ProductFeedback.ValidateDraft(ReadDraft());
        if (!errors.Any) return null;
        Attempted = true;
        return errors.Details is not null ? "details" : "replyEmail";
    }

    public void ClearLocalStatus() => localStatus = null;

    // The platform reports the truthful result AFTER the handoff; the host remounts the same field values.
    public bool ApplyMailResult(ProductFeedbackMailResult result)
    {
        if (result.Status == "invalid") Attempted = true;
        localStatus = ProductFeedbackDesktopPresentation.MailText(result) is not null
            ? (() => ProductFeedbackDesktopPresentation.MailText(result)!, result.Status == "not-opened" ? "error" : "neutral")
            : null;
        return result.Status == "blocked";
    }

    public void MailFailed()
    {
        // Used when no result came back, so it sets the not-opened error directly.
        localStatus = (() => ProductFeedback.Copy.NotOpened, "error");
    }

    // A copyText failure leaves the mail form open with an honest error (never a silent success).
    public bool ApplyCopyResult(ProductFeedbackCopyResult result)
    {
        // As with mail: "copied" is neutral, "failed" is an error, and "blocked" is the only
        // status that returns true.
        if (result.Status == "invalid") Attempted = true;
        localStatus = ProductFeedbackDesktopPresentation.CopyText(result) is not null
            ? (() => ProductFeedbackDesktopPresentation.CopyText(result)!, result.Status == "copied" ? "neutral" : "error")
            : null;
        return result.Status == "blocked";
    }

    public void CopyFailed()
    {
        localStatus = (() => ProductFeedbackDesktop.CopyFailed, "error");
    }

    public void Closed()
    {
        // Resets only the attempt flag and local status; field values and the stored View stay for
        // the next render.
        Attempted = false;
        localStatus = null;
    }

    // The "next stable focus target" the mirror picks (data-initial-focus) — the host realizes it.
    public string InitialFocus => View is null ? "back" : (FieldsVisible && Editable ? "details" : "primary");

    // Carried local (client-side) result/recipient status text: deterministically re-renderable.
    (Func<string> Text, string Tone)? localStatus;
    /// <summary>
    /// Scope of the last Render, null before it, so a first view with a non-null scope counts as a
    /// scope change.
    /// </summary>
    string? renderedScope;
    /// <summary>
    /// Null until the first Render, which is why Edited returns false and ErrorText shows nothing
    /// before any view arrives.
    /// </summary>
    bool? renderedEditable;
}
