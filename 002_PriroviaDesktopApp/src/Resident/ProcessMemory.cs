using System.Runtime.InteropServices;

namespace Prirovia.Desktop.App.Resident;

internal static partial class ProcessMemory
{
    /// <summary>Hands the pages the resident is not using back to the system; they fault back in on use.</summary>
    public static void TrimWorkingSet() => SetProcessWorkingSetSize(GetCurrentProcess(), -1, -1);

    [LibraryImport("kernel32.dll")]
    internal static partial nint GetCurrentProcess();

    [LibraryImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool SetProcessWorkingSetSize(nint process, nint minimum, nint maximum);
}
