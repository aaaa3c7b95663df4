using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Prirovia.Desktop.Ui.Session;

namespace Prirovia.Desktop.App.Ui;

/// <summary>Native frame and foreground calls for the controller's own windows.</summary>
internal static partial class NativeWindow
{
    /// <summary>Dark caption and rounded corners; systems without these attributes keep their frame.</summary>
    public static void DarkFrame(Window window)
    {
        // Windows' attribute numbers for immersive dark mode and corner preference; corner value 2
        // asks for rounded corners.
        const int DwmUseImmersiveDarkMode = 20, DwmWindowCornerPreference = 33;
        // The handle is zero until the window's source is created, so this is called from
        // SourceInitialized.
        var hwnd = new WindowInteropHelper(window).Handle;
        int dark = 1, round = 2;
        // The returned HRESULTs are ignored, so an attribute the system does not know leaves the
        // default frame in place.
        DwmSetWindowAttribute(hwnd, DwmUseImmersiveDarkMode, ref dark, sizeof(int));
        DwmSetWindowAttribute(hwnd, DwmWindowCornerPreference, ref round, sizeof(int));
    }

    /// <summary>Lets whichever process opens next (the default browser) take the foreground.</summary>
    public static void LetBrowserForeground()
    {
        // (uint)-1 is the Win32 value meaning any process, so the next foreground request from any
        // process is allowed.
        const uint AnyProcess = unchecked((uint)-1);
        AllowSetForegroundWindow(AnyProcess);
    }

    [LibraryImport("dwmapi.dll")]
    private static partial int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool AllowSetForegroundWindow(uint processId);
}

/// <summary>The monitors' work areas in device-independent units, as window placement measures them.</summary>
internal static unsafe partial class Monitors
{
    public static IReadOnlyList<(int X, int Y, int Width, int Height)> WorkAreas()
    {
        var areas = new List<(int X, int Y, int Width, int Height)>();
        // Max guards against a zero DPI. At 144 DPI the scale is 96/144, so a 1920-pixel work area
        // becomes 1280 units.
        var scale = 96.0 / Math.Max(1, GetDpiForSystem());
        // The list crosses the native callback as a GCHandle passed through the data pointer; the
        // finally frees it even if enumeration throws.
        var handle = GCHandle.Alloc(areas);
        try { EnumDisplayMonitors(0, 0, &Collect, GCHandle.ToIntPtr(handle)); }
        finally { handle.Free(); }
        return areas.Select(area => ((int)Math.Round(area.X * scale), (int)Math.Round(area.Y * scale),
            (int)Math.Round(area.Width * scale), (int)Math.Round(area.Height * scale))).ToList();
    }

    /// <summary>
    /// An unmanaged callback cannot capture state, so it gets the list back from the handle.
    /// </summary>
    [UnmanagedCallersOnly]
    static int Collect(nint monitor, nint dc, Rect* bounds, nint data)
    {
        // Size must be set before the call. The 32-character Device field makes this the extended
        // structure, which also carries the device name.
        var info = new MonitorInfo { Size = (uint)sizeof(MonitorInfo) };
        if (GetMonitorInfoW(monitor, &info) != 0 && GCHandle.FromIntPtr(data).Target is List<(int X, int Y, int Width, int Height)> areas)
            areas.Add((info.Work.Left, info.Work.Top, info.Work.Right - info.Work.Left, info.Work.Bottom - info.Work.Top));
        // Returning nonzero continues the enumeration, so a monitor that fails GetMonitorInfoW is
        // skipped rather than stopping the list.
        return 1;
    }

    internal struct Rect { public int Left, Top, Right, Bottom; }

    internal struct MonitorInfo
    {
        public uint Size;
        public Rect Monitor, Work;
        public uint Flags;
        /// <summary>
        /// Fixed length of 32 characters to match the native device-name buffer; the layout must
        /// not change.
        /// </summary>
        public fixed char Device[32];
    }

    [LibraryImport("user32.dll")]
    private static partial int EnumDisplayMonitors(nint dc, nint clip, delegate* unmanaged<nint, nint, Rect*, nint, int> callback, nint data);

    [LibraryImport("user32.dll")]
    internal static partial int GetMonitorInfoW(nint monitor, MonitorInfo* info);

    [LibraryImport("user32.dll")]
    private static partial uint GetDpiForSystem();
}

/// <summary>The refresh rate and pixel size of the monitor a window is on.</summary>
internal static unsafe partial class MonitorDisplay
{
    public static ControllerDisplay Of(nint hwnd)
    {
        // Win32 values: nearest monitor when the window is on none, and the currently active
        // display mode.
        const uint DefaultToNearest = 2;
        const int CurrentSettings = -1;
        var monitor = MonitorFromWindow(hwnd, DefaultToNearest);
        var info = new Monitors.MonitorInfo { Size = (uint)sizeof(Monitors.MonitorInfo) };
        // No monitor, or no info for it, yields Unknown rather than an exception.
        if (monitor == 0 || Monitors.GetMonitorInfoW(monitor, &info) == 0) return ControllerDisplay.Unknown;
        // Size counts the Tail padding, so the system sees a full-sized structure and writes no
        // private driver data (DriverExtra is 0).
        var mode = new DeviceMode { Size = (ushort)sizeof(DeviceMode) };
        if (EnumDisplaySettingsW(info.Device, CurrentSettings, &mode) == 0) return ControllerDisplay.Unknown;
        // A frequency of 0 or 1 denotes the hardware default rather than a real rate, so it is
        // reported as null.
        return new ControllerDisplay(mode.DisplayFrequency > 1 ? mode.DisplayFrequency : null, (int)mode.PelsWidth, (int)mode.PelsHeight);
    }

    // DEVMODEW up to the fields read here, then padded to the full structure size.
    struct DeviceMode
    {
        public fixed char DeviceName[32];
        public ushort SpecVersion, DriverVersion, Size, DriverExtra;
        public uint Fields;
        public int PositionX, PositionY;
        public uint DisplayOrientation, DisplayFixedOutput;
        public short Color, Duplex, YResolution, TTOption, Collate;
        public fixed char FormName[32];
        public ushort LogPixels;
        public uint BitsPerPel, PelsWidth, PelsHeight, DisplayFlags, DisplayFrequency;
        /// <summary>
        /// Eight trailing DWORDs bring the structure to its full native size; the field order above
        /// must match the native layout.
        /// </summary>
        public fixed uint Tail[8];
    }

    [LibraryImport("user32.dll")]
    private static partial nint MonitorFromWindow(nint hwnd, uint flags);

    [LibraryImport("user32.dll")]
    private static partial int EnumDisplaySettingsW(char* device, int mode, DeviceMode* devMode);
}
