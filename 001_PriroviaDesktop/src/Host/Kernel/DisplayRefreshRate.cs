using System.Globalization;
using System.Runtime.InteropServices;
using static Prirovia.Desktop.Host.WindowsDisplayCatalog;

namespace Prirovia.Desktop.Host.Kernel;

/// <summary>
/// Reads the refresh rate of the display that shows a window, given as its hex handle, or of the
/// primary display when there is no window.
/// </summary>
internal static class DisplayRefreshRate
{
    private const uint MonitorDefaultToPrimary = 1;
    private const int EnumCurrentSettings = -1;

    public static int? Read(string? windowHex)
    {
        var window = windowHex is null ? 0 : nint.Parse(windowHex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        var monitor = MonitorFromWindow(window, MonitorDefaultToPrimary);
        var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
        if (monitor == 0 || !GetMonitorInfoW(monitor, ref info)) return null;
        var mode = new DevMode { Size = (short)Marshal.SizeOf<DevMode>() };
        if (!EnumDisplaySettingsW(info.Device, EnumCurrentSettings, ref mode)) return null;
        // 0 and 1 stand for the hardware's default rate, which names no rate.
        return mode.DisplayFrequency > 1 ? mode.DisplayFrequency : null;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DevMode
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        public short SpecVersion, DriverVersion, Size, DriverExtra;
        public int Fields;
        public int PositionX, PositionY, DisplayOrientation, DisplayFixedOutput;
        public short Color, Duplex, YResolution, TTOption, Collate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string FormName;
        public short LogPixels;
        public int BitsPerPel, PelsWidth, PelsHeight, DisplayFlags, DisplayFrequency;
        public int IcmMethod, IcmIntent, MediaType, DitherType, Reserved1, Reserved2, PanningWidth, PanningHeight;
    }

    [DllImport("user32.dll")]
    private static extern nint MonitorFromWindow(nint window, uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool EnumDisplaySettingsW(string device, int mode, ref DevMode devMode);
}
