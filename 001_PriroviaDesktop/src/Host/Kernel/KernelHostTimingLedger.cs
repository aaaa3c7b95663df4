using System.Text.Json.Nodes;
using Prirovia.Desktop.Kernel;
using Prirovia.Desktop.Media;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.Kernel;

// Keyframe- and sent-packet timing; only the app-local numbers leave the ledger.
public sealed class KernelHostTimingLedger
{
    public static readonly IReadOnlyList<string> Events = ["first-keyframe-encoded", "first-video-packet-sent"];
    public const double MaxAgeMs = 120000;
    public const double WaitMs = 3000;        // session cleanup must not wait on a missing pair
    private readonly Func<double> now;
    private bool retired;
    // Arrival is also host-monotonic so neither cycle's local clock has to be exported.
    private readonly Dictionary<string, (double Age, double Arrival)> entries =
        new Dictionary<string, (double, double)>(StringComparer.Ordinal);
    private readonly HashSet<Action> waiters = [];
    public KernelHostTimingLedger(Func<double>? now = null) => this.now = now ?? (() => MonoClock.NowMs);
    public static bool IsEvent(object? value) => value is string text && Events.Contains(text);
    /// Integral, non-negative and at most MaxAgeMs apart; otherwise no age exists.
    public static double? Age(JsonNode? monoMs, JsonNode? sentMonoMs)
    {
        double? value = JsonNumber(monoMs), sent = JsonNumber(sentMonoMs);
        if (!JsJson.IsSafeInteger(value) || !JsJson.IsSafeInteger(sent)) return null;
        // Example: monoMs 500 with sentMonoMs 620 gives 120; a sent time before the start, or a
        // gap over 120000, has no age.
        if (value < 0 || sent < value || sent - value > MaxAgeMs) return null;
        return sent - value;
    }
    private static double? JsonNumber(JsonNode? node) =>
        node is JsonValue { } v && v.GetValueKind() == System.Text.Json.JsonValueKind.Number
            ? JsJson.Num(node) : null;
    /// At most once per event; the first valid age for each event is kept.
    public bool Observe(object? hostEvent, JsonNode? monoMs, JsonNode? sentMonoMs)
    {
        var age = Age(monoMs, sentMonoMs);
        // The age is computed before the guards, but a rejected event, a duplicate or a retired
        // ledger still stores nothing.
        if (retired || !IsEvent(hostEvent) || entries.ContainsKey((string)hostEvent!) || age is null) return false;
        var arrival = now();
        // A non-finite arrival would poison every later Snapshot, so the event is refused.
        if (!double.IsFinite(arrival)) return false;
        entries[(string)hostEvent!] = (age.Value, arrival);
        if (entries.Count == Events.Count) Wake();   // no detached timer once the pair is complete
        return true;
    }
    /// Current age at settlement: the host monotonic clock advances while the app is
    /// gone or frozen, so just-seen live packets cannot satisfy an old missing one.
    public IReadOnlyList<KernelHostTimingEntry> Snapshot()
    {
        double reported = now();
        var output = new List<KernelHostTimingEntry>();
        if (retired || !double.IsFinite(reported)) return output;
        foreach (var hostEvent in Events)
            if (entries.TryGetValue(hostEvent, out var entry))
            {
                // Example: age 40, arrival 1000, reported 1600 gives floor(40 + 600 + 0.5) = 640.
                // A clock that went backwards adds nothing rather than shrinking the age.
                double value = Math.Floor(entry.Age + Math.Max(0, reported - entry.Arrival) + 0.5);
                // Entries that have grown past MaxAgeMs since arrival are dropped from the report
                // instead of being clamped.
                if (JsJson.IsSafeInteger(value) && value is >= 0 and <= MaxAgeMs)
                    output.Add(new KernelHostTimingEntry(hostEvent, value));
            }
        return output;
    }
    public Task Settled(double timeoutMs = WaitMs)
    {
        // A retired ledger or a complete pair settles at once without scheduling a timer.
        if (retired || entries.Count == Events.Count) return Task.CompletedTask;
        var done = KernelLoop.Deferred<bool>();
        Action? cancel = null;
        // Waking also cancels the pending timeout so the timer does not outlive the wait.
        Action wake = null!;
        // Wake removes itself from the waiters, so a second call from the timer or Retire finds
        // nothing left to resolve.
        wake = () => { cancel?.Invoke(); waiters.Remove(wake); done.TrySetResult(true); };
        // The wait is clamped to 0..WaitMs, so a caller cannot extend it beyond 3000 ms.
        cancel = KernelLoop.Timeout(wake, Math.Max(0, Math.Min(WaitMs, timeoutMs)));
        waiters.Add(wake);
        return done.Task;
    }
    // changed/closed host work must not inherit the retired session's pair.
    public void Retire() { retired = true; entries.Clear(); Wake(); }
    /// <summary>
    /// Iterates a copy because each waiter removes itself from the set while running.
    /// </summary>
    private void Wake() { foreach (var resolve in waiters.ToArray()) resolve(); }
}
