using System.Runtime.InteropServices;

namespace Prirovia.Desktop.Media;

/// <summary>
/// Global, instantaneous physical-memory admission for the standby media
/// reserve. Failure to observe memory opens the gate, because that native
/// query is unrelated to the transport/workflow invariant and refusing every
/// reserve would turn standby into a denial-of-service switch.
/// </summary>
public static class NativeMediaStandbyMemory
{
    /// <summary>
    /// 512 MiB, which is 536,870,912 bytes.
    /// </summary>
    public const long MinFreeBytes = 512L * 1024 * 1024;

    /// <summary>
    /// The field order and widths must match the native MEMORYSTATUSEX layout.
    /// </summary>
    private struct MemoryStatus
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhysical;
        public ulong AvailablePhysical;
        public ulong TotalPageFile;
        public ulong AvailablePageFile;
        public ulong TotalVirtual;
        public ulong AvailableVirtual;
        public ulong AvailableExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);

    public static bool Allowed(Func<bool> shuttingDown)
    {
        // A shutdown refuses the reserve before memory is checked.
        if (shuttingDown()) return false;
        try
        {
            // The native call requires Length to hold the struct size.
            var status = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
            // If the query fails or throws, the reserve is admitted.
            return !GlobalMemoryStatusEx(ref status) || status.AvailablePhysical >= MinFreeBytes;
        }
        catch { return true; }
    }
}
