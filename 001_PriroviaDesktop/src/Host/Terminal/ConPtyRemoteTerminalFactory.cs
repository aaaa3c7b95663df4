using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;
using static Prirovia.Desktop.Processes.Win32;

namespace Prirovia.Desktop.Host.Terminal;

/// <summary>
/// Terminals on the Windows pseudo console (ConPTY), each running Windows PowerShell in the user's
/// profile folder.
/// </summary>
public sealed class ConPtyRemoteTerminalFactory : IRemoteTerminalPtyFactory
{
    private readonly RemoteTerminalPtyLimits limits = new();

    public Task<string> Probe()
    {
        if (!OperatingSystem.IsWindows()) return Task.FromResult("unsupported-platform");
        // The pseudo console arrived in Windows 10 1809.
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 17763)) return Task.FromResult("pty-unavailable");
        // A shell started by an elevated host would hand administrator rights to the controller.
        using var identity = WindowsIdentity.GetCurrent();
        return Task.FromResult(new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator) ? "elevated-host" : "ready");
    }

    public IRemoteTerminalPty Spawn(RemoteTerminalSize size) => new Pty(size, limits);

    private sealed class Subscription(Action dispose) : IDisposable
    {
        public void Dispose() => dispose();
    }

    private sealed class Pty : IRemoteTerminalPty
    {
        private readonly RemoteTerminalPtyLimits limits;
        private readonly object gate = new();
        private readonly List<Action<string>> dataListeners = [];
        private readonly List<Action<double>> exitListeners = [];
        private readonly ManualResetEventSlim reading = new(true);
        private readonly TaskCompletionSource exited = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly FileStream input;
        private readonly FileStream output;
        private readonly SafeProcessHandle process;
        private nint console;
        private Task writes = Task.CompletedTask;
        private long pendingInput;
        private long lastOutputAt = Environment.TickCount64;

        public Pty(RemoteTerminalSize size, RemoteTerminalPtyLimits limits)
        {
            this.limits = limits;
            Check(CreatePipe(out var inputRead, out var inputWrite, 0, 0));
            Check(CreatePipe(out var outputRead, out var outputWrite, 0, 0));
            var attributes = nint.Zero;
            try
            {
                Check(CreatePseudoConsole(new Coord((short)size.Cols, (short)size.Rows), inputRead, outputWrite, 0, out console) == 0);
                nint attributeBytes = 0;
                InitializeProcThreadAttributeList(0, 1, 0, ref attributeBytes);
                attributes = Marshal.AllocHGlobal(attributeBytes);
                Check(InitializeProcThreadAttributeList(attributes, 1, 0, ref attributeBytes));
                Check(UpdateProcThreadAttribute(attributes, 0, PseudoConsoleAttribute, console, nint.Size, 0, 0));
                var startup = new StartupInfoEx { Cb = Marshal.SizeOf<StartupInfoEx>(), AttributeList = attributes };
                var shell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe");
                var commandLine = ("\"" + shell + "\" -NoLogo\0").ToCharArray();
                Check(CreateProcessW(null, commandLine, 0, 0, false, ExtendedStartupInfoPresent | CreateUnicodeEnvironment, null,
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ref startup, out var started));
                CloseHandle(started.Thread);
                process = new SafeProcessHandle(started.Process, true);
            }
            catch
            {
                if (console != 0) ClosePseudoConsole(console);
                inputWrite.Dispose();
                outputRead.Dispose();
                throw;
            }
            finally
            {
                if (attributes != 0)
                {
                    DeleteProcThreadAttributeList(attributes);
                    Marshal.FreeHGlobal(attributes);
                }
                // The pseudo console holds its own copies of its pipe ends.
                inputRead.Dispose();
                outputWrite.Dispose();
            }
            input = new FileStream(inputWrite, FileAccess.Write);
            output = new FileStream(outputRead, FileAccess.Read);
            new Thread(Read) { IsBackground = true, Name = "prirovia-terminal-output" }.Start();
            new Thread(Wait) { IsBackground = true, Name = "prirovia-terminal-exit" }.Start();
        }

        private static void Check(bool ok)
        {
            if (!ok) throw new InvalidOperationException("pty-unavailable");
        }

        /// <summary>
        /// Output is decoded across reads, so a character split between two reads is kept whole,
        /// and handed on in pieces of at most DataPieceChars.
        /// </summary>
        private void Read()
        {
            var decoder = Encoding.UTF8.GetDecoder();
            var bytes = new byte[8192];
            var chars = new char[Encoding.UTF8.GetMaxCharCount(bytes.Length)];
            try
            {
                int count;
                while (reading.Wait(Timeout.Infinite) && (count = output.Read(bytes, 0, bytes.Length)) > 0)
                {
                    Interlocked.Exchange(ref lastOutputAt, Environment.TickCount64);
                    var decoded = decoder.GetChars(bytes, 0, count, chars, 0);
                    for (var at = 0; at < decoded; at += limits.DataPieceChars)
                    {
                        var piece = new string(chars, at, Math.Min(limits.DataPieceChars, decoded - at));
                        Action<string>[] listeners;
                        lock (gate) listeners = [.. dataListeners];
                        foreach (var listener in listeners) listener(piece);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// The exit is reported once output has been quiet for ExitSettleQuietMs, or after
        /// ExitSettleMaxMs, so the shell's last words reach the screen first.
        /// </summary>
        private void Wait()
        {
            WaitForSingleObject(process, Infinite);
            GetExitCodeProcess(process, out var code);
            var settled = Environment.TickCount64;
            while (Environment.TickCount64 - settled < limits.ExitSettleMaxMs &&
                Environment.TickCount64 - Interlocked.Read(ref lastOutputAt) < limits.ExitSettleQuietMs)
                Thread.Sleep(10);
            Action<double>[] listeners;
            lock (gate)
            {
                listeners = [.. exitListeners];
                if (console != 0) ClosePseudoConsole(console);
                console = 0;
            }
            exited.TrySetResult();
            foreach (var listener in listeners)
            {
                try { listener(code); } catch { }
            }
        }

        public IDisposable OnData(Action<string> listener)
        {
            lock (gate) dataListeners.Add(listener);
            return new Subscription(() => { lock (gate) dataListeners.Remove(listener); });
        }

        public IDisposable OnExit(Action<double> listener)
        {
            lock (gate) exitListeners.Add(listener);
            return new Subscription(() => { lock (gate) exitListeners.Remove(listener); });
        }

        /// <summary>
        /// Writes queue behind each other in pieces of at most MaxWriteChars; input beyond
        /// MaxPendingInputBytes still waiting is dropped rather than queued without bound.
        /// </summary>
        public void Write(string data)
        {
            lock (gate)
            {
                for (var at = 0; at < data.Length; at += limits.MaxWriteChars)
                {
                    var bytes = Encoding.UTF8.GetBytes(data.Substring(at, Math.Min(limits.MaxWriteChars, data.Length - at)));
                    if (pendingInput + bytes.Length > limits.MaxPendingInputBytes) return;
                    pendingInput += bytes.Length;
                    writes = writes.ContinueWith(_ =>
                    {
                        try { input.Write(bytes); input.Flush(); }
                        catch { }
                        lock (gate) pendingInput -= bytes.Length;
                    }, TaskScheduler.Default);
                }
            }
        }

        public void Resize(int cols, int rows)
        {
            lock (gate)
            {
                if (console != 0) ResizePseudoConsole(console, new Coord((short)cols, (short)rows));
            }
        }

        public void Pause() => reading.Reset();

        public void Resume() => reading.Set();

        /// <summary>
        /// True when the shell's exit is confirmed within EndReceiptMs.
        /// </summary>
        public async Task<bool> Kill()
        {
            reading.Set();
            if (!exited.Task.IsCompleted) TerminateProcess(process, 1);
            var confirmed = await Task.WhenAny(exited.Task, Task.Delay(TimeSpan.FromMilliseconds(limits.EndReceiptMs))) == exited.Task;
            if (confirmed)
            {
                input.Dispose();
                output.Dispose();
                process.Dispose();
            }
            return confirmed;
        }
    }

    private const int PseudoConsoleAttribute = 0x00020016;

    [StructLayout(LayoutKind.Sequential)]
    private readonly record struct Coord(short X, short Y);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CreatePipe(out SafeFileHandle read, out SafeFileHandle write, nint attributes, int size);
    [DllImport("kernel32.dll")]
    private static extern int CreatePseudoConsole(Coord size, SafeFileHandle input, SafeFileHandle output, uint flags, out nint console);
    [DllImport("kernel32.dll")]
    private static extern int ResizePseudoConsole(nint console, Coord size);
    [DllImport("kernel32.dll")]
    private static extern void ClosePseudoConsole(nint console);
}
