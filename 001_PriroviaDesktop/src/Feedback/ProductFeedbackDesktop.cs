/*
 * Keeps the desktop product-feedback form as one state machine tied to the signed-in account.
 * Every request carries a scope token, and Observe first checks it against the live account; the
 * request is then either applied or answered with the current view. Submit, retry and refresh each
 * run under a Ticket that is retired on an account change, an open logout or a newer call, so
 * Finish drops a late answer instead of applying it. Settle maps each outcome onto phase, notice
 * and held submission, and Emit pushes the resulting view to the optional change callback.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Feedback;

public sealed partial class ProductFeedbackDesktop
{
    public static string CopyBack => Prirovia.Desktop.Ui.UiL10n.Text("feedback.back");
    public static string CopyFailed => Prirovia.Desktop.Ui.UiL10n.Text("feedback.copy_failed");

    /// <summary>
    /// A scope is "pf_" plus 32 lowercase hex digits, exactly what NewScope makes from a v4 UUID
    /// with its four dashes removed (36 - 4 = 32); \z also rejects the trailing newline that $
    /// would let through.
    /// </summary>
    [GeneratedRegex("^pf_[0-9a-f]{32}\\z", RegexOptions.CultureInvariant)]
    private static partial Regex ScopePattern();

    /// <summary>
    /// Only lowercase version-4 UUIDs whose variant nibble is 8, 9, a or b match, so NewScope
    /// refuses any other RandomUuid output.
    /// </summary>
    [GeneratedRegex("^[0-9a-f]{8}-[0-9a-f]{4}-4[0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12}\\z", RegexOptions.CultureInvariant)]
    private static partial Regex UuidV4();

    public static readonly IReadOnlyList<string> Phases = ["editing", "submitting", "processing", "unknown", "accepted"];
    public static readonly IReadOnlyList<string> Notices = ["unavailable", "limited", "busy", "signed-out", "rejected", "failed", "not-found"];

    /// <summary>
    /// The constructor itself only enforces that options.DeadlineMs lies between 1 and 120000
    /// milliseconds.
    /// </summary>
    public const int DeadlineMsDefault = 40_000;

    /// <summary>
    /// EndSession hands this out; a second Settle on the same fence does nothing, because its key
    /// has already left pendingLogouts.
    /// </summary>
    public sealed class LogoutFence(Action settle)
    {
        private Action onSettle = settle;
        public void Settle() => onSettle();
    }

    private readonly ProductFeedbackDesktopOptions options;
    private readonly ProductFeedbackMailHandoff handoff;

    /// <summary>
    /// Holds the account id, null when signed out, or Ended.Value after EndSession, so a later
    /// signed-out read still differs and triggers a Transition.
    /// </summary>
    private object? observed;
    /// <summary>
    /// Bumped on every account transition; a Ticket stamped with an older epoch can no longer
    /// settle state.
    /// </summary>
    private int epoch;
    private string scope;
    private string phase = "editing";
    private string? busy;
    private string? notice;
    private ProductFeedbackDraft draft = ProductFeedbackDraft.Empty;
    /// <summary>
    /// The attempt from the last successful PrepareSubmission, handed back to the next
    /// PrepareSubmission; Reset and claim-losing refusals clear it.
    /// </summary>
    private ProductFeedbackAttempt? kept;
    /// <summary>
    /// Account and submission of the request in flight or in doubt; while the phase is neither
    /// editing nor accepted, View shows this submission's content instead of the editable draft.
    /// </summary>
    private Held? held;
    /// <summary>
    /// Phase last set by Hold; a refresh that learns nothing new falls back to it.
    /// </summary>
    private string? uncertain;
    private bool retryable;
    private Ticket? ticket;
    /// <summary>
    /// One key per unsettled LogoutFence; while any remain, Observe ignores the account source and
    /// IsLive reports every call dead.
    /// </summary>
    private readonly HashSet<object> pendingLogouts = [];

    /// <summary>
    /// One network call: RetireTicket or the end of Call switch off Live and Abort, while Epoch and
    /// AccountId let IsLive and Finish reject it after an account change.
    /// </summary>
    private sealed class Ticket(int epoch, string accountId)
    {
        public int Epoch { get; } = epoch;
        public string AccountId { get; } = accountId;
        public CancellationTokenSource Abort { get; } = new();
        public bool Live { get; set; } = true;
    }

    private sealed record Held(string AccountId, ProductFeedbackSubmission Submission);

    /// <summary>
    /// Sentinel for observed after EndSession; being neither null nor a string, it keeps both
    /// draft-preserving branches of Transition from firing.
    /// </summary>
    private sealed class Ended
    {
        public static readonly Ended Value = new();
    }

    public ProductFeedbackDesktop(ProductFeedbackDesktopOptions options)
    {
        if (options.DeadlineMs is < 1 or > 120_000)
            throw new ArgumentOutOfRangeException(nameof(options), "product-feedback-desktop-deadline-invalid");
        this.options = options;
        handoff = new ProductFeedbackMailHandoff(
            options.Configuration,
            options.OpenExternal,
            options.MaxMailtoLength ?? 2000);
        // NewScope throws unless RandomUuid yields a v4 UUID, so construction fails rather than
        // issuing a malformed scope.
        scope = NewScope();
        observed = ReadAccount();
    }

    public static string PlatformLabel(string platform) => platform switch
    {
        "win32" => "Windows",
        "darwin" => "macOS",
        "linux" => "Linux",
        _ => "桌面版"
    };

    public static ProductFeedbackConfiguration CreateConfiguration(string platform, string appVersion)
    {
        var label = PlatformLabel(platform);
        // When the supplied app version is rejected, creation is retried once with a fixed
        // placeholder version; a second rejection or any other exception propagates.
        try
        {
            return ProductFeedback.CreateConfiguration(label, appVersion);
        }
        catch (ProductFeedbackConfigurationException)
        {
            return ProductFeedback.CreateConfiguration(label, "未知");
        }
    }

    public static bool IsScope(string? value) => value is not null && ScopePattern().IsMatch(value);

    /// <summary>
    /// Only an object with exactly the key scope and a well-formed scope value passes; every other
    /// shape yields null rather than throwing.
    /// </summary>
    public static string? ParseScopeRequest(JsonNode? value)
    {
        if (value is not JsonObject obj ||
            !JsJson.HasExactKeys(obj, ["scope"]) ||
            ProductFeedbackContract.Text(obj["scope"]) is not { } scopeValue ||
            !IsScope(scopeValue))
        {
            return null;
        }

        return scopeValue;
    }

    public static (string Scope, ProductFeedbackDraft Draft)? ParseDraftRequest(JsonNode? value)
    {
        if (value is not JsonObject obj ||
            !JsJson.HasExactKeys(obj, ["scope", "draft"]) ||
            ProductFeedbackContract.Text(obj["scope"]) is not { } scopeValue ||
            !IsScope(scopeValue) ||
            ProductFeedback.ParseDraft(obj["draft"]) is not { } draftValue)
        {
            return null;
        }

        return (scopeValue, draftValue);
    }

    public static (string Scope, string? Target, ProductFeedbackDraft Draft)? ParseCopyRequest(JsonNode? value)
    {
        if (value is not JsonObject obj ||
            !JsJson.HasExactKeys(obj, ["scope", "target", "draft"]) ||
            ProductFeedbackContract.Text(obj["scope"]) is not { } scopeValue ||
            !IsScope(scopeValue))
        {
            return null;
        }

        var target = ProductFeedbackContract.Text(obj["target"]);
        // Target must be one of the two copy targets, checked before the draft is parsed; anything
        // else makes the whole request null.
        if (target is not ("recipient" or "content")
            || ProductFeedback.ParseDraft(obj["draft"]) is not { } draftValue)
        {
            return null;
        }

        return (scopeValue, target, draftValue);
    }

    private static void RequireScope(string? value)
    {
        if (!IsScope(value)) throw new ProductFeedbackDesktopRequestException();
    }

    private static void RequireDraft(ProductFeedbackDraft? value)
    {
        if (!ProductFeedback.IsBoundedDraft(value)) throw new ProductFeedbackDesktopRequestException();
    }

    public void Observe()
    {
        // While a logout fence is open the account source is not consulted, so the form cannot be
        // re-claimed mid-logout.
        if (pendingLogouts.Count > 0) return;

        var next = ReadAccount();
        if (Equals(next, observed)) return;
        Transition(next, false);
    }

    public LogoutFence EndSession()
    {
        // State is wiped and scope rotated before the fence exists; the fence re-runs Observe only
        // when the last outstanding fence is released.
        Transition(null, true);

        var logout = new object();
        pendingLogouts.Add(logout);
        return new LogoutFence(() =>
        {
            if (!pendingLogouts.Remove(logout) || pendingLogouts.Count > 0) return;
            Observe();
        });
    }

    public ProductFeedbackDesktopView Get()
    {
        Observe();
        return View();
    }

    public ProductFeedbackDesktopView UpdateDraft(string? requestScope, ProductFeedbackDraft? requested)
    {
        RequireScope(requestScope);
        RequireDraft(requested);
        Observe();
        // A stale scope or a non-editing phase keeps the old draft silently; only malformed input
        // throws.
        if (requestScope == scope && phase == "editing") draft = requested!;
        return View();
    }

    public async Task<ProductFeedbackDesktopView> SubmitAsync(string? requestScope, ProductFeedbackDraft? requested)
    {
        RequireScope(requestScope);
        RequireDraft(requested);
        Observe();
        if (requestScope != scope || phase != "editing") return View();
        draft = requested!;

        // Each local refusal leaves the phase at editing with a notice, a state in which
        // OffersMail allows the mail fallback.
        if (observed is not string accountId) return RefuseLocally("signed-out");

        var service = ReadService();
        if (service is null) return RefuseLocally("unavailable");

        ProductFeedbackPrepared prepared;
        try
        {
            prepared = ProductFeedback.PrepareSubmission(
                requested!,
                options.Configuration,
                accountId,
                kept,
                () => options.RandomUuid());
        }
        catch (Exception)
        {
            return RefuseLocally("unavailable");
        }

        if (!prepared.Ok) return RefuseLocally("rejected");

        // Stored before sending so the next submit can pass the same attempt back to
        // PrepareSubmission.
        kept = prepared.Attempt;
        return await Send("submit", accountId, prepared.Submission!, service);
    }

    public async Task<ProductFeedbackDesktopView> RetryAsync(string? requestScope)
    {
        RequireScope(requestScope);
        Observe();
        // Retry resends the held submission unchanged, and only for the account that created it.
        if (requestScope != scope || phase != "unknown" || held is null || !Equals(held.AccountId, observed))
            return View();

        var service = ReadService();
        if (service is null) return NoteHeld("unavailable");
        return await Send("retry", held.AccountId, held.Submission, service);
    }

    public async Task<ProductFeedbackDesktopView> RefreshAsync(string? requestScope)
    {
        RequireScope(requestScope);
        Observe();
        if (requestScope != scope
            || phase is not ("processing" or "unknown")
            || held is not { } item
            || !Equals(item.AccountId, observed))
        {
            return View();
        }

        var service = ReadService();
        if (service is null) return NoteHeld("unavailable");

        // Refresh asks for the result of the held request id instead of resending; switching to
        // submitting is what lets Finish accept its outcome.
        var requestId = item.Submission.RequestId;
        phase = "submitting";
        busy = "refresh";
        notice = null;

        var started = Begin(item.AccountId);
        Emit();

        var outcome = await Call(started, requestId, call => service.ResultAsync(call, requestId));
        return Finish(started, outcome, "refresh");
    }

    public ProductFeedbackDesktopView StartNew(string? requestScope)
    {
        RequireScope(requestScope);
        Observe();
        // A new form is offered only after acceptance or an unknown that cannot be retried;
        // Reset(true) issues a fresh scope.
        if (requestScope == scope
            && (phase == "accepted" || (phase == "unknown" && !retryable)))
        {
            Reset(true);
            Emit();
        }
        return View();
    }

    public ProductFeedbackDesktopView Leave(string? requestScope)
    {
        RequireScope(requestScope);
        Observe();
        if (requestScope != scope) return View();
        // Settle already rotated the scope on acceptance, so leaving clears the form while keeping
        // that token valid.
        if (phase == "accepted")
        {
            Reset(false);
            Emit();
            return View();
        }

        // Otherwise only a notice is dropped; a submitting phase stays untouched because its
        // pending Finish still owns the state.
        if (phase != "submitting" && notice is not null)
        {
            notice = null;
            Emit();
        }

        return View();
    }

    public async Task<ProductFeedbackMailResult> OpenMailAsync(string? requestScope, ProductFeedbackDraft? requested)
    {
        RequireScope(requestScope);
        RequireDraft(requested);
        Observe();
        // Mail and copy are refused unless OffersMail holds: phase unknown, or editing with a
        // notice or without a signed-in account.
        if (requestScope != scope || !OffersMail()) return ProductFeedbackMailResult.Blocked;

        // With a held submission in doubt, its content is mailed instead of the requested draft,
        // so the mail matches what may already have reached the service.
        var fallback = FallbackDraft(requested!);
        var composed = ProductFeedback.Compose(fallback, options.Configuration);
        if (!composed.Ok)
            return new ProductFeedbackMailResult("invalid", BodyIncluded: false, Copied: false, Errors: composed.Errors);

        var message = composed.Message!;
        var link = ProductFeedback.BuildMailto(message, options.MaxMailtoLength ?? 2000);
        var copied = false;
        // When BuildMailto reports that the body is not in the link, the body goes to the
        // clipboard first; if that write throws, nothing is opened.
        if (!link.BodyIncluded)
        {
            try
            {
                options.WriteClipboard(composed.Message!.Body);
                copied = true;
            }
            catch (Exception)
            {
                return new ProductFeedbackMailResult("not-opened", BodyIncluded: false, Copied: false, null);
            }
        }

        // The handoff opens its own link from the same draft; its status is mapped onto the
        // desktop result, and copied reports the clipboard step above.
        var result = await handoff.OpenFromUserAction(fallback);
        return result.Status switch
        {
            "handed-to-mail-client" => new ProductFeedbackMailResult("opened", result.BodyIncluded, copied, null),
            "not-opened" => new ProductFeedbackMailResult("not-opened", false, copied, null),
            "invalid" => new ProductFeedbackMailResult("invalid", false, false, result.Errors),
            _ => ProductFeedbackMailResult.Blocked
        };
    }

    public ProductFeedbackCopyResult Copy(string? requestScope, string? target, ProductFeedbackDraft? requested)
    {
        RequireScope(requestScope);
        if (target is not ("recipient" or "content")) throw new ProductFeedbackDesktopRequestException();
        RequireDraft(requested);
        Observe();
        if (requestScope != scope || !OffersMail()) return ProductFeedbackCopyResult.Blocked;

        // Recipient copies the configured address as is; content copies the composed message body.
        var text = options.Configuration.Recipient;
        if (target == "content")
        {
            var composed = ProductFeedback.Compose(FallbackDraft(requested!), options.Configuration);
            if (!composed.Ok) return new ProductFeedbackCopyResult("invalid", null, composed.Errors);
            text = composed.Message!.Body;
        }

        try
        {
            options.WriteClipboard(text);
        }
        catch (Exception)
        {
            return new ProductFeedbackCopyResult("failed", null, null);
        }

        return new ProductFeedbackCopyResult("copied", target, null);
    }

    private string? ReadAccount()
    {
        try
        {
            var value = options.Account();
            // An empty string or a throwing account source both count as signed out.
            return value is { Length: > 0 } ? value : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private IProductFeedbackAccountPort? ReadService()
    {
        try
        {
            return options.Service();
        }
        catch (Exception)
        {
            return null;
        }
    }

    private string NewScope()
    {
        var random = options.RandomUuid();
        if (random is null || !UuidV4().IsMatch(random))
            throw new InvalidOperationException("product-feedback-scope-invalid");
        // For example, a 36-character UUID becomes "pf_" plus 32 hex digits, 35 characters in all.
        return "pf_" + random.Replace("-", "", StringComparison.Ordinal);
    }

    private void Transition(string? next, bool ended)
    {
        var previous = observed;
        observed = ended ? Ended.Value : next;
        // Bumping epoch and retiring the ticket first ensures any call already in flight can no
        // longer settle into the new account's state.
        epoch++;
        RetireTicket();

        // Signing in from a plain signed-out state while editing keeps the typed draft and the
        // scope.
        var wasLoggedOut = !ended && previous is null && next is not null && phase == "editing";
        // Losing the account without EndSession keeps what the user had claimed: the editable
        // draft while editing or during a first submit, otherwise the held submission's content;
        // processing and accepted keep nothing.
        var preservedClaim = !ended && previous is string && next is null
            ? phase switch
            {
                "editing" => draft,
                "submitting" when busy == "submit" => draft,
                "submitting" or "unknown" => held is { } item ? DraftOf(item.Submission) : draft,
                _ => null
            }
            : null;

        var claimed = preservedClaim;
        var previousDraft = draft;
        // The scope rotates only when nothing is carried over, so a page still holding the old
        // token can keep editing the preserved draft; Reset empties draft, hence the reassignments
        // after it.
        Reset(!wasLoggedOut && claimed is null);
        if (wasLoggedOut) draft = previousDraft;
        if (claimed is not null) draft = claimed;
        Emit();
    }

    private void Reset(bool rotateScope)
    {
        phase = "editing";
        busy = null;
        notice = null;
        draft = ProductFeedbackDraft.Empty;
        kept = null;
        held = null;
        uncertain = null;
        retryable = false;
        if (rotateScope) scope = NewScope();
    }

    private void RetireTicket()
    {
        var current = ticket;
        ticket = null;
        if (current is null) return;
        // Clearing Live and cancelling the token tell any in-flight service call, through IsLive
        // and the abort token, that its answer will be ignored.
        current.Live = false;
        current.Abort.Cancel();
    }

    private Ticket Begin(string accountId)
    {
        RetireTicket();
        var next = new Ticket(epoch, accountId);
        ticket = next;
        return next;
    }

    private bool IsLive(Ticket current)
    {
        // IsLive is handed to the service as a callback, so it re-reads the account each time it
        // is asked.
        return current.Live
            && ticket == current
            && current.Epoch == epoch
            && pendingLogouts.Count == 0
            && ReadAccount() == current.AccountId;
    }

    private async Task<ProductFeedbackDesktopView> Send(
        string action,
        string accountId,
        ProductFeedbackSubmission submission,
        IProductFeedbackAccountPort service)
    {
        // Held is set before the call so View and any mid-call Transition see the submission that
        // may reach the service.
        held = new Held(accountId, submission);
        phase = "submitting";
        busy = action;
        notice = null;

        var started = Begin(accountId);
        Emit();

        var outcome = await Call(started, submission.RequestId, call => service.SubmitAsync(call, submission));
        return Finish(started, outcome, action);
    }

    private static ProductFeedbackClientOutcome UnknownOutcome(string requestId) =>
        new(requestId, "unknown", true, "product-feedback-network-failed", null);

    private async Task<ProductFeedbackClientOutcome> Call(
        Ticket current,
        string requestId,
        Func<ProductFeedbackAccountCall, Task<ProductFeedbackClientOutcome>> invoke)
    {
        var call = new ProductFeedbackAccountCall(current.AccountId, () => IsLive(current), current.Abort.Token);
        Task<ProductFeedbackClientOutcome> attempt;
        try
        {
            // The invoked call may throw synchronously or return a faulting task; both become an
            // unknown, retryable outcome with the network-failed code.
            attempt = Guard(invoke(call), requestId);
        }
        catch (Exception)
        {
            attempt = Task.FromResult(UnknownOutcome(requestId));
        }

        using var deadline = new CancellationTokenSource();
        // If the timer wins, the outcome is unknown because the request may still complete
        // remotely; the finally stops the timer and aborts the abandoned call.
        var timer = Task.Delay(options.DeadlineMs, deadline.Token);
        try
        {
            return await Task.WhenAny(attempt, timer) == attempt ? await attempt : UnknownOutcome(requestId);
        }
        finally
        {
            deadline.Cancel();
            current.Live = false;
            current.Abort.Cancel();
        }
    }

    private static async Task<ProductFeedbackClientOutcome> Guard(Task<ProductFeedbackClientOutcome> task, string requestId)
    {
        try
        {
            return await task;
        }
        catch (Exception)
        {
            return UnknownOutcome(requestId);
        }
    }

    private ProductFeedbackDesktopView Finish(Ticket current, ProductFeedbackClientOutcome outcome, string action)
    {
        // Observe may run a Transition that bumps epoch and drops the ticket; that change, an open
        // logout, a different account or a phase no longer submitting discards the outcome and
        // only returns the view.
        Observe();
        if (ticket != current
            || current.Epoch != epoch
            || pendingLogouts.Count > 0
            || ReadAccount() != current.AccountId
            || phase != "submitting")
        {
            return View();
        }

        ticket = null;
        Settle(outcome, action);
        Emit();
        return View();
    }

    /// <summary>
    /// For example, status limited with code product-feedback-busy maps to notice busy, while
    /// invalid maps to rejected.
    /// </summary>
    private static string NoticeForRefusal(ProductFeedbackClientOutcome outcome) => outcome.Status switch
    {
        "unavailable" => "unavailable",
        "limited" when outcome.Code == "product-feedback-busy" => "busy",
        "limited" => "limited",
        "signed-out" => "signed-out",
        "invalid" => "rejected",
        _ => "failed"
    };

    private void Settle(ProductFeedbackClientOutcome outcome, string action)
    {
        busy = null;
        // Null when this request was never held in doubt by a previous Hold.
        var refreshedPhase = uncertain;
        // loseClaim: invalid or conflict on a submit or retry drops the kept attempt;
        // forgetAttempt: failed with a receipt returns to editing.
        var loseClaim = action != "refresh" && (outcome.Status is "invalid" or "conflict");
        var forgetAttempt = outcome.Status == "failed" && outcome.Receipt is not null;

        switch (outcome.Status)
        {
            case "accepted":
                // Reset clears draft and rotates scope before phase is set, so the accepted view
                // shows an empty form under a fresh token.
                Reset(rotateScope: true);
                phase = "accepted";
                return;

            case "sending":
                Hold("processing", retryableValue: true, heldNotice: null);
                return;

            case "unknown":
                // A refresh that failed or timed out without a receipt learns nothing, so the
                // previous held phase and retryable flag stay.
                if (action == "refresh" && outcome.Receipt is null)
                {
                    Hold(refreshedPhase ?? "unknown", retryable, null);
                    return;
                }
                Hold("unknown", retryableValue: outcome.Retryable, heldNotice: null);
                return;

            case "not-found":
                Hold("unknown", retryableValue: true, heldNotice: "not-found");
                return;

            case "superseded" when action == "refresh":
                Hold(refreshedPhase ?? "unknown", retryable, null);
                return;

            case "superseded":
                Hold("unknown", retryableValue: true, heldNotice: null);
                return;

            default:
                var kind = NoticeForRefusal(outcome);
                // For example, a first submit answered limited with product-feedback-busy has no
                // refreshedPhase, so the form returns to editing with notice busy and keeps kept
                // for the next submit; a refresh refused as unavailable after a Hold keeps the
                // held phase and only adds the notice.
                if (forgetAttempt || loseClaim || (refreshedPhase is null && action != "refresh"))
                {
                    phase = "editing";
                    notice = kind;
                    held = null;
                    uncertain = null;
                    retryable = false;
                    // A non-retryable failure with a receipt also discards the attempt, so the
                    // next submit prepares from scratch.
                    if (loseClaim || (forgetAttempt && !outcome.Retryable))
                        kept = null;
                    return;
                }
                phase = refreshedPhase ?? "unknown";
                notice = kind;
                return;
        }
    }

    private void Hold(string heldPhase, bool retryableValue, string? heldNotice)
    {
        phase = heldPhase;
        uncertain = heldPhase;
        retryable = retryableValue;
        notice = heldNotice;
    }

    /// <summary>
    /// Used when a held request cannot reach the service: only the notice changes, and the held
    /// phase remains.
    /// </summary>
    private ProductFeedbackDesktopView NoteHeld(string value)
    {
        notice = value;
        Emit();
        return View();
    }

    private ProductFeedbackDesktopView RefuseLocally(string value)
    {
        notice = value;
        Emit();
        return View();
    }

    /// <summary>
    /// Mail is the fallback while delivery is in doubt, after a refusal, or when no account is
    /// signed in.
    /// </summary>
    private bool OffersMail() =>
        phase == "unknown" || (phase == "editing" && (notice is not null || observed is not string));

    private ProductFeedbackDraft FallbackDraft(ProductFeedbackDraft requested)
    {
        // Elsewhere the requested draft also becomes the stored draft, so later views show what
        // was mailed or copied.
        if (phase == "unknown" && held is not null) return DraftOf(held.Submission);
        draft = requested;
        return requested;
    }

    private static ProductFeedbackDraft DraftOf(ProductFeedbackSubmission submission) =>
        new(submission.Kind, submission.Details, submission.ReplyEmail ?? "");

    private ProductFeedbackDesktopView View()
    {
        // Any in-flight or in-doubt phase with a held submission shows that submission's content
        // rather than the editable draft.
        var claimed = phase is not ("editing" or "accepted") && held is not null;
        var currentDraft = phase == "accepted" ? ProductFeedbackDraft.Empty : claimed ? DraftOf(held!.Submission) : draft;

        // Busy is exposed only while submitting, and retryable only in processing or unknown.
        return new ProductFeedbackDesktopView(
            scope,
            observed is string,
            phase,
            phase == "submitting" ? busy : null,
            notice,
            phase is "processing" or "unknown" && retryable,
            currentDraft,
            options.Configuration.IdentityLine,
            options.Configuration.Recipient,
            options.Configuration.Identity);
    }

    private void Emit()
    {
        var callback = options.OnChange;
        if (callback is null) return;
        try
        {
            // Callback exceptions are swallowed so a failing listener cannot interrupt the state
            // change that triggered it.
            callback(View());
        }
        catch (Exception)
        {
        }
    }
}
