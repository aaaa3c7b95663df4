using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Prirovia.Desktop.Session;

// Measures the latency of kernel input, from dispatch to the presented frame
// that includes its effect.
//
//   sent   : seq → (dispatch timestamp, input class), recorded at dispatch.
//   marks  : frameKey → the last input sequence the host applied before the
//            frame; the first mark for a frame wins.
//   samples: lags per input class, bounded by count.
// A presented frame resolves every sent input at or below its mark.
public sealed record KernelInputEchoRow(
    string Reason,
    IReadOnlyList<KeyValuePair<string, KernelInputEchoSummary>> Classes)
{
    public string Event => KernelInputEchoTracker.EventName;
    public int SchemaVersion => 1;

    public string ToJson()
    {
        using var stream = new MemoryStream();
        using var writer = new Utf8JsonWriter(stream);
        writer.WriteStartObject();
        writer.WriteString("event", Event);
        writer.WriteNumber("schemaVersion", SchemaVersion);
        writer.WriteString("reason", Reason);
        writer.WriteStartObject("classes");
        foreach (var (kind, summary) in Classes)
        {
            writer.WriteStartObject(kind);
            writer.WriteNumber("samples", summary.Samples);
            writer.WriteNumber("p50Ms", summary.P50Ms);
            writer.WriteNumber("p95Ms", summary.P95Ms);
            writer.WriteNumber("maxMs", summary.MaxMs);
            writer.WriteEndObject();
        }
        writer.WriteEndObject();
        writer.WriteEndObject();
        writer.Flush();
        return System.Text.Encoding.UTF8.GetString(stream.ToArray());
    }
}

public sealed class KernelInputEchoTracker
{
    public const string EventName = "controller.kernel-input-echo";
    public const double MaxSampleMs = 10_000;
    static readonly string[] ClassNames = ["pointer", "keyboard", "other"];

    internal const int SentLimit = 512;
    internal const int MarkLimit = 128;
    internal const int SampleLimit = 512;
    internal const int EmitEvery = 64;

    double resolved;
    readonly OrderedDictionary<double, (double SentAtMs, string Kind)> sent = new();
    readonly OrderedDictionary<double, double> marks = new();
    readonly Dictionary<string, List<double>> samples = new(StringComparer.Ordinal)
    {
        ["pointer"] = [],
        ["keyboard"] = [],
        ["other"] = [],
    };
    readonly Action<string>? emit;
    int sinceEmit;
    string? attemptId;
    bool closed;

    public KernelInputEchoTracker(Action<string>? emit = null) => this.emit = emit;

    // Pointer input and keyboard input are kept in separate distributions.
    internal static string ClassOf(string kind) => kind switch
    {
        "pointer-move" or "pointer-button" or "wheel"
            or "pointer" or "pointer-delta" or "drag" => "pointer",
        "physical-key" or "text" or "shortcut" => "keyboard",
        _ => "other",
    };

    /// <summary>
    /// Nearest-rank percentile: the ceil(q·n)-th smallest value, 1-based. For n = 10 and q = 0.95,
    /// ceil(9.5) = 10, so the largest sample is taken; the Min keeps the index within the list when
    /// q·n rounds past n.
    /// </summary>
    static double NearestRank(List<double> sorted, double q) =>
        sorted[(int)Math.Min(sorted.Count, Math.Ceiling(q * sorted.Count)) - 1];

    /// <summary>
    /// Sequences are positive integers within the range a JavaScript number holds exactly, so zero,
    /// negatives and fractions are rejected.
    /// </summary>
    static bool IsSequence(double value) => JsNumber.IsSafeInteger(value) && value > 0;

    /// <summary>
    /// Only the first non-empty id binds; later ids never replace it.
    /// </summary>
    public void Bind(string? id) { if (attemptId == null && !string.IsNullOrEmpty(id)) attemptId = id; }
    /// <summary>
    /// A caller passing no id is treated as the owner, so unscoped calls always reach the tracker.
    /// </summary>
    public bool Owns(string? id) => id == null || id == attemptId;

    // Ignored values are counted nowhere: malformed ones (zero, negative,
    // fractional) and inputs at or below an already resolved mark. The buffer
    // stays bounded on its own: past the cap the oldest unmatched timestamps
    // are dropped, and a matched frame clears every entry at or below its mark.
    public void InputDispatched(double seq, double atMs, string kind)
    {
        // A sequence already in the buffer keeps its first timestamp, and sequences at or below
        // the resolved mark can never be matched again, so both are dropped.
        if (closed || !IsSequence(seq) || !double.IsFinite(atMs) || seq <= resolved || sent.ContainsKey(seq)) return;
        sent[seq] = (atMs, ClassOf(kind));
        while (sent.Count > SentLimit) sent.RemoveAt(0);
    }

    // frameKey must be a non-negative safe integer; the first mark for a frame wins.
    public void FrameInputMark(double frameKey, double lastAppliedSequence)
    {
        if (closed || !JsNumber.IsSafeInteger(frameKey) || frameKey < 0 || !IsSequence(lastAppliedSequence)) return;
        // A repeated mark for the same frame never overwrites the first one.
        if (!marks.ContainsKey(frameKey)) marks[frameKey] = lastAppliedSequence;
        while (marks.Count > MarkLimit) marks.RemoveAt(0);
    }

    // atMs is on the same clock as the dispatch timestamps; the matched lags
    // are returned as well for the caller's live histogram.
    public IReadOnlyList<double> FramePresented(double frameKey, double atMs)
    {
        // A frame with no mark resolves nothing; this includes a second presentation of the same
        // frame, since its mark is removed below.
        if (closed || !marks.TryGetValue(frameKey, out var appliedSeq) || !double.IsFinite(atMs)) return [];
        marks.Remove(frameKey);
        var matched = new List<double>();
        // Iterates a copy because entries are removed from the buffer during the loop.
        foreach (var (seq, sentEntry) in sent.ToArray())
        {
            if (seq > appliedSeq) continue;
            // The entry is removed before the range check, so an out-of-range lag still clears its
            // input without being sampled.
            sent.Remove(seq);
            var lag = atMs - sentEntry.SentAtMs;
            // Negative lags (clock mismatch) and lags over 10 s are discarded as implausible.
            if (lag < 0 || lag > MaxSampleMs) continue;
            var bucket = samples[sentEntry.Kind];
            bucket.Add(lag);
            // Each class keeps only its newest 512 lags.
            if (bucket.Count > SampleLimit) bucket.RemoveAt(0);
            matched.Add(lag);
        }
        // Max keeps resolved from moving backwards when frames present out of order.
        resolved = Math.Max(resolved, appliedSeq);
        sinceEmit += matched.Count;
        // Emits roughly every 64 matched samples; the counter resets to zero, so any excess beyond
        // 64 is not carried over.
        if (sinceEmit >= EmitEvery) { sinceEmit = 0; Report("periodic"); }
        return matched;
    }

    public KernelInputEchoRow Row(string reason)
    {
        var classes = new List<KeyValuePair<string, KernelInputEchoSummary>>();
        foreach (var kind in ClassNames)
        {
            var bucket = samples[kind];
            // Classes without samples are left out of the row entirely.
            if (bucket.Count == 0) continue;
            var sorted = bucket.Order().ToList();
            classes.Add(new KeyValuePair<string, KernelInputEchoSummary>(
                kind,
                new KernelInputEchoSummary(
                    sorted.Count,
                    RoundToTenth(NearestRank(sorted, 0.50)),
                    RoundToTenth(NearestRank(sorted, 0.95)),
                    RoundToTenth(sorted[^1]))));
        }
        return new KernelInputEchoRow(reason, classes);
    }

    void Report(string reason)
    {
        var row = Row(reason);
        // Rows with no classes are never emitted.
        if (row.Classes.Count == 0) return;
        try { emit?.Invoke(row.ToJson()); }
        catch { /* a diagnostic row must never throw into the decode callback */ }
    }

    public void Close()
    {
        if (closed) return;
        // Reports before setting closed; Report itself does not check closed.
        Report("closed");
        closed = true;
        // Clears the static slot only if this tracker is still the active one, so a newer tracker
        // is not detached.
        KernelInputEcho.Released(this);
        sent.Clear();
        marks.Clear();
    }

    internal static double RoundToTenth(double value) => JsNumber.Round(value * 10) / 10;
}

public static class KernelInputEcho
{
    static KernelInputEchoTracker? active;

    internal static void Released(KernelInputEchoTracker tracker)
    {
        if (ReferenceEquals(active, tracker)) active = null;
    }

    public static KernelInputEchoTracker Begin(Action<string>? emit = null)
    {
        // Starting a new tracker closes the previous one, which emits its "closed" row first.
        active?.Close();
        return active = new KernelInputEchoTracker(emit);
    }

    // A fault in the diagnostic must never reach the media path.
    public static void RecordFrameInputMark(double frameKey, double lastAppliedSequence, string? attemptId = null)
    {
        try { if (active is { } tracker && tracker.Owns(attemptId)) tracker.FrameInputMark(frameKey, lastAppliedSequence); }
        catch { /* an observability fault must never reach the media path */ }
    }
    public static void RecordFramePresented(double frameKey, double? monoMs = null, string? attemptId = null)
    {
        try
        {
            if (active is { } tracker && tracker.Owns(attemptId))
                // Without a caller timestamp the native monotonic clock is used.
                tracker.FramePresented(frameKey, monoMs ??
                    Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);
        }
        catch { /* an observability fault must never reach the media path */ }
    }
}
