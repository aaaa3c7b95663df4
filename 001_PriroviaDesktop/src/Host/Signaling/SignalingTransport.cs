/*
 * Launches a helper process, reads one JSON "ready" line from its standard output, checks it, and
 * then runs a TLS client over the helper's stdin and stdout to return a connection with timing
 * figures. Open spawns the helper through Dependencies.SpawnHelper and starts draining stderr and
 * watching for exit. It reads the ready line under a single linked timeout and checks it with
 * ParseReady. It then wraps the leftover bytes and the live stdout in HelperPipeStream and passes
 * that to ConnectTls. Failures travel as short codes inside PhysicalSignalException, and
 * FailureCode maps them to outward codes. HelperPipeStream pumps stdout into a bounded channel on
 * a background task and serialises writes to stdin.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Security.Authentication;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Prirovia.Desktop.Host.WindowsService;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.Signaling;

public static class PhysicalSignalTransport
{
    /// <summary>
    /// Upper bound for options.PrepareTimeoutMs; Open rejects any value outside 1..10000.
    /// </summary>
    public const int PrepareTimeoutMs = 10000;
    /// <summary>
    /// Caps the ready line length, not counting the newline; both ReadReadyLine and ParseReady
    /// enforce it.
    /// </summary>
    public const int MaxReadyBytes = 4096;
    /// <summary>
    /// Real dependencies: a private child process, and a TLS client layered over the pipe stream it
    /// is handed.
    /// </summary>
    public static readonly Dependencies Default = new()
    {
        SpawnHelper = (path, arguments) => new ProcessPrivateChild(path, [.. arguments]),
        ConnectTls = async (stream, cancellation) =>
        {
            // With leaveInnerStreamOpen false, disposing the SslStream also disposes the inner
            // pipe stream, which starts HelperPipeStream's shutdown.
            var tls = new SslStream(stream, leaveInnerStreamOpen: false);
            try
            {
                // The host name is fixed, only HTTP/1.1 is offered through ALPN, and only TLS 1.2
                // or 1.3 are enabled; no validation callback is set, so the default certificate
                // checks apply.
                await tls.AuthenticateAsClientAsync(
                    new SslClientAuthenticationOptions
                    {
                        TargetHost = "relay-service.example",
                        ApplicationProtocols = [SslApplicationProtocol.Http11],
                        EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13
                    },
                    cancellation).ConfigureAwait(false);
                return tls;
            }
            catch
            {
                // A failed handshake disposes the SslStream and its inner stream before the error
                // reaches Open, which reports it as tls-failed.
                await tls.DisposeAsync().ConfigureAwait(false);
                throw;
            }
        }
    };
    /// <summary>
    /// Codes a helper may send in an error line; ParseReady rethrows them as they are, and
    /// FailureCode passes them through unchanged.
    /// </summary>
    public static readonly IReadOnlySet<string> HelperFailureCodes =
        new HashSet<string>(StringComparer.Ordinal)
        {
            "dns-timeout", "dns-send-failed", "dns-receive-failed", "dns-socket-failed",
            "dns-invalid-response", "dns-no-address", "dns-address-rejected",
            "interface-unavailable", "interface-ambiguous", "interface-enumeration-failed",
            "interface-binding-failed", "interface-index-rejected", "interface-changed",
            "interface-monitor-failed", "interface-monitor-timeout", "tcp-socket-failed",
            "tcp-connect-failed", "physical-route-unavailable"
        };
    /// <summary>
    /// Codes raised in this process, mapped to prefixed outward names; codes in neither table, such
    /// as invalid-timeout or invalid-helper-path, make FailureCode return null.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> ParentFailureCodes =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["prepare-timeout"] = "physical-prepare-timeout",
            ["helper-closed-before-ready"] = "physical-helper-closed",
            ["spawn-failed"] = "physical-spawn-failed",
            ["invalid-ready"] = "physical-invalid-ready",
            ["helper-unavailable"] = "physical-helper-unavailable",
            ["tls-failed"] = "physical-tls-failed",
            ["tls-unverified"] = "physical-tls-unverified",
            ["transport-failed"] = "physical-transport-failed"
        };

    /// <summary>
    /// Example: "tls-failed" becomes "physical-tls-failed", "dns-timeout" stays "dns-timeout", and
    /// any exception that is not a PhysicalSignalException gives null.
    /// </summary>
    public static string? FailureCode(Exception error) =>
        error is PhysicalSignalException physical
            ? HelperFailureCodes.Contains(physical.Code)
                ? physical.Code
                : ParentFailureCodes.GetValueOrDefault(physical.Code)
            : null;

    /// <summary>
    /// Turns one ready line into PhysicalSignalReady; any malformed input ends as a
    /// PhysicalSignalException, and most cases report invalid-ready.
    /// </summary>
    public static PhysicalSignalReady ParseReady(ReadOnlySpan<byte> line)
    {
        // Empty or oversized lines are rejected before any UTF-8 decoding.
        if (line.Length == 0 || line.Length > MaxReadyBytes)
            throw new PhysicalSignalException("invalid-ready");
        JsonNode? value;
        try
        {
            // Any exception thrown while decoding or parsing is reported as invalid-ready.
            value = JsJson.Parse(System.Text.Encoding.UTF8.GetString(line));
        }
        catch
        {
            throw new PhysicalSignalException("invalid-ready");
        }
        if (value is not JsonObject root)
            throw new PhysicalSignalException("invalid-ready");
        // The type is read only when it is a JSON value, so an object or array there leaves type
        // null.
        var type = root["type"] is JsonValue ? JsJson.Str(root["type"]) : null;
        // A ready line needs protocolVersion 1, the type signaling-tcp.ready, and an object
        // payload.
        if (!HostJs.Is(root["protocolVersion"], 1) || type != "signaling-tcp.ready"
                || root["payload"] is not JsonObject payload)
        {
            var code = type == "signaling-tcp.error"
                && root["payload"] is JsonObject error
                && error["code"] is JsonValue
                    ? JsJson.Str(error["code"])
                    : null;
            // Any other type gives invalid-ready; an error line with a known helper code rethrows
            // that code, and any other error line gives helper-unavailable. Example: an error
            // payload with code tcp-connect-failed throws tcp-connect-failed.
            throw new PhysicalSignalException(
                type != "signaling-tcp.error"
                    ? "invalid-ready"
                    : code is not null && HelperFailureCodes.Contains(code)
                        ? code
                        : "helper-unavailable");
        }
        // Missing or non-numeric fields come back null here and fail the combined check below.
        var interfaceIndex = JsJson.Num(payload["interfaceIndex"]);
        var source = payload["sourceAddress"] is JsonValue
            ? JsJson.Str(payload["sourceAddress"])
            : null;
        var remote = payload["remoteAddress"] is JsonValue
            ? JsJson.Str(payload["remoteAddress"])
            : null;
        var origin = payload["origin"] is JsonValue
            ? JsJson.Str(payload["origin"])
            : null;
        var dnsMs = JsJson.Num(payload["dnsMs"]);
        var tcpMs = JsJson.Num(payload["tcpMs"]);
        // The interface index must be a whole number in 1..16,777,215, so 4.0 passes while 4.5 or
        // 0 fail; both timings must be finite and non-negative, and the origin must match exactly.
        if (origin != "https://relay-service.example" || interfaceIndex is not { } index
                || index != Math.Floor(index) || index is < 1 or > 16_777_215
                || !PhysicalSignalAddress.IsSourceIpv4(source)
                || !PhysicalSignalAddress.IsGlobalUnicastIpv4(remote)
                || dnsMs is not { } dns || !double.IsFinite(dns) || dns < 0
                || tcpMs is not { } tcp || !double.IsFinite(tcp) || tcp < 0)
        {
            throw new PhysicalSignalException("invalid-ready");
        }
        // The int cast cannot truncate, because index was shown above to be whole and in range.
        return new PhysicalSignalReady((int)index, source, remote, dns, tcp);
    }

    /// <summary>
    /// Reads stderr to end of stream and discards it, so that pipe is kept emptied.
    /// </summary>
    static async Task DrainAsync(Stream stream)
    {
        var buffer = new byte[1024];
        try
        {
            int count;
            while ((count = await stream.ReadAsync(buffer).ConfigureAwait(false)) > 0) { }
        }
        catch
        {
            // The child lifetime monitor owns termination and child failure codes.
        }
    }

    /// <summary>
    /// Returns a task that ends when the child exits and never faults, so Open can await it in
    /// cleanup and HelperPipeStream can test IsCompleted.
    /// </summary>
    static async Task WatchExit(
        IPrivateChild child, Action? onNetworkInvalidated)
    {
        int exitCode;
        try
        {
            exitCode = await child.Exited.ConfigureAwait(false);
        }
        catch
        {
            return;
        }
        // Only exit code 3 invokes the callback; any other code, or a faulted Exited task, ends
        // quietly.
        if (exitCode == 3)
        {
            try
            {
                // Callback exceptions are swallowed so the watch task still completes normally.
                onNetworkInvalidated?.Invoke();
            }
            catch
            {
                // The daemon owns cancellation; helper lifetime must remain supervised.
            }
        }
    }

    /// <summary>
    /// Reads chunks until the first newline and returns the bytes before it plus any bytes after it
    /// in the same chunk; those tail bytes already belong to the TLS stream.
    /// </summary>
    static async Task<(byte[] Ready, byte[] Tail)> ReadReadyLine(
        Stream stdout, CancellationToken cancellation)
    {
        using var prefix = new MemoryStream();
        var buffer = new byte[MaxReadyBytes];
        int count;
        int newline;
        do
        {
            try
            {
                count = await stdout.ReadAsync(buffer, cancellation).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation passes through unchanged so Open can tell a timeout or caller
                // cancellation apart from helper failure.
                throw;
            }
            catch
            {
                throw new PhysicalSignalException("helper-closed-before-ready");
            }
            if (count == 0)
                throw new PhysicalSignalException("helper-closed-before-ready");
            // Only the first newline in a chunk ends the line; everything after it becomes the
            // tail.
            newline = Array.IndexOf(buffer, (byte)'\n', 0, count);
            var prefixCount = newline < 0 ? count : newline;
            // The limit applies to the bytes gathered so far: 4000 saved plus 200 more without a
            // newline gives 4200, which throws; a line of exactly 4096 bytes is accepted.
            if (prefix.Length + prefixCount > MaxReadyBytes)
            {
                throw new PhysicalSignalException("invalid-ready");
            }
            prefix.Write(buffer, 0, prefixCount);
        }
        while (newline < 0);
        // Example: a 10-byte chunk with its newline at index 6 returns 6 ready bytes and a tail of
        // bytes 7..9; a newline as the last byte gives an empty tail.
        return (prefix.ToArray(), buffer[(newline + 1)..count]);
    }

    public static async Task<PhysicalSignalConnection> Open(
        string helperPath, PhysicalSignalOpenOptions options,
        Dependencies? dependencies = null)
    {
        // A null argument selects the real process and TLS dependencies.
        dependencies ??= Default;
        if (!Path.IsPathFullyQualified(helperPath))
            throw new PhysicalSignalException("invalid-helper-path");
        var signal = options.Signal;
        // All argument checks run before spawning, so bad input never creates a child.
        signal.ThrowIfCancellationRequested();
        if (options.PrepareTimeoutMs is < 1 or > PrepareTimeoutMs)
            throw new PhysicalSignalException("invalid-timeout");
        if (options.RemoteV4 is not null &&
            !PhysicalSignalAddress.IsGlobalUnicastIpv4(options.RemoteV4))
        {
            throw new PhysicalSignalException("invalid-remote-address");
        }
        // Timing starts before spawning, so physicalReadyMs includes process start-up.
        var startedAt = Stopwatch.GetTimestamp();
        IPrivateChild child;
        try
        {
            // --remote-v4 is passed only when a remote address was requested.
            child = dependencies.SpawnHelper(
                helperPath,
                options.RemoteV4 is null
                    ? ["signaling-tcp", "signal-v1"]
                    : ["signaling-tcp", "signal-v1", "--remote-v4", options.RemoteV4]);
        }
        catch
        {
            // No child exists at this point, so a spawn failure needs no cleanup.
            throw new PhysicalSignalException("spawn-failed");
        }
        _ = DrainAsync(child.Stderr);
        // Exit watching starts at once, so the callback can still fire after the connection has
        // been returned.
        var exited = WatchExit(child, options.OnNetworkInvalidated);
        // One linked source bounds both the ready read and the TLS handshake, and the caller's
        // token can also cancel it.
        using var prepare = CancellationTokenSource.CreateLinkedTokenSource(options.Signal);
        prepare.CancelAfter(options.PrepareTimeoutMs);
        // These are tracked so the catch block can release whatever was created before the
        // failure.
        HelperPipeStream? ownedPipe = null;
        Stream? ownedSecure = null;
        try
        {
            var (readyBytes, tail) = await ReadReadyLine(child.Stdout, prepare.Token)
                .ConfigureAwait(false);
            var ready = ParseReady(readyBytes);
            // When a remote was requested, the helper must report that exact address string.
            if (options.RemoteV4 is not null && ready.RemoteAddress != options.RemoteV4)
                throw new PhysicalSignalException("invalid-ready");
            var physicalReadyMs = Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds;
            // The pipe stream serves the tail bytes first, then bytes the pump reads from stdout.
            ownedPipe = new HelperPipeStream(child, tail, exited);
            try
            {
                ownedSecure = await dependencies.ConnectTls(ownedPipe, prepare.Token)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                throw new PhysicalSignalException("tls-failed");
            }
            // Example: ready at 120 ms and TLS done at 300 ms gives the tuple (120, 180, 300).
            var tlsCompletedMs = Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds;
            // Non-null copies captured by the close and liveness callbacks.
            var completed = ownedSecure;
            var securePipe = ownedPipe;
            return new PhysicalSignalConnection(
                ownedSecure,
                ready,
                exited,
                () =>
                {
                    try
                    {
                        completed.Dispose();
                    }
                    catch
                    {
                        // Disposal continues into child termination below.
                    }
                    // Killing after dispose ends the child at once instead of waiting out the
                    // pipe's dispose grace period.
                    securePipe.Kill();
                },
                () => securePipe.Alive,
                (physicalReadyMs, tlsCompletedMs - physicalReadyMs, tlsCompletedMs));
        }
        catch (Exception error)
        {
            // Cleanup runs from outer to inner, and then kills the child directly, which also
            // covers failures before the pipe existed.
            try
            {
                ownedSecure?.Dispose();
            }
            catch
            {
                // Child termination is the authoritative cleanup below.
            }
            ownedPipe?.Kill();
            try
            {
                child.Kill();
            }
            catch
            {
                // Already exited or disposed.
            }
            // Waiting on the exit watch means the child has gone before the error surfaces; the
            // watch task never faults.
            await exited.ConfigureAwait(false);
            // Caller cancellation takes precedence and becomes an OperationCanceledException tied
            // to the caller's token, whatever the first error was.
            if (options.Signal.IsCancellationRequested)
                throw new OperationCanceledException(options.Signal);
            // Any cancellation left here came from the CancelAfter timer, so it counts as
            // prepare-timeout.
            if (error is OperationCanceledException)
                throw new PhysicalSignalException("prepare-timeout");
            if (error is PhysicalSignalException)
                throw;
            throw new PhysicalSignalException("transport-failed");
        }
    }

    /// <summary>
    /// Both members are required, so a custom instance must supply spawning and TLS together.
    /// </summary>
    public sealed class Dependencies
    {
        public required Func<string, IReadOnlyList<string>, IPrivateChild> SpawnHelper { get; init; }
        public required Func<Stream, CancellationToken, Task<Stream>> ConnectTls { get; init; }
    }
}

/// <summary>
/// Duplex stream over the helper: reads come from a channel fed by Pump, and writes go to the
/// child's stdin.
/// </summary>
internal sealed class HelperPipeStream : Stream
{
    readonly IPrivateChild child;
    readonly Task exited;
    /// <summary>
    /// Holds at most 16 chunks; when it is full, Pump waits, which bounds buffered stdout.
    /// </summary>
    readonly Channel<byte[]> inbound = Channel.CreateBounded<byte[]>(
        new BoundedChannelOptions(16) { SingleReader = true, SingleWriter = true });
    readonly CancellationTokenSource pumpStop = new();
    readonly SemaphoreSlim writeGate = new(1, 1);
    byte[] current = [];
    int offset;
    volatile bool eof;
    volatile bool disposed;
    /// <summary>
    /// 0 while running, 1 once Dispose has begun, 2 once Kill has run.
    /// </summary>
    int stopped;

    public HelperPipeStream(IPrivateChild child, byte[] initial, Task exited)
    {
        this.child = child;
        this.exited = exited;
        if (initial.Length > 0)
            current = initial;
        _ = Pump();
    }

    /// <summary>
    /// Reports false once stdout has ended, the stream was disposed or killed, or the exit watch
    /// has finished.
    /// </summary>
    public bool Alive => !eof && !disposed && !exited.IsCompleted;

    async Task Pump()
    {
        try
        {
            while (true)
            {
                var bytes = new byte[16_384];
                var count = await child.Stdout.ReadAsync(bytes, pumpStop.Token)
                    .ConfigureAwait(false);
                if (count == 0)
                    break;
                await inbound.Writer.WriteAsync(bytes[..count], pumpStop.Token)
                    .ConfigureAwait(false);
            }
        }
        catch
        {
            // Cancellation, abort, or helper closure becomes stream EOF.
        }
        // Completing the writer lets the reader drain the chunks already queued and then see end
        // of stream.
        eof = true;
        inbound.Writer.TryComplete();
    }
    public override bool CanRead => true;
    public override bool CanWrite => true;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position
    {
        get => throw new NotSupportedException();
        set => throw new NotSupportedException();
    }
    public override void Flush() { }
    public override Task FlushAsync(CancellationToken cancellationToken) =>
        Task.CompletedTask;
    public override long Seek(long offset, SeekOrigin origin) =>
        throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    /// <summary>
    /// The synchronous overloads block on the asynchronous paths.
    /// </summary>
    public override int Read(byte[] buffer, int offset, int count) =>
        ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
    public override void Write(byte[] buffer, int offset, int count) =>
        WriteAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
    public override Task<int> ReadAsync(
        byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
    public override Task WriteAsync(
        byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
    public override async ValueTask<int> ReadAsync(
        Memory<byte> destination, CancellationToken cancellationToken = default)
    {
        // A zero-length read returns at once without waiting for data.
        if (destination.Length == 0)
            return 0;
        // Waits until a chunk with unread bytes is present; returns 0 when the stream is disposed
        // or the channel is completed and empty.
        while (offset >= current.Length)
        {
            if (disposed)
                return 0;
            if (!await inbound.Reader.WaitToReadAsync(cancellationToken).ConfigureAwait(false))
                return 0;
            if (inbound.Reader.TryRead(out var next))
            {
                current = next;
                offset = 0;
            }
        }
        // Partial copies are allowed: from a 10-byte chunk, a 4-byte destination gets 4 and offset
        // moves to 4, so the next read continues there.
        var count = Math.Min(destination.Length, current.Length - offset);
        current.AsMemory(offset, count).CopyTo(destination);
        offset += count;
        return count;
    }
    public override async ValueTask WriteAsync(
        ReadOnlyMemory<byte> source, CancellationToken cancellationToken = default)
    {
        if (disposed)
            throw new IOException("physical-signaling-pipe-closed");
        // The gate keeps each write-and-flush pair whole under concurrent writers.
        await writeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await child.Stdin.WriteAsync(source, cancellationToken).ConfigureAwait(false);
            await child.Stdin.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // Errors other than cancellation are wrapped as IOException, the failure type a stream
            // consumer expects.
            throw new IOException("physical-signaling-pipe-failed", error);
        }
        finally
        {
            writeGate.Release();
        }
    }
    public void Kill()
    {
        disposed = true;
        // The exchange lets Kill run once even after Dispose has set 1; any later call returns
        // here.
        if (Interlocked.Exchange(ref stopped, 2) == 2)
            return;
        // Cancelling the pump token ends Pump's pending read, which marks end of stream.
        try { pumpStop.Cancel(); } catch (ObjectDisposedException) { }
        try { child.Stdin.Dispose(); } catch { }
        try { child.Kill(); } catch { }
    }
    protected override void Dispose(bool disposing)
    {
        // Runs only from state 0; after Kill the state is 2, so nothing is repeated.
        if (disposing && Interlocked.CompareExchange(ref stopped, 1, 0) == 0)
        {
            disposed = true;
            // Closing stdin comes first; Kill then runs when the child exits or when the delay
            // ends, whichever is first.
            try { child.Stdin.Dispose(); } catch { }
            // User-mode Win32 anonymous-pipe reads are synchronous. Win32 cancellation is
            // opportunistic and the helper can remain alive, so this v1 client uses a
            // detectable 1.2s quiescence bound before forcing termination.
            _ = Task.WhenAny(exited, Task.Delay(1200)).ContinueWith(
                _ => Kill(),
                TaskScheduler.Default);
        }
        base.Dispose(disposing);
    }
}
