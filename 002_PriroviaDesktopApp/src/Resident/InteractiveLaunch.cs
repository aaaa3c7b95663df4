using System.Runtime.InteropServices;
using System.Text;
using static Prirovia.Desktop.App.Resident.InstanceChannel;

namespace Prirovia.Desktop.App.Resident;

/// <summary>
/// An interactive launch that runs elevated (e.g. from an elevated console or installer) starts
/// itself again with the desktop shell's own token, so the resident and its windows run as the
/// signed-in user at the ordinary level.
/// </summary>
internal static unsafe partial class InteractiveLaunch
{
    /// <summary>This process's elevation and that of the shell it would hand over to.</summary>
    public sealed record State(bool Elevated, uint? ShellProcessId, bool ShellElevated);

    const uint QueryInformation = 0x0400, TokenQuery = 0x0008, TokenDuplicate = 0x0002,
        TokenPrimaryAccess = 0x018B, TokenElevationClass = 20, SecurityImpersonation = 2, TokenPrimary = 1,
        CreateUnicodeEnvironment = 0x0400;

    public static State Current()
    {
        var elevated = Elevated(ProcessMemory.GetCurrentProcess());
        var shell = GetShellWindow();
        // With no shell window there is nothing to hand over to, so ShellProcessId stays null and
        // ShouldDeElevate gives false.
        if (shell == 0 || GetWindowThreadProcessId(shell, out var shellId) == 0) return new State(elevated, null, false);
        var process = OpenProcess(QueryInformation, false, shellId);
        // A shell that cannot be opened counts as unelevated.
        try { return new State(elevated, shellId, process != 0 && Elevated(process)); }
        finally { if (process != 0) CloseHandle(process); }
    }

    /// <summary>Only an elevated process with an unelevated shell to hand over to steps down.</summary>
    public static bool ShouldDeElevate(State state) => state.Elevated && state.ShellProcessId is not null && !state.ShellElevated;

    /// <summary>Starts the executable with the same arguments under the shell's token; the new
    /// process id, or null with the failing step in <paramref name="failure"/>.</summary>
    public static int? StartAsShellUser(string executable, string[] args, out string failure)
    {
        failure = "";
        var shell = GetShellWindow();
        if (shell == 0 || GetWindowThreadProcessId(shell, out var shellId) == 0) { failure = "shell-window"; return null; }
        nint process = 0, token = 0, primary = 0;
        try
        {
            process = OpenProcess(QueryInformation, false, shellId);
            if (process == 0) { failure = "shell-process"; return null; }
            if (!OpenProcessToken(process, TokenDuplicate | TokenQuery, out token)) { failure = "shell-token"; return null; }
            // The opened token has only duplicate and query rights. The duplicate is made as a
            // primary token carrying the access process creation needs.
            if (!DuplicateTokenEx(token, TokenPrimaryAccess, 0, SecurityImpersonation, TokenPrimary, out primary)) { failure = "token-duplicate"; return null; }
            // The executable is repeated as the first argument because the child splits its
            // arguments from this line, not from the application name.
            var line = new StringBuilder(Quote(executable));
            foreach (var argument in args) line.Append(' ').Append(Quote(argument));
            // The command line goes in as a writable, null-terminated char array because the call
            // may write into it.
            var command = line.Append('\0').ToString().ToCharArray();
            StartupInfo startup = new() { Size = (uint)sizeof(StartupInfo) };
            ProcessInformation started;
            fixed (char* commandLine = command)
            fixed (char* application = executable)
            {
                if (!CreateProcessWithTokenW(primary, 0, application, commandLine, CreateUnicodeEnvironment, 0, null, &startup, &started))
                {
                    // The error is read straight after the failing call, before another call can
                    // overwrite it.
                    failure = "create-process:" + Marshal.GetLastPInvokeError();
                    return null;
                }
            }
            // The child's handles are not needed. Closing them does not stop the child.
            CloseHandle(started.Thread);
            CloseHandle(started.Process);
            return (int)started.ProcessId;
        }
        finally
        {
            // Runs on every path, early returns included, and closes only what was opened.
            if (primary != 0) CloseHandle(primary);
            if (token != 0) CloseHandle(token);
            if (process != 0) CloseHandle(process);
        }
    }

    static bool Elevated(nint process)
    {
        if (!OpenProcessToken(process, TokenQuery, out var token)) return false;
        try
        {
            uint elevation = 0;
            // Any nonzero elevation value means elevated. A token that cannot be opened or queried
            // reads as not elevated.
            return GetTokenInformation(token, TokenElevationClass, &elevation, sizeof(uint), out _) && elevation != 0;
        }
        finally { CloseHandle(token); }
    }

    /// <summary>Quotes one argument the way the C runtime splits a command line back.</summary>
    static string Quote(string argument)
    {
        // An empty argument is still quoted, since otherwise it would vanish from the line.
        if (argument.Length > 0 && argument.IndexOfAny([' ', '\t', '\n', '\v', '"']) < 0) return argument;
        var quoted = new StringBuilder("\"");
        for (var i = 0; i < argument.Length; i++)
        {
            var slashes = 0;
            // Backslashes matter only before a quote or the end. For example, a\"b becomes
            // "a\\\"b" and C:\my dir\ becomes "C:\my dir\\".
            while (i < argument.Length && argument[i] == '\\') { slashes++; i++; }
            // Trailing backslashes are doubled so the closing quote is not read as escaped.
            if (i == argument.Length) { quoted.Append('\\', slashes * 2); break; }
            if (argument[i] == '"') quoted.Append('\\', slashes * 2 + 1).Append('"');
            else quoted.Append('\\', slashes).Append(argument[i]);
        }
        return quoted.Append('"').ToString();
    }

    /// <summary>
    /// The field order must match the native startup structure; Size is set from sizeof of this
    /// struct.
    /// </summary>
    struct StartupInfo
    {
        public uint Size;
        public char* Reserved, Desktop, Title;
        public uint X, Y, Width, Height, CountChars, CountLines, FillAttribute, Flags;
        public ushort ShowWindow, Reserved2Size;
        public nint Reserved2, Input, Output, Error;
    }

    struct ProcessInformation
    {
        public nint Process, Thread;
        public uint ProcessId, ThreadId;
    }

    [LibraryImport("user32.dll")] private static partial nint GetShellWindow();
    [LibraryImport("user32.dll")] private static partial uint GetWindowThreadProcessId(nint window, out uint processId);
    [LibraryImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool OpenProcessToken(nint process, uint access, out nint token);
    [LibraryImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetTokenInformation(nint token, uint informationClass, void* information, uint length, out uint returned);
    [LibraryImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool DuplicateTokenEx(nint token, uint access, nint attributes, uint level, uint type, out nint duplicate);
    [LibraryImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CreateProcessWithTokenW(nint token, uint logonFlags, char* application, char* commandLine,
        uint creationFlags, nint environment, char* directory, StartupInfo* startup, ProcessInformation* information);
}
