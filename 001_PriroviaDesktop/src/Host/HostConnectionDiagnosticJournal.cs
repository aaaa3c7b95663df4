/*
 * Keeps a bounded in-memory journal of host connection timing events (lifecycle stages,
 * performance stages and operation spans) and writes it to a JSON file in the background. Every
 * record is checked against fixed allow-lists. It is kept only while the journal is active and
 * inside a 15-minute window, which starts at construction and restarts on the WindowStage
 * lifecycle event. Each record marks the journal dirty and schedules a flush 250 ms later; Flush
 * snapshots the entries and writes them through a temp file that is moved over the target. One
 * lock guards all mutable state, and persist failures switch the journal off for the rest of the
 * process.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Host.Input;
using Prirovia.Desktop.Host.Kernel;

namespace Prirovia.Desktop.Host;

/// <summary>
/// One bounded, temporary host connection timing window.  A durable marker enables
/// only a later launch; every event, sample, and lifetime of the window remains
/// limited to this native host process.  Persistence is bounded and atomic.
/// </summary>
public sealed class HostConnectionDiagnosticJournal
{
    public const int MaxEntries = 2048;
    /// <summary>
    /// 15 minutes, 900000 ms; bounds both the admission window and an operation's durationMs.
    /// </summary>
    public const double DurationMs = 15d * 60 * 1000;
    /// <summary>
    /// Cap on operation samples per window; OpenWindow resets the count.
    /// </summary>
    public const int MaxSamples = 32;
    /// <summary>
    /// Cap on spans within one sample, so one window holds at most 32 × 16 operation spans.
    /// </summary>
    public const int MaxSpans = 16;
    public const string OptInFile = "host-connection-diagnostics.enabled";
    /// <summary>
    /// Markers older than this, or dated this far in the future, are deleted.
    /// </summary>
    public const double OptInMaxAgeMs = 7d * 24 * 60 * 60 * 1000;
    public const string WindowStage = "kernel-intent-received";
    /// <summary>
    /// Upper bound for a performance elapsedMs: 120000 ms.
    /// </summary>
    public const double PerformanceMaxElapsedMs = 120d * 1000;
    public static readonly IReadOnlyList<string> Operations =
    [
        "key-init-accept", "key-accept-submit", "session-init-open",
        "turn-credential-request", "create-answer", "session-accept-seal",
        "session-accept-submit"
    ];
    public static readonly IReadOnlyList<string> PerformancePlatforms = ["windows", "macos", "linux"];
    public static readonly IReadOnlyList<string> PerformanceStages =
    [
        "key-init-received", "key-accept-submitted", "session-init-opened",
        "turn-credential-ready", "source-resolved", "turn-route-ready",
        "media-agent-ready", "remote-offer-applied", "capture-track-ready",
        "answer-ice-ready", "session-accept-submitted", "transport-connected",
        "first-frame-encoded"
    ];
    public static readonly IReadOnlyList<string> PerformanceIcePolicies = ["unknown", "all", "relay"];
    public static readonly IReadOnlyList<string> PerformanceNetworkRoutes = ["unknown", "default", "physical-bypass"];
    public static readonly IReadOnlyList<string> PerformanceTerminalCodes =
    [
        "cancelled", "authorization-revoked", "signal-unavailable", "turn-unavailable",
        "source-unavailable", "route-unavailable", "media-agent-unavailable",
        "capture-unavailable", "answer-failed", "answer-timeout", "transport-failed",
        "first-frame-timeout", "unknown"
    ];
    /// <summary>
    /// The exact closed login-input vocabulary.  The platform names are wire-frozen,
    /// must exist on every host platform, and must not be renamed when visible copy
    /// changes.
    /// </summary>
    public static readonly IReadOnlyList<string> LoginScreenInputCodes =
    [
        "login-input-ready", "login-input-applied", "login-input-queue-expired",
        "login-input-authority-expired", "login-input-endpoint-unavailable",
        "login-input-peer-verification-failed", "login-input-authentication-not-ready",
        "login-input-delivery-uncertain", "login-input-secure-desktop-denied",
        "login-input-desktop-attach-failed", "login-input-os-submit-failed",
        "login-input-response-invalid", "login-input-unclassified-failure"
    ];
    /// <summary>
    /// Stages RecordLifecycle accepts, the kernel's own list followed by host-side stages.
    /// </summary>
    public static readonly IReadOnlyList<string> Stages =
    [
        .. SessionKernelDiagnostics.Stages,
        "setup-started", "setup-returned", "setup-failed", "secure-storage-blocked",
        "remote-access-disabled", "release-refresh-started", "release-refresh-ready",
        "release-refresh-failed", "session-coordinator-started",
        "authorization-started", "authorization-stopped",
        "authorization-client-started", "authorization-client-ready",
        "authorization-poll-started", "authorization-poll-empty",
        "authorization-pending", "authorization-refresh-started",
        "authorization-refresh-ready", "authorization-decision-ready",
        "authorization-submit-started", "authorization-submit-ready",
        "authorization-sync-failed",
        "media-environment-preparing", "media-environment-ready",
        "media-environment-consumed", "media-environment-cold-fallback",
        "media-environment-discarded",
        "admin-pointer-prepare-failed",
        "desktop-input-prepare-failed",
        "desktop-input-result",
        "login-media-failed",
        "kernel-pointer-button-down", "kernel-pointer-button-up"
    ];
    /// <summary>
    /// Codes accepted for a lifecycle event; RecordLifecycle also admits codes that
    /// NativeExitDiagnostics.Valid approves.
    /// </summary>
    public static readonly IReadOnlyList<string> Codes =
    [
        .. SessionKernelDiagnostics.Codes,
        "account-host-not-bound", "release-refresh-failed", "setup-failed",
        "authorization-sync-failed",
        "admin-pointer-unavailable",
        "desktop-input-unavailable",
        "login-media-bootstrap-unavailable",
        "login-media-native-rejected",
        "login-media-bridge-timeout",
        "login-media-other-failure",
        // Login-screen and physical button reasons are disjoint namespaces.
        .. LoginScreenInputCodes,
        .. KernelPointerButtonDiagnostics.Codes
    ];
    /// <summary>
    /// Ordinal sets give exact, case-sensitive lookup for each lifecycle event.
    /// </summary>
    private static readonly HashSet<string> StageSet = new(Stages, StringComparer.Ordinal);
    private static readonly HashSet<string> CodeSet = new(Codes, StringComparer.Ordinal);

    private readonly string userData;
    private readonly object gate = new();
    /// <summary>
    /// Offsets are ms since construction, floored; oldest entries are removed first once the cap is
    /// passed.
    /// </summary>
    private readonly List<(double Offset, JsonObject Value)> entries = new();
    private readonly Func<double> now;
    /// <summary>
    /// Base for entry offsets; windowStartedAt instead governs admission.
    /// </summary>
    private readonly double startedAt;
    private double windowStartedAt;
    /// <summary>
    /// Set only from the constructor argument and afterwards only ever cleared, so a disabled or
    /// failed journal stays inert.
    /// </summary>
    private bool active;
    private bool dirty;
    private long droppedEntries;
    /// <summary>
    /// Cancels the pending delayed flush; non-null means a flush is already scheduled.
    /// </summary>
    private Action? timer;
    /// <summary>
    /// The in-flight persist task, non-null while a write runs.
    /// </summary>
    private Task? writing;
    private int sampleCount;

    public HostConnectionDiagnosticJournal(string userDataDirectory, bool enabled, Func<double>? now = null)
    {
        userData = userDataDirectory;
        var clock = Stopwatch.StartNew();
        // The default clock is a Stopwatch, so times are monotonic milliseconds from this process,
        // not wall time.
        this.now = now ?? (() => clock.Elapsed.TotalMilliseconds);
        startedAt = this.now();
        windowStartedAt = startedAt;
        active = enabled;
    }

    public static string PathFor(string userDataDirectory) =>
        System.IO.Path.Combine(userDataDirectory, "diagnostics", "host-connection-timing-v1.json");
    /// <summary>
    /// A marker counts only as an existing regular file, not a directory or reparse point. Any
    /// failure to inspect it counts as not opted in.
    /// </summary>
    public static bool OptedIn(string userDataDirectory, double? nowEpochMs = null)
    {
        var path = System.IO.Path.Combine(userDataDirectory, OptInFile);
        FileInfo info;
        try
        {
            info = new FileInfo(path);
            if (!info.Exists || (info.Attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0) return false;
        }
        catch { return false; }
        var modified = new DateTimeOffset(info.LastWriteTimeUtc).ToUnixTimeMilliseconds();
        var now = nowEpochMs ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The write time must lie within 7 days either side of now; a marker written 8 days ago,
        // or 8 days ahead, is deleted and rejected.
        if (now >= modified + OptInMaxAgeMs || modified > now + OptInMaxAgeMs)
        {
            try { System.IO.File.Delete(path); } catch { }
            return false;
        }
        return true;
    }

    /// <summary>
    /// A non-string or absent node is never a member.
    /// </summary>
    private static bool Member(IReadOnlyList<string> values, JsonNode? value) =>
        JsJson.Str(value) is { } text && values.Contains(text);

    /// <summary>
    /// Requires exactly these keys and no others; a key whose value is JSON null still counts as
    /// present.
    /// </summary>
    private static bool Exact(JsonObject value, params string[] keys) =>
        value.Count == keys.Length && keys.All(value.ContainsKey);

    /// <summary>
    /// Non-numbers become NaN and fail; the node must be a JsonValue holding an integer
    /// JsJson.IsSafeInteger accepts.
    /// </summary>
    private static bool SafeInt(JsonNode? value, out double number)
    {
        number = JsJson.Num(value) ?? double.NaN;
        return value is JsonValue && JsJson.IsSafeInteger(number);
    }

    /// <summary>
    /// A forward-pruned allow-list for the separate success/failure timing schema.
    /// No transfer identifier, endpoint, account, device, token, path, or free text
    /// is copied; malformed or raw input is dropped.
    /// </summary>
    public static JsonObject? SafePerformance(JsonNode? value)
    {
        // The object must carry exactly the nine keys, so any extra field rejects the whole
        // record.
        if (value is not JsonObject source ||
            !Exact(source, "schemaVersion", "event", "platform", "stage", "state",
                "iceTransportPolicy", "networkRoute", "elapsedMs", "terminalCode"))
            return null;
        var state = JsJson.Str(source["state"]);
        // A "reached" state needs a null terminalCode, a "failed" state needs a listed one, and
        // any other state is rejected; elapsedMs 120001 fails the range check.
        if (JsJson.Num(source["schemaVersion"]) != 1 ||
            JsJson.Str(source["event"]) != "host.connection-performance.stage" ||
            !Member(PerformancePlatforms, source["platform"]) ||
            !Member(PerformanceStages, source["stage"]) ||
            !Member(PerformanceIcePolicies, source["iceTransportPolicy"]) ||
            !Member(PerformanceNetworkRoutes, source["networkRoute"]) ||
            !SafeInt(source["elapsedMs"], out var elapsed) ||
            elapsed < 0 || elapsed > PerformanceMaxElapsedMs ||
            !((state == "reached" && source["terminalCode"] is null) ||
              (state == "failed" && Member(PerformanceTerminalCodes, source["terminalCode"]))))
            return null;
        // The clone keeps later changes to the caller's node out of the stored entry.
        return (JsonObject)source.DeepClone();
    }
    public static JsonObject? SafeOperation(JsonNode? value)
    {
        if (value is not JsonObject source ||
            !Exact(source, "schemaVersion", "event", "sampleIndex", "spanIndex", "operation", "phase", "durationMs", "result"))
            return null;
        // A "started" phase needs null duration and result; "finished" needs an integer duration
        // from 0 to 900000 and one of three results; other phases are rejected.
        var phase = JsJson.Str(source["phase"]);
        if (JsJson.Num(source["schemaVersion"]) != 1 ||
            JsJson.Str(source["event"]) != "host.connection-diagnostic.operation" ||
            !Member(Operations, source["operation"]) ||
            !SafeInt(source["sampleIndex"], out var sample) || sample is < 1 or > MaxSamples ||
            !SafeInt(source["spanIndex"], out var span) || span is < 1 or > MaxSpans ||
            !(phase == "started"
                ? source["durationMs"] is null && source["result"] is null
                : phase == "finished" && SafeInt(source["durationMs"], out var duration) &&
                  duration is >= 0 and <= DurationMs &&
                  Member(["succeeded", "failed", "cancelled"], source["result"])))
            return null;
        return (JsonObject)source.DeepClone();
    }

    public void RecordPerformance(JsonNode? value)
    {
        lock (gate)
        {
            // Admission is checked before validation, so nothing is recorded outside the window.
            if (!Admitted()) return;
            var safe = SafePerformance(value);
            if (safe is not null) Record(safe);
        }
    }

    public void RecordOperation(JsonNode? value)
    {
        lock (gate)
        {
            try
            {
                if (!Admitted()) return;
                var safe = SafeOperation(value);
                if (safe is not null) Record(safe);
            }
            catch
            {
                // Timing is telemetry only.  Any corrupted state or timer failure
                // closes the temporary window and leaves normal control flow intact.
                active = false;
            }
        }
    }

    /// <summary>Opaque bounded sample holder, or null when the journal is inert/full.</summary>
    public Func<string, Action<string>>? CreateOperationSample()
    {
        // Returns a span opener for a new sample index; calling it with an operation name records
        // "started" and returns a completion callback that records "finished".
        lock (gate)
        {
            if (!Admitted() || sampleCount >= MaxSamples) return null;
            // Indexes run 1 to 32 within a window, matching the range SafeOperation enforces.
            var sampleIndex = ++sampleCount;
            var spanCount = 0;
            return operation =>
            {
                lock (gate)
                {
                    // An unlisted operation, exhausted spans or a closed window give a no-op
                    // callback, so callers never need a null check.
                    if (!Admitted() || !Operations.Contains(operation) || spanCount >= MaxSpans)
                        return _ => { };
                    var spanIndex = ++spanCount;
                    var started = now();
                    JsonObject Shape() => new()
                    {
                        ["schemaVersion"] = 1,
                        ["event"] = "host.connection-diagnostic.operation",
                        ["sampleIndex"] = sampleIndex,
                        ["spanIndex"] = spanIndex,
                        ["operation"] = operation
                    };
                    var begin = Shape();
                    begin["phase"] = "started"; begin["durationMs"] = null; begin["result"] = null;
                    // Re-enters the lock, which Monitor allows on the same thread, and revalidates
                    // through SafeOperation.
                    RecordOperation(begin);
                    var finished = false;
                    return result =>
                    {
                        // Only the first completion is recorded; later calls are ignored.
                        if (finished) return;
                        finished = true;
                        var end = Shape();
                        end["phase"] = "finished";
                        // Started at 1000.4 ms and finished at 1250.9 ms gives 250.5, floored to
                        // 250.
                        end["durationMs"] = Math.Floor(now() - started);
                        // The result is passed through as given; anything but succeeded, failed or
                        // cancelled makes SafeOperation drop the record.
                        end["result"] = result;
                        RecordOperation(end);
                    };
                }
            };
        }
    }

    public void RecordLifecycle(string stage, string? code = null)
    {
        lock (gate)
        {
            // The window opens before the admission check, so the WindowStage event itself lands
            // in the fresh window.
            if (stage == WindowStage) OpenWindow();
            // A null code is always allowed; a non-null one must be listed or accepted by
            // NativeExitDiagnostics.
            if (!Admitted() || !StageSet.Contains(stage) ||
                (code is not null && !CodeSet.Contains(code) &&
                 !NativeExitDiagnostics.Valid(stage, code))) return;
            Record(new()
            {
                ["schemaVersion"] = 1,
                ["event"] = "host.connection-diagnostic.lifecycle",
                ["stage"] = stage,
                ["code"] = code
            });
        }
    }

    public JsonObject Snapshot()
    {
        lock (gate)
        {
            var values = new JsonArray();
            // Values are deep-cloned so the returned document shares no nodes with stored entries.
            foreach (var (offsetMs, value) in entries)
                values.Add(new JsonObject
                {
                    ["offsetMs"] = offsetMs,
                    ["value"] = value.DeepClone()
                });
            return new()
            {
                ["schemaVersion"] = 1,
                ["droppedEntries"] = droppedEntries,
                ["entries"] = values
            };
        }
    }

    /// <summary>
    /// Window opened at 5000 ms and now 905000 ms gives an elapsed of 900000, which is not below
    /// DurationMs, so recording stops.
    /// </summary>
    private bool Admitted()
    {
        if (!active) return false;
        var elapsed = now() - windowStartedAt;
        return double.IsFinite(elapsed) && elapsed >= 0 && elapsed < DurationMs;
    }

    /// <summary>
    /// Restarts the window without clearing entries; only new records and sample numbering are
    /// affected.
    /// </summary>
    private void OpenWindow()
    {
        try
        {
            if (!active) return;
            var next = now();
            // A non-finite time or one earlier than construction leaves the current window as it
            // is.
            if (!double.IsFinite(next) || next < startedAt) return;
            windowStartedAt = next;
            sampleCount = 0;
        }
        catch { active = false; }
    }

    private void Record(JsonObject value)
    {
        entries.Add((Math.Floor(now() - startedAt), value));
        // The 2049th entry removes the oldest and raises droppedEntries to 1.
        if (entries.Count > MaxEntries)
        {
            entries.RemoveAt(0);
            // Clamped to the largest integer a double holds exactly, so the count stays exact when
            // serialized.
            droppedEntries = Math.Min(9_007_199_254_740_991, droppedEntries + 1);
        }
        dirty = true;
        Schedule();
    }

    /// <summary>
    /// At most one timer or write is pending at a time; records arriving meanwhile only set dirty.
    /// </summary>
    private void Schedule()
    {
        if (timer is not null || writing is not null || !active) return;
        var cancelled = false;
        timer = () => cancelled = true;
        // The cancelled flag lets Flush pre-empt this delayed call; otherwise it clears the timer
        // under the lock and flushes.
        Task.Delay(250).ContinueWith(_ =>
        {
            if (cancelled) return;
            lock (gate) timer = null;
            _ = Flush();
        }, TaskScheduler.Default);
    }

    public Task Flush()
    {
        string serialized;
        lock (gate)
        {
            // Callers during a write share that task; changes made meanwhile stay dirty and are
            // rescheduled in its finally block.
            if (writing is not null) return writing;
            timer?.Invoke(); timer = null;
            if (!active || !dirty) return Task.CompletedTask;
            dirty = false;
            // Serializing inside the lock gives a consistent snapshot while the file work runs
            // outside it.
            serialized = JsJson.Stringify(Snapshot()) + "\n";
            writing = Task.Run(() =>
            {
                try { Persist(serialized); }
                catch { lock (gate) { active = false; dirty = false; } }
                finally
                {
                    lock (gate)
                    {
                        writing = null;
                        // Records that arrived during the write trigger another delayed flush.
                        if (dirty) Schedule();
                    }
                }
            });
            return writing;
        }
    }

    private void Persist(string serialized)
    {
        // Output over 1 MiB of UTF-8 is refused, which through Flush disables the journal.
        if (Encoding.UTF8.GetByteCount(serialized) > 1_048_576)
            throw new InvalidOperationException("host-connection-diagnostic-size-limit");
        var root = new DirectoryInfo(userData);
        // The data directory must already exist and not be a reparse point.
        if (!root.Exists || (root.Attributes & FileAttributes.ReparsePoint) != 0)
            throw new InvalidOperationException("diagnostic-root-untrusted");
        var file = PathFor(userData);
        var directory = System.IO.Path.GetDirectoryName(file)!;
        // A plain file where the diagnostics directory belongs aborts before CreateDirectory.
        if (File.Exists(directory)) throw new InvalidOperationException("diagnostic-directory-untrusted");
        Directory.CreateDirectory(directory);
        var directoryInfo = new DirectoryInfo(directory);
        // Checked again after creation, since the directory may have already existed as a reparse
        // point.
        if ((directoryInfo.Attributes & FileAttributes.ReparsePoint) != 0)
            throw new InvalidOperationException("diagnostic-directory-untrusted");
        var existing = new FileInfo(file);
        if (existing.Exists && (existing.Attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
            throw new InvalidOperationException("diagnostic-file-untrusted");
        // A fresh GUID name together with CreateNew means an existing file is never opened at the
        // temp path.
        var temp = System.IO.Path.Combine(directory, $".host-connection-timing-{Guid.NewGuid():D}.tmp");
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write))
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
                writer.Write(serialized);
            // Moving with overwrite replaces the target in one step, so readers see either the old
            // or the new whole file.
            File.Move(temp, file, overwrite: true);
        }
        finally { try { File.Delete(temp); } catch { } }
    }
}
