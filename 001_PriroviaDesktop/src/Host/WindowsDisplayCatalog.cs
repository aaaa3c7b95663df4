using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using Prirovia.Desktop.Session;

namespace Prirovia.Desktop.Host;

/// <summary>
/// The monitors a session may pick as its picture. The primary monitor is "screen:primary" and the
/// others "screen:1", "screen:2", … in left-to-right, top-to-bottom order. A choice stays current
/// only for the session it was found in and while its monitor keeps the same place.
/// </summary>
public sealed class WindowsDisplayCatalog(Func<string?> sessionKey)
{
    public sealed class Choice(string id, nint monitor, Rectangle bounds, string? session, Func<string?> sessionKey)
    {
        public string Id { get; } = id;
        /// <summary>The monitor handle in lowercase hex, as the kernel's monitor command takes it.</summary>
        public string Handle { get; } = ((ulong)monitor).ToString("x", CultureInfo.InvariantCulture);
        public Rectangle Bounds { get; } = bounds;

        /// <summary>
        /// A choice found with no session key is never current. Neither is one whose monitor is
        /// gone, moved or resized.
        /// </summary>
        public bool Current() => session is not null && sessionKey() == session && Read(monitor) is { } now && now.Bounds == Bounds;
    }

    public IReadOnlyList<KernelDisplay> List(string currentSourceId) =>
        Monitors().Select(entry => new KernelDisplay(entry.Id, entry.Primary, entry.Bounds.Width, entry.Bounds.Height, entry.Id == currentSourceId)).ToArray();

    /// <summary>
    /// FirstOrDefault yields a default tuple with a null Id when nothing matches, which is how a
    /// miss is detected.
    /// </summary>
    public Choice? Find(string sourceId) =>
        Monitors().FirstOrDefault(entry => entry.Id == sourceId) is { Id: not null } found
            ? new Choice(found.Id, found.Monitor, found.Bounds, sessionKey(), sessionKey)
            : null;

    private static List<(string Id, nint Monitor, bool Primary, Rectangle Bounds)> Monitors()
    {
        var found = new List<(nint Monitor, bool Primary, Rectangle Bounds)>();
        try
        {
            EnumDisplayMonitors(0, 0, (monitor, _, _, _) =>
            {
                // Monitors whose info cannot be read are skipped. Returning true keeps the
                // enumeration going.
                if (Read(monitor) is { } info) found.Add((monitor, info.Primary, info.Bounds));
                return true;
            }, 0);
        }
        catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException)
        {
            return [];
        }
        // Numbers follow position, not enumeration order. Secondaries at Left -1920 and 1920
        // become screen:1 and screen:2, and adding a monitor can renumber the others.
        var secondary = found.Where(entry => !entry.Primary).OrderBy(entry => entry.Bounds.Left).ThenBy(entry => entry.Bounds.Top).ToList();
        return found.Select(entry => (entry.Primary ? KernelDisplayContract.Primary
                : "screen:" + (secondary.IndexOf(entry) + 1).ToString(CultureInfo.InvariantCulture),
            entry.Monitor, entry.Primary, entry.Bounds)).ToList();
    }

    private static (bool Primary, Rectangle Bounds)? Read(nint monitor)
    {
        // Size must hold the struct size before the call, or GetMonitorInfoW fails.
        var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
        try
        {
            if (!GetMonitorInfoW(monitor, ref info)) return null;
        }
        catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
        // Bit 1 of Flags marks the primary monitor.
        return ((info.Flags & 1) != 0, Rectangle.FromLTRB(info.Left, info.Top, info.Right, info.Bottom));
    }

    private delegate bool MonitorEnum(nint monitor, nint dc, nint rect, nint data);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct MonitorInfo
    {
        public int Size;
        public int Left, Top, Right, Bottom;
        public int WorkLeft, WorkTop, WorkRight, WorkBottom;
        public int Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Device;
    }

    [DllImport("user32.dll")] private static extern bool EnumDisplayMonitors(nint dc, nint clip, MonitorEnum callback, nint data);
    [DllImport("user32.dll")] internal static extern bool GetMonitorInfoW(nint monitor, ref MonitorInfo info);
}
