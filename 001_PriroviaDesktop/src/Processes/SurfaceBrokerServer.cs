/*
 * Serves one surface process over its link. The constructor routes the link's requests and
 * notifications into type switches, and each handler reads length-limited fields and forwards them
 * to the kernel's session or data broker. Windows are keyed by session key and store the frame tag
 * and handle returned by prepare; StartNative and CreateMedia look these up so a later call only
 * acts on a prepared window. Media is registered under increasing ids so that media-peer and
 * media-closed notifications can reach it. When the link closes, windows, data sessions and media
 * are all shut down.
 */
namespace Prirovia.Desktop.Processes;

using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Kernel;
using Prirovia.Desktop.Media;
using Microsoft.Win32.SafeHandles;

/// <summary>
/// Server-side half of the surface broker: serves one surface process's requests and notifications over its link.
/// </summary>
public sealed class SurfaceBrokerServer {
    private readonly SurfaceBrokerHub hub;
    internal SurfaceLink Link { get; }
    private readonly SafeProcessHandle surfaceProcess;
    /// <summary>
    /// Keyed by session key; a repeated prepare with the same key replaces the entry, which makes
    /// the earlier owner's liveness check fail.
    /// </summary>
    private readonly Dictionary<string, Window> windows = [];
    private readonly Dictionary<long, RemoteNativeMedia> media = [];
    /// <summary>
    /// Pre-incremented before use, so the first id is 1, matching the lower bound Notify enforces
    /// when parsing mediaId.
    /// </summary>
    private long nextMedia;

    /// <summary>Observer for notifications of slots this server does not handle itself.</summary>
    public Action<string, JsonObject>? OnOther { get; set; }

    /// <summary>Request-side counterpart of <see cref="OnOther"/> for slots owned by the application layer.</summary>
    public Func<string, JsonObject, Task<JsonObject>>? OnOtherRequest { get; set; }

    /// <summary>
    /// Assigns the link's handlers directly, so the link has one server at a time; Closed is an
    /// event subscription instead.
    /// </summary>
    internal SurfaceBrokerServer(SurfaceBrokerHub hub, SurfaceLink link, SafeProcessHandle surfaceProcess) {
        this.hub = hub;
        Link = link;
        this.surfaceProcess = surfaceProcess;
        link.OnRequest = Request;
        link.OnNotify = Notify;
        link.Closed += LinkClosed;
    }

    /// <summary>How many windows this surface currently has prepared.</summary>
    public int Windows => windows.Count;

    /// <summary>How many windows are not yet retired.</summary>
    public int ActiveConnections => windows.Values.Count(window => !window.Owner.Retired);

    /// <summary>How many track sources (native receivers) this surface currently has open.</summary>
    public int ActiveMedia => media.Values.Count(item => !item.Closed);

    /// <summary>Whether the surface this server serves is still connected and holds a window bound to the given frame tag.</summary>
    internal bool Owns(string frameTag) => Link.IsOpen && windows.Values.Any(window => window.FrameTag == frameTag);

    /// <summary>
    /// Resolved on every use, so each handler throws the kernel's unavailable error if the hub has
    /// no broker at that moment.
    /// </summary>
    private IDesktopKernelSessionBroker Broker => hub.Broker ?? throw DesktopKernelContract.Unavailable();

    /// <summary>
    /// An unknown type goes to OnOtherRequest; when that is unset, the null-coalescing branch
    /// throws surface-broker-unsupported.
    /// </summary>
    private Task<JsonObject> Request(string type, JsonObject message) => type switch {
        "prepare" => Prepare(message),
        "start-native" => StartNative(message),
        "data-prepare" => DataPrepare(message),
        "data-offer" => DataOffer(message),
        "data-ice" => DataIce(message),
        _ => OnOtherRequest?.Invoke(type, message) ?? throw new SurfaceBrokerException("surface-broker-unsupported"),
    };

    /// <summary>
    /// Data requests need the broker to also implement the data interface; otherwise they fail as
    /// unavailable.
    /// </summary>
    private IDesktopKernelDataBroker DataBroker => Broker as IDesktopKernelDataBroker ?? throw DesktopKernelContract.Unavailable();

    private async Task<JsonObject> DataPrepare(JsonObject message) {
        // Three states: a missing field gives false, a JSON boolean gives its value, and any other
        // node (for example "yes") gives null to PrepareData.
        bool? takeover = message["takeover"] is null ? false
            : message["takeover"] is JsonValue raw && raw.TryGetValue<bool>(out bool flag) ? flag : null;
        hub.AdmitNewSession?.Invoke();
        // The broker gets a liveness check and an event sink; events are dropped once the link has
        // closed.
        return SurfaceBrokerProtocol.DataPrepared(await DataBroker.PrepareData(this, () => Link.IsOpen, value => {
            if (Link.IsOpen) Link.Notify("data-event", new() { ["event"] = SurfaceBrokerProtocol.Event(value) });
        }, SurfaceBrokerProtocol.Text(message, "hostDeviceId", 160), SurfaceBrokerProtocol.Text(message, "requestId", 64),
            SurfaceBrokerProtocol.Text(message, "purpose", 32),
            takeover));
    }

    /// <summary>
    /// Not async, so an exception from the broker is thrown directly rather than returned as a
    /// faulted task; success replies with an empty object.
    /// </summary>
    private Task<JsonObject> DataOffer(JsonObject message) {
        DataBroker.DataOffer(this, SurfaceBrokerProtocol.Text(message, "handle", 64), SurfaceBrokerProtocol.Text(message, "sdp", 98304));
        return Task.FromResult<JsonObject>(new());
    }

    private Task<JsonObject> DataIce(JsonObject message) {
        // The candidate node is forwarded as-is, without parsing here.
        DataBroker.DataIce(this, SurfaceBrokerProtocol.Text(message, "handle", 64), message["candidate"]);
        return Task.FromResult<JsonObject>(new());
    }

    /// <summary>Session, host location, and OPTIONAL capabilities are host-owned inputs; ICE is broker output.</summary>
    private async Task<JsonObject> Prepare(JsonObject message) {
        string key = SurfaceBrokerProtocol.SessionKey(message["sessionKey"]);
        string hostDeviceId = SurfaceBrokerProtocol.RequiredText(message, "hostDeviceId", 160);
        string[] optional = message["optional"] is null ? [] : SurfaceBrokerProtocol.Strings(message["optional"], 2, 32);
        // Absent prewarmed and takeover default to false; present values must parse as booleans.
        bool prewarmed = message["prewarmed"] is not null && SurfaceBrokerProtocol.Boolean(message["prewarmed"]);
        bool takeover = message["takeover"] is not null && SurfaceBrokerProtocol.Boolean(message["takeover"]);
        hub.AdmitNewSession?.Invoke();
        Window? window = null;
        // The owner id "surface-{pid}:{key}" uses the same format as quality-report. The liveness
        // lambda captures the window variable, so it stays false until the Window is assigned and
        // becomes false again once the key is removed or reassigned.
        DesktopKernelWindowOwner owner = new($"surface-{Link.PeerProcessId}:{key}", () => Link.IsOpen
                && windows.TryGetValue(key, out Window? found) && ReferenceEquals(found, window),
            value => { if (Link.IsOpen) Link.Notify("event", new() { ["sessionKey"] = key, ["event"] = SurfaceBrokerProtocol.Event(value) }); });
        window = new Window { Owner = owner };
        windows[key] = window;   // having the owner is what makes the broker's failure/close events valid
        try {
            (DesktopKernelPrepared prepared, DesktopKernelPrepareTiming timing) = await Broker.Prepare(owner, hostDeviceId, optional, prewarmed, takeover);
            // FrameTag and Handle are only set after the broker succeeds; until then, Owns,
            // StartNative and CreateMedia cannot match this window.
            window.FrameTag = prepared.FrameBindingTag;
            window.Handle = prepared.Handle;
            return SurfaceBrokerProtocol.Prepared(prepared, timing);
        } catch {
            // The entry is only removed if it is still this attempt's Window, so a newer prepare
            // under the same key keeps its entry.
            if (windows.TryGetValue(key, out Window? current) && ReferenceEquals(current, window)) windows.Remove(key);
            throw;
        }
    }

    private async Task<JsonObject> StartNative(JsonObject message) {
        string key = SurfaceBrokerProtocol.SessionKey(message["sessionKey"]);
        // A missing window and a handle mismatch at 116 both produce the same window-unavailable
        // error.
        if (!windows.TryGetValue(key, out Window? window)) throw new DesktopKernelException("desktop-kernel-window-unavailable");
        string handle = SurfaceBrokerProtocol.RequiredText(message, "handle", 64);
        double fps = SurfaceBrokerProtocol.Number(message["fps"]);
        string quality = SurfaceBrokerProtocol.RequiredText(message, "quality", 16);
        string profileLevelId = SurfaceBrokerProtocol.RequiredText(message, "profileLevelId", 16);
        int[] hevcTiers = SurfaceBrokerProtocol.Integers(message["hevcTiers"], 2);
        if (window.Handle != handle) throw new DesktopKernelException("desktop-kernel-window-unavailable");
        // Peer and frame callbacks are no-ops here: the surface owns the real peer and forwards its
        // events back as `media-peer` notifications.
        (IDesktopKernelNativeMedia created, string standby) = await Broker.StartNative(window.Owner, handle, fps,
            quality, profileLevelId, hevcTiers, _ => { }, _ => { },
            static () => { }, () => Link.Notify("offer-sent", new() { ["sessionKey"] = key }));
        // The media for this leg must be our broker wrapper; anything else would have no live media
        // under our id in the surface process.
        if (created is not RemoteNativeMedia session || !ReferenceEquals(session.Server, this) || session.Closed) {
            // The unexpected media is closed before throwing so it is not left running.
            created.Close();
            throw DesktopKernelContract.Unavailable();
        }
        return new JsonObject { ["mediaId"] = session.Id, ["standby"] = standby };
    }

    private void Notify(string type, JsonObject message) {
        switch (type) {
            // With a handle, only that leg is closed at the broker and the window stays; without
            // one, the window entry is removed too. Unknown keys are ignored.
            case "close": {
                string key = SurfaceBrokerProtocol.SessionKey(message["sessionKey"]);
                if (!windows.TryGetValue(key, out Window? window)) return;
                string? handle = message["handle"] is null ? null : SurfaceBrokerProtocol.RequiredText(message, "handle", 64);
                Broker.Close(window.Owner, handle, DesktopKernelCloseReasons.Known(SurfaceBrokerProtocol.Text(message, "reason", 32)));
                if (handle is null) windows.Remove(key);
                break;
            }
            case "quality-report": {
                string key = SurfaceBrokerProtocol.SessionKey(message["sessionKey"]);
                string handle = SurfaceBrokerProtocol.RequiredText(message, "handle", 64);
                // Reports are forwarded only when the broker is the concrete session service;
                // otherwise they are silently dropped.
                if (hub.Broker is DesktopKernelSessionService service)
                    service.QualityReport($"surface-{Link.PeerProcessId}:{key}", handle, message["report"]);
                break;
            }
            case "data-close":
                DataBroker.DataClose(this, SurfaceBrokerProtocol.Text(message, "requestId", 64), SurfaceBrokerProtocol.Text(message, "handle", 64));
                break;
            case "media-peer":
                // Unknown media ids are ignored.
                if (media.TryGetValue(SurfaceBrokerProtocol.Integer(message["mediaId"], 1, long.MaxValue), out RemoteNativeMedia? peer)) peer.Peer(message);
                break;
            case "media-closed":
                // The entry is removed before RemoteClosed runs, so the callback sees it already
                // gone.
                if (media.Remove(SurfaceBrokerProtocol.Integer(message["mediaId"], 1, long.MaxValue), out RemoteNativeMedia? closed)) closed.RemoteClosed();
                break;
            default: OnOther?.Invoke(type, message); break;
        }
    }

    /// <summary>
    /// Creates the media in the surface, handing over a standby receiver when one is available.
    /// </summary>
    internal async Task<IDesktopKernelNativeMedia> CreateMedia(NativeMediaProcessOptions options, string frameTag) {
        // When no window matches, FirstOrDefault yields a default pair with a null Window, which
        // the next check rejects along with windows whose prepare has not finished.
        KeyValuePair<string, Window> entry = windows.FirstOrDefault(entry => entry.Value.FrameTag == frameTag);
        (string key, Window window) = entry;
        if (window?.Handle is null) throw DesktopKernelContract.Unavailable();
        // Only a null profile or one of these two values is accepted.
        if (options.ProfileLevelId is not (null or "42e033" or "42e034")) throw NativeMediaException.InvalidError();
        options.Authority();
        options.Signal.ThrowIfCancellationRequested();
        NativeMediaHandoff? handoff = null;
        // A standby is handed to the surface process only if it is still in standby, open and
        // built from the same executable; any other taken standby is closed, and the surface
        // cold-starts.
        if (options.TakeStandby?.Invoke() is NativeMediaProcess standby) {
            if (standby.Standby && !standby.Closed && standby.Executable == options.Executable)
                handoff = await standby.ReleaseForHandoffAsync(surfaceProcess, null);
            else standby.Close();
            hub.Diagnostic(handoff is null ? "surface-broker: standby not handed off (cold start in the surface)"
                : $"surface-broker: standby receiver {handoff.ProcessId} handed to surface {Link.PeerProcessId}");
            // Authority and the cancellation signal are consulted again because the handoff await
            // may have taken time.
            options.Authority();
            options.Signal.ThrowIfCancellationRequested();
        }
        // Registering before sending media-create lets media-peer notifications arriving during
        // creation find the session.
        RemoteNativeMedia session = new(this, ++nextMedia, options);
        media[session.Id] = session;
        // The remaining lease is floored to whole milliseconds, so 1234.7 becomes 1234.
        NativeMediaAuthority lease = options.Authority();
        JsonObject request = new() {
            ["mediaId"] = session.Id, ["sessionKey"] = key, ["handle"] = window.Handle,
            ["executable"] = options.Executable, ["binding"] = options.Binding, ["bypassVpn"] = options.BypassVpn,
            ["profileLevelId"] = options.ProfileLevelId,
            ["hevcTiers"] = options.HevcTiers is null ? null : new JsonArray(options.HevcTiers.Select(tier => (JsonNode)tier).ToArray()),
            ["iceServers"] = SurfaceBrokerProtocol.IceServers(options.IceServers),
            ["lease"] = new JsonObject { ["remainingMs"] = Math.Floor(lease.RemainingLeaseMs), ["expiresAt"] = lease.ExpiresAt },
        };
        if (handoff is not null) request["handoff"] = new JsonObject {
            ["processId"] = handoff.ProcessId, ["process"] = handoff.Process, ["stdin"] = handoff.Stdin, ["stdout"] = handoff.Stdout,
            ["sequence"] = handoff.Sequence, ["pending"] = Convert.ToBase64String(handoff.Pending),
        };
        // Continuations run asynchronously so the token callback does not execute the awaiting
        // code inline.
        TaskCompletionSource<JsonObject> cancelled = new(TaskCreationOptions.RunContinuationsAsynchronously);
        CancellationTokenRegistration registration = options.Signal.Register(() => cancelled.TrySetException(new NativeMediaException("desktop-native-media-closed")));
        try {
            Task<JsonObject> createRequest = Link.Request("media-create", request);
            // If cancellation wins WhenAny, this request task is never awaited here, so it is
            // handed to Forget.
            KernelLoop.Forget(createRequest);
            // The outer await yields whichever task finished first; the inner await returns the
            // response or throws the closed error.
            JsonObject response = await await Task.WhenAny(createRequest, cancelled.Task);
            // The session may have been closed while waiting, for example by media-closed or by
            // the link closing.
            if (session.Closed) throw new NativeMediaException("desktop-native-media-closed");
            session.Opened(response["fromStandby"] is JsonValue value && value.TryGetValue<bool>(out bool standbyUsed) && standbyUsed);
            return session;
        } catch {
            // Any failure closes the session, and the finally block always removes the
            // cancellation registration.
            session.Close();
            throw;
        } finally { registration.Dispose(); }
    }

    internal void Forget(RemoteNativeMedia item) => media.Remove(item.Id);

    /// <summary>
    /// Collections are copied before iterating, and each broker close is wrapped so one failure
    /// does not stop the rest.
    /// </summary>
    private void LinkClosed() {
        foreach (Window window in windows.Values.ToArray()) {
            try { hub.Broker?.Close(window.Owner, null, null); } catch { }
        }
        windows.Clear();
        try { (hub.Broker as IDesktopKernelDataBroker)?.CloseDataSessions(this); } catch { }
        // Media is told it was closed remotely and then cleared, so later media notifications find
        // nothing.
        foreach (RemoteNativeMedia item in media.Values.ToArray()) item.RemoteClosed();
        media.Clear();
        hub.Diagnostic($"surface-broker: surface {Link.PeerProcessId} link closed; its attempts were cancelled");
    }

    /// <summary>
    /// Holds the broker owner for one session key; FrameTag and Handle stay null until prepare
    /// succeeds.
    /// </summary>
    private sealed class Window {
        public required DesktopKernelWindowOwner Owner;
        public string? FrameTag;
        public string? Handle;
    }
}
