/*
 * Tracks the host's IPv4/IPv6 addresses, and separately runs a channel keep-alive. ReadInterfaces
 * lists addresses on interfaces that are up. Watch polls every 1000 ms by default and reduces each
 * inventory to a sorted canonical string through Snapshot. It raises changed only when a new
 * string is seen on two samples in a row. With the default reader, reads run off-thread through
 * ReadShared, which lets concurrent callers share one read, and their results are posted back to
 * the caller's synchronization context. KernelChannelHeartbeat is driven by Poll calls: it sends a
 * request every 5 s, signals delay at 5 s and fails at 15 s.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Prirovia.Desktop.Kernel;

namespace Prirovia.Desktop.Host.Kernel
{
    /// <summary>
    /// Netmask holds the dotted mask for IPv4 (empty when none) or the prefix length as text for
    /// IPv6; ScopeId is nonzero only for IPv6.
    /// </summary>
    public sealed record NetworkInterfaceRow(
        string Address,
        string Family,
        string Netmask,
        bool Internal,
        long ScopeId = 0);

    public static class KernelNetworkWatch
    {
        /// <summary>
        /// State for ReadShared: the gate serializes access, sharedRead is the latest read task,
        /// and sharedStartedAt is its start tick in ms.
        /// </summary>
        private static readonly System.Threading.Lock SharedGate = new();
        private static Task<IReadOnlyDictionary<string, IReadOnlyList<NetworkInterfaceRow>>>? sharedRead;
        private static long sharedStartedAt;

        public static IReadOnlyDictionary<string, IReadOnlyList<NetworkInterfaceRow>> ReadInterfaces()
        {
            var inventory = new Dictionary<string, IReadOnlyList<NetworkInterfaceRow>>(StringComparer.Ordinal);
            foreach (var network in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Only interfaces that are up are listed, so an interface going down removes its
                // addresses and changes the snapshot.
                if (network.OperationalStatus != OperationalStatus.Up)
                    continue;
                var loopback = network.NetworkInterfaceType == NetworkInterfaceType.Loopback;
                var addresses = new List<NetworkInterfaceRow>();
                foreach (var unicast in network.GetIPProperties().UnicastAddresses)
                {
                    var address = unicast.Address;
                    var family = address.AddressFamily;
                    if (family != AddressFamily.InterNetwork && family != AddressFamily.InterNetworkV6)
                        continue;
                    var ipv6 = address.AddressFamily == AddressFamily.InterNetworkV6;
                    // Rebuilding an IPv6 address from its bytes drops the scope suffix from the
                    // text; the scope is kept separately in ScopeId.
                    var text = ipv6 ? new IPAddress(address.GetAddressBytes()).ToString() : address.ToString();
                    addresses.Add(new NetworkInterfaceRow(
                        text,
                        ipv6 ? "IPv6" : "IPv4",
                        ipv6
                            ? unicast.PrefixLength.ToString(CultureInfo.InvariantCulture)
                            : unicast.IPv4Mask?.ToString() ?? "",
                        loopback || IPAddress.IsLoopback(address),
                        ipv6 ? address.ScopeId : 0));
                }
                // Keyed by interface name, so a later interface with the same name replaces the
                // earlier one; interfaces with no IPv4/IPv6 address still appear with an empty
                // list.
                inventory[network.Name] = addresses;
            }
            return inventory;
        }

        public static Action Watch(
            Action changed,
            Func<IReadOnlyDictionary<string, IReadOnlyList<NetworkInterfaceRow>>>? read = null,
            Func<Action, Action>? schedule = null)
        {
            // Without a custom schedule, reads happen asynchronously; with one, each tick reads
            // synchronously through reader.
            var offLoop = schedule is null;
            var reader = read ?? ReadInterfaces;
            Func<Task<IReadOnlyDictionary<string, IReadOnlyList<NetworkInterfaceRow>>>> readAsync =
                read is null ? ReadShared : () => Task.Run(reader);
            schedule ??= poll => KernelLoop.Interval(poll, 1000);
            // Completions are posted back to this context; when there is none, Finish runs on the
            // thread-pool continuation.
            var context = System.Threading.SynchronizationContext.Current;
            bool stopped = false, sampling = false;
            string? baseline = null, candidate = null;
            // Debounce. The first non-null value sets the baseline, and a new value must appear
            // twice in a row before it becomes the baseline and fires changed. For example, with
            // baseline A, samples B then B fire once, while B then A fire nothing. A null sample
            // clears the candidate, and exceptions from changed are swallowed.
            void ObserveSnapshot(string? value)
            {
                if (stopped)
                    return;
                if (value is null)
                {
                    candidate = null;
                    return;
                }
                if (baseline is null)
                {
                    baseline = value;
                    return;
                }
                if (value == baseline)
                {
                    candidate = null;
                    return;
                }
                if (value != candidate)
                {
                    candidate = value;
                    return;
                }
                baseline = value;
                candidate = null;
                try { changed(); } catch { }
            }
            void StartSampling()
            {
                // The sampling flag skips ticks while a read is still in flight, so reads never
                // overlap.
                if (stopped || sampling)
                    return;
                sampling = true;
                _ = readAsync().ContinueWith(task =>
                {
                    string? value = null;
                    try
                    {
                        if (task.IsCompletedSuccessfully)
                            value = Snapshot(task.Result);
                    }
                    catch { }
                    void Finish()
                    {
                        sampling = false;
                        ObserveSnapshot(value);
                    }
                    if (context is null)
                        Finish();
                    else
                        context.Post(_ => Finish(), null);
                }, TaskScheduler.Default);
            }
            if (offLoop)
                StartSampling();
            else
            {
                // Synchronous mode takes the baseline right away; async mode gets it from the
                // first completed sample.
                try { baseline = Snapshot(reader()); } catch { }
            }
            var cancel = schedule(() =>
            {
                if (stopped)
                    return;
                if (offLoop)
                {
                    StartSampling();
                    return;
                }
                string? value;
                try { value = Snapshot(reader()); }
                catch { value = null; }
                ObserveSnapshot(value);
            });
            // stopped is set before cancelling, so completions that arrive later are ignored by
            // ObserveSnapshot.
            return () =>
            {
                stopped = true;
                cancel();
            };
        }

        /// <summary>Callers share one in-flight read, and a completed read is reused for 900 ms.</summary>
        private static Task<IReadOnlyDictionary<string, IReadOnlyList<NetworkInterfaceRow>>> ReadShared()
        {
            lock (SharedGate)
            {
                var now = Environment.TickCount64;
                // An existing task is reused while it runs or within 900 ms of its start, even if
                // it faulted.
                if (sharedRead is { } current && (!current.IsCompleted || now - sharedStartedAt < 900))
                    return current;
                sharedStartedAt = now;
                return sharedRead = Task.Run(ReadInterfaces);
            }
        }

        private static string Snapshot(IReadOnlyDictionary<string, IReadOnlyList<NetworkInterfaceRow>> inventory)
        {
            var routable = inventory
                .SelectMany(pair => pair.Value.Where(row => !row.Internal).Select(row => (pair.Key, row)))
                .ToList();
            // Link-local IPv6 rows are dropped when any other routable row exists, so churn in
            // them alone is not a change; if only link-local rows remain, they are used.
            var preferred = routable.Where(item => !IsLinkLocalIPv6(item)).ToList();
            // Each row becomes a JSON array [name, family, address, netmask, scope], and ordinal
            // sorting makes the string independent of enumeration order.
            var snapshot = (preferred.Count > 0 ? preferred : routable)
                .Select(item => Protocol.JsJson.Stringify(new JsonArray(
                    item.Key, item.row.Family, item.row.Address, item.row.Netmask,
                    item.row.Family == "IPv6" ? item.row.ScopeId : 0)))
                .OrderBy(text => text, StringComparer.Ordinal);
            return "[" + string.Join(",", snapshot) + "]";
        }

        /// <summary>
        /// A text check for "fe8" to "feb" followed by a hex digit and a colon, so "fe80:..."
        /// matches.
        /// </summary>
        internal static bool IsLinkLocalIPv6((string Name, NetworkInterfaceRow Row) item) =>
            item.Row.Family == "IPv6" && item.Row.Address.Length >= 5 &&
            item.Row.Address[0] is 'F' or 'f' && item.Row.Address[1] is 'E' or 'e' &&
            "89abAB".Contains(item.Row.Address[2]) && Uri.IsHexDigit(item.Row.Address[3]) &&
            item.Row.Address[4] == ':';
    }

    /// <summary>
    /// Keep-alive state machine for one channel. It only sends an acknowledgement request and enforces the
    /// deadline; the owner remains responsible for tearing down the connection on failure.
    /// </summary>
    public sealed class KernelChannelHeartbeat
    {
        private readonly Action<string> send;
        private readonly Action failed;
        private readonly Func<double> now;
        private readonly Action delayed;
        /// <summary>
        /// Outstanding request: its id, the hard deadline, the time the delay is announced, and
        /// whether delayed already ran.
        /// </summary>
        private (string Id, double Deadline, double Visibility, bool Announced)? pending;
        private double next;
        /// <summary>
        /// The last clock reading, used to detect the clock moving backwards.
        /// </summary>
        private double last;
        private bool stopped;

        public KernelChannelHeartbeat(Action<string> send, Action failed, Func<double>? now = null, Action? delayed = null)
        {
            this.send = send;
            this.failed = failed;
            this.now = now ?? (() => Prirovia.Desktop.Media.MonoClock.NowMs);
            this.delayed = delayed ?? (() => { });
            last = this.now();
            next = last + 5000;
        }

        public void Poll()
        {
            if (stopped)
                return;
            var current = now();
            // A non-finite clock, a backwards clock or a reached deadline fails the channel; Stop
            // runs first so reentrant calls do nothing.
            if (!double.IsFinite(current) || current < last || pending is { } waiting && current >= waiting.Deadline)
            {
                Stop();
                failed();
                return;
            }
            last = current;
            if (pending is { } active)
            {
                // Notify once at the five-second threshold, keep the hard 15-second deadline,
                // and rebaseline only on the peer's acknowledgement.
                if (!active.Announced && current >= active.Visibility)
                {
                    pending = active with { Announced = true };
                    try { delayed(); } catch { }
                }
                return;
            }
            // Example: a request sent at 5000 ms signals delayed at 10000 ms and fails at 20000
            // ms; an acknowledgement at 6000 ms schedules the next request for 11000 ms.
            if (current < next)
                return;
            var id = "heartbeat_" + Guid.NewGuid().ToString("D");
            pending = (id, current + 15000, current + 5000, false);
            next = current + 5000;
            // A throwing send counts as an immediate failure.
            try { send(id); } catch { Stop(); failed(); }
        }

        public bool Acknowledge(string id)
        {
            if (stopped || pending is not { } active || id != active.Id)
                return false;
            var current = now();
            // Late acknowledgements, or ones that come with a backwards clock, are refused without
            // failing; Poll then enforces the deadline.
            if (!double.IsFinite(current) || current < last || current >= active.Deadline)
                return false;
            pending = null;
            last = current;
            next = current + 5000;
            return true;
        }

        /// <summary>
        /// Stop only disables the heartbeat without calling failed, and nothing clears stopped
        /// again.
        /// </summary>
        public void Stop()
        {
            stopped = true;
            pending = null;
        }
    }
}
