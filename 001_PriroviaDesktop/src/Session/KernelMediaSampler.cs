namespace Prirovia.Desktop.Session;

using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

/// <summary>The runtime media sampler: issues a WebRTC stats query once per interval and publishes a sample
/// of carrier, round-trip time and packet loss together with the decoder's frame markers collected since
/// the previous sample. Decoded and drawn timings go into bounded bucket histograms, so no per-frame
/// objects are kept. A query that stalls past a bound is abandoned and may no longer publish. The clock
/// and the stats source are injected, so a test drives the lifecycle deterministically.</summary>
public sealed class KernelMediaSampler
{
    /// <summary>A query that has not settled within this bound is abandoned: a late completion may not
    /// publish, and the values collected for the interval are discarded.</summary>
    public const double StalledQueryMs = 5000;

    private readonly System.Func<Task<IReadOnlyList<JsonElement>>> getStats;
    private readonly System.Func<double> now;
    private readonly System.Action<IReadOnlyList<JsonElement>, KernelMediaSample> observe;
    private readonly double intervalMs;

    private long query;                      // the issued query's id; Close invalidates it
    private bool busy, closed, abandoned;
    private double startedAt = double.NegativeInfinity;
    private double? lastPublishAt;
    private double? superseded;
    private double inputFrames, staleFrames, decodedMsTotal, decodedCount;
    private int? frameWidth, frameHeight;
    // The previous report's counters, which packet loss is measured against.
    private Baseline? baseline;
    private readonly Histogram decoded = new(), drawn = new();

    public KernelMediaSampler(System.Func<Task<IReadOnlyList<JsonElement>>> getStats, System.Func<double> now,
        System.Action<IReadOnlyList<JsonElement>, KernelMediaSample> observe, double intervalMs = 1000)
    {
        this.getStats = getStats;
        this.now = now;
        this.observe = observe;
        // The interval is clamped to at least 500 ms. A caller passing 100 gets 500.
        this.intervalMs = System.Math.Max(500, intervalMs);
    }

    /// <summary>True while a stats query is in flight.</summary>
    public bool Querying => busy && !closed;

    public System.Action<System.Exception>? OnError { get; set; }

    /// <summary>Issues the interval's stats query once the interval has elapsed and no query is in flight,
    /// and abandons a query that has stalled past <see cref="StalledQueryMs"/>. Reports whether it
    /// issued.</summary>
    public bool Tick()
    {
        if (closed) return false;
        var clock = this.now();
        // A NaN or infinite clock would poison startedAt and the stall arithmetic, so such a tick
        // does nothing.
        if (!double.IsFinite(clock)) return false;
        if (busy)
        {
            // A query past the bound is abandoned: its report may no longer publish and the interval
            // restarts. getStats has no cancellation path, so the query stays in flight until it settles.
            if (!this.abandoned && clock - this.startedAt >= StalledQueryMs)
            {
                this.abandoned = true;
                // The loss baseline is dropped along with the interval, so the next report starts
                // a fresh delta instead of measuring across the gap.
                this.baseline = null;
                this.ResetInterval();
                // Clearing lastPublishAt means the next sample carries no interval or fps, because
                // the wall time would span the stall.
                this.lastPublishAt = null;
            }
            return false;
        }

        // startedAt starts at negative infinity, so the very first Tick always issues. After that,
        // an issue needs intervalMs since the last issue, not since the last publish.
        if (clock - this.startedAt < this.intervalMs) return false;
        // getStats is injected and may fail; an unissued sample must never fault the kernel.
        Task<IReadOnlyList<JsonElement>>? task;
        // A throwing or null getStats leaves busy false and startedAt unchanged, so the next Tick
        // tries again right away.
        try { task = this.getStats(); } catch { return false; }
        if (task is null) return false;
        // Ids start at 1 because the counter is pre-incremented, and each issue gets a fresh one.
        // Close bumps the same counter, so a report that settles after a newer issue or after
        // Close never matches and is dropped.
        var id = ++this.query;
        this.busy = true;
        this.abandoned = false;
        this.startedAt = clock;
        // Fire-and-forget is used because WaitAsync catches every fault itself. The returned task
        // carries nothing to observe.
        _ = WaitAsync(task, id);
        return true;
    }

    private async Task WaitAsync(Task<IReadOnlyList<JsonElement>> task, long id)
    {
        try
        {
            var report = await task;
            // All three checks are needed. Closed and a changed id catch Close and reissue, while
            // abandoned catches a stalled query that was never replaced.
            if (!this.closed && id == this.query && !this.abandoned) this.Publish(report);
        }
        catch (System.Exception exception)
        {
            // A faulted report is passed on, and the sampler keeps sampling.
            try { this.OnError?.Invoke(exception); } catch { }
        }
        finally
        {
            // Only the current query may clear busy. An older query that settles late must not
            // release the flag, or a second query could start while the current one is still in
            // flight.
            if (id == this.query) { this.busy = false; this.abandoned = false; }
        }
    }

    /// <summary>Per delivered video frame, by stage: decoded and drawn record the elapsed time, input and
    /// stale frames are counted.</summary>
    public void ObserveDecoder(string stage, double elapsedMs)
    {
        if (this.closed) return;
        switch (stage)
        {
            case "decoded":
                this.decoded.Record(elapsedMs);
                // The histogram applies the same range check internally. This duplicate gate keeps
                // the average and the histogram counts over the same frames.
                if (double.IsFinite(elapsedMs) && elapsedMs >= 0 && elapsedMs <= DecodeEnvelopeMaxMs)
                {
                    this.decodedMsTotal += elapsedMs;
                    this.decodedCount++;
                }
                break;
            case "drawn":
                this.drawn.Record(elapsedMs);
                break;
            case "input":
                this.inputFrames++;
                break;
            case "stale":
                this.staleFrames++;
                break;
        }
    }

    /// <summary>Counts a frame displaced by a newer one before it drew.</summary>
    public void ObserveSuperseded() { if (!this.closed) this.superseded = (this.superseded ?? 0) + 1; }

    /// <summary>Records the intrinsic frame size for the current interval.</summary>
    public void ObserveFrameSize(int width, int height)
    {
        // Sizes outside 1 to 16384 on either side are ignored, and any earlier valid size for the
        // interval is kept.
        if (this.closed || width < 1 || height < 1 || width > 16384 || height > 16384) return;
        this.frameWidth = width;
        this.frameHeight = height;
    }

    /// <summary>Cancels the sampler for good: a running query may no longer publish, every collected value
    /// is discarded, and the markers, ticks and reports that remain are ignored.</summary>
    public void Close()
    {
        if (this.closed) return;
        this.closed = true;
        this.query++;                        // a report still running must not publish either
        this.busy = false;
        this.baseline = null;
        this.ResetInterval();
        this.lastPublishAt = null;
    }

    private void ResetInterval()
    {
        this.decoded.Drain();
        this.drawn.Drain();
        this.frameWidth = this.frameHeight = null;
        this.superseded = null;
        this.inputFrames = this.staleFrames = 0;
        this.decodedMsTotal = this.decodedCount = 0;
    }

    private void Publish(IReadOnlyList<JsonElement> report)
    {
        var (carrier, rttMs, packetLoss, baseline) = Summarize(report, this.baseline);
        this.baseline = baseline;
        double? now = null;
        try
        {
            var value = this.now();
            now = double.IsFinite(value) ? value : null;
        }
        catch { }
        var decoded = this.decoded.Drain();
        var drawn = this.drawn.Drain();
        // The wall span is measured between publishes, not issues. Both ends must be finite clock
        // readings.
        var wall = now is { } current && this.lastPublishAt is { } last ? current - last : (double?)null;
        // Rates are given only for a plausible span of 250 ms to 60 s. For example, 45 frames over
        // a 1500 ms span gives 30.0 fps.
        double? Fps(LagHistogram lag) => wall is { } span && span >= HintIntervalMinMs && span <= HintIntervalMaxMs
            ? Round(lag.Count * 1000 / span) : null;
        this.lastPublishAt = now;
        var sample = new KernelMediaSample(carrier, rttMs, packetLoss, null, this.superseded ?? 0,
            decoded, drawn, Fps(decoded), Fps(drawn), this.frameWidth, this.frameHeight)
        {
            IntervalMs = wall is { } interval && interval >= HintIntervalMinMs && interval <= HintIntervalMaxMs ? interval : null,
            InputFrames = this.inputFrames,
            StaleFrames = this.staleFrames,
            DecodeMsAvg = this.decodedCount > 0 ? this.decodedMsTotal / this.decodedCount : null
        };
        // These resets mirror ResetInterval, except that the histograms were already drained above
        // and are not cleared again.
        this.frameWidth = this.frameHeight = null;
        this.superseded = null;
        this.inputFrames = this.staleFrames = 0;
        this.decodedMsTotal = this.decodedCount = 0;
        // The observer is injected. Its failure is swallowed so it cannot fault the await chain or
        // skip releasing busy.
        try { this.observe(report, sample); }
        catch { }
    }

    /// <summary>
    /// This rounds to one decimal place, with ties going away from zero. For example, 12.25 becomes
    /// 12.3 and -12.25 becomes -12.3.
    /// </summary>
    private static double Round(double value) =>
        System.Math.Round(value * 10, System.MidpointRounding.AwayFromZero) / 10;

    private static string? Str(JsonElement element, string key) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(key, out var value)
            && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    private static double? Num(JsonElement element, string key) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(key, out var value)
            && value.ValueKind == JsonValueKind.Number && double.IsFinite(value.GetDouble()) ? value.GetDouble() : null;

    /// <summary>Reduces one stats report to the carrier, round-trip time and packet loss. Malformed,
    /// duplicate or ambiguous values are not guessed past and come back unmeasured; loss needs a baseline
    /// from the previous report of the same inbound video stream. The last value is that baseline for the
    /// next report.</summary>
    internal static (string Carrier, double? RttMs, double? PacketLoss, Baseline? Baseline) Summarize(
        IReadOnlyList<JsonElement> entries, Baseline? previous)
    {
        // A report far larger than any real one is not read at all.
        if (entries.Count > MaxStatsEntries) return (Unmeasured, null, null, null);
        var byId = new Dictionary<string, JsonElement>(System.StringComparer.Ordinal);
        var duplicateIds = new HashSet<string>(System.StringComparer.Ordinal);
        foreach (var stat in entries)
        {
            var id = Str(stat, "id"); if (id is null) continue;
            // The first occurrence stays in byId only until the loop ends. Every id seen twice is
            // then removed completely.
            if (!byId.TryAdd(id, stat)) duplicateIds.Add(id);    // refuse ambiguity rather than guess
        }

        foreach (var id in duplicateIds) byId.Remove(id);
        static bool Connected(JsonElement transport) =>
            Str(transport, "dtlsState") == "connected"
            && (!transport.TryGetProperty("iceState", out _)
                || Str(transport, "iceState") is "connected" or "completed");
        (JsonElement Pair, bool Connected)? selected = null;
        // The pair selected by a single transport is the accepted statement; selection flags are
        // consulted only when no transport names a selected pair at all.
        var transports = entries.Where(stat => Str(stat, "type") == "transport" && Str(stat, "selectedCandidatePairId") is { Length: > 0 }).ToList();
        // A pair is accepted only if exactly one transport names it and the id resolves to a
        // unique candidate-pair. Two transports naming pairs, even the same one, leave the
        // selection unset.
        if (transports.Count == 1 && byId.TryGetValue(Str(transports[0], "selectedCandidatePairId")!, out var pair) && Str(pair, "type") == "candidate-pair")
            selected = (pair, Connected(transports[0]));
        else if (transports.Count == 0)
        {
            // This fallback runs only when no transport names a pair. The route counts as
            // connected only if there is exactly one transport and it reports connected.
            var marked = entries.Where(stat => Str(stat, "type") == "candidate-pair" && stat.TryGetProperty("selected", out var flag) && flag.ValueKind == JsonValueKind.True).ToList();
            var declared = entries.Where(stat => Str(stat, "type") == "transport").ToList();
            if (marked.Count == 1) selected = (marked[0], declared.Count == 1 && Connected(declared[0]));
        }

        var carrier = Unmeasured;
        double? rttMs = null;
        if (selected is { } chosen && Str(chosen.Pair, "state") == "succeeded")
        {
            // currentRoundTripTime is given in seconds and published in milliseconds. For example,
            // 0.0423 becomes 42.3. Values above 60 s are discarded.
            rttMs = Num(chosen.Pair, "currentRoundTripTime") is { } seconds && seconds >= 0 && seconds <= MaxRoundTripSeconds
                ? Round(seconds * 1000) : null;
            // Round-trip time needs only a succeeded pair, but the carrier also needs a connected
            // transport and two resolvable candidates of known types.
            if (chosen.Connected
                && Str(chosen.Pair, "localCandidateId") is { } localId && Str(chosen.Pair, "remoteCandidateId") is { } remoteId
                && byId.TryGetValue(localId, out var local) && byId.TryGetValue(remoteId, out var remote)
                && Str(local, "type") == "local-candidate" && Str(remote, "type") == "remote-candidate"
                && Str(local, "candidateType") is "host" or "srflx" or "prflx" or "relay"
                && Str(remote, "candidateType") is "host" or "srflx" or "prflx" or "relay")
            {
                // Relay on either side wins. Host on both sides is direct-host, and any other mix
                // of the known types is direct-reflexive.
                carrier = Str(local, "candidateType") == "relay" || Str(remote, "candidateType") == "relay" ? "relay"
                    : Str(local, "candidateType") == "host" && Str(remote, "candidateType") == "host" ? "direct-host" : "direct-reflexive";
            }
        }

        // Exactly one inbound video stream is read; several are not guessed between.
        var video = entries.Where(stat => Str(stat, "type") == "inbound-rtp" && (Str(stat, "kind") == "video" || Str(stat, "mediaType") == "video")).ToList();
        // Without exactly one video stream, the baseline comes back null, so the next report
        // cannot take a loss delta either.
        if (video.Count != 1) return (carrier, rttMs, null, null);
        var counted = video[0];
        // Only non-negative whole numbers are taken as counters.
        var values = new Dictionary<string, double>(System.StringComparer.Ordinal);
        foreach (var name in CounterFields)
            if (Num(counted, name) is { } count && count >= 0 && count == System.Math.Floor(count))
                values[name] = count;
        // A stream missing either an id or a timestamp yields no baseline, so no loss is measured
        // for this report or the next.
        var move = Str(counted, "id") is { } countedId && Num(counted, "timestamp") is { } stamp ? new Baseline(countedId, stamp, values) : null;
        // Loss is a delta between two reports of the same stream, so a delta is only taken when the ids
        // match and the timestamp strictly advances — a first interval simply has none.
        var comparable = move is not null && previous is not null && previous.Id == move.Id && move.Timestamp > previous.Timestamp;
        // A counter that went backwards, such as after a reset, gives no delta rather than a
        // negative one.
        double? Delta(string key) => comparable && values.TryGetValue(key, out var c1) && previous!.Values.TryGetValue(key, out var c0) && c1 >= c0 ? c1 - c0 : null;
        var lost = Delta("packetsLost");
        var received = Delta("packetsReceived");
        // Loss is a percentage of packets that were expected. For example, 5 lost and 195 received
        // gives 2.5. When both deltas are zero, no loss value is given.
        var packetLoss = lost is { } l && received is { } r && l + r > 0 ? Round(l * 100 / (l + r)) : (double?)null;
        return (carrier, rttMs, packetLoss, move);
    }

    /// <summary>A counting histogram over LagHint's bucket bounds, so a long session grows nothing per
    /// frame; drained once per published sample.</summary>
    private sealed class Histogram
    {
        /// <summary>
        /// The array has one slot per bound plus one overflow slot, so Record can never index past
        /// the end.
        /// </summary>
        private readonly double[] counts = new double[LagHint.BucketUpperMs.Count + 1];
        private double total;

        public void Record(double elapsed)
        {
            if (!double.IsFinite(elapsed) || elapsed < 0 || elapsed > DecodeEnvelopeMaxMs) return;
            var index = 0;
            while (index < LagHint.BucketUpperMs.Count && elapsed > LagHint.BucketUpperMs[index]) index++;
            this.counts[index]++;
            this.total++;
        }

        public LagHistogram Drain()
        {
            // The counts are copied before they are cleared, so the returned histogram is not
            // changed by the next interval.
            var drained = new LagHistogram(this.total, System.Linq.Enumerable.ToArray(this.counts));
            System.Array.Clear(this.counts);
            this.total = 0;
            return drained;
        }
    }

    /// <summary>The previous report's cumulative counters and the timestamp and stream id they were read
    /// under.</summary>
    internal sealed record Baseline(string Id, double Timestamp, Dictionary<string, double> Values);

    private static readonly string[] CounterFields = ["framesDecoded", "packetsLost", "packetsReceived"];

    private const int MaxStatsEntries = 512;
    private const string Unmeasured = "unmeasured";
    private const double MaxRoundTripSeconds = 60;
    private const double HintIntervalMinMs = 250;
    private const double HintIntervalMaxMs = 60000;

    /// <summary>The largest elapsed time accepted from a frame marker.</summary>
    private const double DecodeEnvelopeMaxMs = 60000;
}
