/*
 * Turns a verified OIDC or Prirovia token set into a stored account session and keeps it rotated.
 * It resolves the account id from the access token, builds a validated secret record, and commits
 * it through the lifecycle coordinator under the generation that coordinator reports. Refresh,
 * sign-out and the Prirovia exchange all take one semaphore, so only one of them works on the
 * stored credential at a time. Each of them checks the bound generation around its awaits, so a
 * newer authentication or sign-out wins. The usable access token is held only in memory and is
 * cleared whenever a step starts rotating, fails or is superseded.
 */
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Account;

// 调用方须传入已绑定到一次本地认证代际的生命周期协调器，使 OIDC 与持久化租约不可分割。
public sealed class NativeOidcAccountSessionCoordinator {
  // 刷新 single-flight 门：持锁读取仍独立存在的凭据记录，复用最新的轮换结果。
  private readonly System.Threading.SemaphoreSlim refreshGate = new(1, 1);

  /// <summary>
  /// Guards only the read-and-replace of refreshInFlight, so two concurrent Refresh callers cannot
  /// both start a RefreshExclusive.
  /// </summary>
  private readonly System.Threading.Lock refreshSync = new();

  private readonly NativeOidcPkceClient oidc;
  private readonly AccountSessionLifecycleCoordinator lifecycle;
  private readonly AccountSessionVault vault;
  private readonly Func<string, System.Threading.Tasks.Task<string>> resolveAccount;
  private readonly IClock clock;
  private readonly Func<int, byte[]> randomBytes;
  private readonly double sessionMaxAgeMs;
  private readonly PriroviaSessionClient? prirovia;
  /// <summary>
  /// The in-memory access token. Null means none is usable, and it is set only at the end of a
  /// successful authentication, refresh or exchange.
  /// </summary>
  private string? accessTokenValue;

  /// <summary>
  /// The last task started by Refresh. Callers that arrive while it is not completed share it.
  /// </summary>
  private System.Threading.Tasks.Task<(AccountSessionLifecycleState, string)>? refreshInFlight;
  /// <summary>
  /// Set by SignOut and never cleared here. After that, RefreshExclusive throws and
  /// ExchangeToPrirovia returns null.
  /// </summary>
  private bool retired;
  /// <summary>
  /// The lifecycle generation this instance acts in. It starts at the lifecycle's generation and
  /// moves to the generation returned by each committed authentication, and it is read and written
  /// through Interlocked.
  /// </summary>
  private long boundGeneration;

  public NativeOidcAccountSessionCoordinator(
    NativeOidcPkceClient oidc,
    AccountSessionLifecycleCoordinator lifecycle,
    AccountSessionVault vault,
    Func<string, System.Threading.Tasks.Task<string>> resolveAccountId,
    IClock? clock = null,
    Func<int, byte[]>? randomBytes = null,
    double? sessionMaxAgeMs = null,
    PriroviaSessionClient? prirovia = null) {
    this.oidc = oidc;
    this.lifecycle = lifecycle;
    this.vault = vault;
    resolveAccount = resolveAccountId;
    this.clock = clock ?? SystemClock.Instance;
    this.randomBytes = randomBytes ?? System.Security.Cryptography.RandomNumberGenerator.GetBytes;
    // Defaults to 30 days, which is 2,592,000,000 ms.
    this.sessionMaxAgeMs = sessionMaxAgeMs ?? 30 * 24 * 60 * 60 * 1000.0;
    this.prirovia = prirovia;
    boundGeneration = lifecycle.Generation;
    // Accepts only safe integers from one hour (3,600,000 ms) to 90 days (7,776,000,000 ms)
    // inclusive. For example, 1.5 or 60,000 throws.
    if (!JsJson.IsSafeInteger(this.sessionMaxAgeMs) || this.sessionMaxAgeMs < 3_600_000 || this.sessionMaxAgeMs > 90 * 24 * 60 * 60 * 1000.0) {
      throw NativeOidcRules.Fail("invalid-native-oidc-session-policy", "OIDC 本地会话最长时限无效。");
    }
  }

  /// <summary>
  /// Used on the refresh path when the stored record is a Prirovia credential, so a Prirovia record
  /// with no client fails there.
  /// </summary>
  private PriroviaSessionClient Prirovia() => prirovia ?? throw NativeOidcRules.Fail("prirovia-session-unavailable", "Prirovia 会话服务未配置。");

  public NativeOidcAuthorizationTransaction BeginAuthorization() => oidc.BeginAuthorization();

  /// <summary>
  /// A retired instance and a superseded generation raise the same error as a missing token, so
  /// callers see a single failure code.
  /// </summary>
  public string AccessToken() {
    if (System.Threading.Volatile.Read(ref retired) || Superseded) {
      throw NativeOidcRules.Fail("native-oidc-access-token-missing", "当前进程没有可用的 OIDC 访问令牌。");
    }

    return accessTokenValue ?? throw NativeOidcRules.Fail("native-oidc-access-token-missing", "当前进程没有可用的 OIDC 访问令牌。");
  }

  // 只读探针：真值表明活跃租约已被更新一代的认证或退出替代，此后继续依赖当前进程访问令牌应当停步。
  public bool Superseded => lifecycle.Generation != System.Threading.Interlocked.Read(ref boundGeneration);

  // 交易可能在 Prirovia 签发之后失败/被替代：尽力撤销刚签发的 Refresh 以免遗留可用令牌。
  private void DiscardIssued(NativeOidcTokenSet tokens, AccountSessionSecretRecord session) {
    // Only Prirovia-issued records are revoked here. The revoke task is not awaited and its
    // outcome is dropped, so this returns at once.
    if (session.IsPrirovia && prirovia is not null) {
      prirovia.Revoke(tokens.RefreshToken, session.IssuedVia).ContinueWith(_ => { }, System.Threading.Tasks.TaskScheduler.Default);
    }
  }

  public async System.Threading.Tasks.Task<(AccountSessionLifecycleState, string)> CompleteAuthorization(string? callbackUrl, NativeOidcAuthorizationTransaction transaction) {
    // Passes the callback URL and transaction to the OIDC client, then sends the resulting token
    // set down the same commit path used for tokens verified elsewhere.
    var tokens = await oidc.CompleteAuthorization(callbackUrl, transaction).ConfigureAwait(false);
    return await CompleteVerifiedProviderTokens(tokens).ConfigureAwait(false);
  }

  // 解析/校验主体 -> 提交认证 -> 刷新当前进程访问令牌。
  public async System.Threading.Tasks.Task<(AccountSessionLifecycleState, string)> CompleteVerifiedProviderTokens(
    NativeOidcTokenSet tokens,
    Action? checkCurrent = null,
    PriroviaCredential? priroviaCredential = null) {
    // A caller-supplied abort check. It runs once before the commit, where a throw stores nothing,
    // and once after it, where a throw rolls the commit back.
    checkCurrent ??= static () => { };
    var accountId = await ResolveAndValidateAccount(tokens.AccessToken).ConfigureAwait(false);
    checkCurrent();
    var now = clock.NowMs();
    // issuedAt and updatedAt are both now, so the session's hard expiry is sessionMaxAgeMs from
    // this moment.
    var session = Record(tokens, accountId, now, now);
    if (priroviaCredential is not null) {
      // Overlays the Prirovia metadata and validates the changed record again.
      session = AccountSessionGovernance.Validate(session with { CredentialKind = "prirovia", IssuedVia = priroviaCredential.IssuedVia, MaskedPhone = priroviaCredential.MaskedPhone });
    }

    var (state, authGeneration) = await lifecycle.CompleteAuthenticationInGeneration(session, NativeOidcRules.FixedIso(now)).ConfigureAwait(false);
    // Binding the returned generation makes Superseded false for this instance and makes later
    // refreshes act in that generation.
    System.Threading.Interlocked.Exchange(ref boundGeneration, authGeneration);
    try {
      checkCurrent();
    } catch {
      try {
        // Signs out only the generation just committed, so a newer one is left alone. The original
        // checkCurrent error is rethrown afterwards.
        await lifecycle.SignOut(NativeOidcRules.FixedIso(clock.NowMs()), authGeneration).ConfigureAwait(false);
      } catch (Exception error) when (AccountSessionLifecycleCoordinator.IsSuperseded(error)) {
        // 恢复期间已有更新一代的认证拥有本地会话；此处不得撤销它。
      }

      throw;
    }

    // Set only after both the commit and the post-commit check succeed.
    accessTokenValue = tokens.AccessToken;
    return (state, accountId);
  }

  // single-flight：同一实例的并发刷新共享同一 Task，使轮换总是在最新令牌上链式进行。
  public System.Threading.Tasks.Task<(AccountSessionLifecycleState, string)> Refresh() {
    using (refreshSync.EnterScope()) {
      var existing = refreshInFlight;
      // A completed task, including a failed one, is not reused, so the next call starts a fresh
      // attempt.
      if (existing is not null && !existing.IsCompleted) {
        return existing;
      }

      var task = RefreshExclusive();
      refreshInFlight = task;
      return task;
    }
  }

  // gate 须在所有出口释放（含异常），否则下一次刷新会永久阻塞。
  private async System.Threading.Tasks.Task<(AccountSessionLifecycleState, string)> RefreshExclusive() {
    // Waits behind SignOut and ExchangeToPrirovia, which share this gate.
    await refreshGate.WaitAsync().ConfigureAwait(false);
    try {
      // Read under the gate. A SignOut that marked this instance before the refresh got the gate
      // stops the rotation here.
      if (retired) {
        throw NativeOidcRules.Fail("account-identity-selection-changed", "账号已切换。");
      }

      return await PerformRefresh().ConfigureAwait(false);
    } finally {
      refreshGate.Release();
    }
  }

  private async System.Threading.Tasks.Task<(AccountSessionLifecycleState, string)> PerformRefresh() {
    // Captured once. Every lifecycle call below passes it, so any of them can fail as superseded
    // once a newer generation exists.
    var generation = System.Threading.Interlocked.Read(ref boundGeneration);
    if (lifecycle.Generation != generation) {
      throw AccountSessionLifecycleCoordinator.Superseded();
    }

    // Cleared before rotating, so AccessToken throws while the refresh runs and after any failure
    // that does not reach the end.
    accessTokenValue = null;
    var existing = await vault.Load().ConfigureAwait(false) ?? throw NativeOidcRules.Fail("native-oidc-session-missing", "没有可刷新的账号会话。");
    var now = clock.NowMs();
    var refreshBegin = lifecycle.BeginRefresh(NativeOidcRules.FixedIso(now), generation);
    // Any phase other than refreshing is reported as an expired session.
    if (refreshBegin.Phase != "refreshing") {
      throw NativeOidcRules.Fail("native-oidc-session-expired", "OIDC 本地会话已超过最长时限。");
    }

    NativeOidcTokenSet? issued = null;
    var endedHere = false;
    try {
      // The refresh endpoint follows the stored credential kind.
      var tokens = existing.IsPrirovia
        ? await this.Prirovia().Refresh(existing.RefreshCredential, existing.IssuedVia).ConfigureAwait(false)
        : await oidc.Refresh(existing.RefreshCredential).ConfigureAwait(false);
      // Non-null only between receiving the tokens and the checkpoint save. If the session is
      // superseded in that window, the new tokens are revoked. After the save, the stored record
      // holds them.
      issued = tokens;
      var checkpointedAt = clock.NowMs();
      // Stores the rotated refresh credential before any further await. RefreshAfter becomes the
      // earlier of the old value and now; for example, an old value of 10:05 with a checkpoint at
      // 10:00 gives 10:00. If there is no old value, it is now.
      await lifecycle.SaveRefreshCheckpoint(existing with {
        RefreshCredential = tokens.RefreshToken,
        RefreshAfter = NativeOidcRules.FixedIso(System.Math.Min(JsDate.Parse(existing.RefreshAfter ?? NativeOidcRules.FixedIso(checkpointedAt)), checkpointedAt)),
        UpdatedAt = NativeOidcRules.FixedIso(checkpointedAt),
      }, generation).ConfigureAwait(false);
      issued = null;
      var accountId = await ResolveAndValidateAccount(tokens.AccessToken).ConfigureAwait(false);
      if (accountId != existing.AccountId) {
        await lifecycle.MarkCredentialRevoked(NativeOidcRules.FixedIso(clock.NowMs()), "account-session-subject-mismatch", generation).ConfigureAwait(false);
        // Marks that this method ended the session itself, so the catch does not treat the
        // generation change from MarkCredentialRevoked as supersession.
        endedHere = true;
        throw NativeOidcRules.Fail("account-session-subject-mismatch", "刷新后的账号主体发生变化。");
      }

      var updatedAt = clock.NowMs();
      // Keeps the original IssuedAt, so the maximum age counts from the first sign-in. Record
      // throws once that age has passed.
      var session = Record(tokens, accountId, JsDate.Parse(existing.IssuedAt), updatedAt) with {
        CredentialKind = existing.CredentialKind,
        IssuedVia = existing.IssuedVia,
        MaskedPhone = existing.MaskedPhone,
      };
      var refreshResult = await lifecycle.CompleteRefresh(session, NativeOidcRules.FixedIso(updatedAt), generation).ConfigureAwait(false);
      accessTokenValue = tokens.AccessToken;
      return (refreshResult, accountId);
    } catch (Exception error) {
      // The session counts as superseded if the error says so, or if the generation moved without
      // this method ending the session.
      if (AccountSessionLifecycleCoordinator.IsSuperseded(error) || (!endedHere && lifecycle.Generation != generation)) {
        accessTokenValue = null;
        if (issued is not null) {
          DiscardIssued(issued, existing);
        }

        throw AccountSessionLifecycleCoordinator.Superseded();
      }

      try {
        // 只有 Provider 明确表示该刷新凭据无效，才将本地会话标记为凭据吊销。
        if (error is AccountDeviceContractException r && r.Code == "native-oidc-credential-invalid") {
          await lifecycle.MarkCredentialRevoked(NativeOidcRules.FixedIso(clock.NowMs()), "account-session-credential-invalid", generation).ConfigureAwait(false);
          accessTokenValue = null;
        } else if (lifecycle.Current()?.Phase == "refreshing") {
          lifecycle.FailRefresh(NativeOidcRules.FixedIso(clock.NowMs()), "account-session-refresh-failed", generation);
        }
      } catch (Exception cleanupError) when (AccountSessionLifecycleCoordinator.IsSuperseded(cleanupError)) {
        accessTokenValue = null;
        throw AccountSessionLifecycleCoordinator.Superseded();
      }

      // Rethrows the original refresh error after the local cleanup.
      throw;
    }
  }

  public async System.Threading.Tasks.Task<(AccountSessionLifecycleState, string)> SignOut(long? expectedGeneration = null) {
    // Set before waiting on the gate, so AccessToken fails at once and a refresh that gets the
    // gate first sees it.
    System.Threading.Volatile.Write(ref retired, true);
    await refreshGate.WaitAsync().ConfigureAwait(false);
    try {
      return await PerformSignOut(expectedGeneration).ConfigureAwait(false);
    } finally {
      refreshGate.Release();
    }
  }

  private async System.Threading.Tasks.Task<(AccountSessionLifecycleState, string)> PerformSignOut(long? expectedGeneration) {
    var session = await vault.Load().ConfigureAwait(false);
    // With no expected generation, whichever generation is current gets signed out.
    if (expectedGeneration is long gen && lifecycle.Generation != gen) {
      throw AccountSessionLifecycleCoordinator.Superseded();
    }

    // The result is "not-configured" when there is no session or no client for a Prirovia record.
    // It is "failed" on any exception, and otherwise it is the client's result. A failed revoke
    // does not stop the local sign-out.
    string revokeResult = "not-configured";
    // 撤销遵循凭据类型：Prirovia 会话由 Prirovia 撤销；OIDC 会话由 OIDC Provider 撤销。
    if (session is not null) {
      try {
        revokeResult = session.IsPrirovia
          ? (prirovia is null ? "not-configured" : await prirovia.Revoke(session.RefreshCredential, session.IssuedVia).ConfigureAwait(false))
          : await oidc.Revoke(session.RefreshCredential).ConfigureAwait(false);
      } catch (Exception) {
        revokeResult = "failed";
      }
    }

    var state = await lifecycle.SignOut(NativeOidcRules.FixedIso(clock.NowMs()), expectedGeneration).ConfigureAwait(false);
    accessTokenValue = null;
    return (state, revokeResult);
  }

  // 设备持有有效的 OIDC 会话时：通过 token-exchange 换取 Prirovia 会话。
  // 失败具区分性：Transient = 可保留的现有会话，Invalid = 现有会话已失效。
  public async System.Threading.Tasks.Task<PriroviaExchangeOutcome?> ExchangeToPrirovia(string? maskedPhone) {
    await refreshGate.WaitAsync().ConfigureAwait(false);
    try {
      var generation = System.Threading.Interlocked.Read(ref boundGeneration);
      // Returns null without contacting Prirovia when the instance is retired or superseded,
      // sign-in is unavailable, or there is no in-memory token. The token is what gets exchanged.
      if (System.Threading.Volatile.Read(ref retired) || Superseded || prirovia is not { CanSignIn: true } || accessTokenValue is not string subject) {
        return null;
      }

      var existing = await vault.Load().ConfigureAwait(false);
      // Only a standard, not already Prirovia, session in the active phase may be exchanged.
      if (existing is null || existing.IsPrirovia || lifecycle.Current()?.Phase != "active") {
        return null;
      }

      var result = await prirovia.Exchange(subject).ConfigureAwait(false);
      // Checks the generation again after the network call, before anything is stored.
      if (lifecycle.Generation != generation) {
        if (result.Outcome == PriroviaExchangeOutcome.Exchanged) {
          // 代际已被替代：撤销刚换得的会话，避免遗留可用令牌。
          prirovia.Revoke(result.Tokens.RefreshToken, "phone-login");
        }

        accessTokenValue = null;
        return null;
      }

      switch (result.Outcome) {
        case PriroviaExchangeOutcome.Invalid:
          accessTokenValue = null;
          try {
            await lifecycle.MarkCredentialRevoked(NativeOidcRules.FixedIso(clock.NowMs()), "account-session-credential-invalid", generation).ConfigureAwait(false);
          } catch (Exception error) when (AccountSessionLifecycleCoordinator.IsSuperseded(error)) {
            return null;
          }

          return PriroviaExchangeOutcome.Invalid;
        // Outcomes other than Exchanged and Invalid are returned unchanged, and the existing
        // session is left as it is.
        case not PriroviaExchangeOutcome.Exchanged:
          return result.Outcome;
      }

      var tokens = result.Tokens;
      var now = clock.NowMs();
      AccountSessionLifecycleState current;
      try {
        // Enters the refreshing phase so the checkpoint and completion follow the same lifecycle
        // sequence as PerformRefresh.
        current = lifecycle.BeginRefresh(NativeOidcRules.FixedIso(now), generation);
      } catch (Exception error) when (AccountSessionLifecycleCoordinator.IsSuperseded(error)) {
        prirovia.Revoke(tokens.RefreshToken, "phone-login"); // 代际已被替代：避免换得的 Refresh 被留作可用令牌。
        accessTokenValue = null;
        return null;
      }

      // BeginRefresh 未进入刷新时返回当前状态；撤销避免已签发的 Refresh Token 保持可用。
      if (current.Phase != "refreshing") {
        prirovia.Revoke(tokens.RefreshToken, "phone-login");
        return PriroviaExchangeOutcome.Transient;
      }

      var saved = false;
      var endedHere = false;
      try {
        // IssuedAt is now, so the maximum age restarts for the Prirovia session. The masked phone
        // is kept only if it matches the expected pattern; otherwise it is stored as null.
        var issued = AccountSessionGovernance.Validate(Record(tokens, existing.AccountId, now, now) with { CredentialKind = "prirovia", IssuedVia = "phone-login", MaskedPhone = maskedPhone is not null && PriroviaLogin.MaskedPhone().IsMatch(maskedPhone) ? maskedPhone : null });
        // 保存检查点前先清除当前进程访问令牌。
        accessTokenValue = null;
        await lifecycle.SaveRefreshCheckpoint(issued, generation).ConfigureAwait(false);
        saved = true;
        // 换新后的访问令牌必须解析到与现有 Provider 会话相同的账号。
        if (await ResolveAndValidateAccount(tokens.AccessToken).ConfigureAwait(false) != existing.AccountId) {
          await lifecycle.MarkCredentialRevoked(NativeOidcRules.FixedIso(clock.NowMs()), "account-session-subject-mismatch", generation).ConfigureAwait(false);
          endedHere = true;
          throw NativeOidcRules.Fail("account-session-subject-mismatch", "换新后的账号主体发生变化。");
        }

        await lifecycle.CompleteRefresh(issued, NativeOidcRules.FixedIso(clock.NowMs()), generation).ConfigureAwait(false);
        accessTokenValue = tokens.AccessToken;
        return PriroviaExchangeOutcome.Exchanged;
      } catch (Exception error) {
        // This uses the same supersession rule as PerformRefresh. Once saved and not superseded,
        // the stored record owns the tokens, so they are not revoked.
        var superseded = AccountSessionLifecycleCoordinator.IsSuperseded(error) || (!endedHere && lifecycle.Generation != generation);
        if (!saved || superseded) {
          // 未保存或已被替代时只撤销换得的会话。
          prirovia.Revoke(tokens.RefreshToken, "phone-login");
        }

        if (superseded) {
          accessTokenValue = null;
          throw AccountSessionLifecycleCoordinator.Superseded();
        }

        // 刷新仍在飞行（稳健检查点或快照写入可在其上失败）则收为中断：绝不遗留幽灵刷新，也绝不夺取已被替代的代际。
        try {
          if (lifecycle.Current()?.Phase == "refreshing") {
            lifecycle.FailRefresh(NativeOidcRules.FixedIso(clock.NowMs()), "account-session-refresh-failed", generation);
          }
        } catch (Exception cleanupError) when (AccountSessionLifecycleCoordinator.IsSuperseded(cleanupError)) {
          throw AccountSessionLifecycleCoordinator.Superseded();
        }

        throw;
      }
    } finally {
      refreshGate.Release();
    }
  }

  private async System.Threading.Tasks.Task<string> ResolveAndValidateAccount(string accessToken) {
    // Every token set goes through this. A null id or one that does not match the account id
    // pattern throws.
    var accountId = await resolveAccount(accessToken).ConfigureAwait(false);
    if (accountId is null || !AccountRules.AccountId().IsMatch(accountId)) {
      throw NativeOidcRules.Fail("invalid-native-oidc-account", "Prirovia 账号服务返回了无效主体。");
    }

    return accountId;
  }

  private AccountSessionSecretRecord Record(NativeOidcTokenSet tokens, string accountId, double issuedAt, double updatedAt) {
    var accessExpiresAt = JsDate.Parse(tokens.AccessExpiresAt);
    // The refresh margin is one fifth of the remaining access lifetime, clamped to between 30 s
    // and 5 min and taken off the expiry, and never earlier than updatedAt. For 60 min left,
    // 720,000 ms is clamped to 300,000, giving a refresh after 55 min. For 100 s left, 20,000 is
    // raised to 30,000, giving a refresh after 70 s.
    var refreshAfter = System.Math.Max(updatedAt, accessExpiresAt - System.Math.Min(300_000, System.Math.Max(30_000, (accessExpiresAt - updatedAt) / 5)));
    var sessionExpiresAt = issuedAt + sessionMaxAgeMs;
    // Throws when the session is already past its maximum age, or when the next refresh would fall
    // at or after that expiry.
    if (sessionExpiresAt <= updatedAt || refreshAfter >= sessionExpiresAt) {
      throw NativeOidcRules.Fail("native-oidc-session-expired", "OIDC 本地会话已超过最长时限。");
    }

    // Each call mints a new id from 24 random bytes, which is 32 base64url characters, so every
    // refresh gets a new session id.
    var sessionId = "session_" + NodeBase64.EncodeUrl(randomBytes(24));
    return AccountSessionGovernance.Validate(new AccountSessionSecretRecord(
      oidc.Config.ProviderId,
      accountId,
      sessionId,
      tokens.RefreshToken,
      NativeOidcRules.FixedIso(issuedAt),
      NativeOidcRules.FixedIso(refreshAfter),
      NativeOidcRules.FixedIso(sessionExpiresAt),
      NativeOidcRules.FixedIso(updatedAt)));
  }

  // 认证记录的凭据元数据：签发途径与脱敏手机号。
  public sealed record PriroviaCredential(string IssuedVia, string MaskedPhone);
}
