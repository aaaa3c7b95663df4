/*
 * Records each view attempt's connection milestones on a monotonic millisecond clock and emits one
 * JSON row when the attempt ends. Registry.Begin starts an attempt, completes any earlier active
 * one as "cancelled", and replays a window-ready note saved by NoteSessionWindowReady. Other
 * components then feed it through Mark, MarkPrepare, the Observe methods and the Registry helpers.
 * Row turns absolute marks into whole-millisecond offsets from the click. The first Complete call
 * freezes the timeline, cancels the live grace timer, unregisters it and hands the row to Emit;
 * later calls do nothing.
 */
using System.Text.Json.Nodes;
using Prirovia.Desktop.Session;

namespace Prirovia.Desktop.Media;

/// Local-clock connection timeline for each kernel view session.
public sealed class KernelConnectionTimeline
{
    public sealed class Options
    {
        public required string Attempt { get; init; }
        public required double Fps { get; init; }
        public required string Platform { get; init; }
        /// <summary>
        /// When null, the constructor reads MonoClock.NowMs instead.
        /// </summary>
        public Func<double>? Now { get; init; }
        public required Action<string> Emit { get; init; }
        /// <summary>
        /// Takes a callback and a delay in milliseconds and returns an action that cancels it; when
        /// null, Mark falls back to a one-shot Timer.
        /// </summary>
        public Func<Action, double, Action>? Schedule { get; init; }
    }

    public const string Event = "controller.kernel-connection-timeline";
    /// <summary>
    /// Stage offsets and host ages must fall between 0 and this value (two minutes), or they are
    /// dropped.
    /// </summary>
    public const double LimitMs = 120_000;
    /// <summary>
    /// After "live", the row waits this long so that a later first-frame-presented can complete it
    /// with outcome "presented" instead.
    /// </summary>
    public const double PresentGraceMs = 1500;

    public static readonly string[] Stages =
    [
        "click", "window-ready", "prepare-requested", "directory-ready", "channel-ready", "signal-session-created",
        "host-authorized", "key-accepted", "turn-ready", "directory-verified", "prepared", "native-info",
        "helper-ready", "offer-sent", "host-answer-arrived", "first-host-candidate", "ice-connected", "dtls-connected",
        "control-open", "first-frame-received", "first-frame-decoded", "first-frame-presented", "live", "first-input-ack",
    ];
    public static readonly string[] NativeStages = ["surface-spawn"];
    /// <summary>
    /// Stages with surface-spawn inserted right after click; Mark accepts only these names, and Row
    /// writes stages in this order.
    /// </summary>
    public static readonly string[] RowStages = [Stages[0], .. NativeStages, .. Stages[1..]];
    /// <summary>
    /// The only stage names MarkPrepare takes from the prepare timing.
    /// </summary>
    public static readonly string[] MainStages =
    [
        "directory-ready", "channel-ready", "signal-session-created", "host-authorized", "key-accepted", "turn-ready",
        "directory-verified", "prepared",
    ];
    public static readonly string[] HostStages = ["first-keyframe-encoded", "first-video-packet-sent"];
    public static readonly string[] Chain =
    [
        "click", "window-ready", "signal-session-created", "key-accepted", "turn-ready", "offer-sent",
        "host-answer-arrived", "ice-connected", "control-open", "first-frame-decoded", "first-frame-presented",
    ];
    public static readonly string[] Routes = ["direct-host", "direct-reflexive", "relay", "unmeasured"];
    public static readonly string[] Outcomes = ["presented", "live", "failed", "cancelled"];

    readonly Dictionary<string, double> marks = [];
    /// <summary>
    /// Each entry stores the local receive time and the host's age, meaning the host's send time
    /// minus its event time.
    /// </summary>
    readonly List<(string Stage, double MonoMs, double HostAgeMs)> host = [];
    string route = "unmeasured";
    double? candidateRtt, controlRtt;
    string? directoryCache, sessionWindow, helperStandby;
    bool finished;
    Action? cancelGrace;
    public string Attempt { get; }

    public KernelConnectionTimeline(Options options)
    {
        this.options = options; Attempt = options.Attempt; now = options.Now ?? (() => MonoClock.NowMs);
    }

    public bool Done => finished;
    readonly Options options;
    readonly Func<double> now;
    string? attemptId;
    /// <summary>
    /// Only the first non-empty id is kept. Owns treats a null attempt as a match for any timeline,
    /// so before Bind only null matches.
    /// </summary>
    public void Bind(string attempt) { if (attemptId is null && !string.IsNullOrEmpty(attempt)) attemptId = attempt; }
    public bool Owns(string? attempt) => attempt is null || attempt == attemptId;

    double ClockValue()
    {
        // A throwing or non-finite clock yields NaN, which Mark rejects.
        try { var value = now(); return double.IsFinite(value) ? value : double.NaN; }
        catch { return double.NaN; }
    }

    static double? WholeMs(double value)
    {
        // For example, 1234.6 becomes 1235, while a negative value or one above 120000 becomes
        // null.
        var rounded = JsNumber.Round(value);
        return JsNumber.IsSafeInteger(rounded) && rounded is >= 0 and <= LimitMs ? rounded : null;
    }

    /// <summary>
    /// Keeps values from 0 to 60000 and rounds them to one decimal, so 12.34 becomes 12.3.
    /// </summary>
    static double? Rtt(double? value) =>
        value is { } rtt && double.IsFinite(rtt) && rtt is >= 0 and <= 60_000 ? JsNumber.Round(rtt * 10) / 10 : null;

    public void Mark(string stage, double? atMs = null)
    {
        // The first mark for a stage wins, and repeats are ignored.
        if (finished || !RowStages.Contains(stage) || marks.ContainsKey(stage)) return;
        var at = atMs ?? ClockValue();
        if (!double.IsFinite(at)) return;
        marks[stage] = at;
        // A presented frame completes the attempt at once, while "live" only arms the grace timer,
        // and only once.
        if (stage == "first-frame-presented") Complete("presented");
        else if (stage == "live" && cancelGrace is null)
        {
            var schedule = options.Schedule ?? ((callback, delay) =>
            {
                var timer = new System.Threading.Timer(_ => callback(), null, TimeSpan.FromMilliseconds(delay),
                    System.Threading.Timeout.InfiniteTimeSpan);
                return () => timer.Dispose();
            });
            // The callback clears cancelGrace before Complete so Complete does not cancel the
            // timer that is running it. If scheduling throws, the attempt completes as "live"
            // immediately.
            try { cancelGrace = schedule(() => { cancelGrace = null; Complete("live"); }, PresentGraceMs); }
            catch { Complete("live"); }
        }
    }
    public void MarkPrepare(JsonNode? timing, double requestedAt)
    {
        // The prepare marks are offsets from requestedAt, so requestedAt 5000 with "turn-ready":
        // 340 marks turn-ready at 5340.
        if (finished || !double.IsFinite(requestedAt) || timing is not JsonObject value) return;
        var cache = JsonShape.String(value["directoryCache"]);
        if (cache is "hit" or "miss") directoryCache = cache;
        var window = JsonShape.String(value["sessionWindow"]);
        if (window is "prewarmed" or "created") sessionWindow = window;
        if (value["marks"] is not JsonObject source) return;
        foreach (var (stage, node) in source)
            if (MainStages.Contains(stage) && JsonShape.Number(node) is { } exact && double.IsFinite(exact) &&
                exact >= 0 && exact <= LimitMs) Mark(stage, requestedAt + exact);
    }
    public void NoteHelperStandby(string? value)
    {
        // Only the first "hit" or "miss" is kept.
        if (!finished && helperStandby is null && value is "hit" or "miss") helperStandby = value;
    }
    public void ObserveRoute(string? value, double? candidatePairRttMs)
    {
        if (finished) return;
        // The first measured route sticks. The candidate RTT is replaced by each later valid
        // value.
        if (value is not null && Routes.Contains(value) && value != "unmeasured" && route == "unmeasured") route = value;
        if (Rtt(candidatePairRttMs) is { } rtt) candidateRtt = rtt;
    }
    public void ObserveControlRtt(double? value)
    {
        if (Rtt(value) is not { } rtt) return;
        // Keeps the smallest valid control RTT. It is not gated on finished, but a completed row
        // has already been emitted.
        if (controlRtt is null || rtt < controlRtt) controlRtt = rtt;
    }
    public void ObserveHost(string stage, double hostEventMonoMs, double hostSentMonoMs, double receivedAtMs)
    {
        // Rejects a repeated host stage, non-finite times, a send time before the event time, or a
        // host age above LimitMs.
        if (finished || !HostStages.Contains(stage) || host.Any(entry => entry.Stage == stage) ||
            !double.IsFinite(hostEventMonoMs) || !double.IsFinite(hostSentMonoMs) || !double.IsFinite(receivedAtMs) ||
            hostSentMonoMs < hostEventMonoMs || hostSentMonoMs - hostEventMonoMs > LimitMs) return;
        host.Add((stage, receivedAtMs, hostSentMonoMs - hostEventMonoMs));
    }
    public JsonObject Row(string outcome)
    {
        // The origin is the click mark, else window-ready, else the earliest mark. With no marks
        // it is infinity, and every offset is skipped.
        var click = marks.TryGetValue("click", out var value) ? value : (marks.TryGetValue("window-ready", out var fallback) ? fallback :
            (marks.Count == 0 ? double.PositiveInfinity : marks.Values.Min()));
        var stages = new JsonObject();
        foreach (var stage in RowStages)
            if (marks.TryGetValue(stage, out var at) && double.IsFinite(click) && WholeMs(at - click) is { } offset)
                stages[stage] = offset;
        var outputs = new JsonObject();
        // The control RTT is preferred over the candidate RTT, and half of it estimates the
        // one-way delay. Received 900, RTT 40, age 30 and click 100 give atMs 900-20-30-100 = 750
        // and uncertaintyMs 20.
        var median = controlRtt ?? candidateRtt;
        var uncertainty = median is null ? 0 : median.Value / 2;
        foreach (var (stage, hostAtMs, age) in host)
        {
            if (!double.IsFinite(click) || WholeMs(hostAtMs - uncertainty - age - click) is not { } hostOffset) continue;
            outputs[stage] = new JsonObject { ["atMs"] = hostOffset, ["uncertaintyMs"] = median is null ? null : JsNumber.Round(uncertainty * 10) / 10 };
        }
        return new JsonObject
        {
            ["event"] = Event, ["schemaVersion"] = 1,
            ["platform"] = options.Platform is "windows" or "macos" or "linux" ? options.Platform : "unknown",
            ["attempt"] = Attempt, ["outcome"] = outcome,
            ["fps"] = options.Fps is 15 or 30 or 60 ? options.Fps : null,
            ["route"] = route, ["candidateRttMs"] = candidateRtt, ["controlRttMs"] = controlRtt,
            ["directoryCache"] = directoryCache, ["sessionWindow"] = sessionWindow, ["helperStandby"] = helperStandby,
            ["stages"] = stages, ["host"] = outputs,
        };
    }

    public void Complete(string outcome)
    {
        if (finished) return;
        // Setting finished before the cancel and emit steps makes any reentrant Complete return at
        // once. Errors from cancel or Emit are swallowed.
        finished = true;
        var cancel = cancelGrace;
        cancelGrace = null;
        try { cancel?.Invoke(); } catch { }
        Registry.Forget(this);
        try { options.Emit(Row(outcome).ToJsonString(Cdc1.Text)); } catch { }
    }

    /// Process-local attempt registry.
    public static class Registry
    {
        static KernelConnectionTimeline? active;
        /// <summary>
        /// Holds one window-ready note until the next Begin consumes it.
        /// </summary>
        static (double? Click, double Ready, double? Spawn)? pendingWindowReady;

        internal static void Forget(KernelConnectionTimeline timeline)
        {
            if (ReferenceEquals(active, timeline)) active = null;
        }

        public static void NoteSessionWindowReady(double? clickMonoMs, double? readyAtMs = null, double? surfaceSpawnMonoMs = null)
        {
            var ready = readyAtMs ?? MonoClock.NowMs;
            var click = clickMonoMs is { } value && double.IsFinite(value) ? value : null as double?;
            // The click is dropped if it comes after ready. The spawn must fall between click and
            // ready. A non-finite ready clears the note.
            click = click is { } clicked && clicked <= ready ? clicked : null;
            var spawn = surfaceSpawnMonoMs is { } spawned && double.IsFinite(spawned) && spawned <= ready &&
                (click is null || spawned >= click) ? spawned : null as double?;
            pendingWindowReady = double.IsFinite(ready) ? (click, ready, spawn) : null;
        }

        public static KernelConnectionTimeline Begin(Options options)
        {
            // A new attempt ends the previous one, which emits a "cancelled" row.
            active?.Complete("cancelled");
            var timeline = new KernelConnectionTimeline(options);
            if (pendingWindowReady is { } pending)
            {
                pendingWindowReady = null;
                // Marks are replayed in click, spawn, window-ready order. Without a note, the
                // click is stamped with the current time.
                if (pending.Click is { } click) timeline.Mark("click", click);
                if (pending.Spawn is { } spawn) timeline.Mark("surface-spawn", spawn);
                timeline.Mark("window-ready", pending.Ready);
            }
            else timeline.Mark("click");
            active = timeline;
            return timeline;
        }
        /// Record a component milestone on the latest attempt; no current attempt is a deliberate no-op.
        public static void Record(string stage, double? monoMs = null, string? attempt = null)
        {
            // Exceptions are swallowed so that recording never throws into the caller.
            try { if (active is { } timeline && timeline.Owns(attempt)) timeline.Mark(stage, monoMs); } catch { }
        }
        public static void RecordHost(string stage, double hostEventMonoMs, double hostSentMonoMs,
            double? receivedAtMs = null, string? attempt = null)
        {
            try
            {
                if (active is { } timeline && timeline.Owns(attempt))
                    timeline.ObserveHost(stage, hostEventMonoMs, hostSentMonoMs, receivedAtMs ?? MonoClock.NowMs);
            }
            catch { }
        }
        /// <summary>
        /// Clears both statics without completing or emitting the active timeline.
        /// </summary>
        internal static void ResetForTests() { active = null; pendingWindowReady = null; }
    }
}
