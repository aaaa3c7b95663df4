using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Prirovia.Desktop.Processes;

/// <summary>Questions and transfers on an open process handle.</summary>
public static class ProcessHandles
{
    public static bool Running(SafeProcessHandle process) =>
        !process.IsInvalid && !process.IsClosed && Win32.WaitForSingleObject(process, 0) != Win32.WaitObject0;

    public static int Id(SafeProcessHandle process) => Win32.GetProcessId(process);

    public static string ImagePath(SafeProcessHandle process)
    {
        var name = new char[32768];
        var size = name.Length;
        return Win32.QueryFullProcessImageNameW(process, 0, name, ref size)
            ? new string(name, 0, size)
            : throw new Win32Exception(Marshal.GetLastPInvokeError());
    }

    /// <summary>True once the process has exited within the wait; -1 waits without limit.</summary>
    public static bool WaitExit(SafeProcessHandle process, int milliseconds) =>
        Win32.WaitForSingleObject(process, milliseconds < 0 ? Win32.Infinite : (uint)milliseconds) == Win32.WaitObject0;

    /// <summary>The exit code; null when it cannot be read.</summary>
    public static int? ExitCode(SafeProcessHandle process) =>
        Win32.GetExitCodeProcess(process, out var code) ? unchecked((int)code) : null;

    /// <summary>Duplicates the handle into the target process and returns its value there.</summary>
    public static long DuplicateInto(SafeHandle handle, SafeProcessHandle target, bool inheritable) =>
        Win32.DuplicateHandle(Win32.GetCurrentProcess(), handle, target, out var value, 0, inheritable, Win32.DuplicateSameAccess)
            ? value
            : throw new Win32Exception(Marshal.GetLastPInvokeError());
}
