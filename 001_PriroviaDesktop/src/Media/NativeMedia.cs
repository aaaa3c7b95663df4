/*
 * Runs and hands off a native media helper child over its standard pipes, and verifies the helper
 * package before it is run. NativeMediaChildProcess either starts a child or adopts one from a
 * launcher. Start then wires up an exit wait, a reader thread that forwards stdout chunks, and a
 * writer thread that drains a queue of byte arrays into stdin; Write, End and Detach rely on those
 * threads existing. Detach stops both threads without closing the pipes and returns the same
 * process, pipe and job handles to a new owner. NativeMediaPackage checks the build-identity and
 * manifest JSON, the file's placement and a SHA-256 digest of the chosen executable, and builds
 * one-time diagnostic records when the helper is unavailable.
 */
using System.ComponentModel;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Prirovia.Desktop;
using Prirovia.Desktop.Processes;
using Microsoft.Win32.SafeHandles;

namespace Prirovia.Desktop.Media;

/// <summary>Attributable eligibility for a project-generated native media executable.</summary>
public sealed record NativeMediaExecutable(string Executable, string Identity);

/// <summary>An already-opened native media child; receiver cleanup remains composition-owned.</summary>
public sealed class NativeMediaChildProcess : INativeMediaChild, INativeMediaChildHandoff
{
    public const string Argument = "--controller-stdio-v1";
    /// <summary>
    /// Sentinel queued by Detach. The writer recognises it by reference, so an empty array passed
    /// to Write is written as zero bytes and never mistaken for it.
    /// </summary>
    private static readonly byte[] DetachMarker = [];
    private readonly SafeProcessHandle process;
    private readonly SafeFileHandle stdin;
    private readonly SafeFileHandle stdout;
    private readonly KillOnCloseJob job;
    /// <summary>
    /// Queue drained by the writer thread. A null entry from End stops it and closes stdin, while
    /// DetachMarker stops it and leaves stdin open for the new owner.
    /// </summary>
    private readonly BlockingCollection<byte[]> writes = new();
    /// <summary>
    /// Guards readerThread, readerEnded and detachOwnsThreadHandle, so the reader's cleanup and
    /// Detach agree on which of them closes the reader's thread handle.
    /// </summary>
    private readonly object threadHandleLock = new();
    private const int ErrorBrokenPipe = 109;
    private const int ErrorOperationAborted = 995;
    private const int ErrorNoData = 232;
    private volatile bool stdinOpen = true;
    private volatile bool exited;
    private volatile bool stopReading;
    private volatile bool detached;
    private Action? onError;
    private Thread? reader;
    private Thread? writer;
    private nint readerThread;
    private RegisteredWaitHandle? exitWait;
    private ManualResetEvent? exitEvent;
    /// <summary>
    /// Set to 1 by the first exit callback through Interlocked.Exchange, so onExit runs at most
    /// once and Detach can tell that an exit was already reported.
    /// </summary>
    private int exitReported;
    /// <summary>
    /// True while Detach holds the reader thread handle for CancelSynchronousIo; during that time
    /// the reader's finally block leaves closing the handle to Detach.
    /// </summary>
    private bool detachOwnsThreadHandle;
    private bool readerEnded;

    [DllImport("kernel32.dll")]
    private static extern uint GetFileType(SafeFileHandle handle);

    /// <summary>
    /// Starts the executable with the stdio protocol argument and takes over the process, job and
    /// both pipe ends from the launcher result.
    /// </summary>
    public NativeMediaChildProcess(string executable)
    {
        var child = DetachedChild.Start(executable, [Argument]);
        process = child.Process;
        ProcessId = child.ProcessId;
        job = child.Job;
        stdin = child.TakeStdin();
        stdout = child.TakeStdout();
    }

    private NativeMediaChildProcess(
        SafeProcessHandle process,
        int processId,
        SafeFileHandle stdin,
        SafeFileHandle stdout,
        KillOnCloseJob job)
    {
        this.process = process;
        ProcessId = processId;
        this.stdin = stdin;
        this.stdout = stdout;
        this.job = job;
    }

    /// <summary>Adopts a child already owned by the launcher; no composition policy is inferred.</summary>
    public static NativeMediaChildProcess Adopt(
        SafeProcessHandle process,
        int processId,
        SafeFileHandle stdin,
        SafeFileHandle stdout,
        string executable)
    {
        // On any failure every handle passed in is disposed, so the caller gives up the process
        // and both pipes even when adoption is refused.
        KillOnCloseJob? adopted = null;
        try
        {
            // The handle must still be running and belong to the expected id, and its image path
            // must equal the full path of executable ignoring case; a helper at another path is
            // rejected.
            if (!ProcessHandles.Running(process) || ProcessHandles.Id(process) != processId)
                throw new InvalidOperationException("receiver-handoff-exited");
            if (!string.Equals(
                    ProcessHandles.ImagePath(process),
                    Path.GetFullPath(executable),
                    StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("receiver-handoff-image");
            // GetFileType returns 3 for pipes. FileType reports an invalid or closed handle as 0,
            // so such a handle fails this check too.
            if (FileType(stdin) != 3 || FileType(stdout) != 3)
                throw new InvalidOperationException("receiver-handoff-pipes");
            // A fresh kill-on-close job is bound to the adopted process. Once the instance is
            // built, adopted is cleared so the catch block does not dispose the job the new
            // instance now owns.
            adopted = new KillOnCloseJob();
            if (!adopted.Assign(process))
                throw new Win32Exception(Marshal.GetLastPInvokeError(), "receiver-handoff-job");
            var result = new NativeMediaChildProcess(process, processId, stdin, stdout, adopted);
            adopted = null;
            return result;
        }
        catch
        {
            adopted?.Dispose();
            stdin.Dispose();
            stdout.Dispose();
            process.Dispose();
            throw;
        }
    }

    private static uint FileType(SafeFileHandle handle) => handle.IsInvalid || handle.IsClosed ? 0 : GetFileType(handle);

    public int ProcessId { get; }
    /// <summary>
    /// Becomes false after End or Detach; from then on Write throws and End does nothing.
    /// </summary>
    public bool StdinOpen => stdinOpen && !detached;
    public bool Exited => exited;

    public void Start(Action<byte[]> onData, Action onEnd, Action onError, Action onExit)
    {
        // Saved so the writer thread can report stdin failures.
        this.onError = onError;
        // DangerousGetHandle is the documented child-owned view; do not dispose it through the wrapper.
        exitEvent = new ManualResetEvent(false) { SafeWaitHandle = new SafeWaitHandle(process.DangerousGetHandle(), false) };
        // Waits once on the process handle. The callback ignores exits after Detach and uses
        // exitReported, so Exited is set, the job disposed and onExit invoked at most once.
        exitWait = ThreadPool.RegisterWaitForSingleObject(
            exitEvent,
            (_, _) =>
            {
                if (detached || Interlocked.Exchange(ref exitReported, 1) != 0) return;
                // Maintain the observable Exited state even if lifecycle observers are never consumed.
                exited = true;
                job.Dispose();
                onExit();
            },
            null,
            Timeout.Infinite,
            true);
        var started = new ManualResetEventSlim();
        reader = new Thread(() =>
        {
            // Opens a handle to the reader's own OS thread so Detach can cancel a blocked ReadFile
            // with CancelSynchronousIo.
            readerThread = Win32.OpenThread(1u, false, Win32.GetCurrentThreadId());
            started.Set();
            var buffer = new byte[64 * 1024];
            try
            {
                while (!stopReading)
                {
                    if (!Win32.ReadFile(stdout, buffer, buffer.Length, out var read, nint.Zero))
                    {
                        var code = Marshal.GetLastPInvokeError();
                        // Detach cancels the read after setting stopReading, so an aborted read is
                        // expected then. An abort without stopReading is retried rather than
                        // treated as an end.
                        if (stopReading && code == ErrorOperationAborted) return;
                        if (code == ErrorOperationAborted && !stopReading) continue;
                        // A broken pipe or no-data error means the child closed its stdout and
                        // counts as a normal end; any other code is reported as an error.
                        if (code is ErrorBrokenPipe or ErrorNoData) onEnd();
                        else onError();
                        return;
                    }
                    if (read <= 0)
                    {
                        onEnd();
                        return;
                    }
                    // The range copies only the bytes read into a new array, for example 300 bytes
                    // out of the 64 KiB buffer, so onData may keep it while the buffer is reused.
                    onData(buffer[..read]);
                }
            }
            catch
            {
                if (!stopReading) onError();
            }
            finally
            {
                // Marks the reader finished and closes its thread handle unless Detach has taken
                // it over. This uses the same lock Detach uses to claim the handle.
                lock (threadHandleLock)
                {
                    readerEnded = true;
                    if (!detachOwnsThreadHandle && readerThread != 0)
                    {
                        Win32.CloseHandle(readerThread);
                        readerThread = 0;
                    }
                }
                // stdout is closed only on a normal end. When stopReading is set, Detach is
                // handing the pipe over and it must stay open.
                if (!stopReading)
                {
                    try { stdout.Dispose(); } catch { }
                }
            }
        })
        { IsBackground = true, Name = "prirovia-media-stdout" };
        reader.Start();
        // Start returns only after readerThread is stored, so a later Detach always sees the
        // reader's handle.
        started.Wait();
        writer = new Thread(() =>
        {
            var owned = false;
            try
            {
                foreach (var bytes in writes.GetConsumingEnumerable())
                {
                    // The null entry comes from End and finishes the stream.
                    if (bytes is null) break;
                    // Detach's marker ends the loop with owned set, so the finally block leaves
                    // stdin open for the detached result.
                    if (ReferenceEquals(bytes, DetachMarker))
                    {
                        owned = true;
                        break;
                    }
                    var offset = 0;
                    // WriteFile may accept only part of a buffer. For 100 bytes with 60 written,
                    // offset becomes 60 and the next call writes a 40-byte copy of the tail. A
                    // failed or zero-byte write raises an error.
                    while (offset < bytes.Length)
                    {
                        var segment = offset == 0 ? bytes : bytes[offset..];
                        if (!Win32.WriteFile(stdin, segment, segment.Length, out var written, nint.Zero) || written <= 0)
                            throw new IOException("stdin-write-failed");
                        offset += written;
                    }
                }
            }
            catch
            {
                // Errors after detaching are not reported to the old observers.
                if (!detached) onError?.Invoke();
            }
            finally
            {
                if (!owned)
                {
                    try { stdin.Dispose(); } catch { }
                }
            }
        })
        { IsBackground = true, Name = "prirovia-media-stdin" };
        writer.Start();
    }

    public void Write(byte[] bytes)
    {
        // Only enqueues; the pipe write happens on the writer thread, so a write failure surfaces
        // later through onError rather than here.
        if (!StdinOpen) throw new IOException("stdin-closed");
        writes.Add(bytes);
    }

    public void End(byte[]? bytes)
    {
        // Repeat calls, or calls after Detach, return without enqueuing. The optional final bytes
        // go ahead of the null sentinel, and CompleteAdding lets the consuming loop finish after
        // it.
        if (!StdinOpen) return;
        stdinOpen = false;
        if (bytes is not null) writes.Add(bytes);
        writes.Add(null!);
        writes.CompleteAdding();
    }

    public void Kill()
    {
        // Once detached the process belongs to the new owner, so Kill does nothing. Otherwise it
        // terminates the process with exit code 1 if the handle still reports it running.
        if (detached) return;
        try
        {
            if (ProcessHandles.Running(process)) Win32.TerminateProcess(process, 1);
        }
        catch
        {
            // Process already exited between snapshot and termination.
        }
    }

    /// <summary>Transfers the same OS objects to an adopting receiver; immediate close remains fail-fast.</summary>
    public NativeMediaDetached Detach()
    {
        // Detach is allowed once, only after Start and only while stdin is open and no exit was
        // seen. These failures are thrown before the try, so the child is not terminated for them.
        if (detached || !stdinOpen || exited || reader is null || writer is null)
            throw new InvalidOperationException("receiver-detach-invalid");
        try
        {
            // Input is stopped first. The marker lets the writer finish the bytes already queued
            // and exit without closing stdin; a writer still busy after one second aborts the
            // detach.
            stdinOpen = false;
            writes.Add(DetachMarker);
            writes.CompleteAdding();
            if (!writer.Join(1000)) throw new InvalidOperationException("receiver-detach-writer");
            bool owned;
            // Under the lock, stopReading tells the reader to treat an abort as a stop and to
            // leave stdout open. Detach takes the thread handle only if the reader has not already
            // closed it.
            lock (threadHandleLock)
            {
                stopReading = true;
                owned = !readerEnded && readerThread != 0;
                detachOwnsThreadHandle = owned;
            }
            // Runs up to 100 rounds of cancel plus a 10 ms join, roughly one second. A cancel
            // issued before the reader enters ReadFile has nothing to cancel, so it must be
            // repeated.
            for (var i = 0; i < 100 && reader.IsAlive; i++)
            {
                if (owned) Win32.CancelSynchronousIo(readerThread);
                reader.Join(10);
            }
            if (reader.IsAlive) throw new InvalidOperationException("receiver-detach-reader");
            // From here the exit callback is silenced and unregistered. A process that has already
            // exited, or an exit already reported, makes the handoff fail.
            detached = true;
            exitWait?.Unregister(null);
            if (!ProcessHandles.Running(process) || Volatile.Read(ref exitReported) != 0)
                throw new InvalidOperationException("receiver-detach-exited");
            // The result carries the same process, pipe and job handles; neither thread of this
            // instance closed them on the way out.
            return new NativeMediaDetached(process, ProcessId, stdin, stdout, job);
        }
        catch
        {
            // Any failure after detaching began terminates the child, so a half-detached process
            // does not linger. It also clears detached so Kill and exit handling work on this
            // instance again.
            detached = false;
            try { Win32.TerminateProcess(process, 1); } catch { }
            throw;
        }
        finally
        {
            // Whether detaching succeeded or not, a thread handle Detach took from the reader is
            // closed here and the ownership flag is reset.
            lock (threadHandleLock)
            {
                if (detachOwnsThreadHandle && readerThread != 0)
                {
                    Win32.CloseHandle(readerThread);
                    readerThread = 0;
                }
                detachOwnsThreadHandle = false;
            }
        }
    }
}

/// <summary>Package discovery and file eligibility for the optional native media helper.</summary>
public static class NativeMediaPackage
{
    public const string ControllerExecutable = "prirovia_desktop_controller.exe";
    public const string Untrusted = "program-source-untrusted";
    public const int DigestChunkBytes = 256 * 1024;
    /// <summary>
    /// Lowercase hex only, matching the output of Convert.ToHexStringLower in DigestAsync.
    /// </summary>
    private static readonly Regex Sha256 = new("^[0-9a-f]{64}\\z", RegexOptions.CultureInvariant);
    private static readonly Regex Revision = new("^[0-9a-f]{40}\\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// Process-wide set of reasons already reported by UnavailableRecord; access to it is locked on
    /// the set itself.
    /// </summary>
    private static readonly HashSet<string> ReportedUnavailable = [];
    /// <summary>
    /// Accepts reasons such as program-source-untrusted, which is the message of Fail, and any
    /// package reason with 1 to 40 lowercase letters or hyphens after the prefix.
    /// </summary>
    private static readonly Regex KnownReason = new("^(?:desktop-native-media-package|program-source)-[a-z-]{1,40}\\z", RegexOptions.CultureInvariant);
    private static readonly Regex VersionText = new("^[0-9A-Za-z.+-]{1,64}\\z", RegexOptions.CultureInvariant);

    /// <summary>
    /// Every verification failure uses the same message, so callers and UnavailableRecord see a
    /// single reason.
    /// </summary>
    private static Exception Fail() => new InvalidOperationException(Untrusted);

    /// <summary>Verifies bundled manifest/hash/trust and returns the verified executable with its identity.</summary>
    public static async Task<NativeMediaExecutable> VerifyAsync(
        string resourcesPath,
        string version,
        string name = ControllerExecutable)
    {
        // Only the two helper names are accepted, so name cannot select another file in the
        // component folder.
        if (name is not "prirovia_session_host.exe" and not ControllerExecutable) throw Fail();
        var root = Path.GetFullPath(resourcesPath);
        // The identity at the resources root is the reference that every other build field is
        // compared with.
        var identity = await JsonFile(Path.Combine(root, "desktop-build-identity.json"), 64 * 1024);
        var bundle = Path.Combine(root, "host-agent");
        // When a host-agent entry exists, the nested layout is used. The identity copy under
        // host-agent/resources must then have schema 1 and match the root identity on the four
        // bound fields.
        var bundled = Directory.Exists(bundle) || File.Exists(bundle);
        var resources = bundled ? Path.Combine(bundle, "resources") : root;
        var componentRoot = Path.Combine(resources, "native-session-kernel");
        var bound = new[] { "sourceRevision", "buildId", "productVersion", "protocolCompatibilityEpoch" };
        if (bundled)
        {
            var outer = await JsonFile(Path.Combine(resources, "desktop-build-identity.json"), 64 * 1024);
            if (!Same(outer["schemaVersion"], 1)) throw Fail();
            foreach (var field in bound) if (!JsonNode.DeepEquals(outer[field], identity[field])) throw Fail();
        }
        // The manifest must describe native-session-kernel with ABI 1, epoch 1, the requested
        // product version, signatures marked verified and a 40-character revision. Its bound
        // fields must also equal the root identity.
        var manifest = await JsonFile(Path.Combine(componentRoot, "component-manifest.json"), 32 * 1024);
        if (!Same(manifest["schemaVersion"], 1) || JsonShape.String(manifest["component"]) is not "native-session-kernel" ||
            !Same(manifest["abiVersion"], 1) || !IsTrue(manifest["signaturesVerified"]) ||
            !Same(identity["schemaVersion"], 1) || JsonShape.String(manifest["productVersion"]) != version ||
            !Same(manifest["protocolCompatibilityEpoch"], 1) ||
            JsonShape.String(manifest["sourceRevision"]) is not { } revision || !Revision.IsMatch(revision))
            throw Fail();
        foreach (var field in bound) if (!JsonNode.DeepEquals(manifest[field], identity[field])) throw Fail();
        var file = Path.Combine(componentRoot, name);
        // The manifest's files entry for name supplies the expected lowercase SHA-256 and size.
        if (manifest["files"] is not JsonObject files || files[name] is not JsonObject entry ||
            JsonShape.String(entry["sha256"]) is not { } sha || !Sha256.IsMatch(sha)) throw Fail();
        // Checks placement before opening: the file must be at most 128 MiB, must not be a
        // directory or reparse point, and must be reached by its real path.
        Trusted(file, 128L * 1024 * 1024);
        // The digest checks type and size again on the opened handle and hashes what it actually
        // reads. Both the manifest size and hash must match those bytes, and the handle identity
        // is returned with the path.
        var digest = await DigestAsync(file, 128L * 1024 * 1024, Fail);
        if (JsonShape.Number(entry["sizeBytes"]) != digest.Size || digest.Sha256 != sha) throw Fail();
        return new NativeMediaExecutable(file, digest.Identity);
    }

    private static bool Same(JsonNode? value, double number) => JsonShape.Number(value) == number;
    private static bool IsTrue(JsonNode? value)
    {
        // Any exception from JsonShape.Boolean counts as not true.
        try { return JsonShape.Boolean(value, Fail); } catch { return false; }
    }

    private static async Task<JsonObject> JsonFile(string file, long max)
    {
        // Size limits are checked before the whole text is read. Non-object JSON and parse errors
        // both become Fail.
        Trusted(file, max);
        try
        {
            return JsonNode.Parse(await File.ReadAllTextAsync(file)) as JsonObject ?? throw Fail();
        }
        catch (System.Text.Json.JsonException) { throw Fail(); }
    }

    private static void Trusted(string file, long max)
    {
        // Rejects missing files, directories, reparse points, empty files and files larger than
        // max.
        var info = new FileInfo(file);
        if (!info.Exists || (info.Attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0 ||
            info.Length < 1 || info.Length > max) throw Fail();
        // The final path from the handle must match the full path, ignoring case. A file reached
        // through a linked or redirected parent folder therefore fails.
        if (!string.Equals(RealPath(file), Path.GetFullPath(file), StringComparison.OrdinalIgnoreCase)) throw Fail();
    }

    /// <summary>Bounded async hash of one path-authorized regular file before it is read or connected.</summary>
    public static async Task<Digest> DigestAsync(string file, long maxBytes, Func<Exception> untrusted)
    {
        // Opened with only read sharing, so other writers are refused while the handle is open.
        // The handle is asynchronous because reads go through RandomAccess.
        using var handle = File.OpenHandle(file, FileMode.Open, FileAccess.Read, FileShare.Read, FileOptions.Asynchronous);
        long size;
        var identity = HandleIdentity(handle, out size, out var regular);
        // Type and size come from the open handle, so the checks in Trusted are repeated on the
        // object actually being read.
        if (!regular || size is < 1 || size > maxBytes) throw untrusted();
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[DigestChunkBytes];
        long total = 0;
        // Reads by absolute offset until a zero-length read. A 600 KiB file takes chunks of 256,
        // 256 and 88 KiB. If the file grows past maxBytes during the read, it fails.
        while (true)
        {
            var n = await RandomAccess.ReadAsync(handle, buffer, total);
            if (n == 0) break;
            total += n;
            if (total > maxBytes) throw untrusted();
            hash.AppendData(buffer, 0, n);
        }
        return new Digest(Convert.ToHexStringLower(hash.GetHashAndReset()), total, identity);
    }

    /// <summary>Current handle identity of a regular file, opened with full sharing.</summary>
    public static Task<string> CurrentIdentityAsync(string file)
    {
        // Reparse points and directories are refused before opening. The handle shares with
        // writers and deleters, so this works while others hold the file open.
        if ((File.GetAttributes(file) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
            throw new InvalidOperationException("verified-file-identity-unavailable");
        using var handle = File.OpenHandle(
            file,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete,
            FileOptions.None);
        var identity = HandleIdentity(handle, out _, out var regular);
        if (!regular) throw new InvalidOperationException("verified-file-identity-unavailable");
        return Task.FromResult(identity);
    }

    private static string HandleIdentity(SafeFileHandle handle, out long size, out bool regular)
    {
        // Two queries are needed. Size, attributes, volume and file index come from
        // GetFileInformationByHandle; the change time comes from the FileBasicInfo class, index 0,
        // of the Ex call.
        if (!GetFileInformationByHandle(handle, out var information))
            throw new IOException("verified-file-identity-unavailable");
        if (!GetFileInformationByHandleEx(
                handle,
                0,
                out var basic,
                (uint)Marshal.SizeOf<FileBasicInfo>()))
            throw new IOException("verified-file-identity-unavailable");
        // Joins the two 32-bit halves; for example, high 1 and low 16 give 4294967312 bytes.
        size = ((long)information.FileSizeHigh << 32) | information.FileSizeLow;
        // 0x410 is the directory and reparse-point attribute bits; a file with neither bit set
        // counts as regular.
        regular = (information.FileAttributes & 0x00000410) == 0;
        var fileId = ((ulong)information.FileIndexHigh << 32) | information.FileIndexLow;
        // A change to the volume, file index, size, last write time or change time gives a
        // different string, so comparing two identities detects a replaced or modified file.
        return $"{information.VolumeSerialNumber}:{fileId}:{size}:{basic.LastWriteTime}:{basic.ChangeTime}";
    }

    private static string RealPath(string file)
    {
        using var handle = File.OpenHandle(
            file,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete,
            FileOptions.None,
            preallocationSize: 0);
        var buffer = new char[1024];
        // Flags 0 asks for the normalized path with a drive letter. A return of 0 means failure,
        // and a value at or above the buffer size means the path does not fit.
        var length = GetFinalPathNameByHandleW(handle, buffer, (uint)buffer.Length, 0);
        if (length == 0 || length >= buffer.Length) throw Fail();
        var actual = new string(buffer, 0, (int)length);
        // Strips the long-path prefix so the result can be compared with Path.GetFullPath. For
        // example, \\?\C:\app\x.exe becomes C:\app\x.exe and \\?\UNC\srv\share\x becomes
        // \\srv\share\x.
        if (actual.StartsWith(@"\\?\UNC\", StringComparison.Ordinal)) return @"\\" + actual[8..];
        return actual.StartsWith(@"\\?\", StringComparison.Ordinal) ? actual[4..] : actual;
    }

    /// <summary>
    /// Pack 4 matches the native layout, where the three times are pairs of 32-bit words and are
    /// not 8-byte aligned; this keeps the following fields at their native offsets.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct ByHandleFileInformation
    {
        public uint FileAttributes;
        public long CreationTime;
        public long LastAccessTime;
        public long LastWriteTime;
        public uint VolumeSerialNumber;
        public uint FileSizeHigh;
        public uint FileSizeLow;
        public uint NumberOfLinks;
        public uint FileIndexHigh;
        public uint FileIndexLow;
    }

    /// <summary>
    /// Sequential layout of the basic file information: four 64-bit times followed by the
    /// attributes.
    /// </summary>
    private struct FileBasicInfo
    {
        public long CreationTime;
        public long LastAccessTime;
        public long LastWriteTime;
        public long ChangeTime;
        public uint FileAttributes;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(
        SafeFileHandle handle,
        out ByHandleFileInformation information);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandleEx(
        SafeFileHandle handle,
        int informationClass,
        out FileBasicInfo information,
        uint size);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetFinalPathNameByHandleW(
        SafeFileHandle handle,
        char[] path,
        uint length,
        uint flags);

    public sealed record Digest(string Sha256, long Size, string Identity);

    /// <summary>At most one private diagnostic per distinct canonical reason; valid version label only.</summary>
    public static JsonObject? UnavailableRecord(Exception? error, string version, string platform, bool packaged)
    {
        // A null error gives an empty message and so the reason unknown; any message not matching
        // KnownReason is also reduced to unknown.
        var raw = error?.Message ?? "";
        var reason = KnownReason.IsMatch(raw) ? raw : "unknown";
        // Each reason yields a record only the first time in the process. Two
        // program-source-untrusted failures give one record, then null.
        lock (ReportedUnavailable) if (!ReportedUnavailable.Add(reason)) return null;
        return new JsonObject
        {
            ["event"] = "controller.native-media-unavailable",
            ["reason"] = reason,
            ["version"] = VersionText.IsMatch(version) ? version : "unknown",
            ["platform"] = platform,
            ["packaged"] = packaged,
        };
    }

    /// <summary>
    /// Empties the process-wide set so each reason can be reported again.
    /// </summary>
    internal static void ResetUnavailableForTests()
    {
        lock (ReportedUnavailable) ReportedUnavailable.Clear();
    }
}
