/*
 * Keeps at most one pre-created window ready for a device launch. Schedule arms a single timer,
 * and the earliest due time wins. When the timer fires, it creates a spare if none exists and
 * creation is allowed. Adopt hands the spare out and schedules a replacement 20 s later. Retire
 * cancels the timer and destroys the spare, and Dispose also blocks further creation. After three
 * failed creations, no further spare is created.
 */
using static Prirovia.Desktop.Media.MonoClock;

namespace Prirovia.Desktop.Kernel;

public sealed class SpareSessionWindowPool<TWindow>(
    SpareSessionWindowPool<TWindow>.Options options) : IDisposable where TWindow : class
{
    public sealed class Options
    {
        public required Func<TWindow> Create { get; init; }
        public required Action<TWindow> Destroy { get; init; }
        public required Func<TWindow, bool> Usable { get; init; }
        public required Func<bool> Allowed { get; init; }
        public Func<long?>? FreeMemory { get; init; }
        public Func<double>? Now { get; init; }
        public Func<Action, double, Action>? Schedule { get; init; }
    }

    public const double IdleDelayMs = 3_000, HoverDelayMs = 300;
    public const double ReplenishDelayMs = 20_000;
    public const int MaxSessions = 3, MaxFailures = 3;
    /// <summary>
    /// 512 MiB.
    /// </summary>
    public const long MinFreeBytes = 512 * 1024 * 1024;

    private readonly Func<double> now = options.Now ?? (() => WallMs);
    private (Action Cancel, double DueAt)? timer;
    private object? timerToken;
    private bool disposed;

    public TWindow? Spare { get; private set; }
    public int Failures { get; private set; }
    public double? DueAt => timer?.DueAt;

    /// <summary>
    /// A null or throwing memory probe does not block creation.
    /// </summary>
    private bool Allowed()
    {
        if (disposed || Failures >= MaxFailures || !options.Allowed()) return false;
        try { var free = options.FreeMemory?.Invoke(); if (free is not null && free < MinFreeBytes) return false; }
        catch { }
        return true;
    }

    public void Schedule(double delayMs)
    {
        if (Spare is not null || disposed) return;
        var dueAt = now() + delayMs;
        // An earlier or equal existing timer is kept. If one is due at 1,300 and a request asks
        // for 3,000, nothing changes; an earlier request cancels and replaces it.
        if (timer is { DueAt: var existing } && existing <= dueAt) return;
        timer?.Cancel();
        var schedule = options.Schedule ?? ((callback, ms) => KernelLoop.Timeout(callback, ms));
        // The token marks which timer is current. A callback from a replaced timer leaves the
        // newer timer's state alone. If the scheduler runs the callback before returning,
        // timerToken is already cleared and the next check skips storing the timer.
        var token = new object();
        timerToken = token;
        Action cancel = schedule(() =>
        {
            if (timerToken == token) { timer = null; timerToken = null; }
            if (Spare is not null || !Allowed()) return;
            try { Spare = options.Create(); } catch { Failures += 1; }
        }, delayMs);
        if (timerToken == token) timer = (cancel, dueAt);
    }

    public TWindow? Adopt(bool deviceLaunch)
    {
        var spare = Spare;
        // Non-device launches leave the spare in place; an unusable spare is destroyed and not
        // replaced.
        if (spare is null || !deviceLaunch) return null;
        Spare = null;
        if (!options.Usable(spare))
        {
            try { options.Destroy(spare); } catch { }
            return null;
        }
        Schedule(ReplenishDelayMs);
        return spare;
    }

    public void Retire()
    {
        if (timer is { } pending) { pending.Cancel(); timer = null; timerToken = null; }
        var spare = Spare; Spare = null;
        if (spare is not null) { try { options.Destroy(spare); } catch { } }
    }

    public void Dispose()
    {
        Retire();
        disposed = true;
    }
}
