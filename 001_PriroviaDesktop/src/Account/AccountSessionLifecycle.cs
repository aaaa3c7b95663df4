/*
 * Computes account-session state transitions as pure functions. Each call takes the current state
 * plus an event or session record and returns a new immutable state, or throws
 * AccountDeviceContractException with a code naming the rejected case. The active,
 * refresh-required and recovery-required phases are derived from a session's RefreshAfter and
 * ExpiresAt against the event time, while refreshing, unavailable and signed-out come only from
 * events. Bootstrap seeds the first state from a stored record, CompleteAuthentication moves out
 * of a signed-out, recovery-required or unavailable state, and Transition handles the rest;
 * nothing here stores or persists state.
 */
using System.Text.RegularExpressions;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Account;

// 账户会话生命周期 — 纯状态机。协调器只负责取得/立即持久化/发布候选会话。
public static partial class AccountSessionLifecycle
{
    /// <summary>
    /// Diagnostic codes are 1 to 64 lowercase ASCII letters, digits or hyphens, and \z rather than
    /// $ stops a trailing newline from matching.
    /// </summary>
    [GeneratedRegex(@"^[a-z0-9-]{1,64}\z")]
    private static partial Regex DiagnosticPattern();

    /// <summary>
    /// All phase-order violations share this one code, while other failures carry their own
    /// specific codes.
    /// </summary>
    private static AccountDeviceContractException Illegal(string message)
        => new("illegal-account-session-transition", message);

    private static void AssertTimestamp(string value)
    {
        // Every public entry point reaches this check before any phase check, so a bad time
        // argument fails first.
        if (JsDate.FixedTime(value) is null) throw new AccountDeviceContractException("invalid-account-session-transition-time", "账号会话状态变更时间无效。");
    }

    private static void AssertDiagnostic(string value)
    {
        if (!DiagnosticPattern().IsMatch(value)) throw new AccountDeviceContractException("invalid-account-session-diagnostic", "账号会话诊断代码无效。");
    }

    /// <summary>
    /// The expiry test is checked before the refresh test and both use &lt;=, so a session whose
    /// ExpiresAt equals now is already recovery-required. Example: with RefreshAfter 09:50 and
    /// ExpiresAt 10:00, now 09:55 gives refresh-required and now 10:00 gives recovery-required. A
    /// null RefreshAfter stays active until expiry.
    /// </summary>
    private static string PhaseForSession(AccountSessionSecretRecord record, string now)
    {
        double nowMs = JsDate.Parse(now);
        if (JsDate.Parse(record.ExpiresAt) <= nowMs) return "recovery-required";
        if (record.RefreshAfter is not null && JsDate.Parse(record.RefreshAfter) <= nowMs)
            return "refresh-required";
        return "active";
    }

    private static AccountSessionLifecycleState StateFromSession(
        AccountSessionSecretRecord value, string transitionedAt, string? diagnosticCode = null)
    {
        AssertTimestamp(transitionedAt);
        // Fields are copied from the record that Validate returns, not from the argument.
        var valid = AccountSessionGovernance.Validate(value);
        return new AccountSessionLifecycleState(PhaseForSession(valid, transitionedAt), valid.ProviderId, valid.AccountId,
            valid.SessionId, valid.RefreshAfter, valid.ExpiresAt, valid.UpdatedAt, transitionedAt, diagnosticCode);
    }

    /// <summary>
    /// Builds a state with no session: every session field is null, leaving only phase, time and
    /// diagnostic.
    /// </summary>
    private static AccountSessionLifecycleState WithoutSession(string phase, string occurredAt, string? diagnosticCode)
    {
        AssertTimestamp(occurredAt);
        return new AccountSessionLifecycleState(phase, null, null, null, null, null, null, occurredAt, diagnosticCode);
    }

    // 持久恢复只给出候选状态。
    public static AccountSessionLifecycleState Bootstrap(
        AccountSessionSecretRecord? session, string occurredAt)
    {
        if (session is null) return WithoutSession("signed-out", occurredAt, null);
        AccountSessionLifecycleState state = StateFromSession(session, occurredAt);
        // A stored session that is already expired is still returned as a candidate, tagged
        // account-session-expired, so it keeps its identity fields for recovery.
        return state.Phase != "recovery-required" ? state
            : state with { DiagnosticCode = "account-session-expired" };
    }

    // 登录/恢复成功后进入可用态。
    public static AccountSessionLifecycleState CompleteAuthentication(
        AccountSessionLifecycleState current, AccountSessionSecretRecord session, string occurredAt)
    {
        AssertTimestamp(occurredAt);
        // The active, refresh-required and refreshing phases are refused, so a live session cannot
        // be overwritten and must first leave those phases, for example through SignOut.
        if (current.Phase is not ("signed-out" or "recovery-required" or "unavailable"))
            throw Illegal("当前账号会话状态不能完成登录或恢复。");
        var state = StateFromSession(session, occurredAt);
        // A record that has already expired at occurredAt is refused instead of re-entering
        // recovery-required.
        if (state.Phase == "recovery-required")
            throw new AccountDeviceContractException(
                "expired-account-session-credential", "登录或恢复返回了已过期会话。");
        return state;
    }

    public static AccountSessionLifecycleState Transition(
        AccountSessionLifecycleState current, AccountSessionLifecycleEvent e)
    {
        AssertTimestamp(e.OccurredAt);
        double nowMs = JsDate.Parse(e.OccurredAt);
        switch (e)
        {
            case AccountSessionLifecycleEvent.RefreshStarted:
                if (current.Phase is not ("active" or "refresh-required"))
                    throw Illegal("当前账号会话状态不能开始刷新。");
                // A null ExpiresAt counts as expired, and an expired session goes straight to
                // recovery-required without passing through refreshing; a later RefreshSucceeded
                // would then be rejected because it requires refreshing.
                if (current.ExpiresAt is null
                    || JsDate.Parse(current.ExpiresAt) <= nowMs)
                    return current with
                    {
                        Phase = "recovery-required",
                        TransitionedAt = e.OccurredAt,
                        DiagnosticCode = "account-session-expired"
                    };
                return current with { Phase = "refreshing", TransitionedAt = e.OccurredAt, DiagnosticCode = null };
            case AccountSessionLifecycleEvent.RefreshSucceeded succeeded:
                if (current.Phase != "refreshing") throw Illegal("未开始刷新时不能写入刷新结果。");
                var session = AccountSessionGovernance.Validate(succeeded.Session);
                // Compares against the previous session's ids held in current, so a refresh cannot
                // change the provider or the account.
                if (session.ProviderId != current.ProviderId || session.AccountId != current.AccountId)
                    throw new AccountDeviceContractException(
                        "account-session-subject-mismatch", "刷新不得切换账号或身份提供方。");
                // Only a strictly older UpdatedAt is refused; an equal one passes, and a state
                // without UpdatedAt skips the check.
                if (current.UpdatedAt is not null && JsDate.Parse(session.UpdatedAt) < JsDate.Parse(current.UpdatedAt))
                    throw new AccountDeviceContractException(
                        "account-session-refresh-regression", "刷新后的账号会话版本不得回退。");
                AccountSessionLifecycleState next = StateFromSession(session, e.OccurredAt);
                if (next.Phase == "recovery-required")
                    throw new AccountDeviceContractException(
                        "expired-account-session-credential", "刷新返回了已过期会话。");
                return next;
            case AccountSessionLifecycleEvent.RefreshFailed failed:
                if (current.Phase != "refreshing") throw Illegal("未开始刷新时不能记录刷新失败。");
                AssertDiagnostic(failed.DiagnosticCode);
                // Expiry is judged on the old session at the failure time. If it has lapsed, the
                // caller's diagnostic is replaced by account-session-expired; otherwise the state
                // returns to refresh-required with the caller's code, from which a new refresh can
                // start.
                bool expired = current.ExpiresAt is null
                    || JsDate.Parse(current.ExpiresAt) <= nowMs;
                return current with
                {
                    Phase = expired ? "recovery-required" : "refresh-required",
                    TransitionedAt = e.OccurredAt,
                    DiagnosticCode = expired ? "account-session-expired" : failed.DiagnosticCode
                };
            case AccountSessionLifecycleEvent.ProviderUnavailable unavailable:
                // Session fields are kept so ProviderAvailable can re-derive the phase from them;
                // a refresh in progress can no longer complete afterwards, since RefreshSucceeded
                // requires refreshing.
                if (current.Phase == "signed-out") throw Illegal("未登录状态不产生账号服务不可用会话。");
                AssertDiagnostic(unavailable.DiagnosticCode);
                return current with
                {
                    Phase = "unavailable",
                    TransitionedAt = e.OccurredAt,
                    DiagnosticCode = unavailable.DiagnosticCode
                };
            case AccountSessionLifecycleEvent.ProviderAvailable:
                if (current.Phase != "unavailable") throw Illegal("只有账号服务不可用状态才能恢复服务。");
                // The earlier phase is not restored. Missing identity fields or a lapsed expiry
                // give recovery-required; otherwise the phase is recomputed from RefreshAfter, so
                // a state that became unavailable while refreshing comes back as active or
                // refresh-required.
                if (current.ProviderId is null || current.AccountId is null || current.SessionId is null
                    || current.ExpiresAt is null || JsDate.Parse(current.ExpiresAt) <= nowMs)
                    return current with
                    {
                        Phase = "recovery-required",
                        TransitionedAt = e.OccurredAt,
                        DiagnosticCode = "account-session-expired"
                    };
                bool refresh = current.RefreshAfter is not null && JsDate.Parse(current.RefreshAfter) <= nowMs;
                return current with
                {
                    Phase = refresh ? "refresh-required" : "active",
                    TransitionedAt = e.OccurredAt,
                    DiagnosticCode = null
                };
            case AccountSessionLifecycleEvent.CredentialRevoked revoked:
                if (current.Phase == "signed-out") throw Illegal("未登录状态不能撤销账号凭据。");
                AssertDiagnostic(revoked.DiagnosticCode);
                // Revocation discards every session field and keeps the caller's diagnostic,
                // whereas expiry keeps the session.
                return WithoutSession("recovery-required", e.OccurredAt, revoked.DiagnosticCode);
            case AccountSessionLifecycleEvent.SignOut:
                // Accepted from any phase, including signed-out, so signing out twice does not
                // throw.
                return WithoutSession("signed-out", e.OccurredAt, null);
            default:
                throw new InvalidOperationException("unknown-lifecycle-event");
        }
    }

    /// <summary>
    /// Collapses active, refresh-required and refreshing into signed-in; the other three phases map
    /// to themselves.
    /// </summary>
    public static string ProviderStatus(AccountSessionLifecycleState state)
        => state.Phase switch
        {
            "signed-out" => "signed-out",
            "recovery-required" => "recovery-required",
            "unavailable" => "unavailable",
            _ => "signed-in"
        };
}
