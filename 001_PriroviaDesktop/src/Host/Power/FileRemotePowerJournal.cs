/*
 * Keeps remote power operation records as one JSON document in a root directory, and callers
 * change it only through Transaction. A transaction takes writer.lock and loads journal.json, or
 * starts from an empty version-1 document. It validates the document, passes it to the caller's
 * update delegate and validates the result again. It then writes the result to a temporary file,
 * which replaces the journal. ValidDocument defines the schema: exact key sets, unique operation
 * ids, allowed actions, states and reasons, id and hash formats, and integer timestamps.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.Power;

/// <summary>
/// A journal of remote power actions kept as one JSON file: write to a temporary
/// file, flush, replace, flush again, all under an exclusive lock file. Reparse
/// points, oversize and malformed files are rejected. Sleep keeps its own journal
/// with its own list of actions.
/// </summary>
public sealed partial class FileRemotePowerJournal : IRemotePowerJournal
{
    public const string DirectoryName = "remote-power";
    public const string SleepDirectoryName = "remote-power-sleep";
    private static readonly string[] RestartShutdown = ["restart", "shutdown"];
    private static readonly string[] SleepOnly = ["sleep"];
    /// <summary>
    /// Largest journal accepted: 1 &lt;&lt; 18 = 262,144 bytes. A larger file fails the transaction
    /// before it is opened.
    /// </summary>
    private const long MaxFileBytes = 1L << 18;
    private readonly string root;
    private readonly string[] actions;

    /// <summary>
    /// With sleep set, only "sleep" records validate; otherwise only "restart" and "shutdown" do.
    /// Neither journal can therefore hold the other's records.
    /// </summary>
    public FileRemotePowerJournal(string root, bool sleep = false)
    {
        if (!IsAbsoluteWin32(root)) throw new InvalidOperationException("power-journal-root-invalid");
        this.root = root;
        this.actions = sleep ? SleepOnly : RestartShutdown;
    }

    // A drive path (`C:\`) or a rooted path (`\`, `/`). A drive-relative
    // `C:foo` is rejected: the host never resolves a path that depends on
    // the process working directory.
    internal static bool IsAbsoluteWin32(string path)
    {
        // A path starting with a slash or backslash passes, as does "C:\data". "C:data", "C:" and
        // "" fail, because the drive form needs a separator as its third character.
        return path.Length > 0 && (path[0] is '/' or '\\'
            || (path.Length > 2 && char.IsAsciiLetter(path[0]) && path[1] == ':' && path[2] is '/' or '\\'));
    }

    /// <summary>
    /// Returns the delegate's value only after the new file has replaced journal.json. A failure
    /// before the move, including an invalid document before or after update, throws and leaves
    /// journal.json as it was.
    /// </summary>
    public async Task<T> Transaction<T>(Func<JsonObject, T> update)
    {
        // The root is created if missing and then rejected if it is a reparse point, so the root
        // itself cannot be a junction or symbolic link.
        Directory.CreateDirectory(root);
        var directory = new DirectoryInfo(root);
        if (!directory.Exists || (directory.Attributes & FileAttributes.ReparsePoint) != FileAttributes.None)
            throw new InvalidOperationException("power-journal-root-invalid");
        var lockPath = Path.Combine(root, "writer.lock");
        // CreateNew makes the lock exclusive across processes. While writer.lock exists, a second
        // transaction's open throws an IOException instead of waiting.
        using var lockHandle = new FileStream(lockPath, FileMode.CreateNew, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete);
        var filePath = Path.Combine(root, "journal.json");
        var temporary = Path.Combine(root, $"journal-{Guid.NewGuid():D}.tmp");
        try
        {
            // A missing journal starts as this empty document, which passes validation.
            JsonNode? loaded = new JsonObject { ["version"] = 1, ["records"] = new JsonArray() };
            if (Directory.Exists(filePath)) throw new InvalidOperationException("power-journal-invalid");
            var file = new FileInfo(filePath);
            if (file.Exists)
            {
                if ((file.Attributes & FileAttributes.ReparsePoint) != FileAttributes.None || file.Length > MaxFileBytes)
                    throw new InvalidOperationException("power-journal-invalid");
                using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
                byte[] bytes;
                using (var memory = new MemoryStream())
                {
                    await stream.CopyToAsync(memory);
                    bytes = memory.ToArray();
                }
                loaded = JsJson.Parse(Utf8.Lenient.GetString(bytes));
            }
            // Validation runs both before and after update. A corrupt file never reaches the
            // delegate, and a delegate that breaks the schema throws before anything is written.
            if (!ValidDocument(loaded, actions)) throw new InvalidOperationException("power-journal-invalid");
            var document = (JsonObject)loaded!;
            var result = update(document);
            if (!ValidDocument(document, actions)) throw new InvalidOperationException("power-journal-invalid");
            var updatedBytes = JsJson.StringifyUtf8(document);
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                await stream.WriteAsync(updatedBytes);
                // Flush(true) puts the new bytes on disk before the file takes journal.json's
                // place.
                stream.Flush(true);
            }
            File.Move(temporary, filePath, true);
            using var verify = new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read | FileShare.Write | FileShare.Delete);
            verify.Flush(true);
            return result;
        }
        finally
        {
            // After a successful move the temporary path no longer exists, so this delete matters
            // only when an earlier step failed. The lock is closed before its file is deleted,
            // which frees writer.lock for the next transaction.
            try { File.Delete(temporary); } catch { }
            lockHandle.Dispose();
            File.Delete(lockPath);
        }
    }

    private static readonly string[] States = ["prepared", "cancelled", "rejected", "dispatching", "accepted", "outcome-unknown"];
    private static readonly string[] Reasons = ["none", "unsupported", "capability-required", "scope-retired",
        "operation-conflict", "operation-not-found", "prepare-expired", "prepare-mismatch", "journal-unavailable",
        "provider-rejected", "permission-denied", "shutdown-in-progress", "system-not-ready", "dispatch-unknown"];
    /// <summary>
    /// The ten record keys in ordinal order. Each record's SortedKeys must equal this string, so a
    /// record needs exactly these keys, no more and no fewer.
    /// </summary>
    private static readonly string RecordKeys = string.Join(",", new[]
    {
        "operationId", "action", "scopeHash", "ownerHash", "bootId", "state", "reason", "tokenHash", "expiresAtMs", "updatedAtMs",
    }.OrderBy(key => key, StringComparer.Ordinal));

    /// <summary>
    /// 36 hex digits or hyphens in either case; where the hyphens fall is not checked.
    /// </summary>
    [GeneratedRegex("^[0-9a-f-]{36}\\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex OperationId();

    /// <summary>
    /// Exactly 64 lowercase hex characters. \z stops a trailing newline from matching.
    /// </summary>
    [GeneratedRegex("^[a-f0-9]{64}\\z", RegexOptions.CultureInvariant)]
    private static partial Regex Hash();

    private static string SortedKeys(JsonObject value) =>
        string.Join(",", value.Select(pair => pair.Key).OrderBy(key => key, StringComparer.Ordinal));

    internal static bool ValidDocument(JsonNode? raw)
    {
        return ValidDocument(raw, RestartShutdown);
    }

    internal static bool ValidDocument(JsonNode? raw, string[] actions)
    {
        // The top level must be an object with exactly version and records, version equal to 1,
        // and at most 256 records.
        if (raw is not JsonObject value || JsJson.Num(value["version"]) is not 1 || SortedKeys(value) != "records,version"
            || value["records"] is not JsonArray records || records.Count > 256) return false;
        var identities = new HashSet<string>(StringComparer.Ordinal);
        var accepted = 0;
        // Each operationId becomes a key and is counted only when the key is new, so any duplicate
        // leaves accepted below records.Count. The prefixes keep kinds apart: the string "1" and
        // the number 1 give different keys. Records without an id share the "\0null" key, so at
        // most one of them passes this step.
        foreach (var child in records)
        {
            var raw_id = child is JsonObject item ? item["operationId"] : null;
            if (raw_id is JsonValue identity && JsJson.Str(identity) is string id)
            {
                if (!identities.Add(id)) continue;
                accepted++;
            }
            else if (raw_id is JsonValue number && JsJson.Num(number) is double numeric)
            {
                if (!identities.Add("\0n:" + JsJson.NumberToString(numeric))) continue;
                accepted++;
            }
            else if (raw_id is JsonValue fallback)
            {
                if (identities.Add("\0v:" + JsJson.Stringify(fallback))) accepted++;
            }
            else if (raw_id is null)
            {
                if (identities.Add("\0null")) accepted++;
            }
            else accepted++;
        }
        if (accepted != records.Count) return false;
        // This check is reached only after the uniqueness pass. For example, expiresAtMs 0,
        // updatedAtMs -1, or an empty or 129-character bootId each fails the document.
        return records.All(node => node is JsonObject item
            && SortedKeys(item) == RecordKeys
            && OperationId().IsMatch(JsJson.JsString(item["operationId"])) && In(item["action"], actions)
            && Hash().IsMatch(JsJson.JsString(item["scopeHash"])) && Hash().IsMatch(JsJson.JsString(item["ownerHash"]))
            && JsJson.Str(item["bootId"]) is { Length: > 0 and <= 128 } && In(item["state"], States)
            && In(item["reason"], Reasons) && Hash().IsMatch(JsJson.JsString(item["tokenHash"]))
            && JsJson.IsSafeInteger(JsJson.Num(item["expiresAtMs"])) && JsJson.Num(item["expiresAtMs"]) is > 0
            && JsJson.IsSafeInteger(JsJson.Num(item["updatedAtMs"])) && JsJson.Num(item["updatedAtMs"]) is >= 0);
    }

    /// <summary>
    /// Ordinal, case-sensitive match of a string value against list.
    /// </summary>
    private static bool In(JsonNode? value, string[] list) => JsJson.Str(value) is { } text && list.Contains(text);
}
