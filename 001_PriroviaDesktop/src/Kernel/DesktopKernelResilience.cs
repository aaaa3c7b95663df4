/*
 * Runs one account-directory refresh against an idle service and races it against a timeout. It
 * keeps the last validated refresh in memory so callers can reuse a recent view instead of reading
 * again. The cache's Refresh calls DesktopKernelDirectoryRefresh.RefreshAsync by default, lets
 * callers share one in-flight task per service, records successes through Observe, and gates Fresh
 * and PrewarmDue on the recorded start time. The rest declares the identity objects for renderer
 * and data sessions, the close-reason vocabulary and the session broker boundary.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Account;
using Prirovia.Desktop.Media;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Session;

namespace Prirovia.Desktop.Kernel;

/// <summary>Refreshes the account directory of an idle service within a bounded time.</summary>
public static class DesktopKernelDirectoryRefresh
{
  /// <summary>
  /// RefreshAsync rejects any timeout above this value.
  /// </summary>
  public const int RefreshLimitMs = 45000;

  public static Task<DesktopAccountView> RefreshAsync(
      IDesktopKernelDirectoryService service, double timeoutMs = RefreshLimitMs,
      Func<Action, double, Action>? schedule = null)
  {
     // Continuations run asynchronously, so awaiters never run inline inside a TrySet call made
     // from the timer or from Complete.
     var result = new TaskCompletionSource<DesktopAccountView>(TaskCreationOptions.RunContinuationsAsynchronously);
     // The outer catch turns a Blocked throw or a failing scheduler into a faulted task, so the
     // caller gets a Task instead of a synchronous exception.
     try {
     // The service must be idle, and the timeout must pass JsNumber.IsSafeInteger and lie in
     // 1..45000; for example, 0 or 45001 is blocked.
     if (service.View().Operation != "idle" || !JsNumber.IsSafeInteger(timeoutMs) ||
         timeoutMs is < 1 or > RefreshLimitMs) Blocked();
     Task<DesktopAccountView> read;
     // A synchronous throw becomes a faulted task, so Complete still settles the result and
     // cancels the timer.
     try { read = service.RefreshDirectory(); }
     catch (Exception e) { read = Task.FromException<DesktopAccountView>(e); }
     // The timeout and the read race on the same source, and whichever TrySet comes first wins;
     // the later one is ignored.
     var cancel = (schedule ?? DefaultSchedule)(() =>
        result.TrySetException(new InvalidOperationException("desktop-kernel-directory-timeout")), timeoutMs);
     // Complete is not awaited because it catches everything itself and reports only through
     // result.
     Complete(read);
     async Task Complete(Task<DesktopAccountView> reading)
     {
        try
        {
           // Its finally calls cancel once the read settles, so the timeout callback is stopped;
           // if the callback already fired, the result is already set and nothing changes.
           var view = await reading;
           // A completed read still fails as blocked if the returned view is not idle or carries
           // an error code.
           if (view.Operation != "idle" || view.ErrorCode is not null) Blocked();
           result.TrySetResult(view);
        }
        catch (Exception e) { result.TrySetException(e); }
        finally { cancel(); }
     }
     } catch (Exception e) { result.TrySetException(e); }
     return result.Task;
  }

  static void Blocked() => throw new InvalidOperationException("desktop-kernel-directory-blocked");

  /// <summary>
  /// This returns a cancel action. A MediaLoop context uses its own scheduler; otherwise a one-shot
  /// Timer runs the callback, posting it to the captured context when there is one, and clamps
  /// negative delays to 0.
  /// </summary>
  internal static Action DefaultSchedule(Action callback, double delayMs)
  {
     if (SynchronizationContext.Current is MediaLoop loop)
        return loop.Schedule(callback, delayMs).Cancel;
     var context = SynchronizationContext.Current;
     // The flag is checked inside the callback because disposing the timer cannot withdraw a
     // callback already running or already posted.
     var cancelled = false;
     var timer = new Timer(_ => {
        if (context is null) { if (!cancelled) callback(); }
        else context.Post(_ => { if (!cancelled) callback(); }, null);
     }, null, TimeSpan.FromMilliseconds(Math.Max(0, delayMs)), Timeout.InfiniteTimeSpan);
     return () => { cancelled = true; timer.Dispose(); };
  }
}

/// <summary>Validated directory memory; no disk, credentials, token, or endpoint state.</summary>
public sealed class DesktopKernelDirectoryCache
{
  /// <summary>
  /// This is the default freshness window; the constructor accepts 0..60000.
  /// </summary>
  public const int FreshMs = 30000;
  public const int PrewarmIntervalMs = 10000;
  readonly Func<double> now;
  readonly double freshMs;
  readonly Func<IDesktopKernelDirectoryService, Task<DesktopAccountView>> read;
  /// <summary>
  /// This is a single slot, so a success from another service replaces it.
  /// </summary>
  Success? success;
  Inflight? inflight;

  public DesktopKernelDirectoryCache(Func<double>? now = null, double? freshMs = null,
      Func<IDesktopKernelDirectoryService, Task<DesktopAccountView>>? read = null)
  { this.now = now ?? (() => MonoClock.NowMs); this.freshMs = freshMs ?? FreshMs;
    if (!JsNumber.IsSafeInteger(this.freshMs) || this.freshMs is < 0 or > 60000)
       throw new InvalidOperationException("desktop-kernel-directory-cache-invalid");
    this.read = read ?? (service => DesktopKernelDirectoryRefresh.RefreshAsync(service)); }

  public Task<DesktopAccountView> Refresh(IDesktopKernelDirectoryService service)
  {
     // Concurrent callers for the same service share one task; a different service replaces the
     // slot.
     if (inflight is { } active && ReferenceEquals(active.Service, service)) return active.Task;
     // The start time is taken before the read, so freshness counts from the request, not from
     // completion.
     var startedAt = now();
     Task<DesktopAccountView> reading;
     try { reading = read(service); } catch (Exception e) { reading = Task.FromException<DesktopAccountView>(e); }
     var settled = new TaskCompletionSource<DesktopAccountView>(TaskCreationOptions.RunContinuationsAsynchronously);
     // The entry holds settled.Task, not reading, so sharers see the result only after Observe has
     // run.
     var entry = new Inflight(service, settled.Task);
     inflight = entry;
     Complete();
     async Task Complete()
     {
        try
        {
           // This defers completion past Refresh's return, so a read that finished synchronously
           // is still observed asynchronously, just as a pending one is.
           if (reading.IsCompleted) await Task.Yield();
           var view = await reading;
           Observe(service, view, startedAt);
           // The slot is cleared only if it is still this entry, because a later Refresh may have
           // replaced it.
           if (ReferenceEquals(inflight, entry)) inflight = null;
           settled.TrySetResult(view);
        }
        catch (Exception e)
        {
           // A failed refresh drops this service's cached success, so Fresh stops serving it.
           if (success is not null && ReferenceEquals(success.Service, service)) success = null;
           if (ReferenceEquals(inflight, entry)) inflight = null;
           settled.TrySetException(e);
        }
     }
     return settled.Task;
  }

  /// <summary>
  /// An invalid view drops this service's success. An older start time never overwrites a newer
  /// one: if A starts at 100 and B at 200, and B finishes first, A's later result is ignored.
  /// </summary>
  public void Observe(IDesktopKernelDirectoryService service, DesktopAccountView view, double startedAt)
  {
     var accountId = view.Directory is null ? null : JsJson.Str(view.Directory["accountId"]);
     if (!double.IsFinite(startedAt) || view.Operation != "idle" || view.ErrorCode is not null ||
         view.Configuration != "ready" || view.Status != "signed-in" || view.Directory is null ||
         accountId != SnapshotAccount(view))
     {
        if (success is not null && ReferenceEquals(success.Service, service)) success = null;
        return;
     }
     if (success is { } current && ReferenceEquals(current.Service, service) && current.StartedAt > startedAt) return;
     // A missing revision is stored as NaN, and any comparison with NaN is false, so Fresh then
     // never rejects a view for its revision.
     success = new Success(service, startedAt, accountId!, JsJson.Num(view.Directory["revision"]) ?? double.NaN);
  }

  /// <summary>
  /// This returns the live view only if the cached success matches the service and account, is
  /// within the window and no refresh is in flight. With freshMs 30000 and a start at 1000, a call
  /// at 31000 is fresh but one at 31001 is not.
  /// </summary>
  public DesktopAccountView? Fresh(IDesktopKernelDirectoryService service, string? accountId)
  {
     var current = success;
     var t = now();
     if (current is null || !ReferenceEquals(current.Service, service) || current.AccountId != accountId ||
         !double.IsFinite(t) || t < current.StartedAt || t - current.StartedAt > freshMs ||
         inflight is { } active && ReferenceEquals(active.Service, service)) return null;
     DesktopAccountView view;
     try { view = service.View(); } catch { return null; }
     var viewAccount = SnapshotAccount(view);
     return view.Configuration == "ready" && view.Operation == "idle" && view.ErrorCode is null &&
            view.Status == "signed-in" && viewAccount == accountId && view.Directory is not null &&
            JsJson.Str(view.Directory["accountId"]) == accountId &&
            !(JsJson.Num(view.Directory["revision"]) < current.Revision)
        ? view : null;
  }

  /// <summary>
  /// A prewarm is due when this service has no success, the clock is non-finite or went backward,
  /// or the interval has elapsed (for example, a start at 1000 with an interval of 10000 is due at
  /// 11000). It is never due while a refresh for it is in flight.
  /// </summary>
  public bool PrewarmDue(IDesktopKernelDirectoryService service, double intervalMs = PrewarmIntervalMs)
  {
     if (inflight is { } active && ReferenceEquals(active.Service, service)) return false;
     var current = success; var t = now();
     return current is null || !ReferenceEquals(current.Service, service) || !double.IsFinite(t) ||
         t < current.StartedAt || t - current.StartedAt >= intervalMs;
  }

  /// <summary>
  /// This clears the success whatever its service and leaves any in-flight refresh running.
  /// </summary>
  public void Invalidate() => success = null;

  static string? SnapshotAccount(DesktopAccountView view) =>
     view.Snapshot["account"] is JsonObject account ? JsJson.Str(account["accountId"]) : null;

  sealed record Success(IDesktopKernelDirectoryService Service, double StartedAt, string AccountId, double Revision);
  sealed record Inflight(IDesktopKernelDirectoryService Service, Task<DesktopAccountView> Task);
}

/// <summary>Identity for one prepared renderer window and its wire generation.</summary>
public sealed class DesktopKernelWindowOwner
{
  public DesktopKernelWindowOwner(string sessionKey, Func<bool> windowCurrent,
      Action<DesktopKernelEvent> onEvent)
  { SessionKey = sessionKey; WindowCurrent = windowCurrent; OnEvent = onEvent; TimingMarks = new(); }
  public string SessionKey { get; }
  public Func<bool> WindowCurrent { get; }
  public Action<DesktopKernelEvent> OnEvent { get; }
  public bool Retired { get; internal set; }
  public bool NativeStarted { get; internal set; }
  public double TimingOrigin { get; internal set; }
  public Dictionary<string, double> TimingMarks { get; }
}

/// <summary>Identity/lifetime of one prepared non-renderer session.</summary>
public sealed class DesktopKernelDataOwner
{
  public required string RequestId { get; init; }
  public required string HostDeviceId { get; init; }
  public required string Purpose { get; init; }
  public required string Lane { get; init; }
  public required object Sender { get; init; }
  public required Func<bool> SenderCurrent { get; init; }
  public required Action<DesktopKernelEvent> OnEvent { get; init; }
  /// <summary>
  /// This stays null until internal code assigns a handle.
  /// </summary>
  public string? Handle { get; internal set; }
  public bool Retired { get; internal set; }
}

/// <summary>Closed close-reason vocabulary and canonical fallback selection.</summary>
public static class DesktopKernelCloseReasons
{
  public const string Cancelled = "cancelled";
  public const string Unavailable = "unavailable";
  public const string DesktopChanged = "desktop-changed";
  /// <summary>
  /// This maps any unrecognised or null reason to null.
  /// </summary>
  public static string? Known(string? reason) => reason is Cancelled or Unavailable or DesktopChanged ? reason : null;
  /// <summary>
  /// Cancelled and unknown reasons do not count as failures.
  /// </summary>
  public static bool Failed(string? reason) => Known(reason) is Unavailable or DesktopChanged;
}

/// <summary>Setup timing of the latest Prepare: marks, directory cache and session window outcome.</summary>
public sealed record DesktopKernelPrepareTiming(
    IReadOnlyDictionary<string, long> Marks, string DirectoryCache, string SessionWindow);

/// <summary>Narrow boundary for preparing, starting and closing sessions.</summary>
public interface IDesktopKernelSessionBroker
{
  Task<(DesktopKernelPrepared Prepared, DesktopKernelPrepareTiming Timing)> Prepare(
      DesktopKernelWindowOwner owner, string hostDeviceId,
      IReadOnlyList<string>? optionalCapabilities = null, bool prewarmedWindow = false,
      bool takeover = false);
  Task<(IDesktopKernelNativeMedia Media, string StandbyUse)> StartNative(
      DesktopKernelWindowOwner owner, string handle, double fps, string quality,
      string? profileLevelId, IReadOnlyList<int>? hevcTiers, Action<NativePeerEvent> onPeer,
      Action<NativeFrame> onFrame, Action onCodecFailure, Action? onOfferSent = null);
  void Close(DesktopKernelWindowOwner owner, string handle, string? reason = null);
  /// <summary>
  /// The default body does nothing, so implementers may leave quality reports unhandled.
  /// </summary>
  void QualityReport(DesktopKernelWindowOwner owner, string handle, JsonObject report) { }
}
