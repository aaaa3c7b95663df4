/*
 * Binds the bundled host to the signed-in Controller account and publishes a computed view after
 * each change. An activation reads the host through the attached channel. It then asks the account
 * service for a request, signed through the channel, and hands that request back to the channel.
 * One epoch counter is shared by activation, retry timers, channel changes and logout. Bumping it
 * supersedes older async work, which rechecks it after every await. Logout suspends locally, can
 * stop the runtime, forgets protected material, then retires the account at the server or through
 * the host, reporting each result separately. Fences and a retained logout account hold activation
 * back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Host.Authorization;
using Prirovia.Desktop.Host.Enrollment;
using Prirovia.Desktop.Kernel;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.Embedded;

/// Host account binding without a second GUI. The bundled service is the only writer; Controller
/// forwards proofs from the verified local owner and changes visible state only from a fresh host
/// read or the exact receipt returned by an otherwise unchanged request.
public sealed class BundledHostAccountEnrollment {
  readonly BundledHostAccountEnrollmentOptions options;
  /// <summary>
  /// Backoff schedule; once attempts pass its end, the last delay repeats.
  /// </summary>
  readonly IReadOnlyList<double> retryDelays;
  IBundledHostAccountChannel? channel;
  /// <summary>
  /// Generation counter; every async path captures it and stops applying results once it has moved.
  /// </summary>
  int epoch;
  /// <summary>
  /// The one running activation: its cancel source and account, so a repeat request for the same
  /// account is ignored.
  /// </summary>
  Inflight? inflight;
  /// <summary>
  /// Host identity from the last successful read; Compute takes the display name, platform and
  /// device id from it.
  /// </summary>
  JsonObject? identity;
  HostAccountEnrollmentLocalState? hostState;
  /// <summary>
  /// Classified failure from the last activation or a blocked host state; null means nothing to
  /// show.
  /// </summary>
  BundledHostAccountFailure? failure;
  object? retryTimer;
  /// <summary>
  /// Index into the retry delays; reset to 0 on success or on a new trigger.
  /// </summary>
  int retryAttempt;
  /// <summary>
  /// True only while Logout runs; DetachChannel and BeginLogout then leave the epoch alone so the
  /// running logout stays current.
  /// </summary>
  bool loggingOut;
  // Whether any logout fence ended with a cleared session while fences overlapped.
  bool fencedSessionCleared;
  // The account a logout retired while a fence was open; applied once the last fence ends.
  string? fencedRetiredAccountId;
  // Retirement confirmed for an owner whose session was not cleared. Only a fresh session or an
  // explicit retry for that same account lifts it.
  string? retainedLogoutAccountId;
  /// <summary>
  /// Set after each logout that was not fully confirmed; the signed-out view then carries
  /// "logout-unconfirmed".
  /// </summary>
  bool logoutUnconfirmed;
  /// <summary>
  /// Account that activation was started for; signing in as another account forces EndLocalAccess
  /// first.
  /// </summary>
  string? servedAccountId;
  /// <summary>
  /// Last account seen active or verifying, or being activated; Logout falls back to it when no
  /// owner is given.
  /// </summary>
  string? capturedAccountId;
  BundledHostAccountView view;
  /// <summary>
  /// Open fence tokens, compared by reference; activation waits until the set is empty.
  /// </summary>
  readonly HashSet<object> logoutFences = new();

  public BundledHostAccountEnrollment(BundledHostAccountEnrollmentOptions options) {
    this.options = options;
    // Default backoff is 5, 15, 60 and then 300 seconds.
    retryDelays = options.RetryDelaysMs ?? new[] { 5000d, 15000d, 60000d, 300000d };
    // An empty list, or any delay that is not a safe integer between 1 ms and one hour, is
    // rejected; 0 and 4000000 both throw.
    if (retryDelays.Count < 1 || retryDelays.Any(delay => !JsJson.IsSafeInteger(delay) || delay is < 1 or > 3600000))
      throw new InvalidOperationException("invalid-bundled-host-account-retry-delays");
    // The first view is computed without Publish, so OnChange does not fire during construction.
    view = Compute();
  }

  /// <summary>
  /// Applies the same test that the finally block of Logout uses to set logoutUnconfirmed.
  /// </summary>
  public static bool LogoutConfirmed(BundledHostLogoutResult result) =>
    ConfirmedServerOutcomes.Contains(result.Server) &&
    result.ProtectedService != "incomplete" && result.LocalSuspended;

  /// <summary>
  /// Phases in which the host admits no account access; only these count as a confirmed local
  /// suspension.
  /// </summary>
  static bool AdmitsNothing(HostAccountEnrollmentLocalState state) =>
    state.Phase is "inactive" or "suspended" or "blocked";

  /// <summary>
  /// Other exception types give "", which Classify turns into the generic network failure.
  /// </summary>
  static string ErrorCode(Exception error) => error is ContractException contract ? contract.Code : error is HostAccountEnrollmentChannelException channel ? channel.Code : "";

  /// The bounded, display-safe classes published for expected account conditions; invariant failures
  /// and transport faults collapse to a generic retryable `network` rather than echoing a raw code.
  public static BundledHostAccountFailure? Classify(string code) => code switch {
    "host-account-enrollment-cancelled" => null,
    "host-account-other-account-active" or "host-account-enrollment-other-account" or
      "authenticated-account-mismatch" =>
      new BundledHostAccountFailure("blocked", "other-account", false),
    "account-device-revoked" or "account-local-device-revoked" => new BundledHostAccountFailure("blocked", "revoked", false),
    "host-account-enrollment-identity-mismatch" or "host-account-enrollment-host-identity-invalid" or
      "host-account-enrollment-host-signature-invalid" or "host-account-enrollment-host-unsupported" or
      "self-status-mismatch" =>
      new BundledHostAccountFailure("blocked", "identity-mismatch", true),
    "account-device-directory-account-full" or "host-account-enrollment-account-full" or
      "account-device-directory-full" or "account-host-limit-reached" =>
      new BundledHostAccountFailure("blocked", "account-full", true),
    "host-account-enrollment-controller-unavailable" or "host-account-enrollment-controller-signature-invalid" or
      "controller-device-identity-unavailable" => new BundledHostAccountFailure("blocked", "controller-unavailable", true),
    "host-account-not-bound" or "self-status-inactive" => new BundledHostAccountFailure("blocked", "not-bound", true),
    "host-account-enrollment-unavailable" => new BundledHostAccountFailure("unavailable", "service-outdated", true),
    "account-auth-required" or "desktop-account-authentication-required" or "host-account-enrollment-owner-session-unavailable" =>
      new BundledHostAccountFailure("unavailable", "session", true),
    "host-account-identity-unavailable" or "host-account-channel-timeout" or "host-account-receipt-invalid" or
      "host-account-enrollment-host-proof-unavailable" or "host-account-operation-failed" or
      "host-account-channel-protocol-error" or "host-account-channel-closed" or "host-account-proof-rejected" or "host-account-channel-busy" or
      "host-identity-unavailable" or "host-account-proof-rate-limited" or "verification-unavailable" =>
      new BundledHostAccountFailure("unavailable", "host-unavailable", true),
    _ => new BundledHostAccountFailure("unavailable", "network", true)
  };

  public BundledHostAccountView View() => view;

  public bool Ready() => view.Phase == "ready";

  public void AttachChannel(IBundledHostAccountChannel value) {
    // The epoch is bumped before the cancel, so an old activation's current-check fails even if it
    // ignores cancellation.
    ++epoch;
    inflight?.Abort.Cancel();
    inflight = null;
    channel = value;
    identity = null;
    hostState = null;
    failure = null;
    retryAttempt = 0;
    CancelRetry();
    Publish();
    // Activate returns early on its own when unsupported, signed out, fenced or retained.
    KernelLoop.Forget(Activate("channel"));
  }

  /// A dead or replaced helper is only that peer going away. The stable account binding and its
  /// existing rebinding credential remain intact for a channel attached later.
  public void DetachChannel(IBundledHostAccountChannel value) {
    // A late detach from a channel that was already replaced does nothing.
    if (!ReferenceEquals(channel, value)) return;
    // Identity and failure are kept for display; bumping the epoch stops any activation from the
    // old channel.
    if (!loggingOut) ++epoch;
    inflight?.Abort.Cancel();
    inflight = null;
    channel = null;
    hostState = null;
    CancelRetry();
    Publish();
  }

  public void HostStateChanged(IBundledHostAccountChannel value, HostAccountEnrollmentLocalState state) {
    // State pushed by a channel that is no longer attached is ignored.
    if (!ReferenceEquals(channel, value)) return;
    hostState = state;
    // Remembered so that a later Logout without an owner knows which account to retire.
    if (state.Phase is "active" or "verifying" && state.AccountId is not null)
      capturedAccountId = state.AccountId;
    // A blocked state becomes the failure only when no activation is running; a running activation
    // classifies its own result.
    if (state.Phase == "blocked" && inflight is null && state.Code is not null)
      failure = Classify(state.Code);
    Publish();
  }

  public void SignedIn() {
    var accountId = options.Account();
    // CommitFencedLogoutOutcome calls this again when the last fence ends, so nothing is lost by
    // returning here.
    if (accountId is null || logoutFences.Count > 0) { Publish(); return; }
    // A retained logout blocks automatic activation only for that same account; a different
    // account lifts it.
    if (retainedLogoutAccountId is not null) {
      if (retainedLogoutAccountId == accountId) { Publish(); return; }
      retainedLogoutAccountId = null;
    }
    logoutUnconfirmed = false;
    // When the account switches, the old access ends first; activation follows only if the account
    // is still unchanged after the await.
    if (servedAccountId is not null && servedAccountId != accountId) {
      KernelLoop.Forget(EndAccessAndReactivate());
      return;
    }
    // Already ready for this exact account, so nothing is restarted.
    if (view.Phase == "ready" && hostState?.AccountId == accountId) return;
    StartActivation("login");

    async Task EndAccessAndReactivate() {
      await EndLocalAccess("account-change");
      if (options.Account() == accountId) StartActivation("login");
    }
  }

  /// Manual retry is deliberately strict: only current Controller membership plus an apparently
  /// retryable or unavailable state may activate.
  public void Retry() {
    if (logoutFences.Count > 0) return;
    // A retained logout's view is blocked but retryable, so it passes here and is lifted just
    // below.
    if (!view.Retryable && view.Phase != "unavailable") return;
    var current = options.Account();
    if (current is not null && retainedLogoutAccountId == current) {
      retainedLogoutAccountId = null;
      logoutUnconfirmed = false;
    }
    StartActivation("retry");
  }

  /// <summary>
  /// Both resets make the backoff restart from the first delay.
  /// </summary>
  void StartActivation(string trigger) {
    failure = null;
    retryAttempt = 0;
    KernelLoop.Forget(Activate(trigger));
  }

  /// Supersede any helper/credential/inflight that could later bind this ended session without
  /// changing host intent. A missing helper is already safe.
  public async Task EndLocalAccess(string reason) {
    // The host is suspended only if something was served or in flight; otherwise the channel call
    // is skipped.
    bool activationChanged = servedAccountId is not null || inflight is not null;
    ++epoch;
    inflight?.Abort.Cancel();
    inflight = null;
    CancelRetry();
    failure = null;
    servedAccountId = null;
    var current = channel;
    // On failure hostState keeps its previous value and only a diagnostic is emitted.
    try { if (current is not null && activationChanged) hostState = await current.Suspend(reason); }
    catch (Exception) { options.OnDiagnostic?.Invoke("controller.bundled-host-account.suspend-failed"); }
    Publish();
  }

  /// Holds activation off until every open fence has ended; the combined outcome is applied when
  /// the last one ends.
  public BundledHostLogoutFence BeginLogout() {
    // The first fence starts a new combined outcome; later fences add to it.
    if (logoutFences.Count == 0) {
      fencedSessionCleared = false;
      fencedRetiredAccountId = null;
    }
    var fence = new object();
    logoutFences.Add(fence);
    // While Logout runs, the epoch is left unchanged so that logout stays current.
    if (!loggingOut) {
      ++epoch;
      inflight?.Abort.Cancel();
      inflight = null;
      CancelRetry();
    }
    Publish();
    // Each fence ends once; a second call finds it removed and returns.
    return new BundledHostLogoutFence(sessionCleared => {
      if (!logoutFences.Remove(fence)) return;
      // If any fence reports a cleared session, the combined outcome counts as cleared.
      if (sessionCleared) fencedSessionCleared = true;
      if (logoutFences.Count == 0) CommitFencedLogoutOutcome();
      else Publish();
    });
  }

  /// <summary>
  /// Only lifts the block; activation still waits for SignedIn or Retry.
  /// </summary>
  public void NewSessionAuthenticated() {
    retainedLogoutAccountId = null;
    Publish();
  }
  /// <summary>
  /// Example: two fences are open while Logout retires "a", and both end with false. Since the
  /// account is null or "a", "a" is retained and SignedIn publishes without activating. If either
  /// fence reports cleared, nothing is retained.
  /// </summary>
  void CommitFencedLogoutOutcome() {
    var cleared = fencedSessionCleared;
    var retiredAccountId = fencedRetiredAccountId;
    fencedSessionCleared = false;
    fencedRetiredAccountId = null;
    var account = options.Account();
    if (cleared) retainedLogoutAccountId = null;
    else if (retiredAccountId is not null && (account is null || account == retiredAccountId))
      retainedLogoutAccountId = retiredAccountId;
    options.OnDiagnostic?.Invoke(cleared ? "controller.bundled-host-account.logout-session-cleared"
      : "controller.bundled-host-account.logout-session-not-cleared");
    Publish();
    SignedIn();
  }

  /// <summary>
  /// The options can override both the timer and its clearing; otherwise KernelLoop.Timeout is
  /// used.
  /// </summary>
  object SetTimer(Action callback, double milliseconds) => options.SetTimer is { } set ? set(callback, milliseconds) : KernelLoop.Timeout(callback, milliseconds);

  void ClearTimer(object timer) {
    // Without a ClearTimer option, a timer object that is an Action is invoked to clear it.
    if (options.ClearTimer is { } clear) clear(timer);
    else if (timer is Action action) action();
  }

  /// Returns confirmed local cessation and server disposition separately.
  public async Task<BundledHostLogoutResult> Logout(string? ownerAccountId) {
    var accountId = ownerAccountId ?? capturedAccountId;
    // Recorded so the fence commit can retain this account when the session was not cleared.
    if (logoutFences.Count > 0 && accountId is not null) fencedRetiredAccountId = accountId;
    loggingOut = true;
    // Any later bump, from activation, attach, EndLocalAccess or another logout, makes this logout
    // no longer current.
    var logoutEpoch = ++epoch;
    inflight?.Abort.Cancel();
    inflight = null;
    CancelRetry();
    failure = null;
    servedAccountId = null;
    var abort = new CancellationTokenSource();
    // Default limit is 240000 ms (four minutes); on expiry the abort token cancels the remaining
    // steps.
    var timer = SetTimer(() => abort.Cancel(), options.LogoutTimeoutMs ?? 240000d);
    var current = channel;
    bool localSuspended = false;
    var protectedService = "not-needed";
    var server = "unavailable";
    int cancelledActivations = 0;
    bool IsLogoutCurrent() => epoch == logoutEpoch && !abort.IsCancellationRequested;
    // Only handed to the service when the channel is not null.
    Task<string> SignLogoutProof(JsonObject challenge) => current!.SignProof(accountId!, challenge);
    try {
      if (current is not null) {
        // Suspension counts only if the resulting phase admits nothing.
        try { var state = await current.Suspend("logout"); hostState = state; localSuspended = AdmitsNothing(state); }
        catch (Exception) { options.OnDiagnostic?.Invoke("controller.bundled-host-account.logout-suspend-failed"); }
      }
      // Otherwise the runtime supervisor's stop is the second way to confirm local cessation.
      if (!localSuspended) localSuspended = await SupervisedRuntimeStop(abort.Token);
      // With no account there is nothing to retire; "not-needed" is a confirmed outcome.
      if (accountId is null) { server = "not-needed"; return new BundledHostLogoutResult(localSuspended, protectedService, server, cancelledActivations); }
      var hostIdentity = identity;
      if (hostIdentity is null && current is not null) {
        // A failed read leaves the identity null, which later reports the server as unavailable.
        try { hostIdentity = (await current.Read()).Identity; identity = hostIdentity; }
        catch (Exception) { hostIdentity = null; }
      }
      // Protected material is forgotten through its own path; a failure here never blocks cessation.
      var protectedServiceAction = options.ProtectedService?.Invoke();
      if (protectedServiceAction is not null && IsLogoutCurrent()) {
        try { protectedService = await protectedServiceAction(accountId, IsLogoutCurrent); }
        catch (Exception) { protectedService = "incomplete"; }
      }
      // With no account service, the host retires the account itself.
      var service = options.Service();
      if (service is null && IsLogoutCurrent()) {
        var (hostOwned, hostOwnedConfirmed) = await HostOwnedLogout(current, accountId);
        server = hostOwned;
        localSuspended |= hostOwnedConfirmed;
        return new BundledHostLogoutResult(localSuspended, protectedService, server, cancelledActivations);
      }
      if (hostIdentity is null || service is null || !IsLogoutCurrent()) {
        options.OnDiagnostic?.Invoke("controller.bundled-host-account.logout-server-unavailable");
        return new BundledHostLogoutResult(localSuspended, protectedService, server, cancelledActivations);
      }
      try {
        var outcome = await service.Logout(new BundledHostAccountCallOptions {
          AccountId = accountId, HostIdentity = hostIdentity,
          SignHostProof = current is null ? null : SignLogoutProof, IsCurrent = IsLogoutCurrent, Signal = abort.Token,
        });
        cancelledActivations = outcome.CancelledActivations;
        // Other service outcomes pass through; they count as confirmed only if they appear in
        // ConfirmedServerOutcomes.
        server = outcome.Outcome == "retirement-incomplete" ? "incomplete" : outcome.Outcome;
      } catch (Exception error) {
        var code = ErrorCode(error);
        // These codes mean the server path cannot proceed, so the logout falls back to retirement
        // through the host.
        if (HostOwnedLogoutCodes.Contains(code) && IsLogoutCurrent()) {
          var (hostOwned, hostOwnedConfirmed) = await HostOwnedLogout(current, accountId);
          server = hostOwned;
          localSuspended |= hostOwnedConfirmed;
        } else server = code == "host-account-enrollment-cancelled" ? "superseded" : "unavailable";
      }
      return new BundledHostLogoutResult(localSuspended, protectedService, server, cancelledActivations);
    } finally {
      // Runs on every return, including the early not-needed one.
      ClearTimer(timer); loggingOut = false;
      var confirmed = ConfirmedServerOutcomes.Contains(server) && protectedService != "incomplete" &&
        localSuspended;
      logoutUnconfirmed = !confirmed;
      // The captured account is forgotten only when the logout is confirmed, still current and for
      // that same account.
      if (confirmed && IsLogoutCurrent() && capturedAccountId == accountId) capturedAccountId = null;
      options.OnDiagnostic?.Invoke($"controller.bundled-host-account.logout-{server}");
      if (protectedService != "not-needed") options.OnDiagnostic?.Invoke($"controller.bundled-host-account.logout-protected-{protectedService}");
      if (!localSuspended) options.OnDiagnostic?.Invoke("controller.bundled-host-account.logout-local-unconfirmed");
      Publish();
    }
  }

  async Task<bool> SupervisedRuntimeStop(CancellationToken signal) {
    var supervisor = options.RuntimeSupervisor?.Invoke();
    if (supervisor is null || signal.IsCancellationRequested) return false;
    // Continuations run asynchronously, so a cancel callback does not resume the waiting code
    // inline.
    var aborted = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
    using var registration = signal.Register(() => aborted.TrySetResult(false));
    async Task<bool> WaitForSupervisedStop() {
      // Yielding first makes the supervisor call start only after WhenAny has both tasks.
      await Task.Yield();
      try { return await supervisor() == "stopped"; }
      catch (Exception) { return false; }
    }
    // The first await yields the winning task and the second its bool; if the abort wins, the
    // result is false.
    if (await await Task.WhenAny(WaitForSupervisedStop(), aborted.Task)) {
      options.OnDiagnostic?.Invoke("controller.bundled-host-account.logout-runtime-stopped");
      return true;
    }
    return false;
  }
  async Task<(string Outcome, bool Suspended)> HostOwnedLogout(IBundledHostAccountChannel? current, string accountId) {
    if (current is null) return ("unavailable", false);
    try {
      // Outcome map: "deactivated" becomes "host-deactivated", "already-inactive" becomes
      // "host-already-inactive", and anything else is "incomplete".
      var retirement = await current.RetireAccount(accountId);
      hostState = retirement.State;
      return (retirement.Outcome switch {
        "deactivated" => "host-deactivated",
        "already-inactive" => "host-already-inactive",
        _ => "incomplete",
      }, AdmitsNothing(retirement.State));
    } catch (Exception error) {
      return (ErrorCode(error) == "host-account-logout-superseded" ? "superseded" : "unavailable", false);
    }
  }

  async Task Activate(string trigger) {
    var accountId = options.Account();
    var current = channel;
    var service = options.Service();
    // Activation never runs while signed out, unsupported, without a channel or service, during
    // logout or fences, or for a retained account.
    if (!options.Supported || accountId is null || current is null || service is null || loggingOut || logoutFences.Count > 0 || retainedLogoutAccountId == accountId) { Publish(); return; }
    // The same account is not restarted; a different one cancels the old activation and replaces
    // it.
    if (inflight?.AccountId == accountId) return;
    var activationEpoch = ++epoch;
    inflight?.Abort.Cancel();
    var abort = new CancellationTokenSource();
    var mine = new Inflight(activationEpoch, abort, accountId);
    inflight = mine;
    CancelRetry();
    Publish();
    options.OnDiagnostic?.Invoke("controller.bundled-host-account.activation-" + trigger);
    // Fails once the epoch moves, the channel is replaced, the activation is cancelled or the
    // signed-in account changes.
    bool IsActivationCurrent() => epoch == activationEpoch && ReferenceEquals(channel, current) && !abort.IsCancellationRequested && options.Account() == accountId;
    Task<string> SignActivationProof(JsonObject challenge) => current.SignProof(accountId, challenge);
    try {
      var read = await current.Read();
      if (!IsActivationCurrent()) return;
      identity = read.Identity; hostState = read.State;
      // Already active for this account, so the activation finishes ready without a service call.
      if (read.State is { Phase: "active", AccountId: { } active } && active == accountId) {
        servedAccountId = accountId; capturedAccountId = accountId; failure = null; retryAttempt = 0; return;
      }
      // The host serves another account, so it is suspended before being rebound.
      if (read.State is { Phase: "active" or "verifying" } && read.State.AccountId != accountId) {
        hostState = await current.Suspend("account-change");
        if (!IsActivationCurrent()) return;
      }
      // Set before the service call so that a sign-in as another account ends this access first.
      servedAccountId = accountId;
      capturedAccountId = accountId;
      var request = await service.Activate(new BundledHostAccountCallOptions {
        AccountId = accountId, HostIdentity = read.Identity, IsCurrent = IsActivationCurrent, Signal = abort.Token, SignHostProof = SignActivationProof });
      if (!IsActivationCurrent()) return;
      // The host applies the service's request; the returned state alone decides readiness.
      var state = await current.Activate(accountId, request);
      if (!IsActivationCurrent()) return;
      hostState = state;
      if (state.Phase == "active" && state.AccountId == accountId) {
        failure = null; retryAttempt = 0; options.OnDiagnostic?.Invoke("controller.bundled-host-account.ready");
      } else failure = Classify(state.Code ?? "verification-unavailable") ?? new BundledHostAccountFailure("unavailable", "host-unavailable", true);
    } catch (Exception error) {
      // Errors from superseded activations are dropped.
      if (!IsActivationCurrent()) return;
      var classified = Classify(ErrorCode(error));
      // A cancellation classifies to null and leaves the failure as it was.
      if (classified is null) return;
      failure = classified;
      options.OnDiagnostic?.Invoke($"controller.bundled-host-account.{classified.Phase}-{classified.Code}");
    } finally {
      // Only this activation's own record is cleared, never a newer one.
      if (ReferenceEquals(inflight, mine)) inflight = null;
      // Retries and publishing happen only while this activation is still the current epoch.
      if (epoch == activationEpoch) {
        if (failure?.Phase == "unavailable") ScheduleRetry(activationEpoch);
        Publish();
      }
    }
  }

  void ScheduleRetry(int retryEpoch) {
    CancelRetry();
    // Example with the defaults: attempt 0 waits 5000 ms, attempt 1 waits 15000 ms, attempt 2
    // waits 60000 ms, and later attempts wait 300000 ms.
    double delay = retryDelays[Math.Min(retryAttempt, retryDelays.Count - 1)];
    ++retryAttempt;
    retryTimer = SetTimer(() => {
      retryTimer = null;
      // The timer starts an activation only if nothing newer happened and the failure is still
      // unavailable.
      if (epoch == retryEpoch && failure?.Phase == "unavailable") KernelLoop.Forget(Activate("backoff"));
    }, delay);
  }

  void CancelRetry() { if (retryTimer is not null) { ClearTimer(retryTimer); retryTimer = null; } }

  /// <summary>
  /// The checks are ordered: unsupported, signed-out, logout or fences, retained, no channel, in
  /// flight, ready, held failure, then preparing.
  /// </summary>
  BundledHostAccountView Compute() {
    var deviceName = JsJson.Str(identity?["displayName"]);
    // Any platform other than windows or macos is published as null.
    var platform = JsJson.Str(identity?["platform"]) is "windows" or "macos" ? JsJson.Str(identity?["platform"]) : null;
    var hostDeviceId = JsJson.Str(identity?["deviceId"]);
    var accountId = options.Account();
    BundledHostAccountView result(string phase, string? code, bool retryable) => new(
      1, phase, code, retryable, deviceName, platform, hostDeviceId);
    if (!options.Supported) return result("unsupported", null, false);
    if (accountId is null) {
      // Signed out after an unconfirmed logout, or with a retained account, shows
      // "logout-unconfirmed".
      var unconfirmed = logoutUnconfirmed || retainedLogoutAccountId is not null;
      return result("signed-out", unconfirmed ? "logout-unconfirmed" : null, false);
    }
    if (loggingOut || logoutFences.Count > 0) return result("preparing", null, false);
    // Retryable, so Retry can lift this block for the current account.
    if (retainedLogoutAccountId == accountId) return result("blocked", "logout-unconfirmed", true);
    if (channel is null) return result("starting", null, false);
    if (inflight is not null) return result("preparing", null, false);
    // A host that is active for this account shows ready even if an older failure is still held.
    if (hostState is { Phase: "active", AccountId: { } active } && active == accountId) return result("ready", null, false);
    if (failure is { } held) return result(held.Phase, held.Code, held.Retryable);
    return result("preparing", null, false);
  }

  void Publish() {
    var next = Compute();
    var previous = view; view = next;
    // OnChange is skipped when == reports the new view unchanged.
    if (previous is not null && previous == next) return;
    // Exceptions thrown by OnChange are swallowed.
    try { options.OnChange?.Invoke(next); } catch (Exception) { /* Desktop delivery is advisory. */ }
  }

  /// <summary>
  /// Server outcomes that count as confirmed retirement; "not-needed" covers a logout with no
  /// account.
  /// </summary>
  static readonly string[] ConfirmedServerOutcomes = {
    "deactivated", "already-inactive", "absent",
    "revoked", "host-deactivated",
    "host-already-inactive", "not-needed",
  };
  /// <summary>
  /// Service error codes that make Logout retire the account through the host instead.
  /// </summary>
  static readonly string[] HostOwnedLogoutCodes = {
    "host-account-enrollment-owner-session-unavailable",
    "host-account-enrollment-host-proof-required",
  };

  sealed record Inflight(int Epoch, CancellationTokenSource Abort, string AccountId);
}
