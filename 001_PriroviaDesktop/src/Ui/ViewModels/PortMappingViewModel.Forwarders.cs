/*
 * Keeps one "preview" data session to a host device and a set of local port forwarders that carry
 * traffic through it, and turns their state into view properties, rows, banners and menus for the
 * UI. Connect tags each new session with a generation number. Begin starts the session, attaches
 * the shared tunnel, starts the status poll and lists the host's ports. SessionClosed and
 * RetryLater reconnect with growing delays inside a time window. Toggle, AddPort, OpenPort and the
 * row menu start or stop forwarders and save which ports are on, added by hand or remapped.
 * Callbacks from the session and the tunnel go through Post to the captured context, and state
 * changes end in Notify, which raises Changed.
 */
namespace Prirovia.Desktop.Ui.ViewModels;

using System.Net.Sockets;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Kernel;
using Prirovia.Desktop.Media;
using Prirovia.Desktop.PortMapping;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Ui.Contracts;

/// <summary>
/// App-level dial state: one preview data session and the local forwarders.
/// </summary>
public sealed class PortMappingViewModel : IDisposable
{
    /// <summary>Hard cap on active mappings.</summary>
    public const int MaxOn = 8;

    readonly string hostDeviceId;
    readonly Func<string> hostName;
    readonly IKernelDataSessions sessions;
    readonly ISettingsStore store;
    readonly IPortMappingHost host;
    readonly Func<double> now;
    readonly SynchronizationContext? context;
    /// <summary>
    /// Keyed by remote port. Each entry holds the running forwarder and the local port it asked
    /// for. Begin keeps the count at or below MaxOn.
    /// </summary>
    readonly Dictionary<int, Mapping> mappings = new();
    /// <summary>
    /// Shared by every forwarder. Begin attaches it to each started session and SessionClosed
    /// detaches it. Its stream-end callback is posted into StreamEnded.
    /// </summary>
    readonly PortMappingTunnel tunnel;
    /// <summary>
    /// Per-port message that outranks every other description in Row. It is cleared when a later
    /// stream on that port is accepted, or when the port is removed.
    /// </summary>
    readonly Dictionary<int, string> rowErrors = new();

    /// <summary>
    /// Saved per-device record of manual ports, ports left on, and local-port overrides. It is
    /// replaced with `with` expressions and then written by Remember.
    /// </summary>
    PortMappingMemory memory;
    IKernelDataSession? session;
    /// <summary>
    /// Incremented by every Connect. Async continuations compare their captured value with it, so
    /// results and close callbacks from a superseded session are ignored.
    /// </summary>
    int sessionGeneration;
    IReadOnlyList<PreviewPort> found = Array.Empty<PreviewPort>();
    /// <summary>
    /// Set after the first list reply. Page uses it to choose between the loading and empty pages.
    /// </summary>
    bool listed;
    /// <summary>
    /// Lets Restore run once per view model, even across reconnects.
    /// </summary>
    bool restored;
    bool disposed;
    /// <summary>
    /// Set by a relay status with no bytes left, or by a quota stream error. Cleared by a direct
    /// route or by Retry.
    /// </summary>
    bool quotaExhausted;
    /// <summary>
    /// Limits the low-relay toast to one until Retry clears the quota state.
    /// </summary>
    bool lowNoticeShown;
    /// <summary>
    /// Stops a second ListAsync from starting while one is still waiting for its reply.
    /// </summary>
    bool listing;
    /// <summary>
    /// Monotonic time of the first unexpected close since the last successful start. The reconnect
    /// window is measured from it.
    /// </summary>
    double? droppedAt;
    /// <summary>
    /// Index into RetryDelaysMs. It is reset by a successful start or by Retry.
    /// </summary>
    int retries;
    CancellationTokenSource? timers;
    PreviewStatus? status;
    PreviewAllowance? allowance;
    string? planTier;
    /// <summary>
    /// Port that OpenPort asked for before the list arrived or while not connected. ListAsync opens
    /// it once an enabled list comes back.
    /// </summary>
    int? pendingOpen;

    public PortMappingViewModel(string hostDeviceId, Func<string> hostName,
        IKernelDataSessions sessions, ISettingsStore store, IPortMappingHost host,
        Func<double>? now = null)
    {
        this.hostDeviceId = hostDeviceId;
        this.hostName = hostName;
        this.sessions = sessions;
        this.store = store;
        this.host = host;
        // Defaults to the monotonic millisecond clock. A caller can pass another clock.
        this.now = now ?? (() => MonoClock.NowMs);
        // Captured on the constructing thread for Post. When it is null, callbacks run on whatever
        // thread raises them.
        context = SynchronizationContext.Current;
        memory = PortMappingStore.Read(store, hostDeviceId);
        // The tunnel may report stream ends on any thread, so the handler is posted.
        tunnel = new((port, error, accepted) => Post(() => StreamEnded(port, error, accepted)));
    }

    /// <summary>How long a dropped tunnel keeps retrying before it stops on its own.</summary>
    public double ReconnectWindowMs { get; init; } = 120_000;

    /// <summary>One round-trip for route, the relay bucket and host state.</summary>
    public int StatusIntervalMs { get; init; } = 5_000;

    /// <summary>Attempts 1 s, 2 s, 4 s, 8 s and 15 s, one every retry after.</summary>
    public IReadOnlyList<int> RetryDelaysMs { get; init; } = [1_000, 2_000, 4_000, 8_000, 15_000];

    /// <summary>
    /// Handed to LocalPortForwarder.Start when a forwarder is created.
    /// </summary>
    public Func<int, bool>? PortBusy { get; init; }

    /// <summary>Sent for every change.</summary>
    public event EventHandler? Changed;

    public string HostDeviceId => hostDeviceId;
    public PortMappingPhase Phase { get; private set; } = PortMappingPhase.Connecting;
    /// <summary>
    /// Non-null only while Connected and only when the last status names one of the two known
    /// routes.
    /// </summary>
    public string? Route => Phase is PortMappingPhase.Connected &&
        status?.Route is "direct" or "relay" ? status.Route : null;
    public bool QuotaExhausted => quotaExhausted;
    public bool Listed => listed;
    public int ActiveCount => mappings.Count;

    public static string Title => UiL10n.Text("port_mapping.title");
    public string HostName => hostName();
    public string RunningHeading => UiL10n.Format("port_mapping.running_on", HostName);
    public static string ManualHeading => UiL10n.Text("port_mapping.manual");
    public static string AddLabel => UiL10n.Text("port_mapping.add");
    public static string RefreshLabel => UiL10n.Text("devices.refresh_list");
    public static string OpenLabel => UiL10n.Text("port_mapping.open");
    public static string CopyLabel => UiL10n.Text("port_mapping.copy");
    public static string StopsOnClose => UiL10n.Text("port_mapping.stops_on_close");
    public string? RouteLabel => Route switch
    {
        "direct" => UiL10n.Text("port_mapping.direct"),
        "relay" => UiL10n.Text("port_mapping.relay"),
        _ => null,
    };

    /// <summary>Anything the host reports that is not already saved.</summary>
    public IReadOnlyList<PortMappingRow> FoundRows => found
        .Where(port => !memory.Manual.Contains(port.Port))
        .Select(port => Row(port.Port, port, false))
        .Concat(mappings.Keys
            .Where(port => !memory.Manual.Contains(port) && !found.Any(item => item.Port == port))
            .Order().Select(port => Row(port, null, false)))
        .ToList();

    /// <summary>Saved ports stay visible whether listening or merely remembered.</summary>
    public IReadOnlyList<PortMappingRow> ManualRows => memory.Manual
        .Select(port => Row(port, found.FirstOrDefault(item => item.Port == port), true))
        .ToList();

    /// <summary>
    /// False while the host has preview off or the session is unsupported. It gates Toggle and
    /// AddPort and is copied into each row.
    /// </summary>
    bool Usable => !(Phase is PortMappingPhase.HostOff or PortMappingPhase.Unsupported);

    /// <summary>
    /// Description precedence is: a row error, then a warning when the bound local port differs
    /// from the preferred one, then name and notes joined with " · ". Example: remote 3000
    /// preferred 3000 but bound to 3001 gives the port_busy warning with 3000 and 3001, and the
    /// label "localhost:3001". An unmapped row shows just "3000".
    /// </summary>
    PortMappingRow Row(int port, PreviewPort? service, bool manual)
    {
        var listening = mappings.TryGetValue(port, out var active);
        var localPort = listening ? active!.Forwarder.LocalPort : (int?)null;
        // Process name, followed by the hint only when the hint is non-empty.
        var name = service is { Hint: { Length: > 0 } hint } ? $"{service.Process} · {hint}" : service?.Process;
        if (string.IsNullOrEmpty(name)) name = null;
        // A live mapping counts as paused when the relay quota is spent or the session is not
        // connected.
        var paused = listening && (quotaExhausted || Phase != PortMappingPhase.Connected);
        string description;
        var kind = "muted";
        if (rowErrors.TryGetValue(port, out var rowError))
        {
            description = rowError;
            kind = "error";
        }
        else if (listening && localPort != active!.Preferred)
        {
            description = UiL10n.Format("port_mapping.port_busy", active.Preferred, localPort!.Value);
            kind = "warning";
        }
        else
        {
            var parts = new List<string>();
            if (name is not null) parts.Add(name);
            // The remote port is spelled out for a manual port with no known process, or when
            // traffic lands on a different local port.
            if ((name is null && manual) || (listening && localPort != port)) parts.Add(UiL10n.Format("port_mapping.computer_port", port));
            // Only a quota pause is labelled. A pause caused by disconnection shows through the
            // banner instead.
            if (paused && quotaExhausted) parts.Add(UiL10n.Text("port_mapping.paused"));
            description = string.Join(" · ", parts);
        }
        var address = localPort is { } value ? Address(value) : null;
        return new(port, listening ? "localhost:" + localPort!.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : port.ToString(System.Globalization.CultureInfo.InvariantCulture), description, kind, listening, paused, manual, localPort, address, Usable);
    }

    public static string Address(int localPort) => "http://localhost:" +
        localPort.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/";

    /// <summary>Current transport notice. Connecting uses its own page.</summary>
    public PortMappingBanner? Banner => Phase switch
    {
        PortMappingPhase.Reconnecting => new("reconnecting", UiL10n.Text("port_mapping.reconnecting"), null, null, UiL10n.Text("common.retry"), true),
        PortMappingPhase.Disconnected => new("disconnected", UiL10n.Text("port_mapping.disconnected"), null, null, UiL10n.Text("common.retry"), false),
        PortMappingPhase.Replaced => new("replaced", UiL10n.Text("port_mapping.replaced"), null, null, UiL10n.Text("port_mapping.reconnect"), false),
        PortMappingPhase.Connected when quotaExhausted => new("quota", UiL10n.Text("port_mapping.quota_title"), UiL10n.Text("port_mapping.quota_body"),
            planTier == "free" ? UiL10n.Format("port_mapping.quota_pro", Megabytes(1_073_741_824)) : null, UiL10n.Text("common.retry"), false),
        _ => null,
    };

    /// <summary>Page shown in the content area. Null means the two lists.</summary>
    public string? Page => Phase switch
    {
        PortMappingPhase.HostOff => "host-off",
        PortMappingPhase.Unsupported => "unsupported",
        PortMappingPhase.Connecting when !listed && memory.Manual.Count == 0 => "loading",
        _ when listed && found.Count == 0 && memory.Manual.Count == 0 && mappings.Count == 0
            && Phase == PortMappingPhase.Connected => "empty",
        _ => null,
    };

    public static string EmptyTitle => UiL10n.Text("port_mapping.empty_title");
    public string EmptyBody => UiL10n.Format("port_mapping.empty_body", HostName);
    public static string HostOffTitle => UiL10n.Text("port_mapping.host_off_title");
    public string HostOffBody => UiL10n.Format("port_mapping.host_off_body", HostName);
    public static string UnsupportedTitle => UiL10n.Text("port_mapping.unsupported");
    public static string LoadingTitle => UiL10n.Text("connection.connecting_long");

    /// <summary>The single line at the foot of the page.</summary>
    public string FootLeft => Phase switch
    {
        PortMappingPhase.Connected when Route == "relay" && status is { } value
            => UiL10n.Format("port_mapping.relay_left", Megabytes(value.RelayRemainingBytes)),
        PortMappingPhase.Connected when mappings.Count > 0 => UiL10n.Format("port_mapping.mapped", mappings.Count),
        PortMappingPhase.Connected or PortMappingPhase.HostOff => UiL10n.Text("port_mapping.connected"),
        PortMappingPhase.Connecting => UiL10n.Text("connection.connecting_long"),
        PortMappingPhase.Reconnecting => UiL10n.Text("port_mapping.reconnecting_short"),
        _ => "",
    };

    /// <summary>Whole megabytes, or whole gigabytes once it divides evenly.</summary>
    public static string Megabytes(long bytes)
    {
        // Negatives clamp to zero, and integer division drops partial megabytes. Example:
        // 1_073_741_824 gives 1024, which divides evenly, so "1 GB". 1_610_612_736 gives 1536, so
        // "1536 MB".
        var value = Math.Max(0, bytes) / 1024 / 1024;
        return value >= 1024 && value % 1024 == 0 ? $"{value / 1024} GB" : $"{value} MB";
    }

    /// <summary>Begin dialing unless disposed or already started.</summary>
    public void Start()
    {
        if (disposed || session is not null) return;
        Connect();
    }

    void Post(Action action)
    {
        // Runs inline when there is no context or when already on it. Otherwise the action is
        // queued and runs later.
        if (context is null || SynchronizationContext.Current == context) { action(); return; }
        context.Post(_ => action(), null);
    }

    void Notify()
    {
        if (disposed) return;
        // Handler exceptions are swallowed so a failing subscriber cannot break session handling.
        // Nothing is raised after Dispose.
        try { Changed?.Invoke(this, EventArgs.Empty); } catch { }
    }

    void Connect()
    {
        if (disposed) return;
        var generation = ++sessionGeneration;
        // Declared before Create so the OnClosed lambda can capture this exact instance along with
        // its generation.
        IKernelDataSession? created = null;
        created = sessions.Create(new DataSessionOptions(hostDeviceId, "preview", false,
            OnClosed: (reason, _) => Post(() => SessionClosed(generation, created!, reason))));
        session = created;
        // Started without awaiting. Begin checks the generation itself once StartAsync returns.
        _ = Begin(generation, created!);
    }

    async Task Begin(int generation, IKernelDataSession created)
    {
        // 45 s start timeout. Any failure ends Begin silently and leaves the phase unchanged.
        try { await created.StartAsync(45_000); }
        catch { return; }
        // A start that finished after Dispose or a newer Connect is closed. Its close callback
        // then fails the generation check in SessionClosed.
        if (disposed || generation != sessionGeneration)
        {
            created.Close(DataSessionCloseReason.Closed);
            return;
        }
        // A successful start resets the reconnect window and the backoff index.
        droppedAt = null;
        retries = 0;
        allowance = created.Preview;
        planTier = JsJson.Str(created.Plan?["tier"]);
        // HostOff survives a reconnect until a list or status reply shows preview enabled again.
        if (Phase != PortMappingPhase.HostOff) Phase = PortMappingPhase.Connected;
        tunnel.Attach(created);
        RestartTimers();
        Notify();
        // The list comes first so that Restore and pendingOpen run before the first status reply.
        await ListAsync();
        await StatusAsync();
    }

    void SessionClosed(int generation, IKernelDataSession closed, DataSessionCloseReason reason)
    {
        // Only the current session's close is handled. Stale sessions and closes after Dispose are
        // dropped.
        if (disposed || generation != sessionGeneration || !ReferenceEquals(closed, session)) return;
        session = null;
        tunnel.Attach(null);
        StopTimers();
        status = null;
        // Replaced and Unsupported become their own phases. Closed, used by Retry and Dispose,
        // changes no phase and schedules no retry. Any other reason reconnects.
        switch (reason)
        {
            case DataSessionCloseReason.Replaced:
                Phase = PortMappingPhase.Replaced;
                break;
            case DataSessionCloseReason.Unsupported:
                Phase = PortMappingPhase.Unsupported;
                break;
            case DataSessionCloseReason.Closed:
                break;
            default:
                // Kept across consecutive failures, so the window runs from the first drop. With
                // the defaults, retries wait 1, 2, 4, 8, 15, 15 … seconds until 120 s have passed
                // since that drop, and then the phase becomes Disconnected.
                droppedAt ??= now();
                if (now() - droppedAt.Value >= ReconnectWindowMs)
                    Phase = PortMappingPhase.Disconnected;
                else
                {
                    // During first-time dialing the phase stays Connecting, so the loading page
                    // remains instead of a reconnect banner.
                    if (Phase != PortMappingPhase.Connecting) Phase = PortMappingPhase.Reconnecting;
                    // retries++ keeps climbing, while Math.Min holds the index at the last delay.
                    var delay = RetryDelaysMs[Math.Min(retries++, RetryDelaysMs.Count - 1)];
                    _ = RetryLater(generation, delay);
                }
                break;
        }
        Notify();
    }

    async Task RetryLater(int generation, int delay)
    {
        await Task.Delay(delay);
        // Gives up if disposed, if a newer Connect ran, or if a session already exists.
        if (disposed || generation != sessionGeneration || session is not null) return;
        // The window is checked again after the wait, because the delay itself may use up the
        // remaining time.
        if (droppedAt is { } since && now() - since >= ReconnectWindowMs)
        {
            Phase = PortMappingPhase.Disconnected;
            Notify();
            return;
        }
        Connect();
    }

    /// <summary>Refresh a live session, otherwise dial a new one.</summary>
    public void Retry()
    {
        if (disposed) return;
        // With a live, usable session and no spent quota, the button just re-lists ports and keeps
        // the connection.
        if (session is not null && Phase is PortMappingPhase.Connected or PortMappingPhase.HostOff && !quotaExhausted)
        {
            _ = RefreshAsync();
            Notify();
            return;
        }
        droppedAt = null;
        retries = 0;
        // Clearing the quota re-arms the low-relay toast and shows Reconnecting while a new
        // session is dialed.
        if (quotaExhausted)
        {
            quotaExhausted = false;
            lowNoticeShown = false;
            if (Phase == PortMappingPhase.Connected) Phase = PortMappingPhase.Reconnecting;
        }
        if (Phase is PortMappingPhase.Replaced or PortMappingPhase.Disconnected or PortMappingPhase.Unsupported)
            Phase = PortMappingPhase.Reconnecting;
        // Closing with the Closed reason means SessionClosed, if it accepts this session, only
        // detaches it and schedules no retry.
        session?.Close(DataSessionCloseReason.Closed);
        session = null;
        Connect();
        Notify();
    }

    void RestartTimers()
    {
        StopTimers();
        // Each restart gets a fresh token. The previous poll loop stops when its own token is
        // cancelled.
        var source = timers = new CancellationTokenSource();
        _ = Poll(source.Token);
    }

    void StopTimers()
    {
        timers?.Cancel();
        timers = null;
    }

    async Task Poll(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            // Cancellation during the wait ends the loop. A status request already running is left
            // to finish.
            try { await Task.Delay(StatusIntervalMs, token); }
            catch (OperationCanceledException) { break; }
            await StatusAsync();
        }
    }

    /// <summary>Refresh button. Off, it starts the connection again.</summary>
    public async Task RefreshAsync()
    {
        // While off or disconnected, the refresh button dials again through Retry.
        if (Phase is PortMappingPhase.Connected or PortMappingPhase.HostOff) await ListAsync();
        else Retry();
    }

    async Task ListAsync()
    {
        // The session is captured so that a reply arriving after a reconnect is discarded by the
        // reference check.
        var current = session;
        if (current is null || listing) return;
        listing = true;
        try
        {
            var list = PortMappingContract.PortList(await current.RequestAsync("preview",
                PortMappingContract.ListRequest(), timeoutMs: 15_000));
            if (disposed || !ReferenceEquals(current, session)) return;
            // A disabled list moves the view to HostOff and empties the found ports. Manual ports
            // stay in memory.
            if (!list.Enabled)
            {
                Phase = PortMappingPhase.HostOff;
                found = Array.Empty<PreviewPort>();
            }
            else
            {
                if (Phase == PortMappingPhase.HostOff) Phase = PortMappingPhase.Connected;
                found = list.Ports;
            }
            listed = true;
            // Saved ports are restored, and a deferred open is run, only once the host reports
            // preview enabled.
            if (list.Enabled) Restore();
            if (list.Enabled && pendingOpen is { } port)
            {
                pendingOpen = null;
                OpenPort(port);
            }
        }
        catch { }
        finally
        {
            // Cleared in finally so that a failed or discarded request does not block later lists.
            listing = false;
            Notify();
        }
    }

    async Task StatusAsync()
    {
        var current = session;
        if (current is null) return;
        try
        {
            var value = PortMappingContract.Status(await current.RequestAsync("preview",
                PortMappingContract.StatusRequest(), timeoutMs: 5_000));
            if (disposed || !ReferenceEquals(current, session)) return;
            status = value;
            // Status can switch between Connected and HostOff. On re-enable it starts a list, and
            // that list's reply sets Connected again.
            if (!value.Enabled && Phase == PortMappingPhase.Connected) Phase = PortMappingPhase.HostOff;
            else if (value.Enabled && Phase == PortMappingPhase.HostOff) _ = ListAsync();
            // A direct route clears the quota flag. A relay with zero bytes left sets it only
            // while something is mapped. Other replies leave it as it was.
            if (value.Route == "direct") quotaExhausted = false;
            else if (value.Route == "relay" && value.RelayRemainingBytes == 0
                && mappings.Count > 0) quotaExhausted = true;
            // Toasts once when the remaining relay bytes fall to a fifth of the daily limit. The
            // limit comes from the session allowance, otherwise from a fallback chosen by plan
            // tier. Example: limit 209_715_200 with 41_943_040 left gives 209_715_200 <=
            // 209_715_200, so the toast shows "40 MB".
            if (value.Route == "relay" && !lowNoticeShown && !quotaExhausted)
            {
                var limit = allowance?.RelayDailyLimitBytes
                    ?? (planTier == "free" ? 209_715_200 : 1_073_741_824);
                if (limit > 0 && value.RelayRemainingBytes * 5 <= limit)
                {
                    lowNoticeShown = true;
                    host.Toast(UiL10n.Format("port_mapping.relay_low", Megabytes(value.RelayRemainingBytes)));
                }
            }
            Notify();
        }
        catch { /* the next poll refreshes it */ }
    }

    /// <summary>
    /// An accepted stream clears that port's error. Only a quota error goes on past that point.
    /// Unknown errors return without notifying.
    /// </summary>
    void StreamEnded(int port, string? error, bool accepted)
    {
        if (disposed) return;
        if (accepted)
        {
            if (rowErrors.Remove(port)) Notify();
            if (error != "relay-quota-exhausted") return;
        }
        switch (error)
        {
            case "connect-failed":
                rowErrors[port] = UiL10n.Format("port_mapping.not_responding", port);
                break;
            case "relay-quota-exhausted":
                quotaExhausted = true;
                break;
            case "preview-disabled":
                if (Phase == PortMappingPhase.Connected) Phase = PortMappingPhase.HostOff;
                break;
            case "port-not-allowed":
                rowErrors[port] = UiL10n.Format("port_mapping.not_allowed", port);
                break;
            default:
                return;
        }
        Notify();
    }

    /// <summary>Toggle one port. A new port takes its old local port first.</summary>
    public void Toggle(int port)
    {
        if (disposed || !Usable) return;
        // If the forwarder fails to start, nothing is saved and nothing is notified.
        if (mappings.ContainsKey(port)) Stop(port);
        else if (!Begin(port, LocalPortFor(port))) return;
        Remember();
        Notify();
    }

    /// <summary>
    /// Falls back to the same number as the remote port when there is no saved override.
    /// </summary>
    int LocalPortFor(int port) => memory.LocalPorts.TryGetValue(port, out var local) ? local : port;

    /// <summary>
    /// Refuses past MaxOn. Start may bind a different local port than preferred, and Row then shows
    /// a warning. A SocketException is reported by toast and leaves no mapping; other exceptions
    /// propagate to the caller.
    /// </summary>
    bool Begin(int port, int preferred)
    {
        if (mappings.Count >= MaxOn)
        {
            host.Toast(UiL10n.Format("port_mapping.limit", MaxOn));
            return false;
        }
        try
        {
            var forwarder = LocalPortForwarder.Start(port, preferred, tunnel, PortBusy);
            mappings[port] = new() { Forwarder = forwarder, Preferred = preferred };
            return true;
        }
        catch (SocketException)
        {
            host.Toast(UiL10n.Format("port_mapping.local_failed", preferred));
            return false;
        }
    }

    void Stop(int port)
    {
        // Does nothing for a port that is not mapped.
        if (!mappings.Remove(port, out var removed)) return;
        removed.Forwarder.Dispose();
    }

    /// <summary>Run the ports that were left on the last time for this device.</summary>
    void Restore()
    {
        // Skips ports that are neither saved by hand nor reported by the host. Begin results are
        // ignored, so ports beyond the cap only produce limit toasts.
        if (restored) return;
        restored = true;
        foreach (var port in memory.On)
        {
            if (mappings.ContainsKey(port)) continue;
            if (!memory.Manual.Contains(port) && !found.Any(item => item.Port == port)) continue;
            Begin(port, LocalPortFor(port));
        }
    }

    void Remember()
    {
        // On is rebuilt from the live mappings in ascending order. A failed write is swallowed,
        // and the in-memory record stays updated.
        memory = memory with { On = mappings.Keys.Order().ToList() };
        try
        {
            PortMappingStore.Write(store, hostDeviceId, memory);
        }
        catch { }
    }

    /// <summary>Open this port now, creating its row if it was not shown yet.</summary>
    public void OpenPort(int port)
    {
        if (disposed || !PortMappingContract.ValidPort(port)) return;
        // Deferred until the first list has arrived and the session is connected. ListAsync then
        // replays it.
        if (!listed || Phase != PortMappingPhase.Connected)
        {
            pendingOpen = port;
            return;
        }
        pendingOpen = null;
        if (!mappings.ContainsKey(port))
        {
            // A known port is started and saved. An unknown port goes through AddPort, which also
            // saves it as manual.
            if (found.Any(item => item.Port == port) || memory.Manual.Contains(port))
            {
                if (Begin(port, LocalPortFor(port))) Remember();
            }
            else AddPort(port, null);
        }
        Notify();
        // The browser opens only if a mapping now exists for the port.
        OpenInBrowser(port);
    }

    public void OpenInBrowser(int port)
    {
        if (mappings.TryGetValue(port, out var value)) host.OpenExternal(Address(value.Forwarder.LocalPort));
    }

    public void CopyAddress(int port)
    {
        if (!mappings.TryGetValue(port, out var value)) return;
        host.CopyText(Address(value.Forwarder.LocalPort));
        host.Toast(UiL10n.Text("port_mapping.copied"));
    }

    public IReadOnlyList<MenuItemView> RowMenu(int port)
    {
        // Change-local-port is listed every time but is enabled only while usable. Copy appears
        // for mapped ports, and a separator plus Remove appear for manual ports.
        var items = new List<MenuItemView> { new("local-port", UiL10n.Text("port_mapping.change_local"), Usable) };
        if (mappings.ContainsKey(port)) items.Add(new("copy", CopyLabel));
        if (memory.Manual.Contains(port))
        {
            items.Add(MenuItemView.Line("line-1"));
            items.Add(new("remove", UiL10n.Text("common.remove"), true, "", true));
        }
        return items;
    }

    public async Task RunRowMenuAsync(int port, string key)
    {
        switch (key)
        {
            case "local-port":
                await ChangeLocalPortAsync(port);
                break;
            case "copy":
                CopyAddress(port);
                break;
            case "remove":
                Remove(port);
                break;
        }
    }

    /// <summary>
    /// NumberStyles.None rejects signs, inner spaces and group separators after the trim. In
    /// optional mode an empty field returns 0, meaning "same as remote". Examples: "8080" gives
    /// 8080, "+80" gives null, and "" gives 0.
    /// </summary>
    static int? ParsePort(string text, bool optional)
    {
        text = text.Trim();
        if (optional && text.Length == 0) return 0;
        return int.TryParse(text, System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out var value)
            && PortMappingContract.ValidPort(value) ? value : null;
    }

    /// <summary>Add a remote port by hand, after a form.</summary>
    public async Task AddPortAsync()
    {
        if (disposed || !Usable) return;
        var form = await host.FormAsync(new(AddLabel, Array.Empty<string>(),
            new FormField[]
            {
                new(UiL10n.Text("port_mapping.remote_port"), "", UiL10n.Text("port_mapping.port_example"), 5),
                new(UiL10n.Text("port_mapping.local_port"), "", UiL10n.Text("port_mapping.same_port"), 5),
            },
            UiL10n.Text("port_mapping.add_confirm"), Accepts: value => ParsePort(value[0], false) is not null,
            Note: UiL10n.Format("port_mapping.add_note", HostName)));
        if (form is null || disposed) return;
        // A local value of 0 means no override, so null is passed.
        var local = ParsePort(form[1], true);
        // The form's Accepts already rejects a bad remote port, so the fallback 0 is then refused
        // by ValidPort in AddPort.
        AddPort(ParsePort(form[0], false) ?? 0, local == 0 ? null : local);
    }

    public void AddPort(int port, int? localPort)
    {
        // An override is stored only when the local port differs from the remote one. A port
        // becomes manual only if it is neither saved already nor reported by the host.
        if (disposed || !Usable || !PortMappingContract.ValidPort(port)) return;
        var local = new Dictionary<int, int>(memory.LocalPorts);
        if (localPort is { } value && value != port) local[port] = value;
        else local.Remove(port);
        IReadOnlyList<int> manual = memory.Manual.Contains(port) || found.Any(item => item.Port == port)
            ? memory.Manual : [.. memory.Manual, port];
        // More than 20 manual ports rejects the whole add, and memory is left untouched.
        if (manual.Count > 20) return;
        memory = memory with { Manual = manual, LocalPorts = local };
        // A running mapping is restarted so a new local port takes effect. Remember runs even if
        // Begin fails.
        if (mappings.ContainsKey(port)) Stop(port);
        Begin(port, LocalPortFor(port));
        Remember();
        Notify();
    }

    async Task ChangeLocalPortAsync(int port)
    {
        // Prefills with the bound port if running, otherwise with the saved preference. The field
        // is blank when that equals the remote port.
        var current = mappings.TryGetValue(port, out var active) ? active.Forwarder.LocalPort : LocalPortFor(port);
        var form = await host.FormAsync(new(UiL10n.Text("port_mapping.change_local"), Array.Empty<string>(),
            new[] { new FormField(UiL10n.Text("port_mapping.local_port"), current == port ? "" : current.ToString(System.Globalization.CultureInfo.InvariantCulture), UiL10n.Text("port_mapping.same_port"), 5) },
            UiL10n.Text("common.save"), Accepts: value => ParsePort(value[0], true) is not null));
        if (form is null || disposed) return;
        // An empty field or 0 falls back to the remote port, which drops the override.
        var newPort = ParsePort(form[0], true) is not 0 and { } value ? value : port;
        var local = new Dictionary<int, int>(memory.LocalPorts);
        if (newPort != port) local[port] = newPort;
        else local.Remove(port);
        memory = memory with { LocalPorts = local };
        // Only a running mapping is rebound. Otherwise the new preference applies on the next
        // start.
        if (mappings.ContainsKey(port))
        {
            Stop(port);
            Begin(port, newPort);
        }
        Remember();
        Notify();
    }

    /// <summary>Forget a manually added port and stop it if it listens.</summary>
    public void Remove(int port)
    {
        // Only manual ports can be removed. Found-only rows are left alone.
        if (!memory.Manual.Contains(port)) return;
        Stop(port);
        var local = new Dictionary<int, int>(memory.LocalPorts);
        local.Remove(port);
        memory = memory with { Manual = memory.Manual.Where(item => item != port).ToList(), LocalPorts = local };
        rowErrors.Remove(port);
        Remember();
        Notify();
    }

    /// <summary>
    /// The disposed flag is set first so that later callbacks and Notify do nothing. The session
    /// field is cleared before Close, so its close callback is ignored.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        StopTimers();
        foreach (var value in mappings.Values) value.Forwarder.Dispose();
        mappings.Clear();
        tunnel.Dispose();
        var current = session;
        session = null;
        current?.Close(DataSessionCloseReason.Closed);
    }

    /// <summary>
    /// Preferred is the local port that was requested. Row compares it with Forwarder.LocalPort to
    /// detect a fallback port.
    /// </summary>
    sealed class Mapping
    {
        public required LocalPortForwarder Forwarder;
        public int Preferred;
    }
}
