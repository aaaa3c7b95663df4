/*
 * Holds the single published lifecycle state and drives it through AccountSessionLifecycle,
 * writing the session vault before it publishes any transition that changes what is stored. Vault
 * operations run one at a time under the writes semaphore, and the sync lock guards state and
 * generation without being held across an await. Generation rises on authentication, revocation
 * and sign-out but not on refresh, so a caller that captured it can pass it back and get a
 * Superseded error if the identity changed in the meantime. Bootstrap must run first; every other
 * transition goes through Require and fails until it has.
 */
namespace Prirovia.Desktop.Account;

// 串行写协调器 — 状态转移和会话保险库持久化共用单调代号; 刷新完成 /
// 撤销 / 登出出现交错时只能发布当前代号的候选状态。
public sealed class AccountSessionLifecycleCoordinator(AccountSessionVault vault)
{
    /// <summary>
    /// Callers test for this code with IsSuperseded to tell a lost race from a genuine contract
    /// failure.
    /// </summary>
    public const string SupersededCode = "account-identity-selection-changed";

    private AccountSessionLifecycleState? state;
    private long generation;
    /// <summary>
    /// Serialises vault I/O; an async semaphore is used because the Lock below cannot be held
    /// across an await.
    /// </summary>
    private readonly SemaphoreSlim writes = new(1, 1);
    private readonly Lock sync = new();

    public AccountSessionLifecycleState Current()
    {
        lock (sync) return state!;
    }

    public long Generation
    {
        get { lock (sync) return generation; }
    }

    public static AccountDeviceContractException Superseded()
        => new(SupersededCode, "账号会话已更换。");

    public static bool IsSuperseded(Exception error)
        => error is AccountDeviceContractException { Code: SupersededCode };

    /// <summary>
    /// A null expectation skips the check, and CompleteAuthentication always passes null.
    /// </summary>
    private void Check(long? expected)
    {
        if (expected is { } value && value != generation) throw Superseded();
    }

    private async Task<T> Write<T>(
        long? expected,
        Func<AccountSessionLifecycleState> plan,
        Func<Task> persist,
        Func<AccountSessionLifecycleState, T> commit)
    {
        await writes.WaitAsync().ConfigureAwait(false);
        try
        {
            lock (sync)
            {
                Check(expected);
                // This first plan only rejects an illegal transition before the vault is touched,
                // and its result is discarded. If persist then throws, commit never runs and the
                // published state stays unchanged.
                plan();
            }

            // No lock is held here; only the semaphore keeps other writers out, while in-memory
            // transitions such as BeginRefresh may still interleave, so the state is planned again
            // from the current state before it is published.
            await persist().ConfigureAwait(false);
            // Commit runs inside the lock, so readers of Current and Generation see state and
            // generation change together.
            lock (sync) return commit(plan());
        }
        finally
        {
            writes.Release();
        }
    }

    /// <summary>
    /// The vault is loaded under the write semaphore so the load cannot interleave with a save or
    /// clear; the generation is left unchanged.
    /// </summary>
    public async Task<AccountSessionLifecycleState> Bootstrap(string occurredAt)
    {
        await writes.WaitAsync().ConfigureAwait(false);
        try
        {
            AccountSessionLifecycleState candidate = AccountSessionLifecycle.Bootstrap(
                    await vault.Load().ConfigureAwait(false), occurredAt);
            lock (sync) state = candidate;
            return candidate;
        }
        finally
        {
            writes.Release();
        }
    }

    public async Task<AccountSessionLifecycleState> CompleteAuthentication(
        AccountSessionSecretRecord session, string occurredAt)
        => (await CompleteAuthenticationInGeneration(session, occurredAt).ConfigureAwait(false)).State;

    /// <summary>
    /// Returns the incremented generation so the caller can pass it to later refresh, revoke or
    /// sign-out calls, which are refused once the identity changes again.
    /// </summary>
    internal Task<(AccountSessionLifecycleState State, long Generation)> CompleteAuthenticationInGeneration(
        AccountSessionSecretRecord session, string occurredAt)
        => Write(null,
            () => AccountSessionLifecycle.CompleteAuthentication(Require(), session, occurredAt),
            () => vault.Save(session),
            next =>
            {
                state = next; generation++;
                return (next, generation);
            });

    /// <summary>
    /// Changes only memory and takes the lock but not the semaphore, so it can run while a Write is
    /// awaiting persist.
    /// </summary>
    public AccountSessionLifecycleState BeginRefresh(string occurredAt, long? expectedGeneration = null)
    {
        using (sync.EnterScope())
        {
            Check(expectedGeneration);
            return state = AccountSessionLifecycle.Transition(
                Require(), new AccountSessionLifecycleEvent.RefreshStarted(occurredAt));
        }
    }

    public Task<AccountSessionLifecycleState> CompleteRefresh(
        AccountSessionSecretRecord session, string occurredAt, long? expectedGeneration = null)
        => Write(expectedGeneration,
            () => AccountSessionLifecycle.Transition(Require(),
                new AccountSessionLifecycleEvent.RefreshSucceeded(occurredAt, session)),
            () => vault.Save(session),
            next => state = next);

    /// <summary>
    /// Persists an intermediate session only while the generation still matches and the state is
    /// bootstrapped; Require serves as the plan, and the published state is left as it is.
    /// </summary>
    public Task SaveRefreshCheckpoint(AccountSessionSecretRecord session, long expectedGeneration)
        => Write(expectedGeneration, Require, () => vault.Save(session), _ => true);

    /// <summary>
    /// Nothing is written to the vault, so the stored session remains the last one saved.
    /// </summary>
    public AccountSessionLifecycleState FailRefresh(
        string occurredAt, string diagnosticCode, long? expectedGeneration = null)
    {
        using (sync.EnterScope())
        {
            Check(expectedGeneration);
            return state = AccountSessionLifecycle.Transition(
                Require(), new AccountSessionLifecycleEvent.RefreshFailed(occurredAt, diagnosticCode));
        }
    }

    /// <summary>
    /// Neither availability call takes an expected generation or touches the vault.
    /// </summary>
    public AccountSessionLifecycleState MarkProviderUnavailable(string occurredAt, string diagnosticCode)
    {
        using (sync.EnterScope())
            return state = AccountSessionLifecycle.Transition(
                Require(), new AccountSessionLifecycleEvent.ProviderUnavailable(occurredAt, diagnosticCode));
    }

    public AccountSessionLifecycleState MarkProviderAvailable(string occurredAt)
    {
        using (sync.EnterScope())
            return state = AccountSessionLifecycle.Transition(
                Require(), new AccountSessionLifecycleEvent.ProviderAvailable(occurredAt));
    }

    /// <summary>
    /// Clears the vault before publishing recovery-required and then advances the generation, so a
    /// refresh still holding the old number fails as superseded.
    /// </summary>
    public Task<AccountSessionLifecycleState> MarkCredentialRevoked(
        string occurredAt, string diagnosticCode, long? expectedGeneration = null)
        => Write(expectedGeneration,
            () => AccountSessionLifecycle.Transition(
                Require(), new AccountSessionLifecycleEvent.CredentialRevoked(occurredAt, diagnosticCode)),
            vault.Clear,
            next =>
            {
                state = next; generation++;
                return next;
            });

    public Task<AccountSessionLifecycleState> SignOut(
        string occurredAt, long? expectedGeneration = null)
        => Write(expectedGeneration,
            () => AccountSessionLifecycle.Transition(Require(), new AccountSessionLifecycleEvent.SignOut(occurredAt)),
            vault.Clear,
            next =>
            {
                state = next; generation++;
                return next;
            });

    /// <summary>
    /// Drops the stored credentials without changing the in-memory state or generation, and only if
    /// the generation still matches.
    /// </summary>
    public async Task ClearStored(long expectedGeneration)
    {
        await writes.WaitAsync().ConfigureAwait(false);
        try
        {
            lock (sync) Check(expectedGeneration);
            await vault.Clear().ConfigureAwait(false);
        }
        finally
        {
            writes.Release();
        }
    }

    private AccountSessionLifecycleState Require()
        => state ?? throw new AccountDeviceContractException(
            "account-session-not-bootstrapped", "账号会话状态机尚未初始化。");
}
