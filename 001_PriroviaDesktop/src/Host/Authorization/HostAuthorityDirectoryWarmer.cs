/*
 * Periodically revalidates a host authority cache through a directory-view confirmer, and
 * reschedules itself after each run with a delay chosen from that run's outcome and attempt. Start
 * hooks optional wake and network sources to Trigger and arms the first timer at a jittered
 * interval. Stop cancels the timer and calls every collected unsubscribe action. Tick shares one
 * in-flight run among callers, and Run reports each outcome before scheduling the next tick.
 * Trigger forces an early run unless a suppression window set by an unsupported read is still
 * open.
 */
using System.Threading;
using Prirovia.Desktop.Kernel;

namespace Prirovia.Desktop.Host.Authorization;

public sealed class HostAuthorityDirectoryWarmerOptions
{
  public required IHostAuthorityRevalidationCache Cache { get; init; }
  public required IHostDirectoryViewConfirmer Confirmer { get; init; }
  public double? IntervalMs { get; init; }
  public IReadOnlyList<double>? RetryDelaysMs { get; init; }
  public System.Func<System.Action, System.Action>? SubscribeWake { get; init; }
  public System.Func<System.Action, System.Action>? WatchNetwork { get; init; }
  public System.Func<double>? Random { get; init; }
  public System.Func<double>? Now { get; init; }
  public System.Func<System.Action, double, object>? SetTimer { get; init; }
  public System.Action<object>? ClearTimer { get; init; }
  public System.Action<string, HostDirectoryViewAttempt?>? OnOutcome { get; init; }
}

public sealed class HostAuthorityDirectoryWarmer
{
  private readonly HostAuthorityDirectoryWarmerOptions options;
  private readonly double intervalMs;
  private readonly IReadOnlyList<double> retryDelaysMs;
  private object? timer;
  private Task? running;
  private bool triggered;
  private int retryIndex;
  private double suppressedUntil;
  private bool stopped = true;
  private readonly List<System.Action> unsubscribe = new();

  public HostAuthorityDirectoryWarmer(HostAuthorityDirectoryWarmerOptions options)
  {
    this.options = options;
    intervalMs = options.IntervalMs ?? 25000;
    retryDelaysMs = options.RetryDelaysMs ?? [2000, 5000, 10000];
    // The interval must fall between 5000 and 45000 ms, and the default of 25000 does. Retry
    // delays are taken as given.
    if (double.IsNaN(intervalMs) || double.IsInfinity(intervalMs) || intervalMs < 5000 || intervalMs > 45000)
      throw new System.InvalidOperationException("host-authority-directory-warmer-config-invalid");
  }

  public void Start()
  {
    if (!stopped) return;
    stopped = false;
    // A failing subscription is ignored so that Start still schedules. Each returned action is
    // kept so Stop can undo it.
    try { if (options.SubscribeWake is { } subscribeWake) unsubscribe.Add(subscribeWake(Trigger)); } catch (System.Exception) { }
    try { if (options.WatchNetwork is { } watchNetwork) unsubscribe.Add(watchNetwork(Trigger)); } catch (System.Exception) { }
    Schedule(Jittered(intervalMs));
  }

  public void Stop()
  {
    stopped = true;
    CancelTimer();
    var handlers = unsubscribe.ToList();
    unsubscribe.Clear();
    foreach (var handler in handlers) { try { handler(); } catch (System.Exception) { } }
  }

  public void Trigger()
  {
    if (stopped) return;
    triggered = true;
    retryIndex = 0;
    // Inside the suppression window the flag and the retry reset still take effect, but the
    // pending timer is left alone.
    if (Now() < suppressedUntil) return;
    if (running is not null) return;
    CancelTimer();
    KernelLoop.Forget(Tick());
  }

  public Task Tick()
  {
    // A second caller gets the same task as the first, so two revalidations never overlap.
    if (running is not null) return running;
    var run = Run();
    running = run;
    return AwaitRun();

    async Task AwaitRun()
    {
      // Running is cleared only if it still refers to this run.
      try { await run; }
      finally { if (ReferenceEquals(running, run)) running = null; }
    }
  }

  private async Task Run()
  {
    string outcome = "skipped";
    var before = options.Confirmer.LastAttempt;
    try { outcome = await options.Cache.Revalidate(options.Confirmer.Confirm); }
    catch (System.Exception) { outcome = "unknown"; }
    // Attempt is null when LastAttempt was not replaced during this run, for example when
    // Revalidate never called Confirm.
    var attempt = ReferenceEquals(options.Confirmer.LastAttempt, before) ? null : options.Confirmer.LastAttempt;
    try { options.OnOutcome?.Invoke(outcome, attempt); } catch (System.Exception) { }
    if (stopped) return;
    Schedule(NextDelay(outcome, attempt));
  }

  private double NextDelay(string outcome, HostDirectoryViewAttempt? attempt)
  {
    var backoff = attempt?.BackoffMs;
    // An unsupported read with a backoff waits exactly that long and blocks Trigger until then: a
    // backoff of 60000 at now 1000 gives suppressedUntil 61000.
    if (attempt?.Read == "unsupported" && Truthy(backoff))
    {
      suppressedUntil = Now() + backoff!.Value;
      triggered = false;
      return backoff!.Value;
    }
    if (Truthy(backoff))
    {
      triggered = false;
      // Any other backoff is raised to at least the interval: 3000 against 25000 gives 25000.
      return Math.Max(backoff!.Value, intervalMs);
    }
    if (outcome == "unknown")
    {
      // Quick retries apply only after a Trigger and an unavailable read, using 2000, 5000 and
      // then 10000 with the defaults, before falling back to the jittered interval.
      if (attempt?.Read == "unavailable" && triggered && retryIndex < retryDelaysMs.Count)
        return retryDelaysMs[retryIndex++];
    }
    triggered = false;
    return Jittered(intervalMs);
  }

  private void Schedule(double ms)
  {
    CancelTimer();
    if (stopped) return;
    var setTimer = options.SetTimer ?? ((callback, delay) => KernelLoop.Timeout(callback, delay));
    // The handle is nulled before ticking so a later CancelTimer does not try to clear a timer
    // that already fired.
    timer = setTimer(() => { timer = null; KernelLoop.Forget(Tick()); }, ms);
  }

  private void CancelTimer()
  {
    if (timer is null) return;
    if (options.ClearTimer is not null) options.ClearTimer(timer);
    else if (timer is System.Action clear) clear();
    timer = null;
  }

  private double Jittered(double ms)
  {
    double r = options.Random?.Invoke() ?? System.Random.Shared.NextDouble();
    // r is clamped to 0..1, giving a factor of 0.9 to 1.1, rounded: 25000 becomes 22500 at r=0 and
    // 27500 at r=1.
    return Math.Floor(ms * (0.9 + 0.2 * Math.Min(Math.Max(r, 0), 1)) + 0.5);
  }

  /// <summary>
  /// Null, zero and NaN all count as no value.
  /// </summary>
  private static bool Truthy(double? value) => value is double d && d != 0 && !double.IsNaN(d);

  private double Now() => options.Now?.Invoke() ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
}
