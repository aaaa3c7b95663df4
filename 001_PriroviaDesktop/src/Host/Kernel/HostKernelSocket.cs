/*
 * Implements the session-kernel channel transport over a client WebSocket. CreateFactory builds a
 * per-attempt connect delegate that sets the request headers and turns an HTTP 4xx/5xx upgrade
 * failure into UpgradeRejectedException. Socket runs that delegate under a handshake timeout, then
 * loops on receive in the background, posting open, message, close and error callbacks to the
 * synchronization context captured at construction. Sends queue encoded bytes in an outbox that
 * one Write loop drains at a time. Finish, Fail and Close all lead to the retired state, after
 * which callbacks are dropped; Close also cancels the stop token, aborts the socket and runs
 * onRetired once.
 */
using System.Buffers;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using Prirovia.Desktop.Kernel;

namespace Prirovia.Desktop.Host.Kernel;

/// <summary>
/// Host realization of the session-kernel channel over a WebSocket. It sends
/// the access token as a bearer Authorization header and advertises its
/// feature tokens in X-Prirovia-Kernel-Features.
///
/// Send never blocks on the network, BufferedAmount is synchronous, and every
/// event is raised on the caller's synchronization context. A pump task owns
/// the receiver on a background thread; message bytes are handed across with
/// Post.
/// </summary>
public static partial class HostKernelSocket
{
    /// <summary>
    /// The largest inbound message accepted; a larger one fails the channel.
    /// </summary>
    public const int MaxBytes = 98_304;

    /// <summary>
    /// The bound on the WebSocket handshake, in milliseconds.
    /// </summary>
    public const int HandshakeTimeoutMs = 10_000;

    /// <summary>
    /// The request header that carries the comma-joined feature tokens.
    /// </summary>
    public const string FeaturesHeader = "X-Prirovia-Kernel-Features";

    /// <summary>
    /// A feature token: lowercase ASCII letters, digits and hyphens, starting
    /// with a letter or digit, at most 64 characters. The joined header is
    /// refused when any token is malformed, when there are more than eight
    /// tokens, or when it is longer than 256 characters.
    /// </summary>
    [GeneratedRegex(@"^[a-z0-9][a-z0-9-]{0,63}\z")]
    private static partial Regex FeatureToken();

    /// <summary>
    /// Returns null instead of throwing, so a bad list just omits the header. For example,
    /// ["a","b"] gives "a,b", but eight 64-character tokens join to 519 characters and give null.
    /// </summary>
    public static string? FeatureHeader(IReadOnlyList<string>? features)
    {
        // Null entries are rejected before IsMatch is called, because IsMatch throws on a null
        // input.
        if (features is null || features.Count == 0 || features.Count > 8 || features.Any(item => item is null || !FeatureToken().IsMatch(item)))
        {
            return null;
        }

        var joined = string.Join(",", features);
        return joined.Length > 256 ? null : joined;
    }

    /// <summary>
    /// The factory the Host installs for kernel channel transports.
    /// </summary>
    public static Func<KernelChannelTransportOptions, IKernelChannelTransport> CreateFactory()
    {
        return input =>
        {
            var url = new Uri(input.Url);
            // The header value is computed once per transport and reused by every connect attempt.
            var features = FeatureHeader(input.Features);
            return new Socket(input, async token =>
            {
                // A new ClientWebSocket per attempt: ClientWebSocket refuses
                // ConnectAsync after a failure.
                var socket = new ClientWebSocket();
                socket.Options.SetRequestHeader("Authorization", "Bearer " + input.AccessToken);
                if (features is not null) socket.Options.SetRequestHeader(FeaturesHeader, features);
                socket.Options.KeepAliveInterval = TimeSpan.Zero;
                socket.Options.DangerousDeflateOptions = null;
                // The HTTP status must be collected so that the catch below can read it after a
                // failed upgrade.
                socket.Options.CollectHttpResponseDetails = true;
                try
                {
                    await socket.ConnectAsync(url, token).ConfigureAwait(false);
                }
                catch (Exception error)
                {
                    // The status is read before Abort and Dispose. Failures with no HTTP error
                    // response, such as a timeout, fall outside 400–599 and rethrow the original
                    // exception; a 401 becomes UpgradeRejectedException(401).
                    var status = (int) socket.HttpStatusCode;
                    socket.Abort();
                    socket.Dispose();
                    if (status >= 400 && status <= 599) throw new UpgradeRejectedException(status, error);
                    throw;
                }
                return socket;
            }, HandshakeTimeoutMs, null, null, null);
        };
    }

    /// <summary>
    /// Lets a caller supply its own connect delegate and lifecycle hooks; CreateFactory passes null
    /// for all three hooks.
    /// </summary>
    internal static IKernelChannelTransport Create(
        KernelChannelTransportOptions input,
        Func<CancellationToken, Task<WebSocket>> connect,
        int handshakeTimeoutMs,
        Action? onConnected = null,
        Action<Exception>? onConnectFailed = null,
        Action? onRetired = null)
    {
        return new Socket(input, connect, handshakeTimeoutMs, onConnected, onConnectFailed, onRetired);
    }

    /// <summary>
    /// The server answered the WebSocket upgrade with an HTTP error status
    /// (4xx or 5xx), so no kernel channel exists.
    /// </summary>
    public sealed class UpgradeRejectedException : Exception
    {
        public UpgradeRejectedException(int status, Exception inner)
            : base("session-kernel-channel-upgrade-rejected", inner)
        {
            Status = status;
        }

        public int Status { get; }

        public string Code => SessionKernelDiagnostics.ChannelUpgradeRejectionCode(Status);
    }

    private sealed class Socket : IKernelChannelTransport
    {
        private readonly Func<CancellationToken, Task<WebSocket>> connect;
        private readonly int handshakeTimeoutMs;
        private readonly Action? onConnected;
        private readonly Action<Exception>? onConnectFailed;
        /// <summary>
        /// Not readonly because Close swaps it to null with Interlocked.Exchange, so it runs at
        /// most once.
        /// </summary>
        private Action? onRetired;
        /// <summary>
        /// Volatile because the pump thread assigns it while Send, Write and Close read it from
        /// other threads.
        /// </summary>
        private volatile WebSocket? socket;
        private readonly KernelChannelTransportOptions input;
        /// <summary>
        /// Captured once at construction; when it is null, Post runs actions inline on whatever
        /// thread calls it.
        /// </summary>
        private readonly SynchronizationContext? loop = SynchronizationContext.Current;
        private readonly CancellationTokenSource stop = new();
        private readonly CancellationTokenRegistration abort;
        private readonly Lock gate = new();
        private readonly Queue<byte[]> outbox = new();
        /// <summary>
        /// Bytes queued or in flight, changed only through Interlocked because Send and the Write
        /// loop run on different threads.
        /// </summary>
        private long buffered;
        private bool writing;
        private bool open;
        private volatile bool retired;

        public Socket(
            KernelChannelTransportOptions input,
            Func<CancellationToken, Task<WebSocket>> connect,
            int handshakeTimeoutMs,
            Action? onConnected,
            Action<Exception>? onConnectFailed,
            Action? onRetired)
        {
            this.input = input;
            this.connect = connect;
            this.handshakeTimeoutMs = handshakeTimeoutMs;
            this.onConnected = onConnected;
            this.onConnectFailed = onConnectFailed;
            this.onRetired = onRetired;
            // Cancellation can fire on any thread, so Close is posted to the loop. Returning
            // before Run skips the connect attempt entirely.
            abort = input.Signal.Register(() => Post(Close));
            if (input.Signal.IsCancellationRequested)
            {
                Close();
                return;
            }
            _ = Run();
        }

        private void Post(Action action)
        {
            if (loop is null || SynchronizationContext.Current == loop)
            {
                action();
                return;
            }
            loop.Post(_ => action(), null);
        }

        private async Task Run()
        {
            WebSocket connected;
            try
            {
                // Linking to stop lets either Close or the timeout cancel the handshake; the
                // source is disposed once connect returns, so the timeout never affects receiving.
                using var handshake = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
                handshake.CancelAfter(handshakeTimeoutMs);
                connected = await connect(handshake.Token).ConfigureAwait(false);
            }
            catch (Exception error)
            {
                // The handshake itself failed, not the receive loop.
                Post(() =>
                {
                    // Close may have retired the channel while the handshake was failing; a late
                    // failure is then ignored.
                    if (retired) return;
                    try { onConnectFailed?.Invoke(error); } catch { }
                    if (error is UpgradeRejectedException rejected)
                    {
                        try { input.OnRejected?.Invoke(rejected.Code); } catch { }
                    }
                    Fail();
                });
                return;
            }
            socket = connected;
            // Close may have run during the handshake while socket was still null and so could not
            // abort it; the new socket is aborted here instead.
            if (retired)
            {
                try { connected.Abort(); } catch { }
                return;
            }
            try
            {
                Post(() =>
                {
                    // Checked again on the loop because Close or cancellation can happen between
                    // posting and running.
                    if (retired || input.Signal.IsCancellationRequested)
                    {
                        Close();
                        return;
                    }
                    try { onConnected?.Invoke(); } catch { }
                    // Set before OnOpen so that OnOpen can already call Send; an exception from
                    // OnOpen fails the channel.
                    open = true;
                    try { input.OnOpen(); } catch { Fail(); }
                });

                // Frames are read 16 KiB at a time and collected in message until EndOfMessage.
                var chunk = new byte[16 * 1024];
                var message = new MemoryStream();
                var binary = false;
                while (!stop.IsCancellationRequested)
                {
                    var result = await connected.ReceiveAsync(new ArraySegment<byte>(chunk), stop.Token).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        Post(Finish);
                        return;
                    }
                    // Counts what has been collected plus the new frame: six full 16,384-byte
                    // chunks reach exactly 98,304 and pass, while any seventh byte fails.
                    if (message.Length + result.Count > MaxBytes)
                    {
                        Post(Fail);
                        return;
                    }
                    // Sticky across fragments, so a message counts as binary if any of its frames
                    // was binary.
                    binary |= result.MessageType == WebSocketMessageType.Binary;
                    message.Write(chunk, 0, result.Count);
                    if (!result.EndOfMessage) continue;
                    // Copied before the stream is reset, because the posted callback runs later
                    // and the stream is reused for the next message.
                    var bytes = message.ToArray();
                    var isBinary = binary;
                    message.SetLength(0);
                    binary = false;
                    Post(() =>
                    {
                        if (retired || input.Signal.IsCancellationRequested) return;
                        // Bytes are decoded as UTF-8 even for binary messages; only the flag tells
                        // the two apart.
                        try { input.OnMessage(Encoding.UTF8.GetString(bytes), isBinary); }
                        catch { Fail(); }
                    });
                }
            }
            catch
            {
                // Any receive error, including the cancellation Close causes, posts Fail; Fail
                // does nothing once the channel is retired.
                Post(Fail);
            }
        }

        /// <summary>
        /// The only place that sets retired, so OnClose is raised at most once and the abort
        /// registration is released.
        /// </summary>
        private void Finish()
        {
            if (retired) return;
            retired = true;
            abort.Dispose();
            try { input.OnClose(); } catch { }
        }

        /// <summary>
        /// OnError comes first; the Close that follows runs Finish, so a failure raises OnError and
        /// then OnClose.
        /// </summary>
        private void Fail()
        {
            if (retired) return;
            try { input.OnError(); }
            catch { }
            finally { Close(); }
        }

        /// <summary>
        /// Once retired it reports infinity, so any threshold check on pending bytes fails.
        /// </summary>
        public double BufferedAmount => retired ? double.PositiveInfinity : Interlocked.Read(in buffered);

        public void Send(string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            if (retired || !open || socket?.State != WebSocketState.Open)
            {
                throw new InvalidOperationException("session-kernel-host-channel-unavailable");
            }
            // Counted before queueing, so BufferedAmount includes the message as soon as Send
            // returns.
            Interlocked.Add(ref buffered, bytes.Length);
            lock (gate)
            {
                outbox.Enqueue(bytes);
                // Only one Write loop runs at a time, so SendAsync is never called concurrently on
                // the socket.
                if (writing) return;
                writing = true;
            }
            _ = Write();
        }

        private async Task Write()
        {
            while (true)
            {
                byte[] next;
                lock (gate)
                {
                    // Clearing writing under the same lock as the empty check means a concurrent
                    // Send either has its item drained by this loop or starts a new one.
                    if (outbox.Count == 0)
                    {
                        writing = false;
                        return;
                    }
                    next = outbox.Dequeue();
                }
                try
                {
                    await socket!.SendAsync(new ArraySegment<byte>(next), WebSocketMessageType.Text, true, stop.Token).ConfigureAwait(false);
                }
                catch
                {
                    // A failed send fails the channel and drops everything still queued.
                    Post(Fail);
                    lock (gate)
                    {
                        outbox.Clear();
                        writing = false;
                    }
                    return;
                }
                finally
                {
                    // The message's bytes are released whether the send succeeded or not.
                    Interlocked.Add(ref buffered, -next.Length);
                }
            }
        }

        /// <summary>
        /// Finish runs first so OnClose is raised before the socket is aborted; cancelling stop
        /// ends the receive loop and any pending SendAsync.
        /// </summary>
        public void Close()
        {
            try { Finish(); }
            finally
            {
                try { stop.Cancel(); }
                catch (ObjectDisposedException) { }
                try { socket?.Abort(); }
                catch { }
                // Exchanging to null means a second Close, for example from the abort
                // registration, does not run the hook again.
                var retire = Interlocked.Exchange(ref onRetired, null);
                try { retire?.Invoke(); } catch { }
            }
        }
    }
}
