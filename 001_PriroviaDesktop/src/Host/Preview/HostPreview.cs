using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Kernel;
using Prirovia.Desktop.Protocol;
using System.Text.Json;

namespace Prirovia.Desktop.Host.Preview;

/// <summary>Kernel-owned policy visible to every renderer host. </summary>
public sealed record KernelPreviewPolicy(
    bool Enabled, long RelayBudgetBytes, long RelayBytesPerSecond, IReadOnlyList<int> ExcludedPorts)
{
    /// <summary>Identify an unchanged policy before rewriting the kernel socket. </summary>
    public bool SameAs(KernelPreviewPolicy other) =>
        Enabled == other.Enabled && RelayBudgetBytes == other.RelayBudgetBytes &&
        RelayBytesPerSecond == other.RelayBytesPerSecond && ExcludedPorts.SequenceEqual(other.ExcludedPorts);
}
/// <summary>Authoritative host-side view of this restart's preview route. </summary>
public sealed record KernelPreviewStatus(string Route, long RelayUsedBytes, int Streams)
{
    /// <summary>Unknown status used before kernel data arrives. </summary>
    public static readonly KernelPreviewStatus Initial = new("unknown", 0, 0);
}
/// <summary>Host reads; stable Host Entry owns the settings writer. </summary>
public sealed class HostPreviewOptions
{
    /// <summary>Reading the persisted body setting. </summary>
    public required Func<bool> Enabled { get; init; }
    /// <summary>Compatible enumeration into cancellable copies. </summary>
    public required Func<Func<bool>, Task<IReadOnlyList<PreviewPort>>> List { get; init; }
    /// <summary>Network-owning parent process tree for relay self-exclusion. </summary>
    public required Func<IReadOnlyList<int>> OwnPorts { get; init; }
    /// <summary>Renderer setting observation period. </summary>
    public double SettingPollMs { get; init; } = 1000;
}
/// <summary>Transport report cadence with one in-flight idempotent report. </summary>
public sealed class PreviewUsageReporter(double startedMs)
{
    private long reported;
    private double lastMs = startedMs;

    /// <summary>Last confirmed cumulative relay usage. </summary>
    public long Reported => reported;

    /// <summary>The current usage value if coalescing or staleness requires a send. </summary>
    public long? Due(long relayUsed, double nowMs)
    {
        // A total at or below the last confirmed value never triggers a send, so a lower reading
        // cannot move the report backwards.
        if (relayUsed <= reported) return null;
        var age = nowMs - lastMs;
        // Sends once at least 256 KiB (262,144 bytes) is unreported and a second has passed, or
        // after ten seconds with any growth; e.g. 100 KB pending at 9 s waits, at 10 s it goes.
        return relayUsed - reported >= 256L * 1024 && age >= 1000 ||
               age >= 10_000 ? relayUsed : null;
    }
    /// <summary>Always send an unreported final total. </summary>
    public long? Final(long relayUsed) => relayUsed > reported ? relayUsed : null;
    /// <summary>Record a confirmed cumulative value. </summary>
    public void Sent(long relayUsed, double nowMs)
    {
        // Only raises the confirmed total, so a late confirmation of an older value cannot lower
        // it, yet the clock still restarts.
        if (relayUsed > reported) reported = relayUsed;
        lastMs = nowMs;
    }
}
/// <summary>One restart session's attach-time authority and kernel route apply. </summary>
public sealed class HostPreviewSession(
    HostPreviewOptions options, PreviewAllowance? allowance, Func<KernelPreviewPolicy, Task> apply)
{
    private KernelPreviewPolicy? applied;
    private IReadOnlyList<int> ownPorts = [];

    /// <summary>The immutable kernel grant that gates every preview operation. </summary>
    public PreviewAllowance? Allowance { get; } = allowance;
    /// <summary>Last status seen from this kernel's restart. </summary>
    public KernelPreviewStatus Status { get; private set; } = KernelPreviewStatus.Initial;
    /// <summary>Whether the renderer can currently use the preview surface. </summary>
    public bool Enabled => applied?.Enabled ?? SafeEnabled();
    /// <summary>Record the latest kernel-reported status; it never affects preview policy. </summary>
    public void Observe(KernelPreviewStatus status) => Status = status;
    /// <summary>
    /// A failing setting reader counts as disabled rather than surfacing an exception.
    /// </summary>
    private bool SafeEnabled() { try { return options.Enabled(); } catch { return false; } }
    private KernelPreviewPolicy Policy(bool enabled) => new(
        enabled, Allowance?.RelayBudgetBytes ?? 0, Allowance?.RelayBytesPerSecond ?? 1024L * 1024,
        ownPorts);
    /// <summary>Read process topology and install the initial kernel policy. </summary>
    public Task Start()
    {
        // If the own-port lookup fails, no ports are excluded instead of aborting start.
        try { ownPorts = options.OwnPorts(); } catch { ownPorts = []; }
        return Push(Policy(SafeEnabled()));
    }
    /// <summary>Reapply only captured setting and stable own-port observations. </summary>
    public Task Refresh() => Push(Policy(SafeEnabled()));
    private async Task Push(KernelPreviewPolicy next)
    {
        // An identical policy is not pushed again, so repeated refreshes cost nothing on the
        // kernel socket.
        if (applied is { } current && current.SameAs(next)) return;
        await apply(next);
        // Recorded only after apply completes; if apply throws, the next push retries.
        applied = next;
    }
    /// <summary>Apply one already-absorbed, transfer-free API operation. </summary>
    public async Task<JsonObject> Handle(JsonNode payload, Func<bool> allowed)
    {
        // The request must hold exactly the "op" key; any extra or missing key is rejected.
        if (payload is not JsonObject request || !JsJson.HasExactKeys(request, "op")) throw new InvalidOperationException("preview-request-invalid");
        switch (JsJson.Str(request["op"]))
        {
            // A failed lookup keeps the previous own ports rather than clearing them.
            case "list": try { ownPorts = options.OwnPorts(); } catch { } break;
            case "status":
                // Allowed is checked after the refresh awaits, since the session may be retired
                // meanwhile.
                await Refresh(); if (!allowed()) throw new InvalidOperationException("preview-retired");
                var status = Status;
                return new JsonObject
                {
                    ["enabled"] = Enabled, ["route"] = status.Route, ["relayUsedBytes"] = status.RelayUsedBytes,
                    ["relayBudgetBytes"] = Allowance?.RelayBudgetBytes ?? 0, ["streams"] = status.Streams
                };
            default: throw new InvalidOperationException("preview-request-invalid");
        }
        // For list, the policy is refreshed with the newly read own ports before the allowed
        // check.
        await Refresh(); if (!allowed()) throw new InvalidOperationException("preview-retired");
        if (!Enabled) return new JsonObject { ["enabled"] = false, ["ports"] = new JsonArray() };
        // The allowed callback goes to the enumeration so it can stop once the session is retired.
        var ports = await options.List(allowed);
        // Checked again because enumeration awaits and the grant may have ended during it.
        if (!allowed()) throw new InvalidOperationException("preview-retired");
        return new JsonObject { ["enabled"] = true, ["ports"] = new JsonArray([.. ports.Select(static port => port.ToJson())]) };
    }
}
/// <summary>Owner-only persisted preference; Host never follows reparse indirection. </summary>
public static class HostWebPreviewSetting
{
    /// <summary>Size limit for the persisted file. </summary>
    private const int MaxBytes = 1024;
    /// <summary>Vendor-relative path under the host data root. </summary>
    public static readonly string RelativePath = Path.Combine("prirovia-preferences", "web-preview.json");
    /// <summary>Strict read; every present uncertainty is disabled. </summary>
    public static bool Read(string hostDataRoot)
    {
        var text = ReadText(hostDataRoot, out var exists);
        return Parse(text, exists);
    }
    /// <summary>Parse published one-field schema v1; absence is true, all else false. </summary>
    public static bool Parse(string? text, bool exists)
    {
        // A missing file means enabled; every other uncertainty below means disabled.
        if (!exists) return true;
        // Checks character count against the byte limit as a second guard after the size check on
        // read.
        if (text == null || text.Length > MaxBytes) return false;
        JsonNode? root;
        try { root = JsJson.Parse(text); }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or FormatException or InvalidOperationException) { return false; }
        // Needs exactly schemaVersion 1 and a literal true; any extra key or other value disables.
        return root is JsonObject { } o && JsJson.HasExactKeys(o, "schemaVersion", "enabled") &&
            JsJson.Num(o["schemaVersion"]) == 1 && JsJson.Bool(o["enabled"]) == true;
    }
    /// <summary>Canonical owned file body. </summary>
    public static string Serialize(bool enabled) => JsJson.Stringify(new JsonObject { ["schemaVersion"] = 1, ["enabled"] = enabled }) + "\n";
    /// <summary>Owner writes only; reader Host never calls this. </summary>
    public static void Write(string hostDataRoot, bool enabled)
    {
        var path = Path.Combine(hostDataRoot, RelativePath); var folder = Path.GetDirectoryName(path)!;
        Directory.CreateDirectory(folder); var folderInfo = new DirectoryInfo(folder);
        // A linked folder is refused outright instead of writing through it.
        if (folderInfo.LinkTarget is not null) throw new IOException("web-preview-directory-untrusted");
        // A link at the file path is deleted so the move below replaces it with a regular file.
        var info = new FileInfo(path); if (info.LinkTarget is not null) File.Delete(path);
        // Writing to a sibling temporary file then moving over the target means readers see the
        // old or new body, not a partial one.
        var temporary = path + ".tmp"; File.WriteAllText(temporary, Serialize(enabled), new UTF8Encoding(false)); File.Move(temporary, path, true);
    }
    private static string? ReadText(string hostDataRoot, out bool exists)
    {
        var info = new FileInfo(Path.Combine(hostDataRoot, RelativePath));
        // A directory at the file path counts as present, so it reads as disabled rather than
        // absent.
        exists = info.Exists || Directory.Exists(info.FullName);
        try
        { 
            // Links and oversized files yield null, which Parse treats as disabled.
            if (!info.Exists || info.LinkTarget is not null || info.Length > MaxBytes) return null;
            // The strict decoder throws on invalid UTF-8, which is caught and disables.
            return File.ReadAllText(info.FullName, new UTF8Encoding(false, true));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or DecoderFallbackException) { return null; }
    }
}
