using System.Collections;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Prirovia.Desktop.Processes;

/// <summary>
/// A child process without a console that inherits nothing but its own stdin and stdout pipes. It
/// starts suspended and runs only once it is inside its kill-on-close job, so no path leaves it
/// running after its owner is gone.
/// </summary>
public sealed class DetachedChild : IDisposable
{
    private SafeFileHandle? stdin, stdout;

    private DetachedChild(SafeProcessHandle process, int processId, KillOnCloseJob job, SafeFileHandle stdin, SafeFileHandle stdout)
    {
        Process = process;
        ProcessId = processId;
        Job = job;
        this.stdin = stdin;
        this.stdout = stdout;
    }

    public SafeProcessHandle Process { get; }
    public int ProcessId { get; }
    public KillOnCloseJob Job { get; }

    /// <summary>The write end of the child's stdin; it can be taken once.</summary>
    public SafeFileHandle TakeStdin() => Interlocked.Exchange(ref stdin, null) ?? throw new InvalidOperationException("child-stdin-taken");

    /// <summary>The read end of the child's stdout; it can be taken once.</summary>
    public SafeFileHandle TakeStdout() => Interlocked.Exchange(ref stdout, null) ?? throw new InvalidOperationException("child-stdout-taken");

    /// <summary>The environment entries given replace or add to this process's own.</summary>
    public static DetachedChild Start(string executable, IReadOnlyList<string> arguments,
        IReadOnlyDictionary<string, string>? environment = null)
    {
        // Both pipes start inheritable, and the parent's ends are cleared just below.
        var security = new Win32.SecurityAttributes { Length = Marshal.SizeOf<Win32.SecurityAttributes>(), InheritHandle = 1 };
        SafeFileHandle? inRead = null, inWrite = null, outRead = null, outWrite = null;
        KillOnCloseJob? job = null;
        nint list = 0, handles = 0;
        try
        {
            if (!Win32.CreatePipe(out inRead, out inWrite, ref security, 0)
                || !Win32.CreatePipe(out outRead, out outWrite, ref security, 0)
                // The parent's ends are never inherited.
                || !Win32.SetHandleInformation(inWrite, Win32.HandleFlagInherit, 0)
                || !Win32.SetHandleInformation(outRead, Win32.HandleFlagInherit, 0)) throw Error();
            job = new KillOnCloseJob();
            nint size = 0;
            // This first call only reports the needed size, so its failure is expected and
            // ignored.
            Win32.InitializeProcThreadAttributeList(0, 1, 0, ref size);
            list = Marshal.AllocHGlobal(size);
            if (!Win32.InitializeProcThreadAttributeList(list, 1, 0, ref size))
            {
                // The list is freed and zeroed here so the finally block does not delete an
                // uninitialized list.
                Marshal.FreeHGlobal(list);
                list = 0;
                throw Error();
            }
            // Only the child's two pipe ends are inherited.
            handles = Marshal.AllocHGlobal(2 * nint.Size);
            Marshal.WriteIntPtr(handles, 0, inRead.DangerousGetHandle());
            Marshal.WriteIntPtr(handles, nint.Size, outWrite.DangerousGetHandle());
            if (!Win32.UpdateProcThreadAttribute(list, 0, Win32.ProcThreadAttributeHandleList, handles, 2 * nint.Size, 0, 0)) throw Error();
            var startup = new Win32.StartupInfoEx
            {
                Cb = Marshal.SizeOf<Win32.StartupInfoEx>(),
                Flags = Win32.StartfUseStdHandles,
                StdInput = inRead.DangerousGetHandle(),
                StdOutput = outWrite.DangerousGetHandle(),
                AttributeList = list
            };
            // CreateProcessW may write into the command line, so it gets a mutable, NUL-terminated
            // buffer.
            var commandLine = (string.Join(' ', new[] { executable }.Concat(arguments).Select(Quote)) + '\0').ToCharArray();
            if (!Win32.CreateProcessW(executable, commandLine, 0, 0, true,
                    Win32.CreateSuspended | Win32.DetachedProcess | Win32.CreateUnicodeEnvironment | Win32.ExtendedStartupInfoPresent,
                    Block(environment), null, ref startup, out var created)) throw Error();
            var process = new SafeProcessHandle(created.Process, true);
            try
            {
                // If job assignment or resume fails, the suspended child is terminated rather than
                // left behind.
                if (!job.Assign(process) || Win32.ResumeThread(created.Thread) == -1) throw Error();
            }
            catch
            {
                Win32.TerminateProcess(process, 1);
                process.Dispose();
                throw;
            }
            finally { Win32.CloseHandle(created.Thread); }
            var child = new DetachedChild(process, created.ProcessId, job, inWrite, outRead);
            // These are nulled so the finally block does not dispose what the child now owns.
            job = null;
            inWrite = outRead = null;
            return child;
        }
        finally
        {
            if (list != 0)
            {
                Win32.DeleteProcThreadAttributeList(list);
                Marshal.FreeHGlobal(list);
            }
            if (handles != 0) Marshal.FreeHGlobal(handles);
            // The child holds its own copies of its ends.
            inRead?.Dispose();
            outWrite?.Dispose();
            inWrite?.Dispose();
            outRead?.Dispose();
            job?.Dispose();
        }
    }

    private static Win32Exception Error() => new(Marshal.GetLastPInvokeError());

    /// <summary>One argument as CommandLineToArgvW reads it back.</summary>
    private static string Quote(string value)
    {
        // Only a non-empty value without space, tab or quote stays bare, so an empty argument
        // becomes "".
        if (value.Length > 0 && value.IndexOfAny([' ', '\t', '"']) < 0) return value;
        var quoted = new StringBuilder("\"");
        var slashes = 0;
        foreach (var c in value)
        {
            if (c == '\\') { slashes++; continue; }
            // Backslashes before a quote are doubled plus one, so a\"b becomes "a\\\"b".
            quoted.Append('\\', c == '"' ? slashes * 2 + 1 : slashes).Append(c);
            slashes = 0;
        }
        // Trailing backslashes are doubled so they cannot escape the closing quote: C:\my dir\
        // becomes "C:\my dir\\".
        return quoted.Append('\\', slashes * 2).Append('"').ToString();
    }

    private static char[]? Block(IReadOnlyDictionary<string, string>? environment)
    {
        // Null passes no block, so the child inherits this process's environment unchanged.
        if (environment is null) return null;
        // Names compare ignoring case, so a given PATH replaces an inherited Path.
        var entries = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (DictionaryEntry entry in Environment.GetEnvironmentVariables())
            entries[(string)entry.Key] = (string?)entry.Value ?? "";
        foreach (var (key, value) in environment) entries[key] = value;
        // Each entry ends in NUL, and the block ends with one more.
        return (string.Concat(entries.Select(entry => entry.Key + "=" + entry.Value + "\0")) + "\0").ToCharArray();
    }

    public void Dispose()
    {
        // Ends that were never taken are closed here. Taken ends belong to the caller.
        stdin?.Dispose();
        stdout?.Dispose();
        Job.Dispose();
        Process.Dispose();
    }
}
