/*
 * Keeps a small JSON file of remote-after-restart attempts, one per scope, where a scope is a
 * SHA-256 hash of validated account, device and optionally delegation identifiers. Read treats a
 * missing file as an empty list and returns null for anything it cannot fully validate. Write and
 * ForgetEnabled both read first and refuse or skip work on a null result, then replace the whole
 * file through WriteAll. WriteAll writes to a fresh temporary file and moves it over the marker,
 * so readers see either the old or the new list.
 */
namespace Prirovia.Desktop.Host.WindowsService;

using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Prirovia.Desktop.Host;
using Prirovia.Desktop.Protocol;

public sealed record RemoteAfterRestartAttempt(string Scope, string AttemptedAt, string Outcome);

public static partial class RemoteAfterRestartMarkers
{
    public const int MaxAttempts = 8;
    static readonly string[] Outcomes = { "attempting", "enabled", "not-enabled" };
    [GeneratedRegex("^[a-f0-9]{64}\\z")] private static partial Regex ScopePattern();
    [GeneratedRegex("^account_[A-Za-z0-9_-]{8,80}\\z")] private static partial Regex AccountPattern();
    [GeneratedRegex("^device_[A-Za-z0-9_-]{8,80}\\z")] private static partial Regex DevicePattern();
    [GeneratedRegex("^hostdelegate_[a-f0-9]{32}\\z")] private static partial Regex DelegationPattern();
    public static string MarkerPath(string userDataPath) => Path.Combine(userDataPath, "prirovia-preferences", "remote-after-restart.json");
    /// <summary>
    /// Lowercase hex of a 32-byte digest is 64 characters, which is exactly what ScopePattern
    /// accepts when the stored records are read back.
    /// </summary>
    static string Hash(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    public static string Scope(string accountId, string hostDeviceId)
    {
        if (!AccountPattern().IsMatch(accountId) || !DevicePattern().IsMatch(hostDeviceId)) throw new InvalidOperationException("remote-after-restart-scope-invalid");
        // The validated identifiers cannot contain a newline, so joining them with newlines cannot
        // make two different pairs produce the same hashed text.
        return Hash($"prirovia-remote-after-restart-v1\n{accountId}\n{hostDeviceId}");
    }
    public static string RenewalScope(string accountId, string hostDeviceId, string delegationId)
    {
        if (!AccountPattern().IsMatch(accountId) || !DevicePattern().IsMatch(hostDeviceId) || !DelegationPattern().IsMatch(delegationId)) throw new InvalidOperationException("remote-after-restart-scope-invalid");
        return Hash($"prirovia-remote-after-restart-renewal-v1\n{accountId}\n{hostDeviceId}\n{delegationId}");
    }
    /// <summary>
    /// Only checks that the text parses; the original string is stored, not a normalised form.
    /// </summary>
    static bool ValidTime(string? text) => text is not null && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out _);
    public static IReadOnlyList<RemoteAfterRestartAttempt>? Read(string userDataPath)
    {
        var path = MarkerPath(userDataPath);
        try
        {
            var info = new FileInfo(path);
            // FileInfo.Exists is false for a directory, so a directory at the marker path is
            // reported as untrusted (null) rather than as an empty list.
            if (!info.Exists) return Directory.Exists(path) ? null : Array.Empty<RemoteAfterRestartAttempt>();
            // Links and oversized files are rejected before anything is read.
            if ((info.Attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0 || info.Length > 4096) return null;
            if (JsJson.Parse(File.ReadAllText(path, Encoding.UTF8)) is not JsonObject root || !JsJson.HasExactKeys(root, "attempts", "schemaVersion") || !HostJs.Is(root["schemaVersion"], 1) || root["attempts"] is not JsonArray attempts || attempts.Count > MaxAttempts) return null;
            var records = new List<RemoteAfterRestartAttempt>();
            foreach (var node in attempts)
            {
                // One malformed record rejects the whole file instead of being skipped, so callers
                // never act on a partly valid list.
                if (node is not JsonObject record || !JsJson.HasExactKeys(record, "attemptedAt", "outcome", "scope") || JsJson.Str(record["scope"]) is not { } scope || !ScopePattern().IsMatch(scope) || JsJson.Str(record["attemptedAt"]) is not { } attemptedAt || !ValidTime(attemptedAt) || JsJson.Str(record["outcome"]) is not { } outcome || Array.IndexOf(Outcomes, outcome) < 0) return null;
                records.Add(new RemoteAfterRestartAttempt(scope, attemptedAt, outcome));
            }
            return records;
        }
        catch (FileNotFoundException) { return Array.Empty<RemoteAfterRestartAttempt>(); }
        catch (DirectoryNotFoundException) { return Array.Empty<RemoteAfterRestartAttempt>(); }
        catch { return null; }
    }
    public static void Write(string userDataPath, RemoteAfterRestartAttempt attempt)
    {
        if (!ScopePattern().IsMatch(attempt.Scope) || Array.IndexOf(Outcomes, attempt.Outcome) < 0 || !ValidTime(attempt.AttemptedAt)) throw new InvalidOperationException("remote-after-restart-attempt-invalid");
        var existing = Read(userDataPath) ?? throw new InvalidOperationException("remote-after-restart-marker-untrusted");
        // Any earlier entry for the same scope is dropped, and the new attempt goes to the end.
        // For example, eight other scopes plus the new one make nine entries, and TakeLast keeps
        // the newest eight, dropping the oldest.
        WriteAll(userDataPath, existing.Where(item => item.Scope != attempt.Scope).Append(attempt).TakeLast(MaxAttempts).ToList());
    }
    public static bool ForgetEnabled(string userDataPath, string scope)
    {
        if (!ScopePattern().IsMatch(scope)) throw new InvalidOperationException("remote-after-restart-attempt-invalid");
        // An untrusted marker is left untouched and reported as nothing forgotten.
        var existing = Read(userDataPath);
        if (existing is null) return false;
        var filtered = existing.Where(attempt => attempt.Scope != scope || attempt.Outcome != "enabled").ToList();
        // Returns false without rewriting when no enabled entry for this scope existed.
        if (filtered.Count == existing.Count) return false;
        WriteAll(userDataPath, filtered);
        return true;
    }
    static void WriteAll(string userDataPath, IReadOnlyList<RemoteAfterRestartAttempt> attempts)
    {
        var path = MarkerPath(userDataPath);
        var parent = Path.GetDirectoryName(path)!;
        Directory.CreateDirectory(parent);
        // Refuses to write when the preferences directory is itself a reparse point.
        if ((File.GetAttributes(parent) & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("remote-after-restart-marker-untrusted");
        var document = new JsonObject { ["schemaVersion"] = 1, ["attempts"] = new JsonArray(attempts.Select(a => (JsonNode)new JsonObject { ["scope"] = a.Scope, ["attemptedAt"] = a.AttemptedAt, ["outcome"] = a.Outcome }).ToArray()) };
        var temp = $"{path}.tmp-{Guid.NewGuid():D}";
        // CreateNew fails instead of reusing an existing temporary file, and Flush(true) pushes
        // the bytes to disk before the move replaces the marker. After a successful move the
        // finally block finds nothing to delete; after a failure it removes the leftover temporary
        // file.
        try { using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(Encoding.UTF8.GetBytes(document.ToJsonString() + "\n")); stream.Flush(true); } File.Move(temp, path, true); }
        finally { try { File.Delete(temp); } catch { } }
    }
}
