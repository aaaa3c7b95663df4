/*
 * Keeps a small on-disk history of session-kernel lifecycle stages and codes, capped at 64 events
 * and 32 KiB. Record checks an event, queues it under the gate and arms a 250 ms timer. Flush
 * hands the whole queue to a background Persist, which merges it with the events already on disk
 * and replaces the file through a temporary copy. A persistence failure disables the journal for
 * good and discards the queued events.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Prirovia.Desktop.Host.Kernel;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host;

/// <summary>
/// Durable bounded stage-only retaining journal. No request payloads, local paths, raw output,
/// runtime handles, tokens, or message ids are accepted.
/// </summary>
public sealed class SessionKernelLifecycleJournal {
  public const int MaxEntries = 64;
  public const int MaxBytes = 32 * 1024;
  private static readonly HashSet<string> StageSet = new(SessionKernelDiagnostics.Stages, StringComparer.Ordinal);
  private static readonly HashSet<string> CodeSet = new(SessionKernelDiagnostics.Codes, StringComparer.Ordinal);
  private string userData;
  private readonly Func<DateTimeOffset> clock;
  private readonly object gate = new();
  private List<JsonObject> pending = new();
  /// <summary>
  /// Events last read from or written to disk; null until the first Persist, which loads them from
  /// the file once.
  /// </summary>
  private List<JsonObject>? previous;
  private bool timer;
  private bool disabled;
  private Task? writing;
  public SessionKernelLifecycleJournal(string userDataDirectory, Func<DateTimeOffset>? now = null) {
    userData = userDataDirectory;
    clock = now ?? (() => DateTimeOffset.UtcNow);
  }
  public static string PathFor(string userDataDirectory) => Path.Combine(userDataDirectory, "diagnostics", "session-kernel-lifecycle-v1.json");
  /// <summary>
  /// Returns a normalized event, or null if it is invalid. All three keys must be present, although
  /// code may be JSON null. at must be a UTC timestamp with exactly three fractional digits and a
  /// trailing Z. A code must be a known code or one NativeExitDiagnostics accepts for the stage.
  /// Both new events and events read back from disk go through this check.
  /// </summary>
  private static JsonObject? Entry(JsonNode? value) {
    if (value is not JsonObject o || !o.ContainsKey("at") || !o.ContainsKey("stage") || !o.ContainsKey("code")) return null;
    var at = JsJson.Str(o["at"]);
    var stage = JsJson.Str(o["stage"]);
    var codeNode = o["code"];
    if (at is null || !Regex.IsMatch(at, @"^[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:[0-9]{2}[.][0-9]{3}Z\z")
        || !DateTimeOffset.TryParse(at, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out _)
        || stage is null || !StageSet.Contains(stage)) return null;
    var code = codeNode is null ? null : JsJson.Str(codeNode);
    return codeNode is null || code is not null && (CodeSet.Contains(code) || NativeExitDiagnostics.Valid(stage, code))
        ? new JsonObject { ["at"] = at, ["stage"] = stage, ["code"] = code } : null;
  }
  public void Record(string stage, string? code = null) {
    lock (gate) {
      if (disabled || !StageSet.Contains(stage) || (code is not null && !CodeSet.Contains(code) && !NativeExitDiagnostics.Valid(stage, code))) return;
      try {
        var at = clock().UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
        if (Entry(new JsonObject { ["at"] = at, ["stage"] = stage, ["code"] = code }) is not { } entry) return;
        pending.Add(entry);
        // Only the newest 64 queued events are kept, so the 65th Record before a flush drops the
        // oldest.
        if (pending.Count > MaxEntries) pending.RemoveAt(0);
        Schedule();
      } catch {
        // Diagnostics are best-effort and cannot affect lifecycle authority.
      }
    }
  }
  /// <summary>
  /// Callers hold gate. No timer is armed during a write, because that write's finally block
  /// reschedules any events left over.
  /// </summary>
  private void Schedule() {
    if (timer || writing is not null || disabled) return;
    timer = true;
    _ = Task.Delay(250).ContinueWith(_ => { lock (gate) timer = false; _ = Flush(); }, TaskScheduler.Default);
  }
  public async Task Flush() {
    List<JsonObject> batch;
    Task? write;
    lock (gate) write = writing;
    // An in-flight write is awaited first, then Flush runs again to pick up the events queued in
    // the meantime.
    if (write is not null) { await write; await Flush(); return; }
    lock (gate) {
      if (disabled || pending.Count == 0) return;
      // Swapping in a fresh list lets Record keep queuing while the batch is persisted outside the
      // lock.
      batch = pending; pending = new(); writing = write = Task.Run(() => {
          try {
            Persist(batch);
          } catch { lock (gate) { disabled = true; pending = new(); } } finally { lock (gate) { writing = null; if (pending.Count > 0) Schedule(); } }
        });
    }

    await write;
  }
  private void Persist(List<JsonObject> batch) {
    var root = new DirectoryInfo(userData);
    if (!root.Exists || (root.Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("diagnostic-path-rejected");
    var path = PathFor(userData);
    var directory = Path.GetDirectoryName(path)!;
    if (File.Exists(directory)) throw new InvalidOperationException("diagnostic-path-rejected");
    Directory.CreateDirectory(directory);
    if ((new DirectoryInfo(directory).Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("diagnostic-path-rejected");
    var file = new FileInfo(path);
    if (file.Exists) {
      if ((file.Attributes & (FileAttributes.ReparsePoint | FileAttributes.Directory)) != 0 || file.Length > MaxBytes) throw new InvalidOperationException("diagnostic-file-rejected");
      if (previous is null) {
        if (JsJson.Parse(File.ReadAllText(path)) is not JsonObject old
          || JsJson.Num(old["schemaVersion"]) is not 1
          || old["events"] is not JsonArray existing) throw new InvalidOperationException("diagnostic-file-rejected");
        // Malformed stored events are skipped rather than failing the load.
        previous = existing.Select(Entry).OfType<JsonObject>().TakeLast(MaxEntries).ToList();
      }
    } else if (Directory.Exists(path)) throw new InvalidOperationException("diagnostic-file-rejected");
    else previous = new();
    // For example, 50 stored events plus a batch of 20 keep the newest 64, dropping the 6 oldest
    // stored ones.
    var merged = (previous ?? new()).Concat(batch).TakeLast(MaxEntries).ToList();
    var array = new JsonArray();
    foreach (var item in merged) array.Add(item.DeepClone());
    var json = JsJson.Stringify(new JsonObject { ["schemaVersion"] = 1, ["events"] = array });
    if (Encoding.UTF8.GetByteCount(json) > MaxBytes) throw new InvalidOperationException("diagnostic-file-rejected");
    // Writing to a uniquely named temp file and then moving it over the target leaves the existing
    // file untouched if the write fails. The finally delete cleans up a temp file left behind.
    var temp = $"{path}.{Guid.NewGuid():D}.tmp";
    try {
      using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write)) using (var writer = new StreamWriter(stream, new UTF8Encoding(false))) writer.Write(json);
      File.Move(temp, path, true);
      // The cache advances only after the move succeeds.
      previous = merged;
    } finally { try { File.Delete(temp); } catch { } }
  }
}
