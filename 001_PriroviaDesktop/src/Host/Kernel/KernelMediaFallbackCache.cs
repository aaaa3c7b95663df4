/*
 * Keeps a small JSON record, under the user data folder's diagnostics directory, of which media
 * fallback kinds were recently needed and why. Record reads the whole file, adds or removes one
 * kind, and rewrites it, while Load and Reason read it back and Argument turns chosen kinds into a
 * command-line flag. Every file access runs under one shared lock, so read-modify-write cycles
 * inside this process do not interleave.
 */
using System.Text;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.Kernel;

public static class KernelMediaFallbackCache
{
    public const string FileName = "native-media-fallback-v1.json";
    public const int SchemaVersion = 1;
    public const int MaxFileBytes = 4096;
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(7);
    public static readonly IReadOnlyList<string> Kinds = ["software-h264", "duplication"];
    private static readonly object Gate = new();

    /// Expired entries are ignored.
    public static IReadOnlyList<string> Load(string userData, DateTimeOffset now)
    {
        lock (Gate)
        {
            var entries = Read(userData);
            // Results follow the order of Kinds, not the file's order, and a recorded time later
            // than now counts as stale.
            return Kinds.Where(kind => entries.TryGetValue(kind, out var entry) && Fresh(entry.AtUnixMs, now)).ToArray();
        }
    }

    public static string? Reason(string userData, string kind)
    {
        // Unlike Load, this ignores expiry, so a reason can still be returned for an expired
        // entry.
        lock (Gate) return Read(userData).TryGetValue(kind, out var entry) ? entry.Reason : null;
    }

    public static string? Argument(IReadOnlyList<string> kinds)
    {
        // Filtering through Kinds drops unknown names and duplicates and fixes the order:
        // ["duplication","duplication","x"] gives "--media-fallback=duplication".
        var accepted = Kinds.Where(kinds.Contains).ToArray();
        return accepted.Length == 0 ? null : "--media-fallback=" + string.Join(',', accepted);
    }

    public static void Record(string userData, string kind, bool remembered, string? reason, DateTimeOffset now)
    {
        if (!Kinds.Contains(kind)) return;
        lock (Gate)
        {
            try
            {
                var entries = Read(userData);
                if (remembered)
                {
                    entries[kind] = (SessionKernelDiagnostics.NativeOrNull(reason ?? ""), now.ToUnixTimeMilliseconds());
                }
                else if (!entries.Remove(kind)) return;
                Write(userData, entries);
            }
            catch { /* a cache failure must not interrupt startup */ }
        }
    }

    private static bool Fresh(long atUnixMs, DateTimeOffset now)
    {
        long age = now.ToUnixTimeMilliseconds() - atUnixMs;
        // MaxAge is 604,800,000 ms, so an entry written 7 days and 1 ms ago is stale.
        return age >= 0 && age <= (long)MaxAge.TotalMilliseconds;
    }

    private static string? SafeFile(string userData, bool create)
    {
        var root = new DirectoryInfo(userData);
        // A missing or linked user data folder means no usable path, which Read treats as an empty
        // cache and Write skips.
        if (!root.Exists || root.LinkTarget is not null) return null;
        var dir = Path.Combine(userData, "diagnostics");
        if (create) Directory.CreateDirectory(dir);
        var directory = new DirectoryInfo(dir);
        if (!directory.Exists || directory.LinkTarget is not null) return null;
        var path = Path.Combine(dir, FileName);
        if (Directory.Exists(path)) return null;
        var file = new FileInfo(path);
        return !file.Exists || file.LinkTarget is null ? path : null;
    }

    private static Dictionary<string, (string Reason, long AtUnixMs)> Read(string userData)
    {
        var entries = new Dictionary<string, (string, long)>(StringComparer.Ordinal);
        try
        {
            var path = SafeFile(userData, false);
            // An oversized file is treated exactly like a missing one.
            if (path is null || !File.Exists(path) || new FileInfo(path).Length > MaxFileBytes) return entries;
            if (!JsJson.TryParse(File.ReadAllBytes(path), out var root) || root is not JsonObject obj ||
                JsJson.Num(obj["schemaVersion"]) != SchemaVersion || obj["entries"] is not JsonObject values) return entries;
            foreach (var kind in Kinds)
            {
                if (values[kind] is not JsonObject entry) continue;
                // A timestamp that is not a non-negative safe integer skips only that entry; the
                // other kinds are still read.
                if (JsJson.Num(entry["atUnixMs"]) is not { } at || double.IsNaN(at) || double.IsInfinity(at) ||
                    !JsJson.IsSafeInteger(at) || at < 0) continue;
                var reason = JsJson.Str(entry["reason"]);
                entries[kind] = (reason is null ? null! : SessionKernelDiagnostics.NativeOrNull(reason), (long)at);
            }
        }
        catch { entries.Clear(); }
        return entries;
    }

    private static void Write(string userData, Dictionary<string, (string Reason, long AtUnixMs)> entries)
    {
        var path = SafeFile(userData, true);
        if (path is null) return;
        // With nothing left to remember the file is deleted instead of written empty.
        if (entries.Count == 0) { if (File.Exists(path)) File.Delete(path); return; }
        var values = new JsonObject();
        foreach (var kind in Kinds)
            if (entries.TryGetValue(kind, out var entry))
                values[kind] = new JsonObject { ["reason"] = entry.Reason, ["atUnixMs"] = (double)entry.AtUnixMs };
        var text = JsJson.Stringify(new JsonObject { ["schemaVersion"] = SchemaVersion, ["entries"] = values });
        var temp = path + ".tmp";
        var tempFile = new FileInfo(temp);
        // Writing to a temporary file and moving it over the target keeps a half-written file from
        // replacing a good one.
        if (Directory.Exists(temp) || tempFile.Exists && tempFile.LinkTarget is not null) return;
        File.WriteAllText(temp, text, new UTF8Encoding(false));
        File.Move(temp, path, true);
    }
}
