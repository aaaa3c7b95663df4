/*
 * Throttles requests per address and in total over fixed time windows, and runs the host's LAN
 * discovery listeners. AddressRateLimiter keeps one counting window per address plus a global
 * window, all guarded by one lock, and bounds how many addresses it tracks. HostLanDiscovery.Sync
 * first checks network ownership and closes earlier listeners. If trust allows discovery, it
 * starts an HTTP bootstrap server, a UDP probe responder and a broadcaster, all serving
 * announcements built on demand. Failures from the two listeners are merged into the shared
 * status.
 */
namespace Prirovia.Desktop.Host.Lan;

public sealed record AddressRateLimit(int PerAddress, int Global, int WindowMs, int MaxTrackedAddresses);

public sealed class AddressRateLimiter
{
    private readonly AddressRateLimit limit;
    private readonly Dictionary<string, (double Start, int Count)> windows = new(StringComparer.Ordinal);
    private readonly object gate = new();
    private double globalStart = double.NegativeInfinity;
    private int globalCount;

    public AddressRateLimiter(AddressRateLimit limit)
    {
        // Every field must be at least 1; a zero or negative value fails construction.
        if (new[] { limit.PerAddress, limit.Global, limit.WindowMs, limit.MaxTrackedAddresses }.Any(value => value < 1)) { throw new ArgumentException("LAN rate limit values must be positive integers."); }
        this.limit = limit;
    }

    /// <summary>
    /// Unix milliseconds, the same unit as nowMs and WindowMs.
    /// </summary>
    private static double DateNow() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// With PerAddress 2 and WindowMs 1000: calls for "a" at 0 and 500 pass, leaving (0,2); a call
    /// at 700 is refused; a call at 1000 finds the window expired and restarts it as (1000,1).
    /// </summary>
    public bool Allow(string address, double? nowMs = null)
    {
        var now = nowMs ?? DateNow();
        lock (gate)
        {
            // Windows are fixed, not sliding; the negative-infinity start makes the first call
            // always open a fresh global window.
            if (now - globalStart >= limit.WindowMs) { globalStart = now; globalCount = 0; }
            // The global check comes first, so a refused request creates no per-address entry.
            if (globalCount >= limit.Global) { return false; }
            var exists = windows.TryGetValue(address, out var current);
            if (exists && now - current.Start >= limit.WindowMs) { windows.Remove(address); exists = false; }
            if (!exists)
            {
                // Expired entries are pruned only at capacity; if every tracked window is still
                // live, new addresses are refused while known ones keep counting.
                if (windows.Count >= limit.MaxTrackedAddresses) { PruneLocked(now); }
                if (windows.Count >= limit.MaxTrackedAddresses) { return false; }
                current = (now, 0);
            }
            // Refused requests are not counted, and writing back keeps the original window start.
            if (current.Count >= limit.PerAddress) { windows[address] = current; return false; }
            windows[address] = (current.Start, current.Count + 1);
            globalCount++;
            return true;
        }
    }

    public void Prune(double? nowMs = null)
    {
        lock (gate) { PruneLocked(nowMs ?? DateNow()); }
    }

    private void PruneLocked(double now)
    {
        // The snapshot allows removing entries while iterating.
        foreach (var (address, item) in windows.ToArray())
        {
            if (now - item.Start >= limit.WindowMs) { windows.Remove(address); }
        }
    }

    /// <summary>
    /// This count can include expired windows not yet pruned.
    /// </summary>
    public int TrackedAddresses { get { lock (gate) { return windows.Count; } } }

    public void Clear()
    {
        lock (gate) { windows.Clear(); globalStart = double.NegativeInfinity; globalCount = 0; }
    }
}

public sealed class HostLanDiscovery
{
    public sealed record Dependencies
    {
        public required Func<Task> RequireHostNetworkOwnership { get; init; }
        public required Func<IHostLanDiscoveryTrust> Trust { get; init; }
        public required Func<System.Text.Json.Nodes.JsonObject> RemoteHostCapabilities { get; init; }
        public required Func<LocalPairingServerStatus> LocalPairingStatus { get; init; }
        public string BootstrapHost { get; init; } = "0.0.0.0";
        public int BootstrapPort { get; init; } = 43126;
        public string ProbeBindAddress { get; init; } = "0.0.0.0";
        public int ProbePort { get; init; } = 43126;
        public LanDiscoverySocketOpener? BroadcastSocketOpener { get; init; }
        public Func<string[]>? BroadcastTargets { get; init; }
    }

    private readonly Dependencies dependencies;
    private LanDiscoveryBroadcaster? broadcaster;
    private LanDiscoveryBootstrapServer? bootstrap;
    private LanDiscoveryProbeResponder? probe;
    private readonly object gate = new();
    private LanDiscoveryStatus status = new(false, false, "239.255.43.126", 43126, null, null);

    public HostLanDiscovery(Dependencies dependencies) { this.dependencies = dependencies; }
    public LanDiscoveryStatus Status { get { lock (gate) { return status; } } }
    public LanDiscoveryBootstrapServer? Bootstrap => bootstrap;
    public LanDiscoveryProbeResponder? Probe => probe;

    /// <summary>
    /// Broadcaster and probe callbacks can update status concurrently, so every change goes through
    /// this lock.
    /// </summary>
    private void SetStatus(Func<LanDiscoveryStatus, LanDiscoveryStatus> update) { lock (gate) { status = update(status); } }

    public async Task Sync()
    {
        // If the ownership check throws, the existing listeners keep running.
        await dependencies.RequireHostNetworkOwnership();
        // Old listeners close before new ones start, so the same ports can be bound again.
        await StopListeners();
        var trust = dependencies.Trust();
        if (trust is null || !trust.LanDiscoveryEnabled()) { SetStatus(current => current with { Enabled = false, Broadcasting = false, LastBroadcastAt = null, Error = null }); return; }
        string? bootstrapError = null, probeError = null;
        // Joins the non-empty listener messages, e.g. "signed-http-bootstrap: x; signed-udp-probe:
        // y", or returns null if there are none.
        string? Error() { var value = string.Join("; ", new[] { bootstrapError, probeError }.Where(item => !string.IsNullOrEmpty(item))); return value.Length > 0 ? value : null; }
        // Every answer and broadcast is a fresh announcement signed with the host identity.
        System.Text.Json.Nodes.JsonObject Announcement()
        {
            // Pairing state and capabilities are read on each call, so announcements follow later
            // changes.
            var pairing = dependencies.LocalPairingStatus();
            return LanDiscovery.CreateAnnouncement(new LanDiscoveryAnnouncementOptions { Identity = trust.Identity(), Capabilities = dependencies.RemoteHostCapabilities(), PairingPort = pairing.Port, PairingAvailable = pairing.Open, SignPayload = trust.SignLanDiscoveryPayload });
        }
        LanDiscoveryBootstrapServer? bootstrapServer = new(Announcement, null);
        // The field is set only when Start succeeds; on failure it stays null and the message is
        // cut by LanDiscovery.Slice at 240.
        try { await bootstrapServer.Start(dependencies.BootstrapHost, dependencies.BootstrapPort); bootstrap = bootstrapServer; }
        catch (Exception error) { bootstrapError = "signed-http-bootstrap: " + LanDiscovery.Slice(error.Message, 240); }
        // Errors reported after startup update both the captured probe message and the status.
        LanDiscoveryProbeResponder? probeResponder = new(Announcement, message => { probeError = "signed-udp-probe: " + message; SetStatus(current => current with { Error = Error() }); }, dependencies.ProbePort, bindAddress: dependencies.ProbeBindAddress);
        try { await probeResponder.Start(); probe = probeResponder; }
        catch (Exception error) { probeError = "signed-udp-probe: " + LanDiscovery.Slice(error.Message, 240); }
        // The broadcaster's status replaces the current one, keeping its own error or falling back
        // to the listener errors.
        var created = new LanDiscoveryBroadcaster(Announcement, next => SetStatus(_ => next with { Error = next.Error ?? Error() }), dependencies.BroadcastSocketOpener, dependencies.BroadcastTargets);
        // Stored before Start so that StopListeners can close it even if Start fails.
        broadcaster = created;
        SetStatus(_ => created.GetStatus() with { Enabled = true, Error = Error() });
        try { await created.Start(); }
        catch (Exception error) { SetStatus(_ => created.GetStatus() with { Enabled = true, Broadcasting = false, Error = LanDiscovery.Slice(error.Message, 300) }); }
    }

    private async Task StopListeners()
    {
        // Each component is closed in turn, then its field is cleared; Close leaves status
        // unchanged.
        var currentBroadcaster = broadcaster;
        if (currentBroadcaster is not null) { await currentBroadcaster.Close(); }
        broadcaster = null;
        var currentBootstrap = bootstrap;
        if (currentBootstrap is not null) { await currentBootstrap.Close(); }
        bootstrap = null;
        var currentProbe = probe;
        if (currentProbe is not null) { await currentProbe.Close(); }
        probe = null;
    }

    public Task Close() => StopListeners();
}
