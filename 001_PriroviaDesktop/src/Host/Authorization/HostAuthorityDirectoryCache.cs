/*
 * Tracks whether the host authority directory was refreshed recently enough for the current
 * context. Admission returns "cached" while a snapshot for that context is younger than the fresh
 * window, and otherwise awaits Refresh. Refresh shares one running task among callers with the
 * same context. A generation counter, bumped by Refresh, Invalidate and a "changed" revalidation,
 * stops a superseded run from installing a snapshot. Revalidate and the external-refresh pair
 * renew the snapshot timestamp without a full refresh, but only if generation, context and view
 * key stay unchanged throughout.
 */
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.Authorization;

/// <summary>
/// Token from BeginExternalRefresh: the context, generation and clock reading at the moment the
/// caller's own refresh started.
/// </summary>
public sealed record HostAuthorityExternalRefresh(
    string Context,
    int Generation,
    double StartedAt);

/// <summary>
/// In-process cache for one freshly delivered host directory. The map is always
/// installed whole or invalidated whole; stale/removed personal edges cannot
/// survive a generation change, logout, or refresh failure.
/// </summary>
public sealed class HostAuthorityDirectoryCache : IHostAuthorityRevalidationCache
{
    public const double HostAuthorityDirectoryFreshMs = 60000;
    public const string Cached = "cached";
    public const string Refreshed = "refreshed";

    private readonly Func<Task> refresh;
    private readonly Func<string?> context;
    private readonly Func<string?>? viewKey;
    private readonly double freshMs;
    private readonly Func<double> now;
    private Fresh? fresh;
    private InFlight? inFlight;
    private bool revalidating;
    private int generation;

    public HostAuthorityDirectoryCache(
        Func<Task> refresh,
        Func<string?> context,
        Func<string?>? viewKey = null,
        double? freshMs = null,
        Func<double>? now = null)
    {
        this.refresh = refresh; this.context = context; this.viewKey = viewKey;
        this.freshMs = freshMs ?? HostAuthorityDirectoryFreshMs;
        this.now = now ?? SystemClock.Instance.MonotonicMs;
        // The window must be finite and in (0, 120000] ms; the default is 60000.
        if (double.IsNaN(this.freshMs) || double.IsInfinity(this.freshMs) ||
            this.freshMs <= 0 || this.freshMs > 120000)
            throw new InvalidOperationException("host-authority-directory-cache-config-invalid");
    }

    private static bool Finite(double value) =>
        !double.IsNaN(value) && !double.IsInfinity(value);

    public async Task<string> Admission()
    {
        var currentContext = ReadContext();
        var snapshot = fresh;
        if (currentContext is not null && snapshot is not null &&
            snapshot.Context == currentContext)
        {
            // With freshMs 60000 and At 1000: at now 50000 the age is 49000, so "cached"; at now
            // 61000, or with a negative or non-finite age, a refresh runs.
            var age = now() - snapshot.At;
            if (Finite(age) && age >= 0 && age < freshMs) return Cached;
        }
        await Refresh();
        return Refreshed;
    }

    public Task Refresh()
    {
        var current = ReadContext();
        // Callers with the same context share the running refresh instead of starting another.
        if (inFlight is not null && inFlight.Context == current) return inFlight.Promise;
        var started = ++generation;
        fresh = null;
        var startedAt = now();
        InFlight? entry = null;
        // Created cold so that entry is assigned and installed before the body can reach its
        // finally block and compare against it.
        var promise = new Task<Task>(async () =>
        {
            try
            {
                try { await refresh(); }
                catch { if (generation == started) fresh = null; throw; }
                // The start time, not the finish time, is stored, so the freshness age is never
                // understated; a null context never caches.
                if (generation == started && current is not null &&
                    ReadContext() == current)
                    fresh = new(current, startedAt, ReadViewKey());
            }
            finally { if (ReferenceEquals(inFlight, entry)) inFlight = null; }
        });
        entry = new(current, promise.Unwrap());
        inFlight = entry;
        // The in-flight slot is installed before awaiting the caller's transport.
        promise.RunSynchronously();
        return entry.Promise;
    }

    public async Task<string> Revalidate(Func<string, Task<string>> confirm)
    {
        // Requires a view-key source, no refresh in flight and no other revalidation running.
        if (viewKey is null || inFlight is not null || revalidating) return "skipped";
        var current = ReadContext();
        var snapshot = fresh;
        var key = ReadViewKey();
        if (current is null || snapshot is null || snapshot.Context != current ||
            snapshot.ViewKey is null || key != snapshot.ViewKey) return "skipped";
        var started = generation;
        var startedAt = now();
        if (!Finite(startedAt)) return "skipped";
        revalidating = true;
        string result;
        try { result = await confirm(key); }
        catch { result = "unknown"; }
        finally { revalidating = false; }
        // Any change during the confirmation await discards its answer.
        if (generation != started || !ReferenceEquals(fresh, snapshot) ||
            inFlight is not null || ReadContext() != current || ReadViewKey() != key)
            return "skipped";
        if (result == "unchanged")
        {
            // Math.Max keeps the timestamp from moving backwards when the clock reads earlier than
            // the existing snapshot.
            fresh = new(current, Math.Max(startedAt, snapshot.At), key);
            return "renewed";
        }
        if (result == "changed")
        {
            generation++;
            fresh = null;
            return "invalidated";
        }
        // Any other answer, including a thrown confirmation, leaves the snapshot as it was.
        return "unknown";
    }

    public HostAuthorityExternalRefresh? BeginExternalRefresh()
    {
        var current = ReadContext();
        var startedAt = now();
        // Returns null when the context cannot be read or the clock is non-finite.
        return current is not null && Finite(startedAt)
            ? new(current, generation, startedAt) : null;
    }

    public bool CompleteExternalRefresh(HostAuthorityExternalRefresh? token)
    {
        if (token is null || generation != token.Generation || inFlight is not null ||
            ReadContext() != token.Context) return false;
        var key = ReadViewKey();
        var snapshot = fresh;
        // If the snapshot At is 5000 with the same key and the token started at 3000, At stays
        // 5000; with a different key it becomes 3000.
        var at = snapshot is not null && snapshot.Context == token.Context &&
            snapshot.ViewKey == key
                ? Math.Max(snapshot.At, token.StartedAt) : token.StartedAt;
        fresh = new(token.Context, at, key);
        return true;
    }

    public void Invalidate()
    {
        generation++;
        fresh = null;
        // Dropping the slot prevents later callers from joining the old run, and the bumped
        // generation keeps that run from installing its result.
        inFlight = null;
    }

    private string? ReadContext()
    {
        try { return context(); }
        catch { return null; }
    }

    private string? ReadViewKey()
    {
        try { return viewKey?.Invoke(); }
        catch { return null; }
    }

    private sealed record Fresh(string Context, double At, string? ViewKey);
    private sealed record InFlight(string? Context, Task Promise);
}
