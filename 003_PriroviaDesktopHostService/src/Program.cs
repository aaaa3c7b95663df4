/*
 * Runs the host service worker over the process's standard input and output inside a media loop,
 * returning exit code 0 when it completes and 1 if anything throws. The streams wrap Win32
 * standard handles without taking ownership.
 */
using System.Runtime.InteropServices;
using Prirovia.Desktop.Host.WindowsService;
using Prirovia.Desktop.Media;
using Prirovia.Desktop.Processes;
using Microsoft.Win32.SafeHandles;

namespace Prirovia.Desktop.HostService;

internal static class Program
{
    /// <summary>
    /// Win32 identifiers for the standard input and output handles.
    /// </summary>
    private const int StdInput = -10;
    private const int StdOutput = -11;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GetStdHandle(int handle);

    private static int Main()
    {
        using MediaLoop loop = new("prirovia-host-service");
        try
        {
            FileStream input = Open(StdInput, FileAccess.Read);
            FileStream output = Open(StdOutput, FileAccess.Write);
            using IdleMemoryTrim idle = new(10000d, true);
            idle.Request();
            // Blocks until the worker's task ends; a fault surfaces here and becomes exit code 1.
            loop.Run(() => HostServiceWorker.Run(input, output, null, DevelopmentLoopback())).GetAwaiter().GetResult();
            return 0;
        }
        catch
        {
            return 1;
        }
    }

    private static bool DevelopmentLoopback()
    {
        // Always false, so the worker never runs with loopback.
        return false;
    }

    private static FileStream Open(int which, FileAccess access)
    {
        IntPtr handle = GetStdHandle(which);
        // Zero means no handle is attached and -1 is INVALID_HANDLE_VALUE; either aborts startup.
        if (handle == IntPtr.Zero || handle == new IntPtr(-1))
        {
            throw new IOException("host-service-stdio-unavailable");
        }

        // ownsHandle false keeps disposal from closing the process's standard handle; buffer size
        // 0 leaves the stream unbuffered.
        return new FileStream(new SafeFileHandle(handle, ownsHandle: false), access, 0);
    }
}
