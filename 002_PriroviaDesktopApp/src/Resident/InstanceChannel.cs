using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Win32.SafeHandles;

namespace Prirovia.Desktop.App.Resident;

/// <summary>
/// The resident's front door: one named pipe per data root, reachable by the current user only.
/// The first resident owns the name; a later launch finds it taken and hands its request over
/// instead. A connection carries one JSON request line and one JSON reply line, and each end
/// checks that the process on the other side runs this same executable.
/// </summary>
internal static partial class InstanceChannel
{
    /// <summary>A request or reply longer than this is refused.</summary>
    internal const int MaxMessageBytes = 4 * 1024 * 1024;

    /// <summary>The pipe name for one data root; two spellings of the same folder give the same name.</summary>
    public static string Name(string controllerRoot) =>
        "prirovia-controller-" + Convert.ToHexStringLower(SHA256.HashData(
            Encoding.UTF8.GetBytes(Path.GetFullPath(controllerRoot).TrimEnd('\\', '/').ToUpperInvariant())))[..32];

    /// <summary>Owns the channel, or returns null when another resident already does.</summary>
    public static InstanceServer? TryListen(string name, string executable)
    {
        try { return new InstanceServer(name, executable, Create(name, first: true)); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return null; }
    }

    internal static NamedPipeServerStream Create(string name, bool first) =>
        new(name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly | (first ? PipeOptions.FirstPipeInstance : PipeOptions.None));

    /// <summary>Sends one message to the running resident and returns its reply; throws when no
    /// resident of this executable answers within the timeout.</summary>
    public static async Task<JsonObject?> SendAsync(string name, JsonObject message, string executable, TimeSpan timeout)
    {
        using var cancel = new CancellationTokenSource(timeout);
        await using var pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        await pipe.ConnectAsync(cancel.Token);
        if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle, out var server) || !SameExecutable(server, executable))
            throw new IOException("instance-channel-peer");
        await WriteAsync(pipe, message, cancel.Token);
        return await ReadAsync(pipe, cancel.Token);
    }

    internal static async Task WriteAsync(Stream pipe, JsonObject message, CancellationToken cancel)
    {
        var bytes = Encoding.UTF8.GetBytes(message.ToJsonString() + "\n");
        await pipe.WriteAsync(bytes, cancel);
        await pipe.FlushAsync(cancel);
    }

    /// <summary>Reads one line; an oversized, unterminated or non-object line gives null.</summary>
    internal static async Task<JsonObject?> ReadAsync(Stream pipe, CancellationToken cancel)
    {
        using var line = new MemoryStream();
        var buffer = new byte[4096];
        while (line.Length <= MaxMessageBytes)
        {
            var read = await pipe.ReadAsync(buffer, cancel);
            if (read == 0) return null;
            var end = Array.IndexOf(buffer, (byte)'\n', 0, read);
            line.Write(buffer, 0, end < 0 ? read : end);
            if (end >= 0)
            {
                try { return JsonNode.Parse(line.ToArray()) as JsonObject; }
                catch (System.Text.Json.JsonException) { return null; }
            }
        }
        return null;
    }

    /// <summary>Whether the process runs the given executable; a process that cannot be read is not it.</summary>
    internal static unsafe bool SameExecutable(uint processId, string executable)
    {
        const uint QueryLimitedInformation = 0x1000;
        var process = OpenProcess(QueryLimitedInformation, false, processId);
        if (process == 0) return false;
        try
        {
            var path = new char[32768];
            var length = (uint)path.Length;
            fixed (char* buffer = path)
                return QueryFullProcessImageNameW(process, 0, buffer, ref length)
                    && string.Equals(new string(path, 0, (int)length), Path.GetFullPath(executable), StringComparison.OrdinalIgnoreCase);
        }
        finally { CloseHandle(process); }
    }

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint processId);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint processId);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    internal static partial nint OpenProcess(uint access, [MarshalAs(UnmanagedType.Bool)] bool inherit, uint processId);

    [LibraryImport("kernel32.dll", EntryPoint = "QueryFullProcessImageNameW", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static unsafe partial bool QueryFullProcessImageNameW(nint process, uint flags, char* path, ref uint length);

    [LibraryImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool CloseHandle(nint handle);
}

/// <summary>The owned channel: serves each connection of this executable with the handler given to
/// <see cref="Start"/>, one request and one reply per connection.</summary>
internal sealed class InstanceServer : IDisposable
{
    static readonly TimeSpan ConnectionTimeout = TimeSpan.FromSeconds(10);
    readonly string name;
    readonly string executable;
    readonly CancellationTokenSource stop = new();
    NamedPipeServerStream? listening;

    internal InstanceServer(string name, string executable, NamedPipeServerStream first)
    {
        this.name = name;
        this.executable = executable;
        listening = first;
    }

    public void Start(Func<JsonObject, Task<JsonObject>> handle) => _ = Task.Run(() => AcceptAsync(handle));

    async Task AcceptAsync(Func<JsonObject, Task<JsonObject>> handle)
    {
        while (!stop.IsCancellationRequested && listening is { } pipe)
        {
            try { await pipe.WaitForConnectionAsync(stop.Token); }
            catch (Exception error) when (error is OperationCanceledException or IOException or ObjectDisposedException) { return; }
            // The next instance listens before this connection is served, so the name never goes
            // unowned while the resident runs.
            try { listening = InstanceChannel.Create(name, first: false); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { listening = null; }
            _ = ServeAsync(pipe, handle);
        }
    }

    async Task ServeAsync(NamedPipeServerStream pipe, Func<JsonObject, Task<JsonObject>> handle)
    {
        await using (pipe)
        {
            try
            {
                using var cancel = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
                cancel.CancelAfter(ConnectionTimeout);
                if (!InstanceChannel.GetNamedPipeClientProcessId(pipe.SafePipeHandle, out var client)
                    || !InstanceChannel.SameExecutable(client, executable)) return;
                if (await InstanceChannel.ReadAsync(pipe, cancel.Token) is not { } message) return;
                await InstanceChannel.WriteAsync(pipe, await handle(message), cancel.Token);
            }
            catch (Exception error) when (error is not OutOfMemoryException) { }
        }
    }

    public void Dispose()
    {
        stop.Cancel();
        listening?.Dispose();
        listening = null;
    }
}
