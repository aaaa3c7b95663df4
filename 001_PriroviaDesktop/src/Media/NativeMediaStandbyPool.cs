/*
 * Keeps at most one prewarmed native helper in reserve, so that a session can take it instead of
 * starting a new one. Warm starts an asynchronous Prepare that resolves the executable and
 * prewarms a helper, moving an entry from warming to ready. Take, Expire, Exited and Dispose each
 * detach the ready entry and set Retiring, so that the helper's later exit callback is ignored.
 * Failed counts failures and spaces retries linearly until maxFailures stops further attempts, and
 * NoteSessionStarted lifts that cap.
 */
namespace Prirovia.Desktop.Media;

/// <summary>
/// One warm native helper kept out of the session state machine.
/// </summary>
public sealed class NativeMediaStandbyPool<T> where T : class, INativeStandbyHelper
{
    public const double DefaultMaxAgeMs = 900000; // fifteen minutes.
    public static readonly NativeStandbyFormats DefaultFormats = new NativeStandbyFormats("42e033", true);

    /// <summary>
    /// Each warming attempt gets its own Entry, and the pool compares entries by reference, so a
    /// Prepare that resumes after being superseded can detect it.
    /// </summary>
    private sealed class Entry
    {
        public T? Helper;
        public string Executable = "";
        public string Identity = "";
        public double ReadyAt;
        public Action CancelExpiry = () => { };
        /// <summary>
        /// Set once the entry leaves the pool, so that Exited treats the helper's exit as expected
        /// rather than as a failure.
        /// </summary>
        public bool Retiring;
    }

    public sealed class Options
    {
        public required Func<Task<NativeMediaExecutable>> Resolve { get; init; }
        public required Func<string, NativeStandbyFormats, Action?, Task<T>> Prewarm { get; init; }
        public Func<bool>? Allowed { get; init; }
        public Func<double>? Now { get; init; }
        public Func<Action, double, Action>? Schedule { get; init; }
        public double? MaxAgeMs { get; init; }
        public double? RetryDelayMs { get; init; }
        public int? MaxFailures { get; init; }
    }

    private readonly Options options;
    private readonly Func<double> now;
    private readonly Func<Action, double, Action> schedule;
    private readonly double maxAgeMs;
    private readonly double retryDelayMs;
    private readonly int maxFailures;
    private Entry? ready;
    private Entry? warming;
    /// <summary>
    /// Holds the cancel action of a pending backoff retry, and Warm does nothing while it is set.
    /// </summary>
    private Action? retry;
    private int failures;
    private bool disposed;
    /// <summary>
    /// Set when Resolve throws. Nothing in this class clears it, so no further warming happens for
    /// this pool.
    /// </summary>
    private bool unavailable;
    private NativeStandbyFormats formats = DefaultFormats;

    public NativeMediaStandbyPool(Options options)
    {
        this.options = options;
        now = options.Now ?? (() => MonoClock.NowMs);
        // The default scheduler looks up the context on each call. It throws
        // native-media-loop-required unless the current SynchronizationContext is a MediaLoop, and
        // returns that loop's cancel action.
        schedule = options.Schedule ?? ((callback, delay) =>
        {
            if (SynchronizationContext.Current is not MediaLoop loop)
                throw new InvalidOperationException("native-media-loop-required");
            var due = loop.Schedule(callback, delay);
            return due.Cancel;
        });
        maxAgeMs = options.MaxAgeMs ?? DefaultMaxAgeMs;
        retryDelayMs = options.RetryDelayMs ?? 10000;
        maxFailures = options.MaxFailures ?? 3;
    }

    public string State => ready is not null ? "ready" : warming is not null ? "warming" : "idle";

    public void Warm()
    {
        // At most one entry may exist, in either the warming or the ready slot. Warming also waits
        // out a pending retry and stops once failures reach the cap.
        if (disposed || unavailable || ready is not null || warming is not null || retry is not null || failures >= maxFailures) return;
        try
        {
            // A throwing Allowed check is treated the same as a refusal.
            if (options.Allowed is not null && !options.Allowed()) return;
        }
        catch { return; }
        var entry = new Entry();
        warming = entry;
        _ = Prepare(entry);
    }

    private async Task Prepare(Entry entry)
    {
        NativeMediaExecutable located;
        try { located = await options.Resolve(); }
        catch { if (ReferenceEquals(warming, entry)) warming = null; unavailable = true; return; }
        // Dispose may have cleared warming during the await. A superseded attempt just stops here,
        // without counting as a failure.
        if (disposed || !ReferenceEquals(warming, entry)) { if (ReferenceEquals(warming, entry)) warming = null; return; }
        entry.Executable = located.Executable;
        entry.Identity = located.Identity;
        T helper;
        try
        {
            helper = await options.Prewarm(located.Executable, formats, () => Exited(entry));
        }
        catch
        {
            if (ReferenceEquals(warming, entry))
            {
                warming = null;
                Failed();
            }
            return;
        }
        // A helper that returns already closed or not in standby is closed here and counts as a
        // failure, unless the pool has been disposed.
        if (disposed || !ReferenceEquals(warming, entry) || helper.Closed || !helper.Standby)
        {
            if (ReferenceEquals(warming, entry)) warming = null;
            entry.Retiring = true;
            helper.Close();
            if (!disposed) Failed();
            return;
        }
        warming = null;
        entry.Helper = helper;
        entry.ReadyAt = now();
        // Expire the reserve; the timer is cancelable.
        entry.CancelExpiry = schedule(() => Expire(entry), maxAgeMs);
        ready = entry;
        failures = 0;
    }

    public T? Take(string executable, string identity)
    {
        var entry = ready;
        var helper = entry?.Helper;
        if (helper is null)
        {
            Warm();
            return null;
        }
        ready = null;
        entry!.CancelExpiry();
        helper = entry.Helper!;
        // Example: with ReadyAt 1000 and the default maxAgeMs of 900000, a Take at 901000 gives an
        // age of 900000, which is not below the limit, so the helper is closed and null is
        // returned.
        var usable = entry.Executable == executable && entry.Identity == identity && helper.Standby &&
            !helper.Closed && now() - entry.ReadyAt < maxAgeMs;
        if (!usable)
        {
            entry.Retiring = true;
            helper.Close();
        }
        else entry.Retiring = true;
        Warm();
        return usable ? helper : null;
    }

    public void NoteFormats(string profileLevelId, bool hevc)
    {
        // Only the two accepted H.264 profiles change the reserve's formats.
        if (profileLevelId is "42e033" or "42e034")
            formats = new NativeStandbyFormats(profileLevelId, hevc);
    }

    public void NoteSessionStarted()
    {
        if (disposed) return;
        // A new session gives a pool that gave up after maxFailures another set of attempts.
        if (failures >= maxFailures) failures = 0;
        Warm();
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        // retry holds a cancel action, so invoking it cancels the pending backoff.
        retry?.Invoke();
        retry = null;
        warming = null;
        var entry = ready;
        ready = null;
        if (entry is not null)
        {
            entry.CancelExpiry();
            entry.Retiring = true;
            entry.Helper?.Close();
        }
    }

    // Expiry is age/liveness, not demand.
    private void Expire(Entry entry)
    {
        if (!ReferenceEquals(ready, entry)) return;
        // Expiry closes the aged helper and warms a replacement at once, without counting a
        // failure.
        ready = null; entry.Retiring = true; entry.Helper?.Close(); Warm();
    }

    private void Exited(Entry entry)
    {
        if (entry.Retiring) return;
        entry.Retiring = true; // close() calls onExit — consume the one terminal callback.
        // Only the exit of the ready helper counts as a failure. An exit during warming is handled
        // by Prepare's own checks.
        if (ReferenceEquals(ready, entry)) { ready = null; entry.CancelExpiry(); Failed(); }
    }

    private void Failed()
    {
        if (disposed) return;
        failures++;
        // Back off only future reserve attempts.
        if (failures >= maxFailures || retry is not null) return;
        Action? cancel = null;
        cancel = schedule(() =>
        {
            if (ReferenceEquals(retry, cancel)) retry = null;
            Warm();
        }, retryDelayMs * failures);
        retry = cancel;
    }
}
