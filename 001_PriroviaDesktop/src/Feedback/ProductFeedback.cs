/*
 * Prepares a feedback draft for submission to a service rather than to a mail client, reusing a
 * kept attempt so that resending the same content keeps the same request id. It runs the same
 * kind, configuration and field checks as Compose, then keys the payload by a canonical JSON array
 * of its content. It also maps service status strings to localized text and decides when the draft
 * should be kept.
 */
using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Ui;

namespace Prirovia.Desktop.Feedback;

public static partial class ProductFeedback
{
    /// <summary>
    /// Returns field errors with no submission or attempt when validation fails. createRequestId is
    /// called only when no kept attempt can be reused, and its result must pass IsRequestId or the
    /// method throws.
    /// </summary>
    public static ProductFeedbackPrepared PrepareSubmission(
        ProductFeedbackDraft draft,
        ProductFeedbackConfiguration configuration,
        string accountId,
        ProductFeedbackAttempt? kept,
        Func<string> createRequestId)
    {
        if (!IsKind(draft.Kind)) throw new ArgumentException("product-feedback-kind-invalid");
        if (string.IsNullOrEmpty(accountId)) throw new ArgumentException("product-feedback-account-invalid");
        AssertUsableConfiguration(configuration);
        var details = NormalizeDetails(draft.Details);
        var replyValue = ReplyEmailOf(draft.ReplyEmail);
        var errors = new ProductFeedbackFieldErrors(DetailsErrorOf(details), replyValue.ok ? null : "invalid");
        if (errors.Any) return new ProductFeedbackPrepared(null, null, errors);

        var identity = configuration.Identity;
        // Canonical JSON of the semantic content.
        var contentKey = JsJson.Stringify(new JsonArray
        {
            draft.Kind, details, replyValue.email, identity.Platform, identity.AppVersion, identity.SupportIdentity
        });
        // Reuse the kept attempt only when it is for the same account and an identical payload.
        ProductFeedbackAttempt attempt;
        // Any edit to kind, details or reply address, a change of platform, version or support
        // identity, a different account, or a kept id that fails the check produces a new request
        // id.
        if (kept is not null && kept.AccountId == accountId && kept.ContentKey == contentKey && ProductFeedbackContract.IsRequestId(kept.RequestId))
        {
            attempt = kept;
        }
        else
        {
            var requestId = createRequestId();
            if (!ProductFeedbackContract.IsRequestId(requestId)) throw new ArgumentException("product-feedback-request-id-invalid");
            attempt = new ProductFeedbackAttempt(accountId, requestId, contentKey);
        }
        // The submission carries the normalized details and the trimmed reply address (null when
        // none was given), not the raw draft text.
        var submission = new ProductFeedbackSubmission(attempt.RequestId, draft.Kind, details, replyValue.email, identity);
        return new ProductFeedbackPrepared(submission, attempt, ProductFeedbackFieldErrors.None);
    }

    /// <summary>
    /// A failed status chooses its text by whether a retry is allowed; any status not listed here
    /// maps to null.
    /// </summary>
    public static string? SubmitStatusText(string status, bool retryable) => status switch
    {
        "failed" => retryable ? SubmitCopy.FailedRetryable : SubmitCopy.Failed,
        "accepted" => SubmitCopy.Accepted,
        "sending" => SubmitCopy.Sending,
        "unknown" => SubmitCopy.Unknown,
        "not-found" => SubmitCopy.NotFound,
        "invalid" => SubmitCopy.Invalid,
        "conflict" => SubmitCopy.Conflict,
        "limited" => SubmitCopy.Limited,
        "unavailable" => SubmitCopy.Unavailable,
        "signed-out" => SubmitCopy.SignedOut,
        _ => null
    };

    /// <summary>
    /// Only an accepted submission clears the draft; every other status, including ones not known
    /// here, keeps it for a retry.
    /// </summary>
    public static bool SubmitKeepsDraft(string status) => status != "accepted";

    public static class SubmitCopy
    {
        public static string Submit => UiL10n.Text("feedback.copy.submit");
        public static string Submitting => UiL10n.Text("feedback.copy.submitting");
        public static string Refreshing => UiL10n.Text("feedback.copy.refreshing");
        public static string Accepted => UiL10n.Text("feedback.copy.accepted");
        public static string Sending => UiL10n.Text("feedback.copy.sending");
        public static string Failed => UiL10n.Text("feedback.copy.failed");
        public static string FailedRetryable => UiL10n.Text("feedback.copy.failedretryable");
        public static string Unknown => UiL10n.Text("feedback.copy.unknown");
        public static string NotFound => UiL10n.Text("feedback.copy.notfound");
        public static string Invalid => UiL10n.Text("feedback.copy.invalid");
        public static string Conflict => UiL10n.Text("feedback.copy.conflict");
        public static string Limited => UiL10n.Text("feedback.copy.limited");
        public static string Busy => UiL10n.Text("feedback.copy.busy");
        public static string Unavailable => UiL10n.Text("feedback.copy.unavailable");
        public static string SignedOut => UiL10n.Text("feedback.copy.signedout");
        public static string Retry => UiL10n.Text("feedback.copy.retry");
        public static string Refresh => UiL10n.Text("feedback.copy.refresh");
        public static string NewFeedback => UiL10n.Text("feedback.copy.newfeedback");
        public static string StartOver => UiL10n.Text("feedback.copy.startover");
        public static string SignIn => UiL10n.Text("feedback.copy.signin");
    }
}
