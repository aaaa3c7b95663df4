/*
 * Launches a digest-pinned child executable and drives it over newline-delimited JSON: commands go
 * out on stdin, and replies and events come back on stdout, while stderr bytes feed a quality
 * reader. Each command gets an id and a pending entry with a timeout, and Receive settles it by
 * id. Events carrying the current native generation are routed to the single Active session, which
 * holds transport, profile, adaptive and statistics state. Session-changing calls are chained
 * through Serialize, and reader and timer callbacks are posted to the captured synchronization
 * context so that state is touched on one loop. Any protocol violation, command timeout, write
 * failure or child exit ends in Fail, which retires the child once and fails everything still
 * pending.
 */
using System.Collections;
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Prirovia.Desktop.Kernel;
using Prirovia.Desktop.Host.LoginScreen;
using Prirovia.Desktop.Host.Native;
using Prirovia.Desktop.Host.Preview;
using Prirovia.Desktop.Media;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Session;

namespace Prirovia.Desktop.Host.Kernel;

/// <summary>The media boundary: a private child process over versioned stdio. Both pipes are bounded, timers and
/// reader callbacks converge on the kernel loop, and failure retires the child.</summary>
public sealed partial class SessionKernelProcessMedia : ISessionKernelNativeMedia, IAsyncDisposable
{
    /// <summary>
    /// Bounds every outbound command line and every inbound stdout line at 192 KiB; Data also fails
    /// once more than twice this is buffered.
    /// </summary>
    const int MaxLine = 192 * 1024;
    readonly Action? onFatal;
    readonly Action<string, string>? onDiagnostic;
    readonly Action<JsonObject, object?>? onQuality;
    readonly Action<string>? onEncoderRetirement;
    /// <summary>
    /// Not readonly because Create assigns it in an object initializer after the constructor has
    /// run.
    /// </summary>
    Action<string, bool, string>? onMediaFallback;
    /// <summary>
    /// Captured at construction; when null, Post runs actions inline on whatever thread calls it.
    /// </summary>
    readonly System.Threading.SynchronizationContext? loop;
    Process? child;
    CrtStdioProcess? crtChild;
    /// <summary>
    /// Identity of the current child. Readers and callbacks compare their own token with it so
    /// output from a retired child is dropped; Fail sets it to null.
    /// </summary>
    object? childToken;
    /// <summary>
    /// The login frame pipe is the fourth CRT slot and exists only when Launch used the frame-pipe
    /// path, or when TestLoginFramePipe sets it.
    /// </summary>
    Stream? stdin, stdoutStream, stderrStream, loginFramePipe;
    /// <summary>
    /// loginFrameInFlight allows only one login frame to be outstanding at a time.
    /// </summary>
    bool loginFrameSupported, loginFrameInFlight;
    /// <summary>
    /// At most one session exists at a time, in either "prepared" or "session" mode; Stop, Dispose
    /// and Fail clear it.
    /// </summary>
    Active? active;
    /// <summary>
    /// Ordinary command ids start at 1 and count up; login frames draw from the same counter so
    /// their acks share the pending table.
    /// </summary>
    long nextId;
    /// <summary>
    /// Tv command ids start above 2^52, which keeps them apart from ordinary ids and below the 2^53
    /// safe-integer limit that Receive checks. writeGate guards writes, writing and
    /// closeAfterWrites, which Drain touches off the loop.
    /// </summary>
    private const long TvCommandIdBase = 1L << 52; readonly Lock writeGate = new();
    /// <summary>
    /// Encoded lines waiting for the single Drain loop, in send order.
    /// </summary>
    readonly Queue<byte[]> writes = new();
    /// <summary>
    /// Replies are matched here by id; Command refuses new work once 32 entries are outstanding.
    /// </summary>
    readonly Dictionary<long, Pending> pending = new();
    /// <summary>
    /// Holds stdout bytes until a newline completes a message.
    /// </summary>
    readonly MemoryStream buffered = new();
    /// <summary>
    /// Bytes queued or being written to stdin. It is updated with Interlocked because Drain runs on
    /// pool threads, and Command refuses new lines while it exceeds 256 KiB.
    /// </summary>
    long stdinQueued;
    bool writing;
    long nextTvId = TvCommandIdBase;
    /// <summary>
    /// Tv commands time out after 1.5 s and leave the child running; other commands time out after
    /// 10 s and retire it.
    /// </summary>
    const int TvCommandTimeoutMs = 1_500;
    /// <summary>
    /// Tail of the Serialize chain; it swallows faults so a failed operation does not block the
    /// next one.
    /// </summary>
    Task mutation = Task.CompletedTask;
    /// <summary>
    /// Incremented for every Start and Prepare and sent to the child; events must carry it, and it
    /// is separate from the caller's wire generation.
    /// </summary>
    long nativeGeneration;
    /// <summary>
    /// Set once by Fail and never reset, so an instance cannot launch again after a failure.
    /// </summary>
    bool closing;
    bool disposing;
    Task? disposal;
    bool preparedSupported;
    /// <summary>
    /// Replaced on each launch, then completed by the exit watcher, by the Exited handler, or
    /// immediately when the launch throws.
    /// </summary>
    TaskCompletionSource? exited;
    /// <summary>
    /// Set by CloseStdin when a drain is running, so stdin is closed only after queued lines are
    /// written.
    /// </summary>
    bool closeAfterWrites;
    TvNegotiation? tvNegotiation;
    internal bool TvDisplaySupported { get; private set; }
    /// <summary>
    /// Replaceable source of the display refresh rate; ObserveDisplay turns any exception from it
    /// into null.
    /// </summary>
    internal Func<string?, int?> DisplayRefresh { get; set; } = DisplayRefreshRate.Read;

    internal SessionKernelProcessMedia(Action? onFatal = null, Action<string, string>? onDiagnostic = null,
        Action<JsonObject, object?>? onQuality = null, Action<string>? onEncoderRetirement = null)
    {
        this.onFatal = onFatal;
        this.onDiagnostic = onDiagnostic;
        this.onQuality = onQuality;
        this.onEncoderRetirement = onEncoderRetirement;
        // Construct on the kernel loop: the current context becomes the target of every Post.
        loop = System.Threading.SynchronizationContext.Current;
    }

    internal Active? ActiveState { get => active; set => active = value; }
    internal bool PreparedSupportedState { set => preparedSupported = value; }
    internal bool LoginFrameSupportedState { set => loginFrameSupported = value; }
    internal bool Closing => closing;
    internal Process? Child => child;
    internal CrtStdioProcess? CrtChild => crtChild;

    /// <summary>True once the child has exited and been retired—the condition under which
    /// <see cref="WaitForRetirement"/> returns.</summary>
    internal bool RetirementConfirmed => closing && childToken is null && exited?.Task.IsCompletedSuccessfully == true;

    /// <summary>
    /// These hooks set pipes, commands and samples directly without a launched child;
    /// TestCommandPipe installs a dummy token so Command accepts writes.
    /// </summary>
    internal void TestLoginFramePipe(Stream pipe) { loginFramePipe = pipe; loginFrameSupported = true; }
    /// <summary>
    /// When set, Command returns this delegate's task and skips every state check, the id
    /// assignment and the write.
    /// </summary>
    internal Func<string, JsonObject, Task?>? CommandOverride { get; set; }
    internal void TestReceive(JsonObject message) => Receive(message);
    internal Task? TestCommand(string op, JsonObject body) => Command(op, body);
    internal void TestCommandPipe(Stream pipe) { childToken = new(); stdin = pipe; }
    internal void TestObserveRoute(JsonObject sample) => ObserveRoute(sample);
    internal void TestObserveSample(JsonObject sample, double now) => ObserveMedia(sample, now);
    internal void TestProfileLine(string line)
    {
        Active? current = active; if (current is null) return;
        JsonObject? profile = KernelMediaQuality.ParseProfile(line, current.NativeGeneration); if (profile is not null) current.Media.ObserveProfile(profile);
    }

    /// <summary>
    /// Exactly 64 lowercase hex digits; \z rejects a trailing newline that $ would still accept.
    /// </summary>
    [GeneratedRegex("^[a-f0-9]{64}\\z")]
    private static partial Regex Sha256Pattern();

    /// <summary>
    /// Both paths must be fully qualified. They are normalised and compared without regard to case,
    /// so "C:\a\..\b\x.exe" matches "c:\b\X.EXE".
    /// </summary>
    public static bool ExecutablePathMatches(string executable, string resolved)
    {
        if (!Path.IsPathFullyQualified(executable) || !Path.IsPathFullyQualified(resolved)) return false;
        return string.Equals(Path.GetFullPath(executable), Path.GetFullPath(resolved), StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Keeps only SystemRoot, WINDIR, TEMP and TMP, and drops null values; for example, a source
    /// holding PATH and TEMP yields only TEMP. Lookups follow the source dictionary's comparer.
    /// </summary>
    public static IReadOnlyDictionary<string, string> ProcessEnvironment(IReadOnlyDictionary<string, string> source)
    {
        Dictionary<string, string> allowed = new(StringComparer.OrdinalIgnoreCase);
        foreach (string name in new[] { "SystemRoot", "WINDIR", "TEMP", "TMP" })
            if (source.TryGetValue(name, out string? value) && value is not null) allowed[name] = value;
        return allowed;
    }

    /// <summary>
    /// Order matters: the path and digest format are checked, the file is inspected, the bytes are
    /// hashed, and only then is the instance built and launched.
    /// </summary>
    public static async Task<SessionKernelProcessMedia> Create(CreateOptions options)
    {
        // Comparing the path with itself passes only when it is fully qualified, so relative paths
        // and digests of the wrong form fail before the disk is touched.
        if (!ExecutablePathMatches(options.Executable, options.Executable) || !Sha256Pattern().IsMatch(options.Sha256 ?? ""))
            throw new InvalidOperationException("session-kernel-executable-binding-required");
        FileInfo executableFile = new(options.Executable);
        // Rejects a missing file, a symbolic link or other reparse point, and any path whose
        // resolved target differs from the given one.
        if (!executableFile.Exists || executableFile.LinkTarget is not null || (executableFile.Attributes & FileAttributes.ReparsePoint) != 0
            || !ExecutablePathMatches(options.Executable, executableFile.ResolveLinkTarget(true)?.FullName ?? executableFile.FullName))
            throw new InvalidOperationException("session-kernel-executable-path-invalid");
        string expected = options.Sha256!;
        string actual;
        // Produces lowercase hex to match the pattern above; the comparison that follows is
        // ordinal and exact.
        await using (FileStream stream = new(options.Executable, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan))
            actual = Convert.ToHexStringLower(await SHA256.HashDataAsync(stream));
        if (actual != expected) throw new InvalidOperationException("session-kernel-executable-digest-mismatch");

        SessionKernelProcessMedia media = new(options.OnFatal, options.OnDiagnostic, options.OnQuality, options.OnEncoderRetirement)
        {
            onMediaFallback = options.OnMediaFallback
        };
        // Hands the instance to the caller before Launch, so the caller already holds it while the
        // launch is pending or if it throws.
        options.OwnBeforeLaunch?.Invoke(media);
        try { await media.Launch(options.Executable, options.ExcludeVpnAdapters, options.HardwareHevc,
            options.LoginScreenFrames, options.MediaFallback); }
        catch
        {
            /* Never let a half-adopted process read as ended while its read tasks/handles are still winding down. */
            await media.WaitForRetirement();
            throw;
        }
        return media;
    }
    /// <summary>
    /// Runs the action inline when already on the loop, or when no loop was captured; otherwise
    /// queues it, so state changes happen on one thread.
    /// </summary>
    void Post(Action action)
    {
        if (loop is null || System.Threading.SynchronizationContext.Current == loop) action();
        else loop.Post(_ => action(), null);
    }
    /// <summary>
    /// Chooses the launch path, wires the three readers, and returns a task that completes only
    /// when the child's first stdout line is a valid ready message.
    /// </summary>
    Task Launch(string executable, bool excludeVpnAdapters, bool hardwareHevc, bool loginScreenFrames = false,
        IReadOnlyList<string>? mediaFallback = null)
    {
        SessionKernelDiagnostics.Emit(onDiagnostic, "kernel-native-launch-started", null);
        // The frame pipe needs both Windows and the caller's option; both operands are plain
        // bools.
        bool framePipe = OperatingSystem.IsWindows() & loginScreenFrames;
        List<string> childArgs = new();
        if (excludeVpnAdapters) childArgs.Add("--exclude-vpn-adapters");
        if (framePipe) childArgs.Add("--login-screen-frame-pipe");
        if (hardwareHevc) childArgs.Add("--hardware-hevc-v1");
        // The fallback argument is added only when the cache builds one from the remembered list.
        string? fallbackSeed = KernelMediaFallbackCache.Argument(mediaFallback ?? Array.Empty<string>());
        if (fallbackSeed is not null)
        {
            childArgs.Add(fallbackSeed);
            SessionKernelDiagnostics.Emit(onDiagnostic, "kernel-native-fallback-seeded", null);
        }
        // Copies the inherited environment into a case-insensitive map; non-string values become
        // null, and ProcessEnvironment then drops them.
        IDictionary rawEnvironment = Environment.GetEnvironmentVariables();
        Dictionary<string, string?> environment = new(StringComparer.OrdinalIgnoreCase);
        foreach (DictionaryEntry entry in rawEnvironment) environment[(string)entry.Key] = entry.Value as string;
        Dictionary<string, string> allowedEnvironment = ProcessEnvironment(environment!).ToDictionary(
            pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
        TaskCompletionSource<bool> ready = KernelLoop.Deferred<bool>();
        bool started = false;
        Action? cancelTimeout = null;
        // exitSignal pins this launch's completion source, so a late exit handler completes the
        // one it was made for.
        exited = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        TaskCompletionSource exitSignal = exited;
        // Posted to the loop: it cancels the ready timeout, fails the ready task if no ready line
        // arrived, then retires the child. Fail does nothing if retirement already happened.
        void Abort(NativeExitDiagnostics.Exit? actual) => Post(() =>
        {
            cancelTimeout?.Invoke();
            if (!started) ready.TrySetException(new InvalidOperationException("session-kernel-native-start-failed"));
            Fail(actual); });
        object token;
        if (framePipe)
        {
            CrtStdioProcess crt;
            try
            {
                // Slot 0 is stdin, slots 1 and 2 are stdout and stderr, and slot 3 is a second
                // to-child pipe that carries login frames.
                crt = CrtStdioProcess.Start(executable, childArgs,
                    [CrtSlot.ToChild, CrtSlot.FromChild, CrtSlot.FromChild, CrtSlot.ToChild],
                    new CrtStdioProcess.StartOptions
                    {
                        KillOnClose = true,
                        Environment = allowedEnvironment,
                        WorkingDirectory = Path.GetDirectoryName(executable)
                    });
            }
            catch { exitSignal.TrySetResult(); Fail(); return Task.FromException(new InvalidOperationException("session-kernel-native-launch-failed")); }
            crtChild = crt; childToken = crt; token = crt;
            stdin = crt.Pipes[0]; stdoutStream = crt.Pipes[1]; stderrStream = crt.Pipes[2]; loginFramePipe = crt.Pipes[3];
            // The exit watcher is not awaited; it completes exitSignal and then calls Abort with
            // the decoded exit.
            _ = WatchExit(crt.Process, exitSignal, crt, Abort);
        }
        else
        {
            ProcessStartInfo startInfo = new(executable)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                WorkingDirectory = Path.GetDirectoryName(executable)
            };
            foreach (string arg in childArgs) startInfo.ArgumentList.Add(arg);
            // Clearing first means the child sees only the four allowed variables.
            startInfo.Environment.Clear();
            foreach ((string key, string value) in allowedEnvironment) startInfo.Environment[key] = value;
            Process launched = new()
            {
                StartInfo = startInfo,
                EnableRaisingEvents = true
            };
            // Exit details are read from the signalled handle before completing the signal; an
            // InvalidOperationException from an unavailable handle leaves them null.
            launched.Exited += (_, _) =>
            {
                NativeExitDiagnostics.Exit? actual = null;
                try { actual = NativeExitDiagnostics.FromSignaledHandle(launched.SafeHandle.DangerousGetHandle()); }
                catch (InvalidOperationException) { }
                exitSignal.TrySetResult();
                Abort(actual);
            };
            try { launched.Start(); } catch { exitSignal.TrySetResult(); Fail(); return Task.FromException(new InvalidOperationException("session-kernel-native-launch-failed")); }
            // The token and streams are taken only after Start succeeds.
            child = launched; childToken = launched; token = launched;
            stdin = launched.StandardInput.BaseStream; stdoutStream = launched.StandardOutput.BaseStream; stderrStream = launched.StandardError.BaseStream;
        }
        // If no ready line arrives within 15 s, the ready task fails and the child is retired.
        cancelTimeout = KernelLoop.Timeout(() => { ready.TrySetException(new InvalidOperationException("session-kernel-native-start-timeout")); Fail(); }, 15000);
        // The first delegate reports the native generation only while this child is current and
        // the session is live, and null otherwise. Per-sample network status and statistics update
        // only in session mode, and every sample then feeds media, route, perf and adaptive
        // observation and the host callback.
        KernelMediaQuality.Reader quality = new(() => childToken == token && active?.Mode == "session" ? active.NativeGeneration : null,
            (sample, stream) =>
            {
                if (active?.Mode == "session")
                {
                    Active current = active;
                    (current.NetworkStatus ??= new()).Observe(sample, MonoClock.NowMs);
                    ObserveQuality(current, sample);
                }
                ObserveMedia(sample, MonoClock.NowMs); ObserveRoute(sample); ObservePerf(sample, MonoClock.NowMs); ObserveAdaptive(sample); onQuality?.Invoke(sample, stream);
            }, stage => SessionKernelDiagnostics.Emit(onDiagnostic, stage, null), onEncoderRetirement,
            (stage, code) => SessionKernelDiagnostics.Emit(onDiagnostic, stage, code),
            line =>
            {
                Active? current = active;
                if (current is { Mode: "session" }) current.Media.ObserveProfile(line);
            },
            (kind, remembered, reason) =>
            {
                SessionKernelDiagnostics.Emit(onDiagnostic, remembered ? "kernel-native-fallback-remembered" : "kernel-native-fallback-forgotten", reason);
                try { onMediaFallback?.Invoke(kind, remembered, reason); } catch { }
            });

        // The first line must be the ready event with abi 1; any other first line throws, and Data
        // turns that into Fail. Later lines go to Receive.
        ReadStdout(token, stdoutStream!, line =>
        {
            if (!started)
            {
                if (JsJson.Str(line["event"]) != "ready" || JsJson.Num(line["abi"]) != 1) throw new InvalidOperationException("native-ready-invalid");
                preparedSupported = JsJson.Num(line["preparedTransport"]) == 1;
                TvDisplaySupported = JsJson.Num(line["tvDisplay"]) == 1;
                // Login frames need both the pipe launched here and the child's advertisement.
                loginFrameSupported = framePipe && JsJson.Num(line["loginFramePipe"]) == 1;
                started = true; cancelTimeout?.Invoke(); SessionKernelDiagnostics.Emit(onDiagnostic, "kernel-native-launch-ready", null); ready.TrySetResult(true);
            }
            else Receive(line);
        });
        // Each stderr chunk is pushed on the loop; this reader does no token check.
        ReadStderr(stderrStream!, bytes => Post(() => quality.Push(bytes)));
        return ready.Task;
    }
    /// <summary>
    /// AddRef keeps the handle valid while a pool thread blocks on it; uint.MaxValue is the
    /// infinite wait. Any return other than 0 (the object signalled) faults the exit signal. The
    /// finally releases the handle, keeps the owner alive, and always reports the exit, even after
    /// a failure.
    /// </summary>
    static async Task WatchExit(Microsoft.Win32.SafeHandles.SafeProcessHandle handle, TaskCompletionSource exit, object token, Action<NativeExitDiagnostics.Exit?> onExit)
    {
        NativeExitDiagnostics.Exit? actual = null;
        bool retained = false;
        try
        {
            handle.DangerousAddRef(ref retained);
            nint raw = handle.DangerousGetHandle();
            if (await Task.Run(() => WaitForSingleObject(raw, uint.MaxValue)).ConfigureAwait(false) != 0) throw new InvalidOperationException("private-child-exit-wait-failed");
            actual = NativeExitDiagnostics.FromSignaledHandle(raw);
            exit.TrySetResult();
        }
        catch (Exception ex) { exit.TrySetException(ex); }
        finally
        {
            if (retained) handle.DangerousRelease();
            // Keeps the owning object reachable until the wait has ended.
            GC.KeepAlive(token);
            onExit(actual);
        }
    }
    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    static extern uint WaitForSingleObject(nint handle, uint milliseconds);
    /// <summary>
    /// Each chunk is copied because the 64 KiB buffer is reused by the next read. End of stream
    /// returns quietly and exit handling takes over; a read error retires the child only if the
    /// token is still current.
    /// </summary>
    async Task ReadStdout(object token, Stream stream, Action<JsonObject> deliver)
    {
        byte[] chunk = new byte[64 * 1024];
        try
        {
            while (true)
            {
                int count = await stream.ReadAsync(chunk).ConfigureAwait(false);
                if (count == 0) return;
                byte[] copy = chunk.AsSpan(0, count).ToArray();
                Post(() => Data(token, copy, deliver));
            }
        }
        catch { Post(() => { if (childToken == token) Fail(); }); }
    }
    /// <summary>
    /// Drops bytes once closing or once the token is stale, then splits the buffer on newlines and
    /// delivers each complete line in order.
    /// </summary>
    void Data(object token, byte[] bytes, Action<JsonObject> deliver)
    {
        if (closing || childToken != token) return;
        buffered.Write(bytes);
        // Fails at once past 2 × MaxLine buffered. A 200 KiB chunk without a newline passes this
        // check (204800 ≤ 393216) but then fails below, because 204800 > 196608.
        if (buffered.Length > 2 * MaxLine) { Fail(); return; }
        do
        {
            // GetBuffer exposes the underlying array, and the length limits the view to written
            // bytes.
            Span<byte> view = buffered.GetBuffer().AsSpan(0, (int)buffered.Length);
            int newline = view.IndexOf((byte)'\n');
            if (newline < 0)
            {
                if (buffered.Length > MaxLine) Fail();
                return;
            }
            // The line and the remainder are copied out, then the stream is rewritten with only
            // the remainder.
            byte[] line = view[..newline].ToArray();
            byte[] rest = view[(newline + 1)..].ToArray();
            buffered.SetLength(0);
            buffered.Write(rest);
            // A newline can arrive after an oversized line in the same buffer, so each extracted
            // line is checked again.
            if (line.Length > MaxLine) { Fail(); return; }
            try
            {
                // Non-object JSON, parse errors and exceptions thrown by deliver, including a bad
                // ready line, all retire the child.
                JsonObject message = JsJson.Parse(line) as JsonObject ?? throw new InvalidOperationException("native-message-invalid");
                deliver(message);
            }
            catch { Fail(); return; }
        } while (!closing);
    }
    /// <summary>
    /// Read errors are swallowed, and end of stream ends the loop.
    /// </summary>
    static async Task ReadStderr(Stream stream, Action<byte[]> push)
    {
        byte[] chunk = new byte[16 * 1024];
        try
        {
            while (true)
            {
                int count = await stream.ReadAsync(chunk).ConfigureAwait(false);
                if (count == 0) return;
                push(chunk.AsSpan(0, count).ToArray());
            }
        }
        catch { }
    }

    /// <summary>
    /// Runs in the Serialize chain and refuses when a session exists or the instance is closing or
    /// disposing. active is set before the command so events that arrive during start are routed to
    /// it.
    /// </summary>
    public Task Start(SessionKernelNativeSession session, SessionKernelNativeEvents events) => Serialize(async () =>
    {
        if (active is not null || closing || disposing) throw new InvalidOperationException("session-kernel-native-busy");
        Active current = new()
        {
            WireGeneration = session.Generation, NativeGeneration = ++nativeGeneration, Events = events, Mode = "session",
            TransportBinding = session.Binding, Capabilities = session.Capabilities, Tunables = session.Tunables,
            Policy = session.MediaPolicy ?? SessionMediaPolicy.Default, PlanCeiling = session.PlanCeiling,
            LanCeiling = session.LanCeiling, Perf = session.Perf ?? SessionMediaPerf.Default
        };
        active = current;
        try
        {
            await Command("start", new JsonObject
            {
                ["generation"] = current.NativeGeneration, ["binding"] = session.Binding, ["capabilities"] = session.Capabilities,
                ["ttlMs"] = session.TtlMs, ["iceServers"] = session.IceServers.DeepClone()
            });
            // Fail or Stop may have cleared the session while the command was awaited.
            if (active == current) SessionKernelDiagnostics.Emit(onDiagnostic, "kernel-native-session-started", null);
        }
        catch
        {
            // Clears the session only if it is still this one, so a newer session is left alone.
            if (active == current) active = null;
            throw;
        }
    });
    public bool SupportsPreparedTransport() => preparedSupported && !closing && !disposing;
    public bool SupportsLoginScreenFrames() => loginFrameSupported && !closing && !disposing;
    /// <summary>
    /// Also requires an answer to have arrived, which sets VideoNegotiated.
    /// </summary>
    public bool LoginScreenFrameReady(long generation) =>
        SupportsLoginScreenFrames() && active is { Mode: "session" } current && current.WireGeneration == generation && current.VideoNegotiated;

    /// <summary>
    /// Sends one frame over the frame pipe and waits for an ack, which Receive matches by id like a
    /// command reply; there is a 2.5 s timeout that retires the child.
    /// </summary>
    public async Task LoginScreenFrame(long epoch, WindowsLoginScreenFrameProjection frame, Func<bool> allowed)
    {
        Active? current = active;
        Stream? pipe = loginFramePipe;
        if (!SupportsLoginScreenFrames() || pipe is null || loginFrameInFlight || current is null || current.Mode != "session" || !allowed())
            throw new InvalidOperationException("kernel-login-frame-unavailable");
        long id = ++nextId;
        byte[] header = WindowsKernelLoginFrame.Header(id, current.NativeGeneration, epoch, frame);
        loginFrameInFlight = true;
        try
        {
            TaskCompletionSource ackCompletion = new(TaskCreationOptions.RunContinuationsAsynchronously);
            Action cancelTimeout = KernelLoop.Timeout(() =>
            {
                pending.Remove(id);
                ackCompletion.TrySetException(new TimeoutException("kernel-login-frame-timeout"));
                Fail();
            }, 2500);
            pending[id] = new Pending { Completion = ackCompletion, CancelTimeout = cancelTimeout, Operation = SessionKernelDiagnostics.NativeCommandOperation.LoginFrame };
            Task ack = ackCompletion.Task;
            // Rechecked after the pending entry exists: if the session changed or the frame is no
            // longer allowed, Fail completes the ack with an exception, and awaiting it throws.
            if (active != current || !allowed())
            {
                Fail();
                await ack;
                return;
            }
            Task send = SendLoginFrame(pipe, header, frame.Pixels);
            // Waits for both the write and the ack, so neither task is left unobserved, then
            // throws the first error found.
            foreach (Exception? error in await Task.WhenAll(Settle(send), Settle(ack)))
                if (error is not null) throw error;
            // Even an acked frame is reported as retired if the session changed meanwhile.
            if (active != current || !allowed()) throw new InvalidOperationException("kernel-login-frame-retired");
        }
        finally { loginFrameInFlight = false; }
    }
    /// <summary>
    /// Writes the header, then the pixels, then flushes; a failure retires the child on the loop
    /// and is rethrown to the caller.
    /// </summary>
    async Task SendLoginFrame(Stream pipe, byte[] header, byte[] pixels)
    {
        try
        {
            await pipe.WriteAsync(header).ConfigureAwait(false);
            await pipe.WriteAsync(pixels).ConfigureAwait(false);
            await pipe.FlushAsync().ConfigureAwait(false);
        }
        catch
        {
            Post(Fail);
            throw;
        }
    }
    /// <summary>
    /// Turns a task's outcome into a returned exception, or null, so two tasks can be awaited
    /// together.
    /// </summary>
    static async Task<Exception?> Settle(Task task)
    {
        try { await task.ConfigureAwait(false); return null; }
        catch (Exception ex) { return ex; }
    }

    /// <summary>
    /// Null unless a live session of that wire generation exists.
    /// </summary>
    public KernelHostTimingLedger? HostTiming(long generation) =>
        !closing && !disposing && active is { Mode: "session" } current && current.WireGeneration == generation ? current.Timing : null;
    /// <summary>
    /// Also null until the transport has reported connected.
    /// </summary>
    public JsonObject? NetworkStatus(long generation) =>
        !closing && !disposing && active is { Mode: "session", Connected: true } current && current.WireGeneration == generation
            ? current.NetworkStatus?.Snapshot(MonoClock.NowMs) : null;
    public bool SupportsNativeVoice() => false;

    /// <summary>
    /// The binding must match; sequence must be a safe integer of at least 1, and ttlMs a safe
    /// integer from 1 to 900000 ms (15 minutes).
    /// </summary>
    public async Task Renew(long generation, string binding, double sequence, double ttlMs)
    {
        Active current = Current(generation);
        if (current.Mode != "session" || binding != current.TransportBinding || !JsJson.IsSafeInteger(sequence) || sequence < 1
            || !JsJson.IsSafeInteger(ttlMs) || ttlMs < 1 || ttlMs > 900_000)
            throw new InvalidOperationException("session-kernel-native-renewal-invalid");
        await Command("renew", new JsonObject { ["generation"] = current.NativeGeneration, ["binding"] = binding, ["sequence"] = sequence, ["ttlMs"] = ttlMs });
        if (active != current) throw new InvalidOperationException("session-kernel-native-renewal-retired");
    }

    /// <summary>
    /// 1 to 512 printable ASCII characters from 0x21 to 0x7E, so spaces and control characters are
    /// rejected.
    /// </summary>
    [GeneratedRegex("^[\\x21-\\x7e]{1,512}\\z")]
    private static partial Regex PrintableToken();

    public async Task RefreshRelayCredential(long generation, string username, string credential)
    {
        Active current = Current(generation);
        if (current.Mode != "session" || username is null || credential is null || !PrintableToken().IsMatch(username) || !PrintableToken().IsMatch(credential))
            throw new InvalidOperationException("session-kernel-native-relay-credential-invalid");
        await Command("relay-credential", new JsonObject { ["generation"] = current.NativeGeneration, ["username"] = username, ["credential"] = credential });
        if (active != current) throw new InvalidOperationException("session-kernel-native-relay-credential-retired");
    }

    /// <summary>
    /// Creates a transport-only session with no capabilities; this needs the child's prepared
    /// support and no existing session.
    /// </summary>
    public Task Prepare(SessionKernelNativeTransport transport, SessionKernelNativeEvents events) => Serialize(async () =>
    {
        if (!SupportsPreparedTransport() || active is not null) throw new InvalidOperationException("session-kernel-native-prepare-unavailable");
        Active current = new()
        {
            WireGeneration = transport.Generation, NativeGeneration = ++nativeGeneration, Events = events, Mode = "prepared",
            TransportBinding = transport.Binding, Capabilities = 0
        };
        active = current;
        try
        {
            await Command("prepare", new JsonObject
            {
                ["generation"] = current.NativeGeneration, ["binding"] = transport.Binding, ["ttlMs"] = transport.TtlMs,
                ["iceServers"] = transport.IceServers.DeepClone()
            });
        }
        catch
        {
            if (active == current) active = null;
            throw;
        }
    });
    /// <summary>
    /// Ready means prepared mode, a connected transport and an open control channel, for that wire
    /// generation.
    /// </summary>
    public bool PreparedReady(long generation) =>
        SupportsPreparedTransport() && active is { Mode: "prepared", Connected: true, ControlOpen: true } current && current.WireGeneration == generation;

    /// <summary>
    /// The prepared Active is shallow-copied, so the native generation and transport flags
    /// (Connected, ControlOpen, ReadyEmitted) carry over while session-level state is replaced.
    /// </summary>
    public Task Activate(long transportGeneration, string transportBinding, SessionKernelNativeSession session, SessionKernelNativeEvents events) => Serialize(async () =>
    {
        Active prepared = Current(transportGeneration);
        if (!PreparedReady(transportGeneration) || prepared.TransportBinding != transportBinding)
            throw new InvalidOperationException("session-kernel-native-prepared-binding-unavailable");
        Active current = prepared.With(next =>
        {
            next.WireGeneration = session.Generation;
            next.Mode = "session";
            next.TransportBinding = session.Binding;
            next.Events = events;
            // Video stays unnegotiated while the activate command is pending, so
            // LoginScreenFrameReady reports false until it succeeds.
            next.VideoNegotiated = false;
            next.Capabilities = session.Capabilities;
            next.Tunables = session.Tunables;
            next.Stats = new SessionQualityStats();
            next.SwitchReasons = new Dictionary<string, int>();
            next.LastBytesSent = null;
            next.LastSampleUs = null;
            next.Policy = session.MediaPolicy ?? SessionMediaPolicy.Default;
            next.Media = new HostMediaState();
            next.V2Request = null;
            next.V2Applied = null;
        });
        active = current;
        try
        {
            await Command("activate", new JsonObject
            {
                ["generation"] = current.NativeGeneration, ["transportBinding"] = transportBinding, ["sessionGeneration"] = session.Generation,
                ["binding"] = session.Binding, ["capabilities"] = session.Capabilities, ["ttlMs"] = session.TtlMs
            });
            if (active == current)
            {
                // On success the prepared session's negotiation state comes back.
                current.VideoNegotiated = prepared.VideoNegotiated;
                SessionKernelDiagnostics.Emit(onDiagnostic, "kernel-native-session-started", null);
            }
        }
        catch
        {
            // After a failed activate, a stop is sent for the native generation; if that also
            // fails, the child is retired. Either way the original error is rethrown.
            if (active == current) active = null;
            try { await Command("stop", new JsonObject { ["generation"] = current.NativeGeneration }); }
            catch { Fail(); }
            throw;
        }
    });

    /// <summary>
    /// No mode check here: offers are accepted for prepared transports as well as sessions.
    /// </summary>
    public async Task Offer(long generation, string sdp)
    {
        Active current = Current(generation);
        await Command("offer", new JsonObject { ["generation"] = current.NativeGeneration, ["sdp"] = sdp });
    }
    public async Task Ice(long generation, JsonObject candidate)
    {
        Active current = Current(generation);
        // Both sdpMid and sdpMLineIndex are required; the candidate text may be absent.
        if (candidate["sdpMid"] is null || candidate["sdpMLineIndex"] is null)
            throw new InvalidOperationException("session-kernel-native-ice-binding-required");
        await Command("ice", new JsonObject
        {
            ["generation"] = current.NativeGeneration, ["mid"] = candidate["sdpMid"]!.DeepClone(),
            ["mline"] = candidate["sdpMLineIndex"]!.DeepClone(), ["candidate"] = candidate["candidate"]?.DeepClone()
        });
    }
    public async Task ControlReply(long generation, string payload)
    {
        Active current = Current(generation);
        if (current.Mode != "session") throw new InvalidOperationException("session-kernel-native-input-not-permitted");
        await Command("reply", new JsonObject { ["generation"] = current.NativeGeneration, ["payload"] = payload });
    }
    public async Task ServiceReply(long generation, string payload)
    {
        Active current = Current(generation);
        // Payloads above 65536 bytes, as counted by HostJs.ByteLength, are refused.
        if (current.Mode != "session" || HostJs.ByteLength(payload) > 65536) throw new InvalidOperationException("session-kernel-service-not-permitted");
        await Command("service-reply", new JsonObject { ["generation"] = current.NativeGeneration, ["payload"] = payload });
        if (active != current) throw new InvalidOperationException("session-kernel-service-retired");
    }

    /// <summary>
    /// 1 to 16 lowercase hex characters.
    /// </summary>
    [GeneratedRegex("^[a-f0-9]{1,16}\\z")]
    private static partial Regex WindowHex();

    public async Task SetPreviewPolicy(long generation, KernelPreviewPolicy policy)
    {
        Active current = Current(generation);
        // Capability bit 16 gates preview. The budget must be a non-negative safe integer, the
        // rate must be from 1 B/s to 1 GiB/s, and at most 64 excluded ports are allowed, each from
        // 1 to 65535.
        if (current.Mode != "session" || (current.Capabilities & 16) == 0 || policy.RelayBudgetBytes < 0 || !JsJson.IsSafeInteger(policy.RelayBudgetBytes)
            || policy.RelayBytesPerSecond < 1 || policy.RelayBytesPerSecond > 1024L * 1024 * 1024 || policy.ExcludedPorts.Count > 64
            || policy.ExcludedPorts.Any(port => port < 1 || port > 65535))
            throw new InvalidOperationException("session-kernel-preview-policy-invalid");
        await Command("preview-policy", new JsonObject
        {
            ["generation"] = current.NativeGeneration, ["enabled"] = policy.Enabled, ["relayBudgetBytes"] = policy.RelayBudgetBytes,
            ["relayBytesPerSecond"] = policy.RelayBytesPerSecond,
            ["excludedPorts"] = new JsonArray(policy.ExcludedPorts.Select(port => (JsonNode?)port).ToArray())
        });
        if (active != current) throw new InvalidOperationException("session-kernel-preview-retired");
    }
    public async Task SelectSource(long generation, double sourceEpoch, string windowHex)
    {
        Active current = Current(generation);
        // Source epochs must be safe integers of at least 2.
        if (current.Mode != "session" || !JsJson.IsSafeInteger(sourceEpoch) || sourceEpoch < 2 || windowHex is null || !WindowHex().IsMatch(windowHex))
            throw new InvalidOperationException("session-kernel-source-invalid");
        await Command("source", new JsonObject { ["generation"] = current.NativeGeneration, ["sourceEpoch"] = sourceEpoch, ["window"] = windowHex });
        if (active != current) throw new InvalidOperationException("session-kernel-source-retired");
        // A window of "0" clears the selection, so the refresh read falls back to a null window.
        current.SourceWindow = windowHex == "0" ? null : windowHex;
        // A forced refresh read; if the rate changed, a V2 profile is resolved and sent again.
        ObserveDisplay(current, MonoClock.NowMs, true);
    }
    public async Task SelectMonitor(long generation, long sourceEpoch, string monitorHex)
    {
        Active current = Current(generation);
        if (current.Mode != "session" || !JsJson.IsSafeInteger(sourceEpoch) || sourceEpoch < 2 || !WindowHex().IsMatch(monitorHex))
            throw new InvalidOperationException("session-kernel-display-invalid");
        await Command("monitor", new JsonObject { ["generation"] = current.NativeGeneration, ["sourceEpoch"] = sourceEpoch, ["monitor"] = monitorHex });
        if (active != current) throw new InvalidOperationException("session-kernel-display-retired");
        current.SourceWindow = null;
        ObserveDisplay(current, MonoClock.NowMs, true);
    }

    /// <summary>
    /// A legacy profile has no adaptive engine: adaptive runs as its fixed start rung, and the plan
    /// relay cap rides along while the path is relayed. A V2 profile is resolved by
    /// SetMediaProfileV2.
    /// </summary>
    public async Task SetMediaProfile(long generation, KernelMediaProfile profile)
    {
        Active current = Current(generation);
        if (current.Mode != "session") throw new InvalidOperationException("session-kernel-profile-invalid");
        if (profile.V2 is not null)
        {
            await SetMediaProfileV2(current, profile);
            return;
        }
        // Fixed pins an adaptive request to its start rung, since this path runs no engine.
        KernelMediaProfile fixedProfile = AdaptiveMediaQuality.Fixed(profile);
        JsonObject body = new() { ["generation"] = current.NativeGeneration, ["quality"] = fixedProfile.Quality, ["maxFps"] = fixedProfile.MaxFps };
        AddCeiling(current, body);
        await Command("profile", body);
        if (active != current) throw new InvalidOperationException("session-kernel-profile-retired");
        // The discarded engine's switch counts are folded into the session totals first.
        if (current.Adaptive is { } previous) KeepSwitches(current, previous);
        current.Adaptive = null;
        current.V2Request = null;
        current.V2Applied = null;
        current.Profile = fixedProfile;
        // The cap is sent only when the route is known to be relayed and a plan cap exists;
        // otherwise 0 is recorded.
        bool relayBound = current.RelayRoute.GetValueOrDefault() && current.RelayCapKbps is not null;
        current.Media.Asked(fixedProfile.MaxFps, relayBound ? current.RelayCapKbps!.Value : 0, [], relayBound);
        current.Media.Applied(HostMediaState.RequestedOf(profile));
    }
    /// <summary>
    /// Sends the profile for a new adaptive level. A step the child rejects is handed back to the
    /// engine, which reverts to the previous level.
    /// </summary>
    void ApplyAdaptive(Active current, AdaptiveMediaQuality engine, AdaptiveMediaLevel level)
    {
        // Ignores steps from a stale session or replaced engine, or when no V2 request is held.
        if (active != current || current.Adaptive != engine || current.V2Request is not KernelMediaProfile requested) return;
        HostMediaRequest request = Resolve(current, requested, level);
        // The handler captures the profile in effect before this step, so a rejection can restore
        // it.
        EngineRejectionHandler handler = new() { Owner = this, current = current, engine = engine, previous = current.Profile };
        current.Profile = new KernelMediaProfile(request.Quality, request.Fps);
        current.V2Applied = request;
        current.Media.Asked(request.Fps, request.CapKbps, request.Limits, request.RelayBound);
        // Not awaited: the continuation runs on the pool and posts any restore back to the loop.
        Command("profile", request.KernelBody(current.NativeGeneration)).ContinueWith(handler.OnCommandCompleted, TaskScheduler.Default);
    }
    /// <summary>
    /// The LAN route matters only under a LAN ceiling. Only the selected pair tells the route; a
    /// change is reported and returns true so the profile is resolved again.
    /// </summary>
    bool ObserveLanRoute(Active current, JsonObject sample)
    {
        // Only a sample with selected_pair 1 says which route is in use, and only when a LAN
        // ceiling exists.
        if (current.LanCeiling is null || JsJson.Num(sample["selected_pair"]) != 1) return false;
        bool lan = MediaLanCeiling.LanRouteOf(sample);
        if (lan == current.LanRoute) return false;
        current.LanRoute = lan;
        SessionKernelDiagnostics.Emit(onDiagnostic, lan ? "media-lan-route-on" : "media-lan-route-off", null);
        return true;
    }

    async Task SetMediaProfileV2(Active current, KernelMediaProfile profile)
    {
        // Refreshes the display rate without reapplying, since this call resolves a new request
        // anyway.
        ObserveDisplay(current, MonoClock.NowMs, true, false);
        MediaStateApplied applied = current.Media.AppliedState();
        // Uses the applied height, or else infers one from the current quality: "4k" gives 2160,
        // "2k" or "2kw" gives 1440, any other value gives 1080, and no profile gives null.
        int? height = applied.Height ?? (current.Profile?.Quality switch
        {
            "4k" => 2160,
            "2k" or "2kw" => 1440,
            null => null,
            _ => 1080
        });
        int? maxFps = applied.MaxFps ?? current.Profile?.MaxFps;
        // When switching into adaptive from a non-adaptive state while the host is overloaded, a
        // host ceiling step is recorded from the current height and floored fps, so the new engine
        // starts under it.
        if (profile.V2?.Quality == "adaptive" && !AdaptiveV2(current) && current.HostPerf.Overloaded && height is int ceilingHeight && maxFps is int ceilingFps)
            current.Device = MediaPerf.CeilingStep(current.Device ?? MediaPerf.CeilingStart(current.Perf),
                DeviceCeilingEvent.Host(MonoClock.NowMs, true, ceilingHeight, MediaPolicy.FloorMediaFps(ceilingFps)), current.Perf);
        AdaptiveMediaQuality? engine = AdaptiveEngine(current, profile);
        HostMediaRequest request = Resolve(current, profile, engine?.Current);
        // The command is sent first; state is committed only if it succeeds and the session is
        // unchanged.
        await Command("profile", request.KernelBody(current.NativeGeneration));
        if (active != current) throw new InvalidOperationException("session-kernel-profile-retired");
        current.Profile = new KernelMediaProfile(request.Quality, request.Fps);
        current.V2Request = profile;
        current.V2Applied = request;
        AdaptiveMediaQuality? previous = current.Adaptive;
        if (previous is not null && previous != engine) KeepSwitches(current, previous);
        current.Adaptive = engine;
        if (engine is not null)
        {
            current.AdaptiveUsed = true;
            IReadOnlyList<AdaptiveMediaLevel> ladder = engine.Ladder();
            // The top rung's fps is recorded as the adaptive maximum.
            current.AdaptiveMaxFps = ladder[ladder.Count - 1].Fps;
        }
        current.Media.Asked(request.Fps, request.CapKbps, request.Limits, request.RelayBound);
        current.Media.Applied(HostMediaState.RequestedOf(profile));
    }
    static HostMediaRequest Resolve(Active current, KernelMediaProfile profile, AdaptiveMediaLevel? level) =>
        HostMediaRequest.Resolve(profile, level, current.RelayRoute.GetValueOrDefault(), current.RelayCapKbps, current.DisplayHz, current.Policy, current.LanCeiling, current.LanRoute);
    /// <summary>
    /// Returns null unless adaptive is requested. It resolves the LAN-adjusted profile and fps,
    /// clamps the height to 1080–2160 (720 becomes 1080, 2880 becomes 2160), and applies any
    /// existing device ceiling.
    /// </summary>
    static AdaptiveMediaQuality? AdaptiveEngine(Active current, KernelMediaProfile profile)
    {
        if (profile.V2?.Quality != "adaptive") return null;
        KernelMediaProfile effective = HostMediaRequest.Effective(profile, current.LanCeiling, current.LanRoute);
        SessionMediaPolicy policy = current.Policy;
        int fps = MediaPolicy.ResolveMediaFps(effective.V2!.MaxFps, effective.PlanMaxFps, false, current.DisplayHz, policy).Fps;
        double now = MonoClock.NowMs;
        AdaptiveMediaQuality engine = new(Math.Clamp(effective.AdaptiveMaxHeight, 1080, 2160), fps, current.RelayCapKbps,
            current.RelayRoute.GetValueOrDefault(), now, current.Tunables, policy.RelayMaxFps,
            level => HostMediaRequest.ModeCapKbps(effective, level, current.DisplayHz, policy), policy.AdaptiveMemory, current.Perf.Enabled);
        if (current.Device is { } device && MediaPerf.CeilingOf(device) is MediaDeviceCeiling ceiling)
            engine.SetDeviceCeiling(ceiling, now, CeilingReason(device));
        return engine;
    }
    /// <summary>
    /// "receiver" only when the latest step is tagged receiver; no steps, or any other tag, gives
    /// "cpu".
    /// </summary>
    static string CeilingReason(DeviceCeilingState device) =>
        device.Steps.Count > 0 && device.Steps[device.Steps.Count - 1].Item2 == "receiver" ? "receiver" : "cpu";
    static bool AdaptiveV2(Active current) =>
        current.V2Request is KernelMediaProfile requested && requested.V2?.Quality == "adaptive" && current.Adaptive is not null;

    /// <summary>
    /// Host performance restarts whenever the profile object changes. Counters must be finite and
    /// non-negative, or the baseline is dropped. Deltas are used only when every counter moved
    /// forward within 60 s. Example: time 10,000,000 → 11,000,000 µs, frames 300 → 360, drops 0 → 2
    /// gives a 1000 ms interval with 62 offered, 2 dropped and 60 encoded.
    /// </summary>
    void ObservePerf(JsonObject sample, double now)
    {
        Active? current = active;
        if (current is null || current.Mode != "session") return;
        if (current.PerfProfile != current.Profile)
        {
            current.PerfProfile = current.Profile;
            current.HostPerf = HostPerfState.Start;
        }
        if (Counter("time_us") is not double timeUs || Counter("frames_encoded") is not double frames || Counter("total_encode_seconds") is not double encodeSeconds)
        {
            current.PerfBaseline = null;
            return;
        }
        double drops = Counter("encoder_drop_backpressure").GetValueOrDefault();
        (double, double, double, double)? baseline = current.PerfBaseline;
        // The baseline always advances, so a rejected interval is measured from this sample next
        // time.
        current.PerfBaseline = (timeUs, frames, encodeSeconds, drops);
        if (baseline is not { } last || timeUs <= last.Item1 || timeUs - last.Item1 > 60_000_000 || frames < last.Item2
            || encodeSeconds < last.Item3 || drops < last.Item4)
            return;
        double encoded = frames - last.Item2, dropped = drops - last.Item4;
        // Encode time is converted from seconds to milliseconds.
        HostPerfSample perf = new((timeUs - last.Item1) / 1000, encoded + dropped, dropped, encoded, (encodeSeconds - last.Item3) * 1000, JsJson.Str(sample["limited_by"]));
        current.HostPerf = MediaPerf.HostStep(current.HostPerf, perf, current.Perf);
        // Device ceilings are tracked only while an adaptive V2 engine runs.
        if (!AdaptiveV2(current) || current.Adaptive is not { } engine) return;
        current.Device = MediaPerf.CeilingStep(current.Device ?? MediaPerf.CeilingStart(current.Perf),
            DeviceCeilingEvent.Host(now, current.HostPerf.Overloaded, engine.Current.Height, engine.Current.Fps), current.Perf);
        ApplyDeviceCeiling(current, now);

        double? Counter(string key) => JsJson.Num(sample[key]) is double value && double.IsFinite(value) && value >= 0 ? value : null;
    }
    /// <summary>
    /// SetDeviceCeiling returns a level only when the engine must move; that level is then sent.
    /// </summary>
    void ApplyDeviceCeiling(Active current, double now)
    {
        if (current.Adaptive is not { } engine || current.Device is not { } device) return;
        if (engine.SetDeviceCeiling(MediaPerf.CeilingOf(device), now, CeilingReason(device)) is AdaptiveMediaLevel level)
            ApplyAdaptive(current, engine, level);
    }
    /// <summary>
    /// Stale generations are ignored silently, and MediaPerf.Accept rate-limits feedback against
    /// the last accepted time.
    /// </summary>
    public void MediaFeedback(long generation, MediaReceiverFeedback feedback)
    {
        if (closing || disposing || active is not { Mode: "session" } current || current.WireGeneration != generation) return;
        double now = MonoClock.NowMs;
        if (!MediaPerf.Accept(current.FeedbackAt, now)) return;
        current.FeedbackAt = now;
        if (!AdaptiveV2(current)) return;
        current.Device = MediaPerf.CeilingStep(current.Device ?? MediaPerf.CeilingStart(current.Perf), DeviceCeilingEvent.Receiver(now, feedback), current.Perf);
        ApplyDeviceCeiling(current, now);
    }
    internal void TestObservePerf(JsonObject sample, double now) => ObservePerf(sample, now);

    /// <summary>
    /// Resolves the current request again and always records what was asked. The command is skipped
    /// when the serialized profile is unchanged. On failure the previous profile pair is restored,
    /// unless a newer request has already replaced this one.
    /// </summary>
    void ReapplyV2(Active current)
    {
        if (current.V2Request is not KernelMediaProfile requested) return;
        HostMediaRequest request = Resolve(current, requested, current.Adaptive?.Current);
        (KernelMediaProfile? Profile, HostMediaRequest? Applied) previous = (current.Profile, current.V2Applied);
        current.V2Applied = request;
        current.Media.Asked(request.Fps, request.CapKbps, request.Limits, request.RelayBound);
        if (previous.Applied is not null && JsJson.Stringify(previous.Applied.ProfileJson()) == JsJson.Stringify(request.ProfileJson())) return;
        current.Profile = new KernelMediaProfile(request.Quality, request.Fps);
        Command("profile", request.KernelBody(current.NativeGeneration)).ContinueWith(task =>
        {
            // Reading Exception marks a fault as observed.
            _ = task.Exception;
            if (!task.IsFaulted) return;
            Post(() =>
            {
                if (active != current || current.V2Applied != request) return;
                (current.Profile, current.V2Applied) = previous;
                if (previous.Applied is { } applied) current.Media.Asked(applied.Fps, applied.CapKbps, applied.Limits, applied.RelayBound);
            });
        }, TaskScheduler.Default);
    }
    /// <summary>
    /// Reads at most once every 2 s unless forced; DisplayReadAt starts at negative infinity, so
    /// the first read always happens. Only a changed rate triggers a reapply.
    /// </summary>
    void ObserveDisplay(Active current, double now, bool force = false, bool reapply = true)
    {
        if (!force && now - current.DisplayReadAt < 2000) return;
        current.DisplayReadAt = now;
        int? hz;
        try { hz = DisplayRefresh(current.SourceWindow); }
        catch { hz = null; }
        if (hz == current.DisplayHz) return;
        current.DisplayHz = hz;
        if (reapply) ReapplyV2(current);
    }
    void ObserveMedia(JsonObject sample, double now)
    {
        Active? current = active;
        if (current is null || current.Mode != "session") return;
        current.Media.ObserveSample(sample);
        ObserveDisplay(current, now);
    }
    public JsonObject? MediaState(long generation)
    {
        if (closing || disposing || active is not { Mode: "session" } current || current.WireGeneration != generation) return null;
        // The first state query forces a display read.
        if (current.DisplayReadAt == double.NegativeInfinity) ObserveDisplay(current, MonoClock.NowMs, true);
        (bool, bool) limits = MediaPerf.HostLimits(current.Perf, current.HostPerf.Overloaded, AdaptiveV2(current), current.Device, current.Adaptive?.Top);
        return current.Media.State(current.DisplayHz, true, MediaLanCeiling.StateCeiling(current.PlanCeiling, current.LanCeiling, current.LanRoute), limits, true, true).ToJson();
    }
    static void KeepSwitches(Active current, AdaptiveMediaQuality engine)
    {
        SessionQualitySwitches switches = engine.Switches;
        current.SwitchUps += switches.Up;
        current.SwitchDowns += switches.Down;
        foreach ((string reason, int count) in switches.Reasons)
            current.SwitchReasons[reason] = current.SwitchReasons.GetValueOrDefault(reason) + count;
    }
    /// <summary>
    /// RTT prefers a positive local value over the remote one and is stored in milliseconds.
    /// Bitrate comes from the bytes_sent delta: 1,250,000 bytes over 1,000,000 µs gives 10,000
    /// kbps. With no previous byte count, target_bps/1000 is used instead.
    /// </summary>
    static void ObserveQuality(Active current, JsonObject sample)
    {
        SessionQualityStats stats = current.Stats;
        double? rtt = JsJson.Num(sample["rtt_seconds"]) is double localRtt && localRtt > 0 ? localRtt : JsJson.Num(sample["remote_rtt_seconds"]);
        if (rtt is double seconds && seconds > 0) stats.Rtt(seconds * 1000);
        stats.LossFraction(JsJson.Num(sample["remote_fraction_lost"]));
        stats.Height(JsJson.Num(sample["height"]));
        if (JsJson.Num(sample["selected_pair"]) == 1)
            stats.Route(SessionQualityReport.RouteOf(JsJson.Str(sample["local_type"]), JsJson.Str(sample["remote_type"])));
        double? bytesSent = JsJson.Num(sample["bytes_sent"]);
        double? timeUs = JsJson.Num(sample["time_us"]);
        if (bytesSent is double bytes && timeUs is double time && current.LastBytesSent is double lastBytes && current.LastSampleUs is double lastTime
            && bytes >= lastBytes && time > lastTime && time - lastTime <= 60_000_000)
            stats.BitrateKbps((bytes - lastBytes) * 8 / ((time - lastTime) / 1_000_000) / 1000);
        else if (current.LastBytesSent is null && JsJson.Num(sample["target_bps"]) is double target && target > 0)
            stats.BitrateKbps(target / 1000);
        // Overwritten even with null, so a sample without counters restarts the delta chain.
        current.LastBytesSent = bytesSent;
        current.LastSampleUs = timeUs;
    }
    /// <summary>
    /// Totals combine the kept counts with the live engine's; the reasons map is copied so the
    /// session's own counts stay unchanged.
    /// </summary>
    public HostSessionQuality? SessionQuality(long generation)
    {
        Active? current = active;
        if (current is null || current.Mode != "session" || current.WireGeneration != generation) return null;
        int ups = current.SwitchUps, downs = current.SwitchDowns;
        Dictionary<string, int> reasons = new(current.SwitchReasons);
        if (current.Adaptive is { } engine)
        {
            SessionQualitySwitches switches = engine.Switches;
            ups += switches.Up;
            downs += switches.Down;
            foreach ((string reason, int count) in switches.Reasons) reasons[reason] = reasons.GetValueOrDefault(reason) + count;
        }
        SessionQualityStats stats = current.Stats;
        return new HostSessionQuality(current.AdaptiveUsed, current.AdaptiveMaxFps, stats.Route(), stats.RttAvgMs, stats.RttP90Ms, stats.BitrateKbpsAvg,
            stats.LossPercent, stats.Resolutions.ToArray(), new SessionQualitySwitches(ups, downs, reasons));
    }
    internal void TestObserveQuality(JsonObject sample)
    {
        Active? current = active;
        if (current is { Mode: "session" }) ObserveQuality(current, sample);
    }
    /// <summary>
    /// No mode check: a prepared session of that generation also answers, and it has no engine.
    /// </summary>
    internal AdaptiveMediaQuality? Adaptive(long generation)
    {
        Active? current = active;
        return current is null || current.WireGeneration != generation ? null : current.Adaptive;
    }
    void ObserveAdaptive(JsonObject sample, double? now = null)
    {
        Active? current = active;
        if (current is null || current.Mode != "session" || current.Adaptive is not { } engine) return;
        // A path change is reported to the engine before the sample is observed.
        if (current.PathWatch.Observe(sample)) engine.NetworkChanged();
        if (engine.Observe(AdaptiveMediaSample.From(sample), now ?? MonoClock.NowMs) is AdaptiveMediaLevel level)
            ApplyAdaptive(current, engine, level);
    }
    internal void TestObserveAdaptive(JsonObject sample, double now) => ObserveAdaptive(sample, now);

    public async Task RequestH264Fallback(long generation)
    {
        Active current = Current(generation);
        if (current.Mode != "session") throw new InvalidOperationException("session-kernel-codec-fallback-invalid");
        await Command("codec-h264", new JsonObject { ["generation"] = current.NativeGeneration });
        if (active != current) throw new InvalidOperationException("session-kernel-codec-fallback-retired");
    }
    public async Task SetCaptureCursor(long generation, bool capture)
    {
        Active current = Current(generation);
        if (current.Mode != "session") throw new InvalidOperationException("session-kernel-cursor-invalid");
        await Command("cursor", new JsonObject { ["generation"] = current.NativeGeneration, ["captureCursor"] = capture });
        if (active != current) throw new InvalidOperationException("session-kernel-cursor-retired");
    }
    /// <summary>
    /// Null removes the cap; otherwise it must be 500–1,000,000 kbps. Nothing is sent here; the
    /// value is read on the next profile resolve or route change.
    /// </summary>
    public void SetPlanRelayCeiling(long generation, int? relayMaxBitrateKbps)
    {
        Active current = Current(generation);
        if (relayMaxBitrateKbps is int kbps && (kbps < 500 || kbps > 1_000_000))
            throw new InvalidOperationException("session-kernel-plan-ceiling-invalid");
        current.RelayCapKbps = relayMaxBitrateKbps;
        current.RelayCapSet = true;
    }
    static void AddCeiling(Active current, JsonObject body)
    {
        // The cap is added only when the route is known to be relayed.
        if (current.RelayRoute.GetValueOrDefault() && current.RelayCapKbps is int cap) body["maxBitrateKbps"] = cap;
    }
    /// <summary>
    /// A LAN route change wins: it records relay state, then restarts adaptive or reapplies.
    /// Otherwise only a change in relay state matters. Legacy profiles resend with or without the
    /// cap, and the handler reverts the route if the child rejects it.
    /// </summary>
    void ObserveRoute(JsonObject sample)
    {
        Active? current = active;
        if (current is null || current.Mode != "session") return;
        bool? relay = AdaptiveMediaSample.RelayOf(sample);
        if (ObserveLanRoute(current, sample))
        {
            if (relay is bool lanRelay) current.RelayRoute = lanRelay;
            if (current.V2Request is KernelMediaProfile requested && requested.V2?.Quality == "adaptive")
            {
                RestartAdaptive(current, requested);
                return;
            }
            ReapplyV2(current);
            return;
        }
        // An unknown route is ignored; since RelayRoute starts as null, the first known route
        // counts as a change.
        if (relay is not bool isRelay || current.RelayRoute == isRelay) return;
        bool wasRelay = current.RelayRoute.GetValueOrDefault();
        current.RelayRoute = isRelay;
        if (current.V2Request is not null)
        {
            ReapplyV2(current);
            return;
        }
        // Without a legacy profile or a cap, the route is recorded and nothing is sent.
        if (current.Profile is not KernelMediaProfile profile || current.RelayCapKbps is null) return;
        current.Media.Asked(profile.MaxFps, isRelay ? current.RelayCapKbps.Value : 0, current.Media.Resolved, isRelay);
        JsonObject body = new() { ["generation"] = current.NativeGeneration, ["quality"] = profile.Quality, ["maxFps"] = profile.MaxFps };
        AddCeiling(current, body);
        RelayProfileHandler handler = new() { Owner = this, current = current, profile = profile, wasRelay = wasRelay };
        Command("profile", body).ContinueWith(handler.OnCommandCompleted, TaskScheduler.Default);
    }
    /// <summary>
    /// Builds a fresh engine for the new route, keeps the old engine's switch counts, and sends the
    /// starting level. The caller has already checked that adaptive is requested.
    /// </summary>
    void RestartAdaptive(Active current, KernelMediaProfile profile)
    {
        AdaptiveMediaQuality engine = AdaptiveEngine(current, profile)!;
        if (current.Adaptive is { } previous) KeepSwitches(current, previous);
        current.Adaptive = engine;
        current.AdaptiveUsed = true;
        IReadOnlyList<AdaptiveMediaLevel> ladder = engine.Ladder();
        current.AdaptiveMaxFps = ladder[ladder.Count - 1].Fps;
        ApplyAdaptive(current, engine, engine.Current);
    }
    public Task SetInitialMediaProfile(long generation, KernelMediaProfile profile) => SetMediaProfile(generation, profile);
    public async Task ResetDesktop(long generation, double sourceEpoch)
    {
        Active current = Current(generation);
        if (current.Mode != "session" || !JsJson.IsSafeInteger(sourceEpoch) || sourceEpoch < 2)
            throw new InvalidOperationException("session-kernel-desktop-invalid");
        await Command("desktop", new JsonObject { ["generation"] = current.NativeGeneration, ["sourceEpoch"] = sourceEpoch });
        if (active != current) throw new InvalidOperationException("session-kernel-desktop-retired");
        current.SourceWindow = null;
        ObserveDisplay(current, MonoClock.NowMs, true);
    }
    /// <summary>
    /// Mismatched generations are ignored. The session is cleared before the stop is sent, so its
    /// later events are dropped; while closing no stop is sent, and a failed stop retires the
    /// child.
    /// </summary>
    public Task Stop(long generation) => Serialize(async () =>
    {
        if (active is null || active.WireGeneration != generation) return;
        Active current = active;
        active = null;
        current.Timing.Retire();
        if (!closing)
        {
            try { await Command("stop", new JsonObject { ["generation"] = current.NativeGeneration }); }
            catch
            {
                Fail();
                throw;
            }
        }
    });
    /// <summary>
    /// Idempotent: repeated calls return the same shutdown task. The session is cleared before
    /// shutdown begins.
    /// </summary>
    public Task Dispose()
    {
        if (disposal is not null) return disposal;
        disposing = true;
        active?.Timing.Retire();
        active = null;
        disposal = Shutdown();
        return disposal;
    }
    public async ValueTask DisposeAsync() { await Dispose(); }
    /// <summary>
    /// If the exit wait times out, it waits without limit for the child to exit, then retires it;
    /// it throws if retirement still is not confirmed.
    /// </summary>
    internal async Task WaitForRetirement()
    {
        try { await Dispose(); }
        catch (KernelChildExitTimeoutException)
        {
            SessionKernelDiagnostics.Emit(onDiagnostic, "kernel-recovery-retirement-unconfirmed", null);
            await exited!.Task;
            Fail();
        }
        if (!RetirementConfirmed) throw new InvalidOperationException("private-child-retirement-unconfirmed");
    }
    /// <summary>
    /// Returns at once when nothing was launched. A timeout throws KernelChildExitTimeoutException,
    /// and awaiting the signal again surfaces a failed exit wait.
    /// </summary>
    async Task WaitExit(int timeoutMs)
    {
        TaskCompletionSource? signal = exited;
        if (signal is null) return;
        if (await Task.WhenAny(signal.Task, Task.Delay(timeoutMs)) != signal.Task) throw new KernelChildExitTimeoutException();
        await signal.Task;
    }
    /// <summary>
    /// While a drain is writing, closing is deferred to Drain so queued lines, such as shutdown, go
    /// out first.
    /// </summary>
    void CloseStdin()
    {
        lock (writeGate)
        {
            if (writing)
            {
                closeAfterWrites = true;
                return;
            }
        }
        try { stdin?.Dispose(); } catch { }
    }
    /// <summary>
    /// Each operation starts after the previous one settles, whether it succeeded or not.
    /// </summary>
    Task Serialize(Func<Task> operation)
    {
        Task next = RunAfter(mutation, operation);
        mutation = next.ContinueWith(_ => { }, TaskScheduler.Default);
        return next;
    }
    /// <summary>
    /// Throws unless a live session of that wire generation exists.
    /// </summary>
    Active Current(long generation)
    {
        if (closing || disposing || active is null || active.WireGeneration != generation)
            throw new InvalidOperationException("session-kernel-native-stale-generation");
        return active;
    }
    Task Command(string op, JsonObject body, Action<JsonObject>? reply = null)
    {
        if (CommandOverride is { } commandOverride) return commandOverride(op, body)!;
        // While disposing, only shutdown may be sent; with 32 replies outstanding, new commands
        // are refused.
        if (closing || (disposing && op != "shutdown") || childToken is null || stdin is null || pending.Count >= 32)
            return Task.FromException(new InvalidOperationException("session-kernel-native-unavailable"));
        bool tvCommand = op.StartsWith("tv-", StringComparison.Ordinal);
        // Tv commands draw ids from the high range so Receive can recognise their late replies.
        long id = tvCommand ? ++nextTvId : ++nextId;
        JsonObject message = new() { ["id"] = id, ["op"] = op };
        foreach ((string key, JsonNode? value) in body) message[key] = value?.DeepClone();
        byte[] line = Encoding.UTF8.GetBytes(JsJson.Stringify(message) + "\n");
        // Refuses lines over MaxLine, and refuses any line while more than 256 KiB is already
        // queued.
        if (line.Length > MaxLine || Interlocked.Read(ref stdinQueued) > 256 * 1024)
            return Task.FromException(new InvalidOperationException("session-kernel-native-backpressure"));
        TaskCompletionSource completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        Action cancelTimeout = KernelLoop.Timeout(() =>
        {
            SessionKernelDiagnostics.Emit(onDiagnostic, "kernel-native-command-failed", "kernel-native-command-timeout");
            pending.Remove(id);
            completion.TrySetException(new TimeoutException("session-kernel-native-command-timeout"));
            // A timed-out tv command only fails its own task; any other timeout retires the child.
            if (!tvCommand) Fail();
        }, tvCommand ? TvCommandTimeoutMs : 10_000);
        // The entry is registered before the write so a fast reply always finds it.
        pending[id] = new Pending { Completion = completion, CancelTimeout = cancelTimeout, Operation = SessionKernelDiagnostics.ClassifyNativeCommand(op), Reply = reply };
        Write(line);
        return completion.Task;
    }
    /// <summary>
    /// Bytes are counted before enqueueing, and only the caller that sets writing starts a drain.
    /// </summary>
    void Write(byte[] line)
    {
        Interlocked.Add(ref stdinQueued, line.Length);
        lock (writeGate)
        {
            writes.Enqueue(line);
            if (writing) return;
            writing = true;
        }
        _ = Drain();
    }
    /// <summary>
    /// Writes lines one at a time, flushing each. An empty queue either ends the drain or performs
    /// a deferred stdin close. A write failure clears the queue and retires the child on the loop.
    /// </summary>
    async Task Drain()
    {
        while (true)
        {
            byte[] line;
            bool close = false;
            lock (writeGate)
            {
                if (writes.Count == 0)
                {
                    writing = false;
                    close = closeAfterWrites;
                    if (!close) return;
                    line = Array.Empty<byte>();
                }
                else line = writes.Dequeue();
            }
            if (close)
            {
                try { stdin?.Dispose(); } catch { }
                return;
            }
            try
            {
                try
                {
                    Stream target = stdin ?? throw new ObjectDisposedException("stdin");
                    await target.WriteAsync(line).ConfigureAwait(false);
                    await target.FlushAsync().ConfigureAwait(false);
                }
                catch
                {
                    Post(Fail);
                    lock (writeGate)
                    {
                        writes.Clear();
                        writing = false;
                    }
                    return;
                }
            }
            finally { Interlocked.Add(ref stdinQueued, -line.Length); }
        }
    }
    /// <summary>
    /// Replies carry an id. An unknown id retires the child unless it lies in the tv range already
    /// issued, which covers a tv command that timed out and was removed. A reply needs a bool ok
    /// and an integer code; only ok with code 0 succeeds.
    /// </summary>
    void Receive(JsonObject message)
    {
        if (JsJson.Num(message["id"]) is double rawId && JsJson.IsSafeInteger(rawId))
        {
            long id = (long)rawId;
            if (!pending.TryGetValue(id, out Pending? entry))
            {
                if (id <= TvCommandIdBase || id > nextTvId) Fail();
                return;
            }
            if (JsJson.Bool(message["ok"]) is not bool ok || !JsJson.IsInteger(JsJson.Num(message["code"])))
            {
                Fail();
                return;
            }
            pending.Remove(id);
            entry.CancelTimeout();
            if (ok && JsJson.Num(message["code"]) == 0)
            {
                entry.Reply?.Invoke(message);
                entry.Completion.TrySetResult();
                return;
            }
            SessionKernelDiagnostics.Emit(onDiagnostic, "kernel-native-command-failed", SessionKernelDiagnostics.NativeCommandRejectionCode(entry.Operation, JsJson.Num(message["code"])));
            entry.Completion.TrySetException(new InvalidOperationException("session-kernel-native-command-rejected"));
            return;
        }
        // Tv events are consumed before any generation check.
        if (ReceiveTvDisplay(message)) return;
        Active? current = active;
        // Events for any other native generation are dropped without failing.
        if (current is null || !HostJs.Is(message["generation"], current.NativeGeneration)) return;
        string? kind = JsJson.Str(message["event"]);
        switch (kind)
        {
            case "answer":
            {
                string? answer = JsJson.Str(message["payload"]);
                if (answer is null) { Fail(); return; }
                // Receiving an answer marks video as negotiated, which login frames require.
                current.VideoNegotiated = true;
                current.Events.Answer(answer);
                return;
            }
            case "ice":
            {
                string? candidate = JsJson.Str(message["payload"]);
                string? mid = JsJson.Str(message["mid"]);
                if (candidate is null || mid is null || !JsJson.IsInteger(JsJson.Num(message["mline"]))) { Fail(); return; }
                current.Events.Ice(new JsonObject
                {
                    ["candidate"] = candidate, ["sdpMid"] = mid, ["sdpMLineIndex"] = JsJson.Num(message["mline"]), ["usernameFragment"] = null
                });
                return;
            }
            case "ice-complete":
                current.Events.Ice(null);
                return;
            case "control":
            {
                // Control payloads are accepted only in session mode; anything else retires the
                // child.
                string? payload = current.Mode == "session" ? JsJson.Str(message["payload"]) : null;
                if (payload is null) { Fail(); return; }
                current.Events.Control(payload);
                return;
            }
            case "service":
            {
                // Unlike control, bad or oversized service payloads are ignored rather than fatal.
                if (current.Mode != "session" || JsJson.Str(message["payload"]) is not { } payload || HostJs.ByteLength(payload) > 65536) return;
                current.Events.Service?.Invoke(payload);
                return;
            }
            // A session error reports its code and fails the session, but the child keeps running.
            case "error":
                SessionKernelDiagnostics.Emit(onDiagnostic, "kernel-native-session-failed", SessionKernelDiagnostics.NativeCode(JsJson.Str(message["payload"])));
                TellFailure(current, SessionKernelCancelCodes.FromNative(JsJson.Str(message["payload"])));
                current.Events.Failed();
                return;
            case "closed":
                SessionKernelDiagnostics.Emit(onDiagnostic, "kernel-native-session-failed", "kernel-native-closed");
                TellFailure(current, "native-exit");
                current.Events.Failed();
                return;
            // Connected and control-open each try the ready notice, which fires once, when both
            // have arrived.
            case "connected":
                current.Connected = true;
                SessionKernelDiagnostics.Emit(onDiagnostic, "kernel-native-transport-connected", null);
                NotifyTransportReady(current);
                return;
            case "first-capture":
                if (current.Mode != "session") { Fail(); return; }
                SessionKernelDiagnostics.Emit(onDiagnostic, "kernel-native-first-capture", null);
                return;
            case "first-keyframe-encoded":
            case "first-video-packet-sent":
                // Unknown extra keys cause the event to be ignored, and any timestamps must be
                // accepted by the timing ledger.
                if (current.Mode != "session" || message.Any(pair => pair.Key is not ("event" or "generation" or "monoMs" or "sentMonoMs"))) return;
                if ((message.ContainsKey("monoMs") || message.ContainsKey("sentMonoMs")) && !current.Timing.Observe(kind, message["monoMs"], message["sentMonoMs"])) return;
                SessionKernelDiagnostics.Emit(onDiagnostic, kind == "first-keyframe-encoded" ? "kernel-native-first-keyframe-encoded" : "kernel-native-first-video-packet-sent", null);
                return;
            case "source-closed":
            {
                string? text = JsJson.Str(message["payload"]);
                // The payload is parsed like a JavaScript number; blank text becomes 0, which the
                // lower bound then rejects, and " 7 " becomes 7.
                double epoch = text is null ? double.NaN : JsNumber(text);
                if (!JsJson.IsSafeInteger(epoch) || epoch < 1) { Fail(); return; }
                current.Events.SourceClosed?.Invoke(epoch);
                return;
            }
            case "preview":
            {
                // Needs preview capability bit 16, exactly the known keys, a known route, a
                // non-negative safe byte count and 0–64 streams; otherwise the event is ignored.
                if (current.Mode != "session" || (current.Capabilities & 16) == 0
                    || message.Any(pair => pair.Key is not ("event" or "generation" or "route" or "relayUsedBytes" or "streams"))
                    || JsJson.Str(message["route"]) is not ("unknown" or "direct" or "relay")
                    || JsJson.Num(message["relayUsedBytes"]) is not double relayUsed || !JsJson.IsSafeInteger(relayUsed) || relayUsed < 0
                    || JsJson.Num(message["streams"]) is not double streams || !JsJson.IsSafeInteger(streams) || streams < 0 || streams > 64)
                    return;
                current.Events.PreviewStatus?.Invoke(new KernelPreviewStatus(JsJson.Str(message["route"])!, (long)relayUsed, (int)streams));
                return;
            }
            case "control-open":
                current.ControlOpen = true;
                SessionKernelDiagnostics.Emit(onDiagnostic, "kernel-native-control-open", null);
                NotifyTransportReady(current);
                return;
            // Any unknown event kind retires the child.
            default:
                Fail();
                return;
        }
    }
    /// <summary>
    /// Empty text after trimming gives 0, as in JavaScript; otherwise an invariant-culture float
    /// parse is used, with NaN on failure.
    /// </summary>
    static double JsNumber(string text)
    {
        string trimmed = HostJs.Trim(text);
        if (trimmed.Length == 0) return 0;
        return double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : double.NaN;
    }
    void NotifyTransportReady(Active current)
    {
        if (active != current || current.ReadyEmitted || !current.Connected || !current.ControlOpen) return;
        current.ReadyEmitted = true;
        current.Events.TransportReady?.Invoke();
    }
    static void TellFailure(Active current, string code)
    {
        try { current.Events.FailureCode?.Invoke(code); } catch { }
    }
    void Fail() => Fail(null);
    /// <summary>
    /// Runs once. It clears the session, fails every pending reply, drops buffered output, detaches
    /// the child, closes the pipes, kills the process and disposes the CRT owner, then notifies the
    /// session. Fatal diagnostics, the fault-module search and onFatal run only when not disposing.
    /// </summary>
    void Fail(NativeExitDiagnostics.Exit? actual)
    {
        if (closing) return;
        closing = true;
        Active? current = active;
        active = null;
        current?.Timing.Retire();
        foreach (Pending entry in pending.Values)
        {
            entry.CancelTimeout();
            entry.Completion.TrySetException(new InvalidOperationException("session-kernel-native-closed"));
        }
        pending.Clear();
        buffered.SetLength(0);
        Process? process = child;
        child = null;
        CrtStdioProcess? crt = crtChild;
        crtChild = null;
        childToken = null;
        try { loginFramePipe?.Dispose(); } catch { }
        loginFramePipe = null;
        try { stdin?.Dispose(); } catch { }
        if (process is not null)
        {
            try { if (!process.HasExited) process.Kill(); } catch { }
        }
        if (crt is not null)
        {
            try { crt.Dispose(); } catch { }
        }
        if (current is not null) TellFailure(current, "native-exit");
        try { current?.Events.Failed(); } catch { }
        if (!disposing)
        {
            SessionKernelDiagnostics.Emit(onDiagnostic, "kernel-native-fatal", actual is { } exit ? NativeExitDiagnostics.Format(exit.Code) : "kernel-native-fatal");
            if (actual is { } crash && onDiagnostic is not null)
                _ = Task.Run(() => NativeExitDiagnostics.FindModule(crash,
                    module => Post(() => SessionKernelDiagnostics.Emit(onDiagnostic, "kernel-native-fault-module", module))));
            try { onFatal?.Invoke(); } catch { }
        }
    }

    /// <summary>
    /// The negotiation is registered and tv-start sent inside the serialized section. The answer is
    /// awaited outside it for up to 10 s, so other operations are not held up meanwhile.
    /// </summary>
    internal async Task<string> StartTvDisplay(long generation, long sourceEpoch, string id, string offer, CancellationToken token)
    {
        TvNegotiation negotiation = new();
        await Serialize(async () =>
        {
            token.ThrowIfCancellationRequested();
            if (!TvDisplaySupported || tvNegotiation is not null || active is not { Mode: "session" } current || current.WireGeneration != generation)
                throw new InvalidOperationException("tv-display-source-retired");
            tvNegotiation = negotiation;
            await Command("tv-start", new JsonObject
            {
                ["generation"] = current.NativeGeneration, ["sourceEpoch"] = sourceEpoch, ["binding"] = id, ["sdp"] = offer
            });
        });
        return await negotiation.Answer.Task.WaitAsync(TimeSpan.FromSeconds(10), token);
    }
    internal bool TvDisplayAlive => !closing && tvNegotiation is { Retired: false };
    internal async Task<JsonObject?> ReadTvDisplayRoute()
    {
        JsonObject? route = null;
        // The reply callback captures the route object; the result is null when the reply has
        // none.
        await Serialize(() => Command("tv-route", new JsonObject(), reply => route = reply["route"] as JsonObject));
        return route;
    }
    internal Task AuthorizeTvDisplay(long routeRevision, long sourceEpoch, int ttlMs) => Serialize(() =>
        Command("tv-authorize", new JsonObject { ["routeRevision"] = routeRevision, ["sourceEpoch"] = sourceEpoch, ["ttlMs"] = ttlMs }));
    internal Task KeepTvDisplay(long generation) => Serialize(() =>
    {
        Active? current = active;
        if (current is null || current.WireGeneration != generation)
            return Task.FromException(new InvalidOperationException("tv-display-source-retired"));
        return Command("tv-keep", new JsonObject { ["generation"] = current.NativeGeneration });
    });
    /// <summary>
    /// Clearing the negotiation first makes later tv events get consumed and ignored; tv-stop is
    /// sent only if a negotiation existed and the child is still up.
    /// </summary>
    internal Task StopTvDisplay() => Serialize(async () =>
    {
        TvNegotiation? negotiation = tvNegotiation;
        tvNegotiation = null;
        negotiation?.Answer.TrySetCanceled();
        if (negotiation is not null && !closing && !disposing) await Command("tv-stop", new JsonObject());
    });
    /// <summary>
    /// Consumes every tv- event. It keeps an SDP of up to 24576 characters and up to 48 distinct
    /// candidates under 512 characters that start with "candidate:" and contain no line breaks.
    /// Once both the SDP and gathering are done, the answer becomes the trimmed SDP plus CRLF, then
    /// "a=candidate:…\r\n" for each candidate.
    /// </summary>
    bool ReceiveTvDisplay(JsonObject message)
    {
        string? kind = JsJson.Str(message["event"]);
        if (kind is null || !kind.StartsWith("tv-", StringComparison.Ordinal)) return false;
        TvNegotiation? negotiation = tvNegotiation;
        if (negotiation is null || negotiation.Retired) return true;
        if (kind == "tv-answer" && JsJson.Str(message["payload"]) is { Length: <= 24576 } sdp) negotiation.Sdp = sdp;
        if (kind == "tv-ice" && negotiation.Candidates.Count < 48 && JsJson.Str(message["payload"]) is { Length: < 512 } candidate
            && candidate.StartsWith("candidate:", StringComparison.Ordinal) && !candidate.Contains('\r') && !candidate.Contains('\n'))
            negotiation.Candidates.Add(candidate);
        if (kind == "tv-ice-complete") negotiation.Gathered = true;
        if (kind is "tv-error" or "tv-closed")
        {
            negotiation.Retired = true;
            negotiation.Answer.TrySetCanceled();
        }
        if (negotiation.Gathered && negotiation.Sdp is { } answer && !negotiation.Retired)
            negotiation.Answer.TrySetResult(answer.TrimEnd('\r', '\n') + "\r\n" + string.Concat(negotiation.Candidates.Select(line => "a=" + line + "\r\n")));
        return true;
    }
    /// <summary>
    /// Graceful path: send shutdown (allowed while disposing), close stdin, and wait 3 s, falling
    /// back to Fail on any error. It then waits again, which throws on timeout, and retires the
    /// child.
    /// </summary>
    async Task Shutdown()
    {
        if (!closing)
        {
            try
            {
                await Command("shutdown", new JsonObject());
                CloseStdin();
                await WaitExit(3000);
            }
            catch { Fail(); }
        }
        await WaitExit(3000);
        Fail();
    }
    /// <summary>
    /// A faulted predecessor is swallowed so the next operation still runs.
    /// </summary>
    internal static async Task RunAfter(Task previous, Func<Task> operation)
    {
        try { await previous; } catch { }
        await operation();
    }

    /// <summary>
    /// One session's state. With makes a shallow copy, so reference fields not reassigned by the
    /// change delegate are shared with the original.
    /// </summary>
    internal sealed class Active
    {
        /// <summary>
        /// WireGeneration comes from the caller, while NativeGeneration is what the child sees and
        /// echoes back.
        /// </summary>
        public required long WireGeneration;
        public required long NativeGeneration;
        public required SessionKernelNativeEvents Events;
        /// <summary>
        /// Either "session" or "prepared".
        /// </summary>
        public required string Mode;
        public required string TransportBinding;
        public bool Connected;
        public bool ControlOpen;
        public bool ReadyEmitted;
        public bool VideoNegotiated;
        /// <summary>
        /// Bit 16 enables preview policy and preview events.
        /// </summary>
        public int Capabilities;
        public KernelMediaProfile? Profile;
        public int? RelayCapKbps;
        public bool RelayCapSet;
        /// <summary>
        /// Null until a sample reports the route.
        /// </summary>
        public bool? RelayRoute;
        public KernelNetworkStatus? NetworkStatus;
        public AdaptiveMediaQuality? Adaptive;
        public SessionAdaptiveTunables? Tunables;
        public bool AdaptiveUsed;
        public int? AdaptiveMaxFps;
        public int SwitchUps;
        public int SwitchDowns;
        public double? LastBytesSent;
        public double? LastSampleUs;
        public KernelMediaProfile? V2Request;
        public HostMediaRequest? V2Applied;
        public string? SourceWindow;
        public int? DisplayHz;
        public MediaCeiling? PlanCeiling;
        public SessionLanCeiling? LanCeiling;
        public bool LanRoute;
        public DeviceCeilingState? Device;
        /// <summary>
        /// Holds time in µs, frames encoded, encode seconds and backpressure drops, in that order.
        /// </summary>
        public (double, double, double, double)? PerfBaseline;
        public KernelMediaProfile? PerfProfile;
        public double? FeedbackAt;
        public Active With(Action<Active> change)
        {
            Active copy = (Active)MemberwiseClone();
            change(copy);
            return copy;
        }
        public KernelHostTimingLedger Timing = new(null);
        public SessionQualityStats Stats = new();
        public Dictionary<string, int> SwitchReasons = new();
        public SessionMediaPolicy Policy = SessionMediaPolicy.Default;
        public HostMediaState Media = new();
        public double DisplayReadAt = double.NegativeInfinity;
        public AdaptivePathWatch PathWatch = new();
        public SessionMediaPerf Perf = SessionMediaPerf.Default;
        public HostPerfState HostPerf = HostPerfState.Start;
    }
    /// <summary>
    /// A waiting reply: its completion, the timer cancel, the operation kind used for rejection
    /// diagnostics, and an optional callback for the reply body.
    /// </summary>
    sealed class Pending
    {
        public required TaskCompletionSource Completion;
        public required Action CancelTimeout;
        public required SessionKernelDiagnostics.NativeCommandOperation Operation;
        public Action<JsonObject>? Reply;
    }
    public sealed class CreateOptions
    {
        public required string Executable { get; init; }
        public required string Sha256 { get; init; }
        public bool ExcludeVpnAdapters { get; init; }
        public bool LoginScreenFrames { get; init; }
        public bool HardwareHevc { get; init; }
        public Action? OnFatal { get; init; }
        public Action<string, string>? OnDiagnostic { get; init; }
        public Action<JsonObject, object?>? OnQuality { get; init; }
        public Action<string>? OnEncoderRetirement { get; init; }
        public Action<string, bool, string>? OnMediaFallback { get; init; }
        internal Action<SessionKernelProcessMedia>? OwnBeforeLaunch { get; init; }
        public IReadOnlyList<string> MediaFallback { get; init; } = Array.Empty<string>();
    }
    /// <summary>
    /// Collects the child's tv answer and candidates until both are complete, or until an error or
    /// close retires it.
    /// </summary>
    sealed class TvNegotiation
    {
        public string? Sdp;
        public bool Gathered;
        public bool Retired;
        public readonly TaskCompletionSource<string> Answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly HashSet<string> Candidates = new();
    }
    /// <summary>
    /// Reverts a rejected adaptive step. The completion runs on the pool and posts to the loop; the
    /// restore is skipped if the session or engine changed. Rejected may return a level to try
    /// next.
    /// </summary>
    sealed class EngineRejectionHandler
    {
        public SessionKernelProcessMedia Owner = null!;
        public Active current = null!;
        public AdaptiveMediaQuality engine = null!;
        public KernelMediaProfile? previous;
        public Action? Callback;

        internal void OnCommandCompleted(Task task)
        {
            _ = task.Exception;
            if (!task.IsFaulted) return;
            Owner.Post(RestoreProfile);
        }
        internal void RestoreProfile()
        {
            if (Owner.active != current || current.Adaptive != engine) return;
            current.Profile = previous;
            if (engine.Rejected(MonoClock.NowMs) is AdaptiveMediaLevel level) Owner.ApplyAdaptive(current, engine, level);
        }
    }
    sealed partial class RelayProfileHandler
    {
        public SessionKernelProcessMedia Owner = null!;
        public Active current = null!;
        public KernelMediaProfile profile;
        public bool wasRelay;
        public Action? RestoreAction;

        internal void OnCommandCompleted(Task task)
        {
            _ = task.Exception;
            if (!task.IsFaulted) return;
            // The restore delegate is created once and cached.
            Owner.Post(RestoreAction ??= Restore);
        }
        /// <summary>
        /// The child kept its previous cap, so the route goes back to what it was; the next sample
        /// on the new route tries again. Nothing is restored once the session or profile changed.
        /// </summary>
        internal void Restore()
        {
            if (Owner.active != current || current.Profile != profile) return;
            current.RelayRoute = wasRelay;
            current.Media.Asked(profile.MaxFps, wasRelay && current.RelayCapKbps is int cap ? cap : 0, current.Media.Resolved, wasRelay);
        }
    }
}
