/*
 * Answers UDP discovery probes on the LAN. Start opens one IPv4 UDP socket, and concurrent callers
 * share the pending startTask. Opening starts a background receive loop that checks each datagram
 * against the probe format, the allowed-source predicate (private or link-local IPv4 by default)
 * and a per-address rate limiter. When all pass, it serialises the announcement and sends it back
 * to the sender. Errors from the loop are reported through onError rather than thrown. The gate
 * lock guards socket and startTask, and Close waits for a pending start, detaches and disposes the
 * socket, which ends the loop.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Text.Json.Nodes;

namespace Prirovia.Desktop.Host.Lan;

public sealed partial class LanDiscoveryProbeResponder
{
    public static readonly AddressRateLimit ProbeRateLimit = new(1, 16, 1_000, 256);
    public const string ProbePrefix = "ARC_DISCOVERY_PROBE_V1:";
    public const int ProbePort = 43126;
    /// <summary>
    /// Serialised announcements above this size are reported through onError and not sent.
    /// </summary>
    public const int MaxResponseBytes = 4 * 1024;

    private readonly Func<JsonObject> createAnnouncement;
    private readonly Action<string>? onError;
    private readonly int port;
    private readonly Func<string, bool> isAllowedSource;
    private readonly string bindAddress;
    private readonly AddressRateLimiter responses;
    private readonly object gate = new();
    private Socket? socket;
    private Task? startTask;

    public LanDiscoveryProbeResponder(
        Func<JsonObject> createAnnouncement,
        Action<string>? onError = null,
        int port = ProbePort,
        Func<string, bool>? isAllowedSource = null,
        AddressRateLimit? rateLimit = null,
        string bindAddress = "0.0.0.0")
    {
        this.createAnnouncement = createAnnouncement;
        this.onError = onError;
        this.port = port;
        this.isAllowedSource = isAllowedSource ?? IsPrivateLanIpv4;
        this.bindAddress = bindAddress;
        responses = new(rateLimit ?? ProbeRateLimit);
    }

    public int? BoundPort
    {
        get
        {
            // Null before Open has bound the socket and after Close.
            lock (gate) return (socket?.LocalEndPoint as IPEndPoint)?.Port;
        }
    }

    public static bool IsPrivateLanIpv4(string address)
    {
        var octets = LanDiscovery.Octets(address);
        // Input that does not split into exactly four values accepted by IsOctet is rejected.
        if (octets.Length != 4 || octets.Any(octet => !LanDiscovery.IsOctet(octet)))
            return false;
        return octets[0] == 10
            || (octets[0] == 172 && octets[1] is >= 16 and <= 31)
            || (octets[0] == 192 && octets[1] == 168)
            || (octets[0] == 169 && octets[1] == 254);
    }

    public static bool IsValidProbe(ReadOnlySpan<byte> packet)
    {
        // The prefix is 23 characters and the token 22, so a valid probe is 45 bytes and fits
        // under 64.
        if (packet.Length > 64) return false;
        var bytes = new char[packet.Length];
        for (var index = 0; index < packet.Length; index++)
            bytes[index] = (char)(packet[index] & 0x7f);
        return ProbePattern().IsMatch(new string(bytes));
    }

    public Task Start()
    {
        lock (gate)
        {
            // Once open, Start does nothing; otherwise every caller gets the same in-flight task,
            // so Open runs once.
            if (socket != null) return Task.CompletedTask;
            return startTask ??= RunOpen();
        }
    }

    private async Task RunOpen()
    {
        // Yielding makes RunOpen return before Open and its finally run, so the ??= in Start
        // stores the task before the finally clears it. Without it, the field would be cleared
        // first and then left holding a finished task.
        await Task.Yield();
        try
        {
            Open();
        }
        finally
        {
            // Cleared on failure too, so a later Start can retry; the exception reaches whoever
            // awaits the task.
            lock (gate) startTask = null;
        }
    }

    private void Open()
    {
        var next = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        try
        {
            next.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            if (OperatingSystem.IsWindows())
            {
                // Stop Windows from reporting ICMP port-unreachable replies
                // as connection resets on this socket.
                const uint sioUdpConnreset = unchecked((uint)-1744830452);
                next.IOControl(
                    (IOControlCode)sioUdpConnreset,
                    [0, 0, 0, 0],
                    null
                );
            }
            // An unparsable bindAddress or a failed bind disposes the new socket, and the
            // exception surfaces through the start task.
            next.Bind(new IPEndPoint(IPAddress.Parse(bindAddress), port));
        }
        catch
        {
            next.Dispose();
            throw;
        }
        // The socket is published only after a successful bind, and the loop runs without being
        // awaited.
        lock (gate) socket = next;
        _ = ReceiveLoop(next);
    }

    private async Task ReceiveLoop(Socket listening)
    {
        // 64 KiB holds any UDP datagram. The buffer is reused on each pass, which works because
        // Respond finishes with the span synchronously and Send gets its own array.
        var buffer = new byte[65_536];
        while (true)
        {
            SocketReceiveFromResult received;
            try
            {
                received = await listening.ReceiveFromAsync(
                    new ArraySegment<byte>(buffer),
                    SocketFlags.None,
                    new IPEndPoint(IPAddress.Any, 0)
                );
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (SocketException exception)
            {
                // A loop whose socket has been replaced or cleared by Close exits. Abort-type
                // errors also end it, while other errors are reported and retried after 50 ms so a
                // repeating error does not spin.
                lock (gate) if (!ReferenceEquals(socket, listening)) break;
                if (exception.SocketErrorCode is SocketError.OperationAborted
                    or SocketError.Interrupted or SocketError.NotSocket)
                    break;
                onError?.Invoke(LanDiscovery.Slice(exception.Message, 240));
                await Task.Delay(50);
                continue;
            }
            if (received.RemoteEndPoint is IPEndPoint remote)
                Respond(listening, buffer.AsSpan(0, received.ReceivedBytes), remote);
        }
    }

    private void Respond(Socket listening, ReadOnlySpan<byte> packet, IPEndPoint remote)
    {
        var source = remote.Address.ToString();
        // Format and source are checked before the limiter, so rejected packets never reach it.
        if (!IsValidProbe(packet) || !isAllowedSource(source)) return;
        if (!responses.Allow(source)) return;

        try
        {
            var bytes = Protocol.JsJson.StringifyUtf8(createAnnouncement());
            if (bytes.Length > MaxResponseBytes)
                throw new InvalidOperationException(
                    "LAN discovery probe response is too large."
                );
            // The send is not awaited, and its errors are handled inside Send.
            _ = Send(listening, bytes, remote);
        }
        catch (Exception exception)
        {
            onError?.Invoke(LanDiscovery.Slice(exception.Message, 240));
        }
    }

    private async Task Send(Socket listening, byte[] announcement, IPEndPoint remote)
    {
        try
        {
            _ = await listening.SendToAsync(
                new ArraySegment<byte>(announcement),
                SocketFlags.None,
                remote
            );
        }
        catch (ObjectDisposedException)
        {
        }
        catch (Exception exception)
        {
            onError?.Invoke(LanDiscovery.Slice(exception.Message, 240));
        }
    }

    public async Task Close()
    {
        Task? task;
        // Waiting for a pending Open lets the socket it creates be disposed here instead of after
        // Close returns.
        lock (gate) task = startTask;
        if (task != null)
        {
            // Start failures are ignored here because Start's own callers receive them.
            try { await task; } catch { }
        }

        Socket? current;
        lock (gate)
        {
            current = socket;
            socket = null;
        }
        responses.Clear();
        // Disposing ends the pending ReceiveFromAsync, so the loop stops through
        // ObjectDisposedException or the socket check.
        current?.Dispose();
    }

    /// <summary>
    /// Requires exactly 22 letters, digits, underscores or hyphens after the prefix; \z also
    /// rejects a trailing newline, which $ would allow.
    /// </summary>
    [GeneratedRegex(@"^ARC_DISCOVERY_PROBE_V1:[A-Za-z0-9_-]{22}\z", RegexOptions.CultureInvariant)]
    private static partial Regex ProbePattern();
}
