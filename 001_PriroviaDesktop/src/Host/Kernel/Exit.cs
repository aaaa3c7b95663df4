/*
 * Reads the exit code, process id and creation time from an exited process handle and formats the
 * exit code as eight hex digits, with a status name added for known crash codes. When the exit
 * code is nonzero, FindModule queries the Application event log with wevtutil at up to three
 * times. ModuleFromEvent picks the Application Error event 1000 for prirovia_session_host.exe
 * whose process id and creation time both match the exit, then reports the faulting module's file
 * name. Valid accepts a diagnostic code only in the exact form Format or ModuleLeaf would produce
 * for that stage.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace Prirovia.Desktop.Host.Kernel;

internal static partial class NativeExitDiagnostics
{
    [DllImport("kernel32.dll")]
    private static extern bool GetExitCodeProcess(nint process, out uint code);
    [DllImport("kernel32.dll")]
    private static extern uint GetProcessId(nint process);
    [DllImport("kernel32.dll")]
    private static extern bool GetProcessTimes(nint process, out long created, out long end, out long kernel, out long user);

    /// <summary>
    /// Pads to eight uppercase hex digits: 0xC0000005 gives
    /// "exit-0xC0000005-STATUS_ACCESS_VIOLATION", while an unlisted value such as 1 gives
    /// "exit-0x00000001", because appending a null string adds nothing.
    /// </summary>
    internal static string Format(uint value) => $"exit-0x{value:X8}" + value switch
    {
        0x80000003 => "-STATUS_BREAKPOINT",
        0xC0000005 => "-STATUS_ACCESS_VIOLATION", 0xC0000006 => "-STATUS_IN_PAGE_ERROR",
        0xC0000025 => "-STATUS_NONCONTINUABLE_EXCEPTION", 0xC000001D => "-STATUS_ILLEGAL_INSTRUCTION",
        0xC0000022 => "-STATUS_ACCESS_DENIED", 0xC0000026 => "-STATUS_INVALID_DISPOSITION",
        0xC000007B => "-STATUS_INVALID_IMAGE_FORMAT", 0xC000008C => "-STATUS_ARRAY_BOUNDS_EXCEEDED",
        0xC000008E => "-STATUS_FLOAT_DIVIDE_BY_ZERO", 0xC0000090 => "-STATUS_FLOAT_INVALID_OPERATION",
        0xC0000094 => "-STATUS_INTEGER_DIVIDE_BY_ZERO", 0xC0000095 => "-STATUS_INTEGER_OVERFLOW",
        0xC0000096 => "-STATUS_PRIVILEGED_INSTRUCTION", 0xC00000FD => "-STATUS_STACK_OVERFLOW",
        0xC0000135 => "-STATUS_DLL_NOT_FOUND", 0xC0000139 => "-STATUS_ENTRYPOINT_NOT_FOUND",
        0xC000013A => "-STATUS_CONTROL_C_EXIT", 0xC0000142 => "-STATUS_DLL_INIT_FAILED",
        0xC0000374 => "-STATUS_HEAP_CORRUPTION", 0xC0000409 => "-STATUS_STACK_BUFFER_OVERRUN",
        0xC0000428 => "-STATUS_INVALID_IMAGE_HASH", 0xC0000602 => "-STATUS_FAIL_FAST_EXCEPTION",
        _ => null
    };

    /// <summary>
    /// Accepts a bare file name with no directory part: a letter or digit, up to 58 more letters,
    /// digits, underscores, dots or hyphens, then dll, exe, drv or ax in any case; \z rejects a
    /// trailing newline.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9_.-]{0,58}\.(?:dll|exe|drv|ax)\z", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex ModuleLeaf();

    /// <summary>
    /// For the fatal stage, the length check keeps AsSpan(7, 8) in range, and the round trip
    /// through Format rejects any code that is not canonical, such as lowercase hex or a known code
    /// missing its suffix; all other stages return false.
    /// </summary>
    internal static bool Valid(string stage, string code) => stage switch
    {
        "kernel-native-fault-module" => ModuleLeaf().IsMatch(code),
        "kernel-native-fatal" when code.StartsWith("exit-0x", StringComparison.Ordinal) && code.Length >= 15
            && uint.TryParse(code.AsSpan(7, 8), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value)
            && Format(value) == code => true,
        _ => false
    };

    /// <summary>
    /// Created is the raw creation FILETIME that GetProcessTimes returns; it is compared with the
    /// event's ProcessCreationTime field, so a reused pid does not match.
    /// </summary>
    internal readonly record struct Exit(uint Code, uint Pid, long Created);

    /// <summary>
    /// Returns null only if the exit code can't be read; a failed time query leaves Created at 0,
    /// which makes both lookups below skip this exit.
    /// </summary>
    internal static Exit? FromSignaledHandle(nint process)
    {
        if (!GetExitCodeProcess(process, out var code)) return null;
        var created = GetProcessTimes(process, out var value, out _, out _, out _) ? value : 0;
        return new Exit(code, GetProcessId(process), created);
    }

    internal static string? ModuleFromEvent(string xml, Exit exit)
    {
        // Inputs over 262,144 characters are refused, and so is an exit with no pid or creation
        // time, since nothing could identify the matching event.
        if (xml.Length > 262_144 || exit.Pid == 0 || exit.Created <= 0) return null;
        try
        {
            var document = XDocument.Parse(xml);
            XNamespace ns = "http://schemas.microsoft.com/win/2004/08/events/event";
            foreach (var item in document.Descendants(ns + "Event"))
            {
                var system = item.Element(ns + "System");
                // All five conditions must hold, or the loop moves on to the next Event element.
                if ((string?)system?.Element(ns + "EventID") != "1000"
                    || (string?)system?.Element(ns + "Provider")?.Attribute("Name") != "Application Error"
                    || !string.Equals(Data("AppName"), "prirovia_session_host.exe", StringComparison.OrdinalIgnoreCase)
                    || !RawValueEquals(Data("ProcessId"), exit.Pid)
                    || !RawValueEquals(Data("ProcessCreationTime"), (ulong)exit.Created))
                    continue;
                // GetFileName removes the full path that the event records; a name that fails
                // ModuleLeaf falls through to the next event.
                var name = Path.GetFileName(Data("ModuleName"));
                if (name != null && ModuleLeaf().IsMatch(name)) return name;

                // Returns the text of the first Data child whose Name attribute equals key, or
                // null if EventData or that child is missing.
                string? Data(string key) => item.Element(ns + "EventData")?.Elements(ns + "Data").FirstOrDefault(d => (string?)d.Attribute("Name") == key)?.Value;
            }
        }
        catch (XmlException) { }
        // Reached when nothing matches or the XML is malformed, because XmlException is caught
        // above.
        return null;
    }

    internal static async Task FindModule(Exit exit, Action<string> found)
    {
        // Clean exits and exits without identity are not looked up.
        if (exit.Code == 0 || exit.Created <= 0 || exit.Pid == 0) return;
        // The delays run in sequence: the first query starts at once, the second 1.8 s after the
        // first ends and the third 4.5 s after that, giving the log time to record the crash.
        foreach (var delay in new[] { 0, 1800, 4500 })
        {
            try
            {
                await Task.Delay(delay).ConfigureAwait(false);
                var p = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "wevtutil.exe"))
                {
                    UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.Unicode
                };
                // Newest first, at most four events from the last 120,000 ms, as UTF-16 XML
                // wrapped in one Events root so XDocument.Parse receives a single document.
                foreach (var arg in new[] { "qe", "Application", "/rd:true", "/f:xml", "/e:Events", "/uni:true", "/c:4",
                    "/q:*[System[Provider[@Name='Application Error'] and EventID=1000 and TimeCreated[timediff(@SystemTime)<=120000]] and EventData[Data[@Name='AppName']='prirovia_session_host.exe']]" })
                    p.ArgumentList.Add(arg);
                // If the process doesn't start, the search ends with no retry.
                using var reader = Process.Start(p);
                if (reader == null) return;
                // One 2-second budget covers both stream reads and the wait; on expiry the child
                // is killed and the search ends, and any other exception also ends it.
                using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                try
                {
                    // Both streams are drained at the same time as the exit wait, so the child
                    // can't block on a full pipe.
                    var output = reader.StandardOutput.ReadToEndAsync(limit.Token);
                    var error = reader.StandardError.ReadToEndAsync(limit.Token);
                    await Task.WhenAll(output, error, reader.WaitForExitAsync(limit.Token)).ConfigureAwait(false);
                    // A failed query or no matching event moves on to the next delay.
                    if (reader.ExitCode != 0 || await output.ConfigureAwait(false) is not string xml || ModuleFromEvent(xml, exit) is not string module)
                        continue;
                    found(module);
                    return;
                }
                catch (OperationCanceledException) { try { reader.Kill(); } catch { } return; }
            }
            catch { return; }
        }
    }

    /// <summary>
    /// "0x1A2B" is parsed as hex, giving 6699, and "6699" is parsed as decimal; null, negative or
    /// unparsable text gives false.
    /// </summary>
    internal static bool RawValueEquals(string? raw, ulong expected) =>
        raw != null && ulong.TryParse(raw.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? raw.AsSpan(2) : raw.AsSpan(),
            raw.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? NumberStyles.AllowHexSpecifier : NumberStyles.Integer,
            CultureInfo.InvariantCulture, out var actual) && actual == expected;
}
