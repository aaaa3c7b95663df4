using System.Numerics;
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Session;

namespace Prirovia.Desktop.Host.Power;

/// <summary>Talks to the fixed-function helper for Windows power support
/// and power dispatch.  Availability is the helper's own answer — the host
/// adds nothing it could not itself prove.  Every dispatch payload is just
/// {accepted, reason}; the answer passed on is the helper's, never a
/// guess.</summary>
public sealed partial class WindowsRemotePowerProvider : IRemotePowerProvider
{
    public WindowsRemotePowerProvider(NativeHelperRun helper,
        string? platform = null, Func<Task<string?>>? queryBoot = null)
    {
        this.helper = helper;
        this.platform = platform
            ?? ( OperatingSystem.IsWindows() ? "win32" : "other" );
        // The boot id is read only once per provider and then kept for its lifetime.
        this.queryBoot = queryBoot ?? ReadWindowsPowerBootId;
    }

    private readonly NativeHelperRun helper;
    private readonly string platform;
    private readonly Func<Task<string?>> queryBoot;

    // The last successful availability decision backs Supported() — never a
    // fresh helper spawn for the getter.
    private volatile bool ready;
    private string? boot;

    public string? BootId() => boot;

    public bool Supported() => platform == "win32" && ready;

    /// <summary>powerAvailability(): invokes the helper's power-availability
    /// subcommand; true only when its payload is exactly {supported: true}
    /// and a boot id is known.  Stopping is checked before the spawn and
    /// again before the result is stored.</summary>
    public async Task<bool> Refresh(Func<bool> stillAllowed)
    {
        if (platform != "win32" || !stillAllowed())
        { ready = false; return false; }
        try
        {
            var reply = await helper.Invoke(["power-availability"], stillAllowed);
            bool nativeReady;
            // The payload must have exactly the single key "supported"; extra or missing keys mean
            // not ready.
            if (stillAllowed() && JsJson.Num(reply["protocolVersion"]) is 1
                && JsJson.Str(reply["type"]) == "power.availability"
                && reply["payload"] is JsonObject payload
                && string.Join(",", payload.Select(static pair => pair.Key)) == "supported")
                nativeReady = JsJson.Bool(payload["supported"]) == true;
            else nativeReady = false;
            if (nativeReady && boot is null)
                boot = await queryBoot();
            // stillAllowed is checked again after both awaits, so a caller retired during the
            // spawn never sets ready.
            ready = nativeReady && stillAllowed() && boot is not null;
        }
        catch { ready = false; }
        return ready;
    }

    private static readonly string[] DispatchReasons =
        ["none", "unsupported", "permission-denied", "shutdown-in-progress",
         "system-not-ready", "provider-rejected"];

    /// <summary>powerDispatch(action): forwards the action to the helper and
    /// accepts only a well-formed answer; anything else is an error.</summary>
    public async Task<PowerDispatchOutcome> Dispatch(string action, Func<bool> stillAllowed)
    {
        if (!Supported())
            return new PowerDispatchOutcome(false, "unsupported");
        if (!stillAllowed())
            return new PowerDispatchOutcome(false, "scope-retired");
        var reply = await helper.Invoke(["power-dispatch", action], stillAllowed);
        // The keys are sorted before comparing, so key order is free, but exactly accepted and
        // reason must be present.
        if (!(JsJson.Str(reply["type"]) == "power.dispatch-result"
            && reply["payload"] is JsonObject payload
            && string.Join(",", payload.Select(static pair => pair.Key).OrderBy(key => key, StringComparer.Ordinal))
                == "accepted,reason"
            && JsJson.Bool(payload["accepted"]) is { } accepted
            && Array.Exists(DispatchReasons, label => Prirovia.Desktop.Protocol.JsJson.JsString(payload["reason"]) == label)
            && accepted == (JsJson.Str(payload["reason"]) == "none")))
            throw new InvalidOperationException("power-dispatch-unknown");
        // The reason is deep-cloned so the outcome does not share a node with the reply tree.
        return new PowerDispatchOutcome(accepted, payload["reason"]?.DeepClone());
    }

    [GeneratedRegex(@"^[A-Za-z]:[\\/]Windows\z", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex SystemRootPattern();

    [GeneratedRegex("^[0-9]{17,19}\\z", RegexOptions.CultureInvariant)]
    private static partial Regex FileTimePattern();

    /// <summary>A stable boot boundary from the OS' UTC FILETIME, not
    /// BIOS/DMI or session values.  It is read through Windows PowerShell
    /// with this one fixed Win32_OperatingSystem command, validated and
    /// hashed before leaving here; never echoed. Null on any failure, so
    /// remote power stays unsupported rather than guessed.</summary>
    private const string BootQuery =
        "(Get-CimInstance -ClassName Win32_OperatingSystem -ErrorAction Stop)" +
        ".LastBootUpTime.ToFileTimeUtc()";

    public static async Task<string?> ReadWindowsPowerBootId()
    {
        var systemRoot = Environment.GetEnvironmentVariable("SystemRoot");
        // Only a drive-rooted Windows directory is accepted, so PowerShell is never started from
        // some other SystemRoot.
        if (string.IsNullOrEmpty(systemRoot) || !SystemRootPattern().IsMatch(systemRoot))
            return null;
        try
        {
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = Path.Combine(
                    systemRoot, "System32", "WindowsPowerShell", "v1.0", "powershell.exe"),
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
                RedirectStandardInput = true,
                StandardOutputEncoding = System.Text.Encoding.UTF8,
                ArgumentList = { "-NoLogo", "-NoProfile", "-NonInteractive", "-Command", BootQuery },
            });
            if (process is null) return null;
            process.StandardInput.Close();
            using var timeout = new CancellationTokenSource(3_000);
            var stdout = ReadCapped(process.StandardOutput, 4_096, timeout.Token);
            var stderr = ReadCapped(process.StandardError, 4_096, timeout.Token);
            try { await Task.WhenAll(stdout, stderr, process.WaitForExitAsync(timeout.Token)); }
            catch
            {
                try { process.Kill(entireProcessTree: true); } catch { }
                return null;
            }
            // A null read result means that stream went over its 4096-byte cap.
            if (process.ExitCode != 0 || stdout.Result is null || stderr.Result is null)
                return null;
            var binary = stdout.Result.Trim();
            // A FILETIME of 17 to 19 digits that is strictly positive; BigInteger parsing means a
            // 19-digit value cannot overflow.
            if (!FileTimePattern().IsMatch(binary)
                || BigInteger.Parse(binary, CultureInfo.InvariantCulture) <= 0)
                return null;
            // The prefix separates this hash from hashes of other data; only the hex SHA-256
            // digest leaves here, never the raw time.
            return Convert.ToHexStringLower(SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes("windows-lastboot-filetime-v1:" + binary)));
        }
        catch { return null; }
    }

    private static async Task<string?> ReadCapped(StreamReader reader, int maxBytes,
        CancellationToken cancellation)
    {
        var builder = new System.Text.StringBuilder();
        var buffer = new char[1024];
        int read;
        while ((read = await reader.ReadAsync(buffer.AsMemory(), cancellation)) > 0)
        {
            builder.Append(buffer, 0, read);
            // The cap is in UTF-8 bytes, not characters, so it is measured again after every
            // chunk; this costs quadratic time but stays within 4 KiB.
            if (System.Text.Encoding.UTF8.GetByteCount(builder.ToString()) > maxBytes)
                return null;
        }
        return builder.ToString();
    }
}
