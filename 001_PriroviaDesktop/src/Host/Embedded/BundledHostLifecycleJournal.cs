/*
 * Keeps a small, bounded JSON journal of bundled-host lifecycle events under the user-data folder.
 * Record stamps each recovery event with Clock, validates it through Normalized, and chains the
 * write onto one task tail, so appends run one at a time on the thread pool. Append re-reads the
 * existing journal and keeps only the entries that still validate. It trims history so the file
 * holds at most 64 entries, then replaces the file through a per-process temporary file.
 * Exceptions from Append are swallowed, so a failed write never reaches the caller.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.Embedded;

/// <summary>Small v1 journal for explicit bundled-host lifecycle transitions.</summary>
public sealed class BundledHostLifecycleJournal
{
    /// <summary>
    /// Append builds this same path by hand from "diagnostics" and the file name, so the two must
    /// be changed together.
    /// </summary>
    public const string RelativePath = "diagnostics/bundled-host-lifecycle-v1.json";
    /// <summary>
    /// Allow-list: Normalized drops any entry whose event is not in this set.
    /// </summary>
    private static readonly HashSet<string> Events = new(new[] {
        "spawned", "closed", "retry-scheduled", "retry-exhausted", "blocked", "service-waiting",
        "service-resumed", "restart-requested",
    });
    private static readonly HashSet<string> Reasons = new(new[] {
        "identity-retired", "service-not-ready-retired", "ownership-lost-retired",
        "unconfirmed-exit", "spawn-failed", "retry-budget", "service-instance-ready",
        "startup-files-retired", "startup-permissions-retired", "startup-security-retired",
        "startup-component-retired", "startup-timeout-retired", "startup-refused-retired",
        "user-restart",
    });

    private readonly string userData;
    /// <summary>
    /// The last queued append; each Record chains onto it under gate, so writes never overlap.
    /// </summary>
    private Task tail;
    private readonly object gate;
    /// <summary>
    /// Can be replaced at initialization, for example with a fixed clock.
    /// </summary>
    public Func<DateTimeOffset> Clock { get; init; }

    public BundledHostLifecycleJournal(string userData)
    {
        this.userData = userData;
        tail = Task.CompletedTask;
        gate = new object();
        Clock = () => DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Returns a fresh copy only if every field passes and null otherwise. It checks new entries
    /// and also entries re-read from disk, so a corrupted or hand-edited entry is dropped.
    /// </summary>
    internal static JsonObject? Normalized(JsonNode value)
    {
        if (value is not JsonObject item) return null;
        var at = JsJson.Str(item["at"]);
        var rawCode = item["exitCode"];
        var code = JsJson.Num(rawCode);
        var attempt = JsJson.Num(item["attempt"]);
        var delay = JsJson.Num(item["delayMs"]);
        // An absent or JSON-null exitCode stays null and is allowed. A present but non-numeric one
        // leaves code null while rawCode is set, so the entry is rejected.
        double? parsedCode = rawCode is null ? null : code;
        // The timestamp must be millisecond UTC in the exact Record format. The exit code must be
        // a whole number from int.MinValue to uint.MaxValue, so signed and unsigned 32-bit codes
        // both pass. Attempt must be a whole number from 0 to 6, matching the failure cap in
        // BundledHostRecovery. delayMs must be a whole number from 0 to 300000.
        if (at is null || !System.Text.RegularExpressions.Regex.IsMatch(
                at, @"^[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:[0-9]{2}\.[0-9]{3}Z\z") ||
            JsJson.Str(item["event"]) is not { } ev || !Events.Contains(ev) ||
            JsJson.Str(item["reason"]) is not { } reason || !Reasons.Contains(reason) ||
            rawCode is not null && (parsedCode is not { } rawExit || rawExit != Math.Floor(rawExit) ||
                rawExit < int.MinValue || rawExit > uint.MaxValue) ||
            attempt is not { } retryBudget || retryBudget != Math.Floor(retryBudget) ||
            retryBudget < 0 || retryBudget > 6 ||
            delay is not { } retryDelay || retryDelay != Math.Floor(retryDelay) ||
            retryDelay < 0 || retryDelay > 300000)
            return null;
        return new JsonObject {
            ["at"] = at,
            ["event"] = ev,
            ["reason"] = reason,
            ["exitCode"] = parsedCode is null ? null : JsonValue.Create(parsedCode),
            ["attempt"] = attempt,
            ["delayMs"] = delay,
        };
    }

    /// <summary>
    /// Returns the queued append task, or the current tail when the entry is rejected, so awaiting
    /// it waits for all earlier writes.
    /// </summary>
    public Task Record(HostRecoveryEvent recovery)
    {
        var timestamp = Clock().UtcDateTime.ToString(
            "yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
        var entry = Normalized(new JsonObject {
            ["at"] = timestamp,
            ["event"] = recovery.Event,
            ["reason"] = recovery.Reason,
            ["exitCode"] = recovery.ExitCode,
            ["attempt"] = recovery.Attempt,
            ["delayMs"] = recovery.DelayMs,
        });
        lock (gate)
        {
            if (entry is null) return tail;
            // TaskScheduler.Default runs the append on the thread pool whatever the caller's
            // context.
            tail = tail.ContinueWith(_ =>
            {
                try { Append(entry); }
                catch { }
            }, TaskScheduler.Default);
            return tail;
        }
    }

    private void Append(JsonObject entry)
    {
        var root = new DirectoryInfo(userData);
        // Writes only into an existing, non-reparse-point user-data folder; otherwise nothing is
        // written.
        if (!root.Exists || (root.Attributes & FileAttributes.ReparsePoint) != 0) return;
        var directory = Path.Combine(userData, "diagnostics");
        Directory.CreateDirectory(directory);
        var info = new DirectoryInfo(directory);
        if ((info.Attributes & FileAttributes.ReparsePoint) != 0) return;
        var file = Path.Combine(directory, "bundled-host-lifecycle-v1.json");
        var events = new List<JsonObject>();
        var existing = new FileInfo(file);
        if (existing.Exists)
        {
            // An oversized (over 32768 bytes) or reparse-point journal is left untouched and the
            // new entry is lost.
            if ((existing.Attributes & FileAttributes.ReparsePoint) != 0 ||
                existing.Length > 32768) return;
            try
            {
                var previous = JsJson.Parse(File.ReadAllText(file));
                // A parsed file with another schemaVersion or no events array starts a fresh list,
                // and that list overwrites the file.
                if (previous is JsonObject state &&
                    JsJson.Num(state["schemaVersion"]) == 1 &&
                    state["events"] is JsonArray priorEvents)
                    events = priorEvents.OfType<JsonObject>().Select(Normalized).OfType<JsonObject>().ToList();
                // Keeps the newest 63, so 64 remain after the new entry. For example, 70 entries
                // give Slice(7, 63).
                if (events.Count > 63) events = events.Slice(events.Count - 63, events.Count - (events.Count - 63));
            }
            catch
            {
                // Unparseable JSON skips the write, which keeps the damaged file rather than
                // overwriting it.
                return;
            }
        }
        var next = new JsonArray();
        foreach (var item in events) next.Add(item);
        next.Add(entry);
        // The name includes the process id. CreateNew throws if a leftover file has that name, and
        // Record's catch swallows the error.
        var temporary = $"{file}.{Environment.ProcessId}.tmp";
        using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write))
        using (var writer = new StreamWriter(output, new UTF8Encoding(false)))
        {
            writer.Write(JsJson.Stringify(new JsonObject { ["schemaVersion"] = 1, ["events"] = next }));
        }
        // Overwriting Move replaces the journal in one step; finally removes the temporary file if
        // the move failed.
        try { File.Move(temporary, file, true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
