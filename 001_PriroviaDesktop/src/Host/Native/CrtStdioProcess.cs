using System.ComponentModel;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using Prirovia.Desktop.Processes;
using static Prirovia.Desktop.Processes.Win32;

namespace Prirovia.Desktop.Host.Native;

/// <summary>
/// A child started with C runtime descriptors beyond the standard three. The descriptor table goes
/// through STARTUPINFO.lpReserved2, the block the C runtime reads at start-up: a descriptor count,
/// one flag byte per descriptor, then one handle per descriptor. Every ToChild or FromChild slot
/// gets an anonymous pipe; the parent's end stands in Pipes under the descriptor number.
/// </summary>
public sealed class CrtStdioProcess : IDisposable
{
    public sealed class StartOptions
    {
        /// <summary>The child gets no console and its own process group.</summary>
        public bool Detached { get; init; }
        /// <summary>The child runs in a job that kills it when this object is disposed.</summary>
        public bool KillOnClose { get; init; }
        /// <summary>The child's whole environment; null inherits this process's.</summary>
        public IReadOnlyDictionary<string, string>? Environment { get; init; }
        public string? WorkingDirectory { get; init; }
    }

    public SafeProcessHandle Process { get; }
    public int ProcessId { get; }
    public IReadOnlyDictionary<int, Stream> Pipes { get; }
    readonly KillOnCloseJob? job;

    CrtStdioProcess(SafeProcessHandle process, int processId, IReadOnlyDictionary<int, Stream> pipes, KillOnCloseJob? job)
    {
        Process = process;
        ProcessId = processId;
        Pipes = pipes;
        this.job = job;
    }

    public static CrtStdioProcess Start(string executable, IReadOnlyList<string> arguments,
        IReadOnlyList<CrtSlot> slots, StartOptions? options = null)
    {
        options ??= new StartOptions();
        var pipes = new Dictionary<int, Stream>();
        var servers = new List<AnonymousPipeServerStream>();
        var handles = new nint[slots.Count];
        var block = new byte[4 + slots.Count + slots.Count * IntPtr.Size];
        BitConverter.TryWriteBytes(block.AsSpan(0, 4), slots.Count);
        KillOnCloseJob? job = null;
        nint attributes = 0;
        try
        {
            for (int fd = 0; fd < slots.Count; fd++)
            {
                handles[fd] = -1;
                if (slots[fd] == CrtSlot.Ignore) continue;
                // The parent writes into a ToChild pipe and reads from a FromChild pipe; only the
                // child's end is inheritable.
                var server = new AnonymousPipeServerStream(
                    slots[fd] == CrtSlot.ToChild ? PipeDirection.Out : PipeDirection.In, HandleInheritability.Inheritable);
                servers.Add(server);
                pipes[fd] = server;
                handles[fd] = server.ClientSafePipeHandle.DangerousGetHandle();
                block[4 + fd] = FOPEN | FPIPE;
            }
            for (int fd = 0; fd < slots.Count; fd++)
            {
                if (IntPtr.Size == 8) BitConverter.TryWriteBytes(block.AsSpan(4 + slots.Count + fd * 8, 8), handles[fd]);
                else BitConverter.TryWriteBytes(block.AsSpan(4 + slots.Count + fd * 4, 4), (int)handles[fd]);
            }
            var inherited = handles.Where(handle => handle != -1).ToArray();
            uint flags = CreateUnicodeEnvironment | CreateSuspended | ExtendedStartupInfoPresent
                | (options.Detached ? DetachedProcess | CREATE_NEW_PROCESS_GROUP : CREATE_NO_WINDOW);
            // Only the pipes of this child are inherited, so a concurrent start never keeps another
            // child's pipe open.
            if (inherited.Length > 0)
            {
                nint size = 0;
                InitializeProcThreadAttributeList(0, 1, 0, ref size);
                attributes = Marshal.AllocHGlobal(size);
                if (!InitializeProcThreadAttributeList(attributes, 1, 0, ref size)) { Marshal.FreeHGlobal(attributes); attributes = 0; throw new Win32Exception(); }
            }
            var list = GCHandle.Alloc(inherited, GCHandleType.Pinned);
            var reserved = GCHandle.Alloc(block, GCHandleType.Pinned);
            try
            {
                if (attributes != 0 && !UpdateProcThreadAttribute(attributes, 0, ProcThreadAttributeHandleList,
                        list.AddrOfPinnedObject(), (inherited.Length * IntPtr.Size), 0, 0))
                    throw new Win32Exception();
                var startup = new StartupInfoEx
                {
                    Cb = Marshal.SizeOf<StartupInfoEx>(),
                    Flags = StartfUseStdHandles,
                    Reserved2 = checked((short)block.Length),
                    Reserved2Pointer = reserved.AddrOfPinnedObject(),
                    StdInput = slots.Count > 0 ? handles[0] : -1,
                    StdOutput = slots.Count > 1 ? handles[1] : -1,
                    StdError = slots.Count > 2 ? handles[2] : -1,
                    AttributeList = attributes,
                };
                var commandLine = new StringBuilder(Quote(executable));
                foreach (var argument in arguments) commandLine.Append(' ').Append(Quote(argument));
                if (!CreateProcessW(executable, commandLine.Append('\0').ToString().ToCharArray(), 0, 0, inherited.Length > 0, flags,
                        EnvironmentBlock(options.Environment), options.WorkingDirectory, ref startup, out var info))
                    throw new Win32Exception();
                using var thread = new SafeWaitHandle(info.Thread, true);
                var process = new SafeProcessHandle(info.Process, true);
                if (options.KillOnClose)
                {
                    try
                    {
                        job = new KillOnCloseJob();
                        if (!job.Assign(process)) throw new Win32Exception();
                    }
                    catch
                    {
                        TerminateProcess(process, 1);
                        process.Dispose();
                        throw;
                    }
                }
                ResumeThread(thread.DangerousGetHandle());
                foreach (var server in servers) server.DisposeLocalCopyOfClientHandle();
                return new CrtStdioProcess(process, info.ProcessId, pipes, job);
            }
            finally
            {
                list.Free();
                reserved.Free();
            }
        }
        catch
        {
            foreach (var server in servers) server.Dispose();
            job?.Dispose();
            throw;
        }
        finally
        {
            if (attributes != 0)
            {
                DeleteProcThreadAttributeList(attributes);
                Marshal.FreeHGlobal(attributes);
            }
        }
    }

    /// <summary>
    /// Closes the parent's pipe ends and handles; with KillOnClose, closing the job ends the child.
    /// </summary>
    public void Dispose()
    {
        foreach (var pipe in Pipes.Values)
        {
            try { pipe.Dispose(); } catch { }
        }
        job?.Dispose();
        Process.Dispose();
    }

    /// <summary>Quotes one argument the way the C runtime splits a command line.</summary>
    static string Quote(string argument)
    {
        if (argument.Length > 0 && argument.IndexOfAny([' ', '\t', '\n', '\v', '"']) < 0) return argument;
        var quoted = new StringBuilder("\"");
        int backslashes = 0;
        foreach (char character in argument)
        {
            if (character == '\\') { backslashes++; continue; }
            // Backslashes before a quote are doubled and the quote escaped; elsewhere they stand.
            quoted.Append('\\', character == '"' ? backslashes * 2 + 1 : backslashes).Append(character);
            backslashes = 0;
        }
        return quoted.Append('\\', backslashes * 2).Append('"').ToString();
    }

    static char[]? EnvironmentBlock(IReadOnlyDictionary<string, string>? environment)
    {
        if (environment is null) return null;
        var block = new StringBuilder();
        foreach (var (key, value) in environment.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase))
            block.Append(key).Append('=').Append(value).Append('\0');
        return block.Append('\0').ToString().ToCharArray();
    }

    internal const byte FOPEN = 0x01, FPIPE = 0x08;
    const uint CREATE_NEW_PROCESS_GROUP = 0x200, CREATE_NO_WINDOW = 0x08000000;
}

/// <summary>
/// The child's side of <see cref="CrtStdioProcess"/>: the pipes its parent handed over in the C
/// runtime descriptor table of this process's start-up information.
/// </summary>
public static class CrtInheritedHandles
{
    static readonly HashSet<int> Taken = new();

    /// <summary>
    /// Wraps the inherited pipe at the descriptor once; a descriptor that is absent, not a pipe or
    /// already taken gives null.
    /// </summary>
    public static Stream? TakePipe(int fd, bool read)
    {
        lock (Taken)
        {
            GetStartupInfoW(out var startup);
            if (startup.Reserved2Pointer == 0 || startup.Reserved2 < 4) return null;
            int count = Marshal.ReadInt32(startup.Reserved2Pointer);
            if (fd < 0 || fd >= count || 4 + count + (fd + 1) * IntPtr.Size > startup.Reserved2) return null;
            byte flags = Marshal.ReadByte(startup.Reserved2Pointer, 4 + fd);
            nint handle = Marshal.ReadIntPtr(startup.Reserved2Pointer, 4 + count + fd * IntPtr.Size);
            if ((flags & (CrtStdioProcess.FOPEN | CrtStdioProcess.FPIPE)) != (CrtStdioProcess.FOPEN | CrtStdioProcess.FPIPE)
                || handle is 0 or -1 || !Taken.Add(fd))
                return null;
            return new AnonymousPipeClientStream(read ? PipeDirection.In : PipeDirection.Out, new SafePipeHandle(handle, true));
        }
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern void GetStartupInfoW(out StartupInfoEx startup);
}
