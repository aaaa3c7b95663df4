/*
 * Tracks a diagnostics opt-in as an empty marker file whose last-write time records when it was
 * enabled. Write creates or removes the file and stamps it with the supplied time. Read treats the
 * flag as enabled until that stamp plus maxAgeMs, and deletes a marker once it has expired or is
 * dated more than one max age in the future. A reparse point is never accepted as a marker, and
 * file errors during the existence check make Read report Disabled.
 */
namespace Prirovia.Desktop.Host.Trust;

public sealed record DiagnosticOptInState(bool Enabled, double? ExpiresAtEpochMs)
{
    public static readonly DiagnosticOptInState Disabled = new(false, null);
}

public static class DiagnosticOptInMarker
{
    /// <summary>
    /// Seven days: 7 × 24 × 60 × 60 × 1000 = 604,800,000 ms.
    /// </summary>
    public const double MaxAgeMs = 7.0 * 24 * 60 * 60 * 1000;
    public const string HostConnectionDiagnosticsFile = "host-connection-diagnostics.enabled";

    private static double NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public static DiagnosticOptInState Read(
        string directory,
        string fileName,
        double? now = null,
        double maxAgeMs = MaxAgeMs)
    {
        var nowMs = now ?? NowMs();
        var file = new FileInfo(Path.Combine(directory, fileName));
        try
        {
            // A missing file, a link, or an error while reading attributes all count as not opted
            // in.
            if (!file.Exists || file.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                return DiagnosticOptInState.Disabled;
            }
        }
        catch
        {
            return DiagnosticOptInState.Disabled;
        }
        var markerMs = (file.LastWriteTimeUtc - DateTime.UnixEpoch).TotalMilliseconds;
        var expiresAt = markerMs + maxAgeMs;
        // With the default max age, a stamp of 1,000 expires at 604,801,000, so any now at or past
        // that value disables the flag. A stamp more than one max age ahead of now is rejected as
        // well.
        if (nowMs >= expiresAt || markerMs > nowMs + maxAgeMs)
        {
            // The deletion is best effort; Disabled is returned even if it fails.
            try { file.Delete(); } catch { }
            return DiagnosticOptInState.Disabled;
        }
        return new DiagnosticOptInState(true, expiresAt);
    }

    public static DiagnosticOptInState Write(
        string directory,
        string fileName,
        bool enabled,
        double? now = null,
        double maxAgeMs = MaxAgeMs)
    {
        var nowMs = now ?? NowMs();
        var target = Path.Combine(directory, fileName);
        var info = new FileInfo(target);
        if (!enabled)
        {
            try
            {
                // FileInfo reports attributes of -1 when nothing is at the path, so that value is
                // checked before HasFlag. A reparse point is removed even when Exists reports
                // false.
                if (info.Exists || (info.Attributes != (FileAttributes)(-1)
                    && info.Attributes.HasFlag(FileAttributes.ReparsePoint)))
                {
                    info.Delete();
                }
            }
            catch { }
            return DiagnosticOptInState.Disabled;
        }

        Directory.CreateDirectory(directory);
        try
        {
            // A link at the target is removed first so the write below creates a regular file
            // instead of writing through the link.
            if (info.Attributes != (FileAttributes)(-1)
                && info.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                info.Delete();
            }
        }
        catch { }
        File.WriteAllBytes(target, []);
        // Read turns this stored time back into markerMs, so expiry counts from nowMs rather than
        // from the real write time.
        var at = DateTime.UnixEpoch.AddMilliseconds(nowMs);
        File.SetLastAccessTimeUtc(target, at);
        File.SetLastWriteTimeUtc(target, at);
        return new DiagnosticOptInState(true, nowMs + maxAgeMs);
    }
}
