/*
 * Keeps the enrollment recovery record in one JSON file inside a given directory, bound to an
 * account, device and root fingerprint. Open checks the directory and file and loads any stored
 * record into memory. Persist and ResetAfterRetirement then update both the memory copy and the
 * file through one write path that replaces the file from a flushed temporary copy.
 * PeekCertificate reads the same file independently and yields the certificate's delegation id and
 * expiry, or null on any problem.
 */
using Prirovia.Desktop.Protocol;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Microsoft.Win32.SafeHandles;

namespace Prirovia.Desktop.Host.WindowsService;

public sealed class HostServiceEnrollmentJournal
{
    public const string FileName = "host-service-owner-enrollment-v1.json";
    /// <summary>
    /// current mirrors the recovery last read from or written to disk; writing refuses overlapping
    /// writes.
    /// </summary>
    private readonly string root; private readonly JsonObject scope; private readonly string file; private JsonObject? current; private bool writing;
    private HostServiceEnrollmentJournal(string root, JsonObject scope) { this.root = root; this.scope = scope; file = Path.Combine(root, FileName); }
    private static InvalidOperationException Unavailable() => new("host-service-enrollment-journal-unavailable");
    private static bool Only(JsonNode? node, params string[] keys) => node is JsonObject o && JsJson.HasExactKeys(o, keys);
    /// <summary>
    /// Accepts only a record whose intent and optional certificate have exactly the listed keys;
    /// values are not checked here.
    /// </summary>
    private static void PublicRecovery(JsonNode? node)
    { if (!Only(node, "intent", "certificate") || !Only(node?["intent"], "schemaVersion", "delegationId", "hostDeviceId", "rootFingerprint", "nonce", "issuedAtMs", "expiresAtMs")) throw Unavailable(); var cert = node?["certificate"]; if (cert is not null && (!Only(cert, "payload", "signatureAlgorithm", "signatureBase64") || !Only(cert["payload"], "schemaVersion", "purpose", "delegationId", "accountId", "hostDeviceId", "servicePublicKeySpkiBase64", "serviceKeyAlgorithm", "scope", "issuedAt", "expiresAt"))) throw Unavailable(); }
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetFileInformationByHandle(SafeFileHandle handle, out ByHandleFileInformation information);
    /// <summary>
    /// Layout of the Win32 file information record; the timestamps are 64-bit fields packed on 4
    /// bytes, and only NumberOfLinks is read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)] private struct ByHandleFileInformation { public uint FileAttributes; public long CreationTime, LastAccessTime, LastWriteTime; public uint VolumeSerialNumber, FileSizeHigh, FileSizeLow, NumberOfLinks, FileIndexHigh, FileIndexLow; }
    public static async Task<HostServiceEnrollmentJournal> Open(string root, string accountId, string deviceId, string rootFingerprint)
    {
        if (!Path.IsPathFullyQualified(root)) throw Unavailable();
        var journal = new HostServiceEnrollmentJournal(Path.GetFullPath(root), new JsonObject { ["accountId"] = accountId, ["deviceId"] = deviceId, ["rootFingerprint"] = rootFingerprint });
        await Task.Yield();
        // The root must already exist as a real directory; a reparse point such as a junction is
        // refused.
        FileAttributes attributes; try { attributes = File.GetAttributes(journal.root); } catch { throw Unavailable(); }
        if ((attributes & FileAttributes.Directory) == 0 || (attributes & FileAttributes.ReparsePoint) != 0) throw Unavailable();
        try
        {
            // No file yet means an empty journal whose Recovery returns null.
            if (!Path.Exists(journal.file)) return journal; var file = new FileInfo(journal.file);
            // A file with more than one hard link, or larger than the 16 KiB write limit, is
            // refused.
            if (!file.Exists || (file.Attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0 || LinkCount(journal.file) != 1 || file.Length > 16 * 1024) throw Unavailable();
            // All three scope values must match the caller exactly; the recovery field may be null
            // after a reset.
            var parsed = JsJson.Parse(await File.ReadAllBytesAsync(journal.file)) as JsonObject; if (parsed is null || !Only(parsed, "recovery", "schemaVersion", "scope") || !HostJs.Is(parsed["schemaVersion"], 1d) || !Only(parsed["scope"], "accountId", "deviceId", "rootFingerprint") || JsJson.Str(parsed["scope"]!["accountId"]) != accountId || JsJson.Str(parsed["scope"]!["deviceId"]) != deviceId || JsJson.Str(parsed["scope"]!["rootFingerprint"]) != rootFingerprint || parsed["recovery"] is not null && !Only(parsed["recovery"], "certificate", "intent")) throw Unavailable();
            journal.current = (JsonObject?)parsed["recovery"]?.DeepClone(); if (journal.current is not null) PublicRecovery(journal.current);
        }
        catch { throw Unavailable(); }
        return journal;
    }
    public JsonObject? Recovery() => (JsonObject?)current?.DeepClone();
    /// <summary>
    /// Never throws; any unreadable, oversized, mis-shaped or mismatched file yields null. Scope is
    /// matched on account and device only.
    /// </summary>
    public static RemoteAfterRestartCertificate? PeekCertificate(string root, string accountId, string deviceId)
    {
        try
        {
            if (!Path.IsPathFullyQualified(root)) return null; string file = Path.Combine(Path.GetFullPath(root), FileName); var info = new FileInfo(file);
            if (!info.Exists || (info.Attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0 || info.Length > 16 * 1024) return null;
            var parsed = JsJson.Parse(File.ReadAllBytes(file)) as JsonObject; if (parsed is null || !Only(parsed, "recovery", "schemaVersion", "scope") || !HostJs.Is(parsed["schemaVersion"], 1d) || !Only(parsed["scope"], "accountId", "deviceId", "rootFingerprint") || JsJson.Str(parsed["scope"]!["accountId"]) != accountId || JsJson.Str(parsed["scope"]!["deviceId"]) != deviceId || parsed["recovery"] is not JsonObject recovery) return null;
            // Needs a certificate for this account and device whose delegation id equals the
            // intent's.
            PublicRecovery(recovery); if (recovery["certificate"]?["payload"] is not JsonObject payload || JsJson.Str(payload["accountId"]) != accountId || JsJson.Str(payload["hostDeviceId"]) != deviceId || JsJson.Str(payload["delegationId"]) is not { } delegation || delegation != JsJson.Str(recovery["intent"]?["delegationId"])) return null;
            // An expiry that does not parse as a date gives a non-finite value and therefore null.
            double expires = JsDate.Parse(JsJson.Str(payload["expiresAt"]));
            return double.IsFinite(expires) ? new RemoteAfterRestartCertificate(delegation, expires) : null;
        }
        catch { return null; }
    }
    /// <summary>
    /// Once an intent is stored only that same intent may be written; a certificate may be added
    /// while none is stored, but a stored one can be neither replaced nor dropped.
    /// </summary>
    public async Task Persist(JsonObject recovery)
    {
        PublicRecovery(recovery);
        if (current is not null && (JsJson.Stringify(current["intent"]) != JsJson.Stringify(recovery["intent"]) || current["certificate"] is not null && JsJson.Stringify(current["certificate"]) != JsJson.Stringify(recovery["certificate"]))) throw Unavailable();
        await Write(recovery);
    }

    /// <summary>
    /// Clears the record only for the intent whose digest the caller names; the file stays, with
    /// recovery set to null.
    /// </summary>
    public async Task ResetAfterRetirement(string expectedIntentDigest)
    {
        if (current is null || HostServiceEnrollment.IntentDigest(current["intent"]!) != expectedIntentDigest) throw Unavailable();
        await Write(null);
    }
    private async Task Write(JsonObject? recovery)
    {
        if (writing) throw Unavailable(); writing = true;
        try
        {
            byte[] data = JsJson.StringifyUtf8(new JsonObject { ["schemaVersion"] = 1, ["scope"] = scope.DeepClone(), ["recovery"] = recovery?.DeepClone() });
            // The limit of 16 KiB matches what Open and PeekCertificate accept back.
            if (data.Length > 16 * 1024) throw Unavailable(); string temporary = $"{file}.{Guid.NewGuid():D}.tmp";
            // CreateNew refuses an existing path, and Flush(true) pushes the data to disk before
            // the rename.
            await using (var handle = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { await handle.WriteAsync(data); handle.Flush(true); }
            // The memory copy changes only after the replacement succeeded, so it stays equal to
            // the file on failure.
            File.Move(temporary, file, true); current = (JsonObject?)recovery?.DeepClone();
        }
        catch { throw Unavailable(); }
        finally { writing = false; }
    }
    /// <summary>
    /// Returns 0 when the Win32 call fails, which Open treats as a rejected file.
    /// </summary>
    private static uint LinkCount(string path) { using var handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete); return GetFileInformationByHandle(handle, out var info) ? info.NumberOfLinks : 0; }
}
