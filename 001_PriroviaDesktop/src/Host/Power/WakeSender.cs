using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Session;

namespace Prirovia.Desktop.Host.Power;

/// <summary>wake-send: sends magic packets from the host's own current
/// adapter facts, never from a stale UI copy, without any shell or child
/// process.</summary>
public sealed class WakeSender
{
    /// <param name="adapters">Reads the current adapters fresh on each use —
    /// never a stored snapshot.</param>
    public WakeSender(Func<IReadOnlyList<WakeAdapter>> adapters,
        IWakeTransport transport, Func<long>? now = null)
    {
        this.adapters = adapters;
        this.transport = transport;
        // TickCount64 is monotonic, so changes to the wall clock cannot move the rate window or
        // the refresh age.
        this.now = now ?? ( () => Environment.TickCount64 );
    }

    private Func<IReadOnlyList<WakeAdapter>> adapters;
    private IWakeTransport transport;
    private readonly Func<long> now;
    private readonly Queue<long> recent = new();
    private readonly object gate = new();

    public const long RelayRefreshMs = 5_000;
    private bool? relay;
    private long relayReadAt;
    private bool relayReading;

    /// <summary>Whether any usable adapter exists — answered from a cache the
    /// async reader refreshes, so the event thread never waits on a fresh
    /// read once a value is known.</summary>
    public bool RelayAvailable()
    {
        lock (gate)
        {
            if (relay is { } value)
            {
                // A stale cached value is still returned at once; at most one background refresh
                // runs, guarded by relayReading.
                if (!relayReading && now() - relayReadAt >= RelayRefreshMs)
                {
                    relayReading = true;
                    _ = Task.Run(ReadRelay);
                }
                return value;
            }
        }
        // Only the very first call, with nothing cached yet, reads synchronously on the caller's
        // thread.
        return ReadRelay();
    }

    private bool ReadRelay()
    {
        bool? reading;
        try { reading = WakeInfo.Interfaces(adapters()).Count > 0; }
        catch { reading = null; }
        lock (gate)
        {
            // A failed read keeps the last known value, or false when there was none.
            relay = reading ?? relay ?? false;
            relayReadAt = now();
            // Cleared here, including after a failed read, so the next stale call can start
            // another refresh.
            relayReading = false;
            return relay.Value;
        }
    }

    private static JsonObject Result(JsonObject request, bool sent,
        int interfaces, string reason) => new()
    {
        // operationId round-trips verbatim so the caller can match results
        // to its own requests.
        ["version"] = 1, ["type"] = "power.wake-send-result",
        ["operationId"] = request["operationId"]?.DeepClone(),
        ["sent"] = sent, ["interfaces"] = interfaces, ["reason"] = reason,
    };

    /// <summary>Checks that the caller is still allowed and the recent
    /// attempt rate, then sends each target's magic packet from every usable
    /// adapter to the limited, adapter and target broadcast addresses on
    /// each wake port, in three rounds.</summary>
    public async Task<JsonObject> Send(JsonObject request, Func<bool> stillAllowed)
    {
        if (!stillAllowed())
            return Result(request, false, 0, "capability-required");
        // The recent-attempt window bounds how often packets go out.
        const long windowMs = 60_000;
        const int maxInWindow = 10;
        lock (gate)
        {
            var tick = now();
            while (recent.Count > 0 && recent.Peek() <= tick - windowMs)
                recent.Dequeue();
            if (recent.Count >= maxInWindow)
                return Result(request, false, 0, "rate-limited");
            // The attempt is counted before sending, so attempts rejected later for lack of an
            // interface still use up the limit.
            recent.Enqueue(tick);
        }
        IReadOnlyList<WakeInterface> sources;
        try { sources = WakeInfo.Interfaces(adapters()); }
        catch { sources = Array.Empty<WakeInterface>(); }
        if (sources.Count == 0)
            return Result(request, false, 0, "no-interface");
        // targets were validated by the parser; the packet is recomputed
        // here from the MAC.
        var targets = ((JsonArray)request["targets"]!)
            .OfType<JsonObject>()
            .Select(target => (
                packet: RemotePowerContract.WakeMagicPacket(
                    Text(target["mac"])),
                directed: Text(target["broadcast"])))
            .ToList();
        var used = new HashSet<string>(StringComparer.Ordinal);
        // Three rounds 100 ms apart; permission is checked again before each round, so a revoked
        // caller gets no further rounds.
        for (var round = 0; round < 3; round++)
        {
            if (round > 0)
                await transport.Delay(100);
            if (!stillAllowed()) break;
            foreach (var source in sources)
            {
                foreach (var (packet, directed) in targets)
                {
                    // Distinct avoids sending twice when the adapter broadcast matches the
                    // target's directed broadcast.
                    foreach (var address in new[] { "255.255.255.255", source.Broadcast, directed }
                        .Distinct(StringComparer.Ordinal))
                    {
                        foreach (var port in RemotePowerContract.WakePorts)
                        {
                            if (await transport.Send(source.Address, new System.Net.IPEndPoint(
                                System.Net.IPAddress.Parse(address), port), packet))
                                used.Add(source.Address);
                        }
                    }
                }
            }
        }
        // The count is of source addresses that had at least one full send, capped at 16.
        return used.Count > 0
            ? Result(request, true, Math.Min(used.Count, 16), "none")
            : Result(request, false, 0, "send-failed");
    }

    private static string Text(JsonNode? node) => JsJson.Str(node);
}
