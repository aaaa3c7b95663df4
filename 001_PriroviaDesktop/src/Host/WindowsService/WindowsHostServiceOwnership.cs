/*
 * Controls a helper child process that claims network ownership for the host service, and a gate
 * that the host uses to require that ownership. An ownership object first runs the helper once to
 * read a small JSON contract. If the contract is disabled, the object settles in "legacy" mode
 * without launching an owner. Otherwise it launches a long-lived owner and reads newline-delimited
 * JSON messages from its stdout, moving through the states acquiring, owned or legacy, releasing,
 * released and failed. The gate creates one ownership lazily, checks for host shutdown around
 * acquisition, and turns failures into a recovery kind and an exit code.
 */
using System.ComponentModel;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Prirovia.Desktop.Kernel;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.WindowsService;

public sealed partial class WindowsHostServiceOwnership
{
  /// <summary>
  /// When packaged, the helper path resolves to an absolute path under resourcesPath\native;
  /// otherwise the development path is returned unchanged.
  /// </summary>
  public static string HelperPath(bool isPackaged, string resourcesPath, string developmentHelperPath) =>
    isPackaged ? Path.GetFullPath(Path.Combine(resourcesPath, "native", "aicoding-windows-helper.exe")) : developmentHelperPath;

  private static InvalidOperationException Unavailable() => new("host-service-network-ownership-unavailable");

  /// <summary>
  /// Carries the same message as Unavailable, so Ensure's catch can tell a not-ready service apart
  /// from other failures by type alone.
  /// </summary>
  private sealed class ServiceNotReady() : Exception("host-service-network-ownership-unavailable");

  private readonly Action onLost;
  private readonly Dependencies dependencies;
  /// <summary>
  /// Cached by Ensure, so every caller awaits the same single acquisition.
  /// </summary>
  private Task? acquisition;
  private Task? releasing;
  private PrivateChildEvents? child;
  /// <summary>
  /// Set only while Release waits for the owner; it completes that wait on a "released" message, or
  /// faults it when Fail runs.
  /// </summary>
  private Action<Exception?>? settleRelease;
  public WindowsHostServiceOwnership(string executable, Action onLost, Dependencies? dependencies = null)
  {
    this.onLost = onLost;
    this.dependencies = dependencies ?? new()
    {
      Contract = () => ContractQuery(executable),
      Launch = () => new ProcessPrivateChild(executable, new[] { "host-service-network-owner" }),
    };
  }
  private string serviceState = "unavailable";
  private string state = "idle";
  public string GetServiceState() => serviceState;
  public bool IsStartupServiceNotReady { get; private set; }
  public string? StartupFailure { get; private set; }
  internal string State => state;
  [GeneratedRegex("^service-owner-[a-z-]{1,40}\\z")]
  private static partial Regex HelperReason();

  /// <summary>
  /// Only the first reason is kept, because later failures often follow from the first one.
  /// </summary>
  private Exception Startup(string reason)
  {
    StartupFailure ??= reason;
    return Unavailable();
  }

  public sealed class Dependencies
  {
    public required Func<Task<string>> Contract { get; init; }
    public required Func<IPrivateChild> Launch { get; init; }
  }

  /// <summary>
  /// Stdin is closed at once and one 5-second token covers the exit and both stream copies. Any
  /// failure, including a nonzero exit or more than 1024 bytes of output, kills the child.
  /// </summary>
  private static async Task<string> ContractQuery(string executable)
  {
    var child = new ProcessPrivateChild(executable, new[] { "host-service-ownership-contract" });
    try { child.Stdin.Dispose(); } catch { }
    using var timeout = new CancellationTokenSource(5000);
    try
    {
      var stdout = new MemoryStream();
      Task copy = child.Stdout.CopyToAsync(stdout, timeout.Token), drain = child.Stderr.CopyToAsync(Stream.Null, timeout.Token);
      int code = await child.Exited.WaitAsync(timeout.Token);
      await Task.WhenAll(copy, drain).WaitAsync(timeout.Token);
      if (code != 0 || stdout.Length > 1024) throw Unavailable();
      return Encoding.UTF8.GetString(stdout.ToArray());
    }
    catch { child.Kill(); throw Unavailable(); }
  }

  public Task Ensure()
  {
    // Once the object is failing or being released, it can never be acquired again. Legacy and
    // owned states return the cached task from the next check.
    if (state is "failed" or "releasing" or "released") return Task.FromException(Unavailable());
    if (acquisition is not null) return acquisition;
    state = "acquiring";
    return acquisition = Run();

    async Task Run()
    {
      try { await Acquire(); }
      catch (Exception error)
      {
        // The flag is set only on failure, and only when the cause is ServiceNotReady.
        IsStartupServiceNotReady = error is ServiceNotReady;
        Fail();
        throw Unavailable();
      }
    }
  }

  private async Task Acquire()
  {
    string contract;
    try { contract = await dependencies.Contract(); }
    catch (Win32Exception error) when (error.NativeErrorCode is 225 or 226 or 1260) { throw Startup("owner-launch-security-blocked"); }
    catch { throw Startup("contract-unavailable"); }
    if (contract.Length > 1024) throw Startup("contract-invalid");
    JsonNode? parsed;
    try { parsed = JsJson.Parse(contract); }
    catch { throw Startup("contract-invalid"); }
    // The contract must be exactly {"version":1,"enabled":<bool>}. Extra members, a missing member
    // or a non-boolean enabled value all give "contract-invalid".
    if (parsed is not JsonObject contractObject ||
      contractObject.Count != 2 || !HostJs.Is(contractObject["version"], 1) || JsJson.Bool(contractObject["enabled"]) is not { } enabled) throw Startup("contract-invalid");
    // Rechecks the state after the await, so acquisition goes on only while the object is still
    // acquiring.
    if (state != "acquiring") throw Unavailable();
    if (!enabled) { state = "legacy"; return; }
    PrivateChildEvents owner;
    try { owner = new PrivateChildEvents(dependencies.Launch()); }
    catch (Win32Exception error) when (error.NativeErrorCode is 225 or 226 or 1260) { throw Startup("owner-launch-security-blocked"); }
    catch { throw Startup("owner-launch-failed"); }
    // Stored before any output arrives, so Fail can destroy and kill the owner at any point.
    child = owner;
    var mode = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
    var buffer = Array.Empty<byte>();
    var admitted = false;
    Action? timeout = null;
    // Cancels the timer and records a startup reason only before admission. It faults the pending
    // mode, then runs the shared Fail.
    void Fail(Exception? error = null, string reason = "owner-output-invalid")
    {
      timeout?.Invoke();
      if (!admitted) StartupFailure ??= reason;
      mode.TrySetException(error ?? Unavailable());
      this.Fail();
    }
    // If no admitting message arrives within 20 seconds, the owner fails with "owner-timeout".
    timeout = KernelLoop.Timeout(() => { if (!admitted) StartupFailure ??= "owner-timeout"; mode.TrySetException(Unavailable()); this.Fail(); }, 20000);
    owner.Stdout = chunk =>
    {
      buffer = [.. buffer, .. chunk];
      // The limit covers everything buffered, so a single chunk holding several lines can still go
      // over 1024 bytes.
      if (buffer.Length > 1024) { Fail(reason: "owner-output-invalid"); return; }
      int index;
      while ((index = Array.IndexOf(buffer, (byte)10)) >= 0)
      {
        var line = buffer[..index];
        buffer = buffer[(index + 1)..];
        try
        {
          // Every message must be a JSON object with exactly one member; anything else fails the
          // owner.
          if (JsJson.Parse(Encoding.UTF8.GetString(line)) is not JsonObject message ||
            message.Count != 1) throw Unavailable();
          // serviceState updates are accepted only after admission while owned, and only for the
          // three listed values.
          if (admitted && state == "owned" &&
            JsJson.JsString(message["serviceState"]) is "enabled" or "disabled" or "unavailable" &&
            message.ContainsKey("serviceState")) serviceState = JsJson.JsString(message["serviceState"])!;
          else if (!admitted && state == "acquiring" && JsJson.Str(message["state"]) is "owned" or "legacy")
          {
            state = JsJson.Str(message["state"])!; admitted = true;
            timeout?.Invoke();
            mode.TrySetResult(state);
          }
          else if (JsJson.Str(message["state"]) == "released" && state == "releasing")
          {
            state = "released";
            settleRelease?.Invoke(null);
            settleRelease = null;
          }
          else throw Unavailable();
        }
        catch { Fail(reason: "owner-output-invalid"); return; }
      }
    };
    var nativeFailure = "";
    // Stderr text is kept while the running total stays within 128; past that it becomes
    // "overflow".
    owner.Stderr = chunk => nativeFailure = nativeFailure.Length + chunk.Length <= 128 ? nativeFailure + Encoding.UTF8.GetString(chunk) : "overflow";
    owner.StdinError = () => Fail(reason: "owner-output-invalid");
    owner.Exit = code =>
    {
      if (admitted)
      {
        timeout?.Invoke();
        // After admission, the only clean exit is code 0 with no partial line left, in the legacy
        // or released state.
        if (buffer.Length > 0 || code != 0 || state is not "legacy" and not "released") Fail(reason: "owner-output-invalid");
        return;
      }
      var sanitized = HostJs.Trim(nativeFailure);
      // Example: exit code 1 with stderr "service-owner-connect\n" and no partial stdout gives
      // ServiceNotReady. The same text with exit code 2 matches HelperReason and gives "owner-exit
      // service-owner-connect".
      var notReady = code == 1 && sanitized == "service-owner-connect" && buffer.Length == 0;
      var known = sanitized.StartsWith("service-owner-package-", StringComparison.Ordinal)
        ? EmbeddedHostRecoveryExit.PackageKind(sanitized) != null
        : HelperReason().IsMatch(sanitized);
      Fail(notReady ? new ServiceNotReady() : null, notReady ? "service-not-ready" : known ? "owner-exit " + sanitized : "owner-exit other");
    };
    // An owner that reports legacy is given up to 3000 ms to finish. The state check that follows
    // catches a failure raised by the exit handler.
    if (await mode.Task == "legacy") await owner.Wait(3000);
    if (state is not "legacy" and not "owned") throw Unavailable();
  }

  public async Task WaitForFailedOwnerRetirement()
  {
    // With no child, the failure happened before launch, so StartupFailure must already be set.
    if (state != "failed") throw Unavailable();
    if (child is null)
    {
      if (StartupFailure is null) throw Unavailable();
      return;
    }
    await child.Wait(3000);
  }

  private void Fail()
  {
    serviceState = "unavailable";
    // serviceState is reset even on repeated calls, but the rest runs only once.
    if (state == "failed") return;
    var wasOwned = state is "owned" or "releasing";
    state = "failed";
    settleRelease?.Invoke(Unavailable());
    settleRelease = null;
    child?.Destroy();
    child?.Kill();
    // onLost fires only if ownership had been held, not for failures during acquisition.
    if (wasOwned) onLost();
  }

  /// <summary>
  /// Memoized, so concurrent calls share one release.
  /// </summary>
  public Task Release() => releasing ??= Run();
  private async Task Run()
  {
    // A failed acquisition rethrows here, so Release faults too.
    if (acquisition is not null) await acquisition;
    if (state is "idle" or "legacy") { state = "released"; return; }
    if (state != "owned" || child is null) throw Unavailable();
    state = "releasing";
    var released = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    Action? timeout = null;
    timeout = KernelLoop.Timeout(() => { Fail(); released.TrySetException(Unavailable()); }, 20000);
    settleRelease = error =>
    {
      timeout?.Invoke();
      if (error is not null) released.TrySetException(error);
      else released.TrySetResult();
    };
    // The owner is expected to answer with {"state":"released"}, which the stdout handler routes
    // to settleRelease.
    child.End(Encoding.UTF8.GetBytes("release\n"));
    await released.Task;
    await child.Wait(3000);
    if (state != "released") throw Unavailable();
  }
}

/// <summary>
/// Creates its ownership lazily on first Require and keeps it, so once that ownership fails every
/// later Require also fails.
/// </summary>
public sealed class HostNetworkOwnershipGate(Func<WindowsHostServiceOwnership> create, Func<bool> shutdownStarted)
{
  private readonly Func<WindowsHostServiceOwnership> create = create;
  private readonly Func<bool> shutdownStarted = shutdownStarted;
  public WindowsHostServiceOwnership? Ownership { get; private set; }
  public string? RecoveryKind { get; set; }
  public static HostNetworkOwnershipGate ForHost(
    bool isPackaged,
    string resourcesPath,
    string developmentHelperPath,
    Func<bool> shutdownStarted,
    Action onLost)
  {
    HostNetworkOwnershipGate? gate = null;
    gate = new HostNetworkOwnershipGate(
      () => new WindowsHostServiceOwnership(
        WindowsHostServiceOwnership.HelperPath(isPackaged, resourcesPath, developmentHelperPath),
        () =>
        {
          // Records the loss as the recovery kind, overwriting any earlier kind, before the host
          // callback runs.
          gate!.RecoveryKind = "ownershipLostRetired";
          onLost();
        }),
      shutdownStarted);
    return gate;
  }
  public async Task Require()
  {
    if (shutdownStarted()) throw new InvalidOperationException("host-runtime-retired");
    Ownership ??= create();
    await Ownership.Ensure();
    // Shutdown can start while acquisition is being awaited, so it is checked again afterwards.
    if (shutdownStarted()) throw new InvalidOperationException("host-runtime-retired");
  }
  public async Task RequireAtStartup()
  {
    try { await Require(); }
    catch
    {
      // Keeps an existing kind. Otherwise the kind comes from the not-ready flag and the first
      // recorded startup reason.
      RecoveryKind ??= EmbeddedHostRecoveryExit.StartupKind(Ownership?.IsStartupServiceNotReady == true, Ownership?.StartupFailure);
      throw;
    }
  }
  public int? RecoveryExitCode => RecoveryKind is { } kind ? EmbeddedHostRecoveryExit.ByKind[kind] : null;
}

public sealed record HostServiceReadiness(string State, string? Instance)
{
  public static readonly HostServiceReadiness Unavailable = new("unavailable", null);
}
