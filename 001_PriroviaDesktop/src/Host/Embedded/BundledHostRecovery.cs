/*
 * Decides whether and when to relaunch the bundled host after its process closes. Each Observe,
 * LaunchFailed, Restart and Stop call bumps generation, so stale close callbacks, timers and
 * probes see a mismatch and do nothing. Observe maps the exit code to a reason, records it through
 * Options.Record, and Decide picks a delay from RetryDelaysMs or, after five failures, gives up,
 * retries slowly, or polls the Windows service. MarkReady and MarkNotReady measure how long the
 * child stayed healthy, and a minute of health resets the failure budget. Launching, scheduling,
 * cancelling and the clock all come from Options.
 */
using Prirovia.Desktop.Host.WindowsService;
using Prirovia.Desktop.Kernel;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.Embedded;

/// <summary>Supervises the exclusive bundled-host generation.</summary>
public sealed class BundledHostRecovery
{
    /// <summary>
    /// Used after the retry budget runs out for an unexpected reason; it is also the journal's
    /// upper bound for delayMs.
    /// </summary>
    public const int SlowRetryMs = 300000;
    /// <summary>
    /// Back-off for failures 1 to 5, indexed by failures - 1.
    /// </summary>
    private static readonly int[] RetryDelaysMs = { 1000, 3000, 6000, 12000, 15000 };

    private readonly Options options;
    private bool stopped;
    private IObservedHostChild? current;
    /// <summary>
    /// Handle of the one scheduled launch or service poll; it is cleared when it fires or is
    /// cancelled.
    /// </summary>
    private object? pending;
    /// <summary>
    /// Counts failures since the last reset and is clamped at 6 once the budget is spent.
    /// </summary>
    private int failures;
    /// <summary>
    /// Now() in milliseconds at the child's first ready signal, or null while not healthy.
    /// </summary>
    private double? healthyAt;
    private bool hadStableConnection;
    private int generation;
    private CancellationTokenSource? probe;
    /// <summary>
    /// Counts the relaunches triggered by a new service instance; at most 3 are allowed per budget.
    /// </summary>
    private int serviceResumes;
    private bool sawNotRunning;
    private HostServiceReadiness serviceAtLaunch = HostServiceReadiness.Unavailable;
    private IObservedHostChild? restarting;
    /// <summary>
    /// Service instances already launched against, so the same instance never triggers a second
    /// resume.
    /// </summary>
    private readonly HashSet<string> triedServiceInstances = new();

    public BundledHostRecovery(Options options) => this.options = options;

    /// <summary>
    /// On non-Windows these reasons block relaunch; on Windows they get a slow retry once the
    /// budget is spent.
    /// </summary>
    private static bool Unexpected(string reason) => reason is
        "unconfirmed-exit" or "spawn-failed" or
        "startup-files-retired" or "startup-permissions-retired" or
        "startup-security-retired" or "startup-component-retired" or
        "startup-timeout-retired" or "startup-refused-retired";

    private double Now() => options.Now is { } now ? now() : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    private object Schedule(Action callback, int delayMs) =>
        options.Schedule?.Invoke(callback, delayMs) ?? KernelLoop.Timeout(callback, delayMs);
    /// <summary>
    /// Without a custom Cancel, the handle is treated as the cancel Action returned by
    /// KernelLoop.Timeout and invoked.
    /// </summary>
    private void CancelTimer(object timer)
    {
        if (options.Cancel is not null) options.Cancel(timer);
        else if (timer is Action action) action();
    }

    public void Observe(IObservedHostChild child, Action onClosed, HostServiceReadiness? launchState = null)
    {
        var observed = ++generation;
        if (pending is not null) CancelTimer(pending);
        pending = null;
        probe?.Cancel();
        probe = null;
        current = child;
        restarting = null;
        healthyAt = null;
        hadStableConnection = false;
        serviceAtLaunch = launchState ?? HostServiceReadiness.Unavailable;
        // A not-running service at launch, or a launch-time instance, is what later lets RunProbe
        // resume.
        sawNotRunning = serviceAtLaunch.State == "not-running";
        var instance = WindowsHostServiceReadiness.ServiceReadinessInstance(serviceAtLaunch);
        // Marks the launch-time instance as tried, so a probe that reports the same instance does
        // not trigger a resume.
        if (instance is not null) triedServiceInstances.Add(instance);
        var spawnFailed = false;
        // A spawn failure is an error raised before the child got a pid.
        child.OnceError(() => spawnFailed = child.Pid is null);
        child.OnceClose(code =>
        {
            if (current != child) return;
            current = null;
            onClosed();
            // onClosed may observe a new child synchronously; the generation and current checks
            // then stop this close from deciding anything.
            if (stopped || generation != observed || current is not null) return;
            var reason = spawnFailed ? "spawn-failed" : "unconfirmed-exit";
            var windows = options.Platform == "win32";
            if (!spawnFailed)
            {
                // Code 75 maps on every platform; 76, 77 and 79 to 84 map only on win32. Any other
                // code, including 78, stays unconfirmed-exit.
                if (code == 75) reason = "identity-retired";
                else if (windows && code == 76) reason = "service-not-ready-retired";
                else if (windows && code == 77) reason = "ownership-lost-retired";
                else if (windows && code == 82) reason = "startup-files-retired";
                else if (windows && code == 83) reason = "startup-permissions-retired";
                else if (windows && code == 84) reason = "startup-security-retired";
                else if (windows && code == 79) reason = "startup-component-retired";
                else if (windows && code == 80) reason = "startup-timeout-retired";
                else if (windows && code == 81) reason = "startup-refused-retired";
            }
            var manualRestart = restarting == child;
            if (manualRestart) restarting = null;
            // A requested restart that exits with 0 on Windows relaunches after 250 ms without
            // spending the budget. Any other exit of a restarting child goes through Decide.
            if (manualRestart && windows && code == 0)
            {
                options.Record(new HostRecoveryEvent("closed", "user-restart", code, failures, 0));
                ScheduleLaunch(observed, "user-restart", code, 250);
                return;
            }
            options.Record(new HostRecoveryEvent("closed", reason, code, failures, 0));
            Decide(observed, reason, code, instance);
        });
    }

    private void Decide(int observed, string reason, int? code, string? instance)
    {
        var unexpected = Unexpected(reason);
        // Non-Windows unexpected exits are recorded as blocked and nothing is scheduled until
        // Restart.
        if (unexpected && options.Platform != "win32")
        {
            options.Record(new HostRecoveryEvent("blocked", reason, code, failures, 0));
            return;
        }
        // Sixty seconds of health, now or latched by MarkNotReady, resets the budget, but the
        // current instance stays marked as tried.
        if (hadStableConnection || HasStableConnection())
        {
            hadStableConnection = false;
            healthyAt = null;
            failures = 0;
            serviceResumes = 0;
            triedServiceInstances.Clear();
            if (instance is not null) triedServiceInstances.Add(instance);
        }
        int delay;
        // For example, failures at 5 becomes 6 here, so the budget is spent; it stays clamped at
        // 6.
        if (++failures > 5)
        {
            failures = 6;
            options.Record(new HostRecoveryEvent("retry-exhausted", "retry-budget", code, failures, 0));
            // Only service-not-ready exits poll the service, every 15 s and for at most 3 resumes.
            // Other expected reasons, such as identity-retired, stop here with nothing scheduled.
            if (reason == "service-not-ready-retired" && options.ReadService is not null && serviceResumes < 3)
            {
                options.Record(new HostRecoveryEvent("service-waiting", "retry-budget", code, failures, 15000));
                WaitForService(observed, code);
            }
            else if (unexpected) ScheduleLaunch(observed, reason, code, SlowRetryMs);
            return;
        }
        // identity-retired waits 250 ms and ownership-lost waits 15 s; other reasons use back-off,
        // so a third failure waits 6000 ms.
        delay = reason == "identity-retired" ? 250 :
            reason == "ownership-lost-retired" ? 15000 :
            RetryDelaysMs[failures - 1];
        ScheduleLaunch(observed, reason, code, delay);
    }

    /// <summary>
    /// Handles a launch that produced no observable child, as a spawn-failed close. It does nothing
    /// while a child is current.
    /// </summary>
    public void LaunchFailed()
    {
        if (stopped || current is not null) return;
        var observed = ++generation;
        if (pending is not null) CancelTimer(pending);
        pending = null;
        probe?.Cancel();
        probe = null;
        restarting = null;
        options.Record(new HostRecoveryEvent("closed", "spawn-failed", null, failures, 0));
        Decide(observed, "spawn-failed", null, null);
    }

    /// <summary>
    /// Resets the budget. If a child is still running, it marks that child and returns false, so
    /// its close relaunches through Observe. Otherwise it schedules an immediate launch and returns
    /// true.
    /// </summary>
    public bool Restart()
    {
        if (stopped) return false;
        failures = 0;
        serviceResumes = 0;
        triedServiceInstances.Clear();
        options.Record(new HostRecoveryEvent("restart-requested", "user-restart", null, 0, 0));
        if (current is not null)
        {
            restarting = current;
            return false;
        }
        var observed = ++generation;
        if (pending is not null) CancelTimer(pending);
        pending = null;
        probe?.Cancel();
        probe = null;
        ScheduleLaunch(observed, "user-restart", null, 0);
        return true;
    }

    /// <summary>
    /// True only while this generation is still the latest and no child is running.
    /// </summary>
    private bool IsWaiting(int observed) => !stopped && current is null && generation == observed;

    private void ScheduleLaunch(int observed, string reason, int? code, int delayMs)
    {
        options.Record(new HostRecoveryEvent("retry-scheduled", reason, code, failures, delayMs));
        pending = Schedule(() =>
        {
            // pending is cleared before Launch, so an Observe inside Launch does not try to cancel
            // a timer that already fired.
            if (!IsWaiting(observed)) return;
            pending = null;
            options.Launch();
        }, delayMs);
    }

    /// <summary>
    /// Runs one probe at a time, 15 s after scheduling.
    /// </summary>
    private void WaitForService(int observed, int? code) => pending = Schedule(() =>
    {
        if (!IsWaiting(observed) || probe is not null || options.ReadService is null) return;
        pending = null;
        var probing = new CancellationTokenSource();
        probe = probing;
        _ = RunProbe(observed, code, probing);
    }, 15000);

    private async Task RunProbe(int observed, int? code, CancellationTokenSource probing)
    {
        HostServiceReadiness readiness;
        try
        {
            // Yield lets the timer callback return before ReadService runs.
            await Task.Yield();
            readiness = IsWaiting(observed) && !probing.IsCancellationRequested
                ? await options.ReadService!(probing.Token)
                : HostServiceReadiness.Unavailable;
        }
        catch { readiness = HostServiceReadiness.Unavailable; }
        // After the await, it goes on only if the generation is unchanged and this probe is still
        // the active one.
        if (!IsWaiting(observed) || probe != probing || probing.IsCancellationRequested) return;
        probe = null;
        var instance = WindowsHostServiceReadiness.ServiceReadinessInstance(readiness);
        var lifecycleObserved = WindowsHostServiceReadiness.ServiceReadinessInstance(serviceAtLaunch) is not null ||
            sawNotRunning;
        // Resumes only for a new instance when the service lifecycle was seen. The failure budget
        // then restarts from zero.
        if (instance is not null && lifecycleObserved && !triedServiceInstances.Contains(instance) && serviceResumes < 3)
        {
            triedServiceInstances.Add(instance);
            serviceResumes += 1;
            failures = 0;
            options.Record(new HostRecoveryEvent("service-resumed", "service-instance-ready", code, 0, 0));
            ScheduleLaunch(observed, "service-instance-ready", code, 250);
            return;
        }
        // Otherwise it keeps polling every 15 s until the generation changes, including after 3
        // resumes.
        if (readiness.State == "not-running") sawNotRunning = true;
        WaitForService(observed, code);
    }

    public void MarkReady(IObservedHostChild child)
    {
        // Only the first ready signal counts, so health is measured from it.
        if (!stopped && current == child && healthyAt is null) healthyAt = Now();
    }

    public void MarkNotReady(IObservedHostChild child)
    {
        if (options.Platform != "win32" || current != child) return;
        // Windows only: latches stability if the child was healthy for a minute before dropping,
        // so a later close still resets the budget.
        hadStableConnection |= HasStableConnection();
        healthyAt = null;
    }

    /// <summary>
    /// For example, ready at 10000 and now 70000 gives 60000, which counts as stable.
    /// </summary>
    private bool HasStableConnection() =>
        healthyAt is { } healthy && Now() - healthy >= 60000;

    /// <summary>
    /// Permanent; no other method clears stopped.
    /// </summary>
    public void Stop()
    {
        stopped = true;
        generation += 1;
        probe?.Cancel();
        probe = null;
        if (pending is not null) CancelTimer(pending);
        pending = null;
    }

    /// <summary>
    /// Schedule, Cancel and Now default to KernelLoop.Timeout, invoking the handle, and the wall
    /// clock in ms.
    /// </summary>
    public sealed class Options
    {
        public required string Platform { get; init; }
        public required Action Launch { get; init; }
        public required Action<HostRecoveryEvent> Record { get; init; }
        public Func<CancellationToken, Task<HostServiceReadiness>>? ReadService { get; init; }
        public Func<double>? Now { get; init; }
        public Func<Action, int, object>? Schedule { get; init; }
        public Action<object>? Cancel { get; init; }
    }
}
