/*
 * Multicasts LAN discovery announcements through one UDP socket per selected local IPv4 address.
 * Start opens sockets and sends once, then a timer calls Tick every BroadcastIntervalMs to reopen
 * sockets when the target list changes and send again. Close stops the timer, waits for any
 * running refresh, and closes the sockets. Mutable fields are guarded by gate, overlapping Start
 * or refresh calls share one in-flight task, and each outcome is merged into a status record that
 * is reported through onStatus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.Lan;

public sealed class LanDiscoveryBroadcaster
{
    private readonly object gate = new();
    private readonly Func<JsonObject> createAnnouncement;
    private readonly Action<LanDiscoveryStatus>? onStatus;
    private readonly LanDiscoverySocketOpener openSocket;
    private readonly Func<string?[]> socketTargets;

    /// <summary>
    /// Non-null only while a start or refresh runs; callers that arrive meanwhile await the same
    /// task.
    /// </summary>
    private Task? startTask;
    private Task? refreshTask;
    private Timer? timer;
    private bool running;
    private List<ILanDiscoverySocket> sockets = [];
    /// <summary>
    /// Targets the current sockets were opened for, compared with fresh targets to decide whether
    /// reopening is needed.
    /// </summary>
    private string?[] currentTargets = Array.Empty<string?>();
    private LanDiscoveryStatus status = new(
        true, false, LanDiscovery.MulticastAddress, LanDiscovery.MulticastPort, null, null);

    public LanDiscoveryBroadcaster(
        Func<JsonObject> createAnnouncement,
        Action<LanDiscoveryStatus>? onStatus = null,
        LanDiscoverySocketOpener? openSocket = null,
        Func<string?[]>? socketTargets = null)
    {
        this.createAnnouncement = createAnnouncement;
        this.onStatus = onStatus;
        // Without injected delegates, real UDP sockets are opened on the addresses from
        // SelectSocketTargets.
        this.openSocket = openSocket ?? OpenUdpSocket;
        this.socketTargets = socketTargets ?? (() => LanDiscovery.SelectSocketTargets());
    }

    public LanDiscoveryStatus GetStatus()
    {
        lock (gate)
            return status;
    }

    public Task Start()
    {
        lock (gate)
        {
            // A broadcaster that is already running with sockets does nothing. running is set
            // before work starts so ReplaceSocketsIfNeeded does not bail out.
            if (running && sockets.Count > 0)
                return Task.CompletedTask;
            if (startTask is not null)
                return startTask;
            running = true;
            return startTask = RunStart();
        }
    }

    private async Task RunStart()
    {
        // Yielding lets Start finish assigning startTask before this method can reach its finally.
        // Otherwise, on the same thread, the reentrant lock would clear startTask first and the
        // assignment would then leave a stale task that blocks every later Start.
        await Task.Yield();
        try
        {
            await StartSockets();
        }
        finally
        {
            // Clearing the task even after a failure lets a later Start retry.
            lock (gate)
                startTask = null;
        }
    }

    private async Task StartSockets()
    {
        // force reopens sockets even when the targets equal the recorded ones.
        await RefreshSockets(force: true);
        UpdateStatus(current => current with { Broadcasting = true, Error = null });
        Broadcast();
        lock (gate)
        {
            timer?.Dispose();
            // The timer discards Tick's task; Tick records its own failures in status.
            timer = new Timer(_ => _ = Tick(), null,
                LanDiscovery.BroadcastIntervalMs, LanDiscovery.BroadcastIntervalMs);
        }
    }

    /// <summary>
    /// A failed refresh or announcement is recorded in status without stopping the timer, so the
    /// next tick tries again.
    /// </summary>
    internal async Task Tick()
    {
        try
        {
            await RefreshSockets();
            await Broadcast();
        }
        catch (Exception error)
        {
            UpdateStatus(current => current with
            {
                Error = LanDiscovery.Slice(error.Message, 300)
            });
        }
    }

    private Task RefreshSockets(bool force = false)
    {
        lock (gate)
        {
            if (refreshTask is not null)
                return refreshTask;
            // Uses the same in-flight pattern as Start, including the yield in RunRefresh, so a
            // timer tick cannot overlap a refresh.
            return refreshTask = RunRefresh(force);
        }
    }

    private async Task RunRefresh(bool force)
    {
        await Task.Yield();
        try
        {
            await ReplaceSocketsIfNeeded(force);
        }
        finally
        {
            lock (gate)
                refreshTask = null;
        }
    }

    private async Task ReplaceSocketsIfNeeded(bool force)
    {
        lock (gate)
        {
            // After Close, no sockets are opened.
            if (!running)
                return;
        }

        var targets = socketTargets();
        var interfaceAddresses = targets.Where(target => target is not null).ToArray();
        lock (gate)
        {
            // When targets are unchanged and force is false, the existing sockets stay open and
            // nothing is reopened.
            if (!force && targets.SequenceEqual(currentTargets))
                return;
        }

        var opened = new List<ILanDiscoverySocket>();
        var errors = new List<string>();
        // Each target is tried independently, and failures are collected as "address: message",
        // with "default" standing for a null target.
        foreach (var interfaceAddress in targets)
        {
            try
            {
                opened.Add(await openSocket(interfaceAddress));
            }
            catch (Exception error)
            {
                errors.Add((interfaceAddress ?? "default") + ": " + error.Message);
            }
        }

        // If every real address failed, one default socket is tried. When the only target was
        // already null, this retry is skipped.
        if (opened.Count == 0 && interfaceAddresses.Length > 0)
        {
            try
            {
                opened.Add(await openSocket(null));
            }
            catch (Exception error)
            {
                errors.Add("default: " + error.Message);
            }
        }

        if (opened.Count == 0)
        {
            // In a tick the error lands in status; in Start it faults the start task and the old
            // sockets stay in place.
            throw new InvalidOperationException(
                $"Unable to start LAN discovery broadcaster: {string.Join("; ", errors)}");
        }

        List<ILanDiscoverySocket>? abandoned = null;
        lock (gate)
        {
            // If Close ran while sockets were opening, the new sockets are closed instead of
            // installed.
            if (!running)
                abandoned = opened;
            else
            {
                abandoned = sockets;
                sockets = opened;
                currentTargets = targets;
            }
        }

        if (ReferenceEquals(abandoned, opened))
        {
            await CloseAll(opened);
            return;
        }

        UpdateStatus(current => current with { Broadcasting = true, Error = null });
        // Old sockets are closed only after the swap, so Broadcast never snapshots a closed list
        // from this refresh.
        await CloseAll(abandoned!);
    }

    public async Task Close()
    {
        Task? refresh;
        List<ILanDiscoverySocket> closing;
        lock (gate)
        {
            // Stopping the timer first means no new tick can begin a refresh after this point.
            running = false;
            timer?.Dispose();
            timer = null;
            refresh = refreshTask;
        }
        // Waiting lets an in-flight refresh either install its sockets or discard them before the
        // list is taken for closing.
        if (refresh is not null)
            await refresh;
        lock (gate)
        {
            closing = sockets;
            sockets = [];
            // Clearing the recorded targets makes a later refresh open sockets again.
            currentTargets = Array.Empty<string?>();
        }
        await CloseAll(closing);
        UpdateStatus(current => current with { Broadcasting = false });
    }

    private Task Broadcast()
    {
        ILanDiscoverySocket[] targets;
        lock (gate)
            targets = sockets.ToArray();
        if (targets.Length == 0)
            return Task.CompletedTask;
        try
        {
            // Errors from building, serializing or size-checking the announcement are caught here
            // and reported as not broadcasting.
            var packet = JsJson.StringifyUtf8(createAnnouncement());
            // A UTF-8 packet over 16 KiB is never sent.
            if (packet.Length > LanDiscovery.MaxPacketBytes)
                throw new InvalidOperationException("LAN discovery packet is too large.");
            return SendAll(targets, packet);
        }
        catch (Exception error)
        {
            UpdateStatus(current => current with
            {
                Broadcasting = false,
                Error = LanDiscovery.Slice(error.Message, 300)
            });
            return Task.CompletedTask;
        }
    }

    private async Task SendAll(ILanDiscoverySocket[] targets, byte[] packet)
    {
        // Each send returns its exception instead of throwing, so one failing socket cannot stop
        // the others.
        var results = await Task.WhenAll(targets.Select(async socket =>
        {
            try
            {
                await socket.Send(packet, LanDiscovery.MulticastPort, LanDiscovery.MulticastAddress);
                return null;
            }
            catch (Exception error)
            {
                return error;
            }
        }));

        var successful = 0;
        Exception? lastError = null;
        foreach (var result in results)
        {
            if (result is null) successful++;
            else lastError = result;
        }

        // With three sockets and one failure, Broadcasting stays true and Error clears.
        // LastBroadcastAt changes only when a send succeeded.
        UpdateStatus(current => current with
        {
            Broadcasting = successful > 0,
            LastBroadcastAt = successful > 0
                ? JsDate.ToIsoString(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
                : current.LastBroadcastAt,
            Error = successful > 0 ? null
                : lastError is not null ? LanDiscovery.Slice(lastError.Message, 300)
                : "LAN discovery send failed."
        });
    }

    private void UpdateStatus(Func<LanDiscoveryStatus, LanDiscoveryStatus> patch)
    {
        LanDiscoveryStatus next;
        lock (gate)
            status = next = patch(status);
        // The callback runs outside the lock, so a handler that calls GetStatus or works slowly
        // does not hold gate.
        onStatus?.Invoke(next);
    }

    private static async Task CloseAll(IEnumerable<ILanDiscoverySocket> closing)
    {
        foreach (var socket in closing)
        {
            // Close errors are ignored so every socket gets its attempt.
            try { await socket.Close(); }
            catch { }
        }
    }

    public static Task<ILanDiscoverySocket> OpenUdpSocket(string? interfaceAddress)
    {
        var socket = new System.Net.Sockets.Socket(
            System.Net.Sockets.AddressFamily.InterNetwork,
            System.Net.Sockets.SocketType.Dgram,
            System.Net.Sockets.ProtocolType.Udp);
        try
        {
            socket.SetSocketOption(
                System.Net.Sockets.SocketOptionLevel.Socket,
                System.Net.Sockets.SocketOptionName.ReuseAddress,
                true);
            // Binds to any local address on an OS-chosen port; outgoing multicast does not need a
            // fixed port.
            socket.Bind(new System.Net.IPEndPoint(System.Net.IPAddress.Any, 0));
            // A multicast TTL of 1 keeps packets from being forwarded past the local network
            // segment.
            socket.SetSocketOption(
                System.Net.Sockets.SocketOptionLevel.IP,
                System.Net.Sockets.SocketOptionName.MulticastTimeToLive,
                1);
            // A null address leaves the operating system to pick the multicast interface.
            if (interfaceAddress is not null)
            {
                socket.SetSocketOption(
                    System.Net.Sockets.SocketOptionLevel.IP,
                    System.Net.Sockets.SocketOptionName.MulticastInterface,
                    System.Net.IPAddress.Parse(interfaceAddress).GetAddressBytes());
            }
            return Task.FromResult<ILanDiscoverySocket>(new UdpDiscoverySocket(socket));
        }
        catch
        {
            // Any setup failure, including an unparsable address, disposes the socket before
            // rethrowing.
            socket.Dispose();
            throw;
        }
    }

    private sealed class UdpDiscoverySocket : ILanDiscoverySocket
    {
        private readonly System.Net.Sockets.Socket socket;

        public UdpDiscoverySocket(System.Net.Sockets.Socket socket)
        {
            this.socket = socket;
        }

        public async Task Send(byte[] packet, int port, string address)
        {
            // The destination is parsed on every send from the address the broadcaster passes.
            await socket.SendToAsync(
                packet,
                System.Net.Sockets.SocketFlags.None,
                new System.Net.IPEndPoint(System.Net.IPAddress.Parse(address), port));
        }

        public Task Close()
        {
            // Dispose errors are ignored, so closing always completes.
            try { socket.Dispose(); }
            catch { }
            return Task.CompletedTask;
        }
    }
}
