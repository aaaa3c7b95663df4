// Owns the Claude Code hook reminder lifecycle: reconciles notification source
// eligibility against the live per-account preference gate and hook status,
// receives relayed notify handoffs through the shared program notification
// runtime, and supervises the default desktop reminder delivery workers.

using System.Text.Json.Nodes;

namespace Prirovia.Desktop.Reminders;

public sealed class ClaudeCodeNotificationRuntime
{
  /// <summary>
  /// The options object is read through live callbacks (CurrentAccount, DesktopRemindersEnabled,
  /// Grant) at each check, so every decision sees the current account and toggle rather than a
  /// snapshot.
  /// </summary>
  private readonly ClaudeCodeNotificationOptions options;
  /// <summary>
  /// One timer source is shared by both program runtimes and the relay runtime; when options supply
  /// none, a new ReminderTimers is used.
  /// </summary>
  private readonly IReminderTimers timers;

  /// <summary>
  /// Created lazily by ReconcileClaudeCode and kept after that; while it is null, Status reports
  /// "off".
  /// </summary>
  private ProgramNotificationRuntime? runtime;
  /// <summary>
  /// Assigned only when the runtime invokes its CreateAdapter callback; until then Receive answers
  /// "inactive".
  /// </summary>
  private ClaudeCodeHookAdapter? adapter;
  private ProgramNotificationRuntime? codexRuntime;
  private CodexHookAdapter? codexAdapter;
  /// <summary>
  /// Built once by InitializeRelay and cleared by StopAsync, so the next ReconcileAsync after a
  /// stop builds a fresh supervisor and relay runtime.
  /// </summary>
  private DesktopReminderSupervisor? supervisor;
  /// <summary>
  /// Set by Prepare only after the key registration call returns, and cleared by Release, so
  /// EncryptionRegistration is non-null only while a registered key is held.
  /// </summary>
  private DesktopReminderEncryptionIdentity? encryption;

  public ClaudeCodeNotificationRuntime(ClaudeCodeNotificationOptions options)
  {
    this.options = options;
    timers = options.Timers ?? new ReminderTimers();
  }

  /// <summary>Program runtime status.</summary>
  public ProgramNotificationRuntimeStatus Status =>
    runtime?.Status() ?? new ProgramNotificationRuntimeStatus("off");

  /// <summary>Codex program runtime status.</summary>
  public ProgramNotificationRuntimeStatus CodexStatus =>
    codexRuntime?.Status() ?? new ProgramNotificationRuntimeStatus("off");

  /// <summary>Desktop reminder relay status.</summary>
  public DesktopReminderRuntimeStatus RelayStatus =>
    supervisor?.Status() ?? StoppedStatus();

  /// <summary>Registration-safe encryption identity, or null when not held.</summary>
  public JsonObject? EncryptionRegistration => encryption?.Registration;

  /// <summary>
  /// While no supervisor exists, this status still reports whether reminders are enabled and
  /// whether an account is signed in, with both relay fields "stopped" and no error code.
  /// </summary>
  private DesktopReminderRuntimeStatus StoppedStatus() =>
    new(
      options.DesktopRemindersEnabled(),
      options.CurrentAccount() is not null,
      "stopped",
      "stopped",
      null
    );

  /// <summary>True when the managed Claude Code hook block is connected.</summary>
  public bool HookConnected()
  {
    // An unsupported host reports disconnected without reading any hook configuration.
    if (!options.HookSupported)
    {
      return false;
    }
    // Any failure while reading or parsing the hook configuration is reported as "not connected"
    // instead of being raised to the caller.
    try
    {
      return ClaudeCodeHookConfig.ReadConnection(
        options.UserDataRoot,
        ClaudeCodeHookConfig.CommandLine(options.ExecutablePath, "win32")
      );
    }
    catch (Exception)
    {
      return false;
    }
  }

  /// <summary>
  /// Adapts SignalClient to the interface-typed client factory that
  /// ProgramNotificationRuntimeOptions.Client expects.
  /// </summary>
  private async Task<IProgramNotificationClient> Client(string? expectedAccount) =>
    await SignalClient(expectedAccount);

  private async Task<ReminderSignalClient> SignalClient(string? expectedAccount)
  {
    var grantSource = options.Grant;
    // The account is checked before the grant is awaited, so a runtime built for an earlier
    // account fails fast.
    if (options.CurrentAccount() != expectedAccount || grantSource is null)
    {
      throw new InvalidOperationException("program-account-changed");
    }
    var grant = await grantSource();
    // The check is repeated after the await because the account can change while the grant is
    // fetched, and the grant itself must belong to the expected account.
    if (options.CurrentAccount() != expectedAccount || grant.AccountId != expectedAccount)
    {
      throw new InvalidOperationException("program-account-changed");
    }
    return new ReminderSignalClient(
      options.SignalBaseUrl,
      options.SourceDeviceId,
      async () =>
      {
        // Each token refresh fetches the grant again and rejects a token whose account or device
        // no longer matches the ones this client was created for.
        var refreshed = await grantSource();
        if (refreshed.AccountId != expectedAccount || refreshed.DeviceId != options.SourceDeviceId)
        {
          throw new Protocol.ContractException(
            "public-device-access-subject-mismatch",
            "Refreshed public access changed its bound subject."
          );
        }
        return refreshed.AccessToken;
      },
      options.Http
    );
  }

  /// <summary>Reconciles the source runtime and Desktop reminder delivery.</summary>
  public async Task ReconcileAsync(bool force = false)
  {
    // The account is read once, so the Claude Code, Codex and relay reconciliations all use the
    // same value even if it changes during the call.
    var account = options.CurrentAccount();
    // InitializeRelay returns immediately once a supervisor exists, so calling it on every
    // reconcile is harmless.
    InitializeRelay();
    // Reconcile the program runtime first so its still-opted-in sources stay
    // connected while a destination failure is failed per source item.
    var claude = ReconcileClaudeCode(account, force);
    // Both program reconciliations start before anything is awaited, so they run concurrently with
    // the supervisor configuration.
    var codex = ReconcileCodex(account, force);
    // Reconcile before loading identities. A program-only suspend must finish
    // while the current grant can still revoke old desktop reminder policies.
    var reminder = supervisor?.Configure(options.DesktopRemindersEnabled(), account)
      ?? Task.FromResult(StoppedStatus());
    // Settle swallows each failure, so this await always completes and the diagnostic below is
    // still emitted when one surface fails.
    await Task.WhenAll(Settle(claude), Settle(codex), Settle(reminder));
    // The statuses are read after settling. For example, with no Codex runtime created, the Codex
    // part reads "codex off".
    options.OnDiagnostic?.Invoke(
      $"reminders: claude-code {Status.State}; codex {CodexStatus.State}; relay {RelayStatus.Relay}"
        + (RelayStatus.ErrorCode is { } e ? $" {e}" : "")
    );
  }

  // Best-effort: one surface failing to reconcile must not abort the others.
  private static async Task Settle(Task task)
  {
    // Exceptions are discarded here, so callers only observe completion.
    try { await task; } catch (Exception) { }
  }

  /// <summary>Consent and connection evidence for Claude Code notification receiving.</summary>
  public bool ClaudeCodeSourceEnabled(string? account)
  {
    if (!options.HookSupported || account is null) return false;
    // A missing AgentSetup is treated as unset consent.
    var consent = options.AgentSetup?.Consent ?? AgentReminderConsent.Unset;
    // With explicit consent, an installed Claude Code is enough, and the hook connection is not
    // checked.
    if (consent == AgentReminderConsent.Enabled && options.AgentSetup!.ClaudeInstalled)
      return true;
    // With unset consent, the code falls back to a connected hook and no legacy per-account
    // opt-out. Disabled consent, or Enabled consent without an install, reaches this line and
    // returns false.
    return consent == AgentReminderConsent.Unset
      && HookConnected()
      && !ClaudeCodeNotificationPreferences.ReadLegacyOptOut(options.UserDataRoot, account);
  }

  /// <summary>Consent and connection evidence for Codex notification receiving.</summary>
  public bool CodexSourceEnabled(string? account)
  {
    // Codex has no legacy fallback. It needs explicit Enabled consent and a Codex install.
    if (
      options.HookSupported
      && account is not null
      && options.AgentSetup is { Consent: AgentReminderConsent.Enabled, CodexInstalled: true }
    )
    {
      // The optional per-account CodexAllowed gate can still veto the source; when the gate is
      // absent, the source is allowed.
      return options.CodexAllowed?.Invoke(account) ?? true;
    }
    return false;
  }

  private Task ReconcileCodex(string? account, bool force)
  {
    var enabled = options.DesktopRemindersEnabled() && CodexSourceEnabled(account);
    // The runtime is built only when the source is enabled with an account and a grant source.
    // Once built, it is still configured on later calls with enabled false, so it can wind down.
    if (codexRuntime is null && enabled && account is not null && options.Grant is not null)
    {
      // The CreateAdapter callback stores its adapter in codexAdapter, which is how ReceiveCodex
      // reaches it. The adapter's eligibility check reads the current account at each call.
      codexRuntime = new ProgramNotificationRuntime(
        new ProgramNotificationRuntimeOptions
        {
          ProgramId = "codex",
          SourceIdentity = "prirovia.codex-hook",
          CurrentAccount = options.CurrentAccount,
          SourceDeviceId = options.SourceDeviceId,
          Client = Client,
          Now = options.Now,
          Timers = timers,
          OnDeliveryOutcome = outcome =>
            options.OnDiagnostic?.Invoke("reminders: codex delivery " + outcome),
            CreateAdapter = () =>
              codexAdapter = new CodexHookAdapter(
              () => CodexSourceEnabled(options.CurrentAccount()),
              options.Now
            ),
        }
      );
    }
    // If no runtime has ever been built, there is nothing to configure.
    return codexRuntime?.Configure(account, enabled, force) ?? Task.CompletedTask;
  }

  private Task ReconcileClaudeCode(string? account, bool force)
  {
    var enabled = options.DesktopRemindersEnabled() && ClaudeCodeSourceEnabled(account);
    if (runtime is null && enabled && account is not null && options.Grant is not null)
    {
      runtime = new ProgramNotificationRuntime(
        new ProgramNotificationRuntimeOptions
        {
          ProgramId = "claude-code",
          SourceIdentity = "prirovia.claude-code-hook",
          CurrentAccount = options.CurrentAccount,
          SourceDeviceId = options.SourceDeviceId,
          Client = Client,
          Now = options.Now,
          Timers = timers,
          OnDeliveryOutcome = outcome =>
            options.OnDiagnostic?.Invoke("reminders: claude-code delivery " + outcome),
            CreateAdapter = () =>
              adapter = new ClaudeCodeHookAdapter(
              () => ClaudeCodeSourceEnabled(options.CurrentAccount()),
              options.Now
            ),
        }
      );
    }
    // Same flow as ReconcileCodex: the adapter created through CreateAdapter is stored in the
    // adapter field that Receive uses.
    return runtime?.Configure(account, enabled, force) ?? Task.CompletedTask;
  }

  /// <summary>
  /// Validates and admits a compact stdin-read handoff, forwarding the notify
  /// request into the shared program notification runtime.
  /// </summary>
  public string Receive(JsonNode? handoff)
  {
    try
    {
      // Returns the adapter's own result, "inactive" when no adapter exists, or "invalid" for any
      // exception the adapter throws.
      return adapter?.Receive(handoff) ?? "inactive";
    }
    catch (Exception)
    {
      return "invalid";
    }
  }

  /// <summary>Admits a Codex hook handoff after source and account bind.</summary>
  public string ReceiveCodex(JsonNode? handoff)
  {
    // Same result mapping as Receive, applied to the Codex adapter.
    try { return codexAdapter?.Receive(handoff) ?? "inactive"; } catch { return "invalid"; }
  }

  /// <summary>Shape-compatible handoff entry that best-effort forwards the request.</summary>
  public Task HandleAsync(JsonObject handoff)
  {
    // The admission result is discarded, and the returned task is always already complete.
    Receive(handoff);
    return Task.CompletedTask;
  }

  /// <summary>Stops source + reminder delivery and releases the identity and keys.</summary>
  public async Task StopAsync(bool revokePolicies = true)
  {
    // revokePolicies selects a full stop or a suspend. Each step is settled, so one failing
    // runtime does not keep the others from stopping.
    if (runtime is not null)
    {
      await Settle(
        revokePolicies ? runtime.StopAsync() : runtime.SuspendAsync()
      );
    }
    if (codexRuntime is not null)
    {
      await Settle(
        revokePolicies ? codexRuntime.StopAsync() : codexRuntime.SuspendAsync()
      );
    }
    if (supervisor is not null)
    {
      await Settle(supervisor.StopAsync());
    }
    // Release is also the relay runtime's afterStop hook. Calling it again only clears the
    // identity reference again.
    await Release();
    // Only the supervisor is discarded; both program runtimes are kept for reuse by later
    // reconciliations.
    supervisor = null;
  }

  private void InitializeRelay()
  {
    // Without a grant source or a protector, no relay is built, and reconciliation reports
    // StoppedStatus instead.
    if (supervisor is not null || options.Grant is null || options.Protector is null)
    {
      return;
    }
    // Prepare runs as the relay's beforeStart and Release as its afterStop. The key is therefore
    // loaded and registered before the first heartbeat and dropped after a stop or a failed start.
    var relayRuntime = new DesktopReminderRelayRuntime(
      async () => await RelayClient(),
      timers,
      Prepare,
      Release
    );
    supervisor = new DesktopReminderSupervisor(options.DesktopRemindersEnabled(), relayRuntime);
  }

  private async Task<IDesktopReminderRelayClient> RelayClient()
  {
    // Bind the transport to the account the grant was minted for.
    var grant = await options.Grant!();
    // The transport is bound to the grant's account rather than CurrentAccount, and the refresher
    // below rejects any later grant for a different account or device.
    var bound = grant.AccountId;
    return new ReminderSignalClient(
      options.SignalBaseUrl,
      options.SourceDeviceId,
      async () =>
      {
        var refreshed = await options.Grant!();
        if (refreshed.AccountId != bound || refreshed.DeviceId != options.SourceDeviceId)
        {
          throw new Protocol.ContractException(
            "public-device-access-subject-mismatch",
            "Refreshed public access changed its bound subject."
          );
        }
        return refreshed.AccessToken;
      },
      options.Http
    );
  }

  private async Task Prepare()
  {
    if (!options.DesktopRemindersEnabled() || options.Grant is null || options.Protector is null)
    {
      throw new InvalidOperationException("desktop-reminder-encryption-prerequisite-unavailable");
    }
    var account = options.CurrentAccount()
      ?? throw new InvalidOperationException("desktop-reminder-account-unavailable");
    // The identity is loaded or created under UserDataRoot\reminders\encryption before the grant's
    // account is compared.
    var identity = DesktopReminderEncryptionIdentity.LoadOrCreate(
      Path.Combine(options.UserDataRoot, "reminders", "encryption"),
      options.Protector,
      options.SourceDeviceId,
      "windows"
    );
    // A grant for another account clears the grant and throws. StartAsync then runs afterStop,
    // which is Release.
    if ((await options.Grant()).AccountId != account)
    {
      options.ClearGrant?.Invoke();
      throw new InvalidOperationException("desktop-reminder-account-context-mismatch");
    }
    // The registration goes through a newly created relay client; encryption is set only after
    // this call succeeds.
    await (await RelayClient()).RegisterReminderEncryptionKey(identity.Registration);
    encryption = identity;
  }

  private Task Release()
  {
    // Only the reference is dropped; nothing on disk changes.
    encryption = null;
    return Task.CompletedTask;
  }
}
