/*
 * Connects desktop windows and data sessions to a broker reached over a SurfaceLink, and also
 * serves the broker's own requests to build and drive local native media. Prepare records which
 * owner holds a session key and the handle it received. StartNative then registers a pending
 * start, and while its request is awaited the broker calls back with media-create; CreateMedia
 * accepts that call only for a pending start, so the order is fixed. The owner, handle, start,
 * media and data-handle maps are the shared state. Incoming notifications route events, leases and
 * closes through these maps, and link closure retires everything with synthetic closed events.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Kernel;
using Prirovia.Desktop.Media;
using Microsoft.Win32.SafeHandles;

namespace Prirovia.Desktop.Processes;

public sealed class SurfaceBrokerClient : IDesktopKernelSessionBroker, IKernelDataApi
{
    private readonly Options options;
    private readonly SurfaceLink link;

    /// <summary>
    /// Wraps each raw handle number from an unadopted hand-off in an owning safe handle and
    /// disposes it at once, closing the stdin, stdout and process handles; CreateMedia uses this as
    /// its default discard.
    /// </summary>
    public static void DiscardHandles(NativeMediaHandoff handoff)
    {
        new SafeFileHandle(new nint(handoff.Stdin), true).Dispose();
        new SafeFileHandle(new nint(handoff.Stdout), true).Dispose();
        new SafeProcessHandle(new nint(handoff.Process), true).Dispose();
    }

    /// <summary>
    /// Maps each session key to the owner instance currently holding it; a replaced owner is marked
    /// retired rather than told directly.
    /// </summary>
    private readonly Dictionary<string, DesktopKernelWindowOwner> owners = [];
    /// <summary>
    /// Holds a session key's prepared handle only after Prepare succeeds; LinkClosed needs it to
    /// address the synthetic closed event and skips owners without one.
    /// </summary>
    private readonly Dictionary<string, string> handles = [];
    /// <summary>
    /// Holds StartNative calls still awaiting the broker, keyed by session key; CreateMedia rejects
    /// any media-create without a matching entry.
    /// </summary>
    private readonly Dictionary<string, Start> starts = [];
    /// <summary>
    /// Media keyed by the broker-assigned id, added by CreateMedia before the process starts and
    /// removed by its OnClosed or a failed creation.
    /// </summary>
    private readonly Dictionary<long, LocalSurfaceMedia> media = [];
    private readonly List<Action<DesktopKernelEvent>> dataListeners = [];
    /// <summary>
    /// Handles of prepared data sessions not yet closed, kept so link closure can report each of
    /// them as closed to the data listeners.
    /// </summary>
    private readonly HashSet<string> dataHandles = [];

    public SurfaceBrokerClient(Options options)
    {
        this.options = options;
        link = options.Link;
        // Incoming broker requests, notifications and link closure are routed into this instance,
        // so it is wired to the link from construction onward.
        link.OnRequest = Request;
        link.OnNotify = Notify;
        link.Closed += LinkClosed;
    }

    public bool Connected => link.IsOpen;
    /// <summary>
    /// Counts only open entries; a closed entry can stay in the map until its OnClosed callback
    /// removes it.
    /// </summary>
    public int ActiveMedia => media.Values.Count(item => !item.Closed);

    private void Diagnostic(string line)
    {
        // Exceptions from the diagnostic callback are swallowed so logging never changes the
        // outcome of the caller.
        try { options.OnDiagnostic?.Invoke(line); } catch { }
    }

    /// <summary>
    /// Broker errors become DesktopKernelException, with "surface-broker-closed" mapped to
    /// "desktop-kernel-session-unavailable" and other messages kept; any other exception passes
    /// through unchanged.
    /// </summary>
    private static Exception Remote(Exception error) => error is SurfaceBrokerException remote
        ? new DesktopKernelException(remote.Message == "surface-broker-closed"
            ? "desktop-kernel-session-unavailable" : remote.Message)
        : error;

    public async Task<(DesktopKernelPrepared Prepared, DesktopKernelPrepareTiming Timing)> Prepare(
        DesktopKernelWindowOwner owner, string hostDeviceId,
        IReadOnlyList<string>? optionalCapabilities = null,
        bool prewarmedWindow = false, bool takeover = false)
    {
        // The session key is validated first, result discarded, before any map is touched.
        SurfaceBrokerProtocol.SessionKey(owner.SessionKey);
        // Retires a different owner instance that held the same key; the same instance preparing
        // again is not retired here.
        if (owners.TryGetValue(owner.SessionKey, out var previous) && !ReferenceEquals(previous, owner))
            previous.Retired = true;
        // A new attempt starts unretired, even when this owner instance was retired by an earlier
        // close.
        owner.Retired = false;
        owners[owner.SessionKey] = owner;
        // Drops a stale handle so a link closure during the await sends no closed event carrying
        // the previous handle.
        handles.Remove(owner.SessionKey);
        JsonObject response;
        try
        {
            response = await link.Request("prepare", new JsonObject
            {
                ["sessionKey"] = owner.SessionKey,
                ["hostDeviceId"] = hostDeviceId,
                ["optional"] = new JsonArray((optionalCapabilities ?? [])
                    .Select(item => (JsonNode)JsonValue.Create(item)!).ToArray()),
                ["prewarmed"] = prewarmedWindow,
                ["takeover"] = takeover
            });
        }
        catch (Exception error)
        {
            // On failure this owner is removed only if it still holds the key, so an owner that
            // took the key during the await is kept.
            owner.Retired = true;
            if (owners.TryGetValue(owner.SessionKey, out var current) && ReferenceEquals(current, owner))
                owners.Remove(owner.SessionKey);
            throw Remote(error);
        }
        var value = SurfaceBrokerProtocol.Prepared(response);
        // During the await the owner may have been replaced, retired by a "closed" event or
        // cleared by LinkClosed; in those cases the handle is not recorded and the caller gets
        // owner-changed.
        if (!owners.TryGetValue(owner.SessionKey, out var currentOwner) ||
            !ReferenceEquals(currentOwner, owner) || owner.Retired)
            throw new DesktopKernelException("desktop-kernel-owner-changed");
        handles[owner.SessionKey] = value.Prepared.Handle;
        return value;
    }

    public async Task<(IDesktopKernelNativeMedia Media, string StandbyUse)> StartNative(
        DesktopKernelWindowOwner owner, string handle, double fps, string quality,
        string profileLevelId, IReadOnlyList<int> hevcTiers,
        Action<NativePeerEvent> onPeer, Action<NativeFrame> onFrame, Action onCodecFailure,
        Action? onOfferSent = null)
    {
        if (!owners.TryGetValue(owner.SessionKey, out var currentOwner) ||
            !ReferenceEquals(currentOwner, owner) || !owner.WindowCurrent())
            throw new DesktopKernelException("desktop-kernel-window-unavailable");
        // One start per session key at a time; this check sits outside the try so a rejected
        // second call does not remove the first call's entry in finally.
        if (starts.ContainsKey(owner.SessionKey))
            throw new DesktopKernelException("desktop-native-media-unavailable");
        // The entry must exist before the request goes out, because the broker's media-create for
        // this session arrives while the await below is pending.
        starts[owner.SessionKey] = new Start
        {
            Handle = handle,
            OnPeer = onPeer,
            OnFrame = onFrame,
            OnCodecFailure = onCodecFailure,
            OnOfferSent = onOfferSent
        };
        try
        {
            JsonObject response;
            try
            {
                response = await link.Request("start-native", new JsonObject
                {
                    ["sessionKey"] = owner.SessionKey,
                    ["handle"] = handle,
                    ["fps"] = fps,
                    ["quality"] = quality,
                    ["profileLevelId"] = profileLevelId,
                    ["hevcTiers"] = new JsonArray(hevcTiers.Select(tier => (JsonNode)tier).ToArray())
                });
            }
            catch (Exception error) { throw Remote(error); }
            var mediaId = SurfaceBrokerProtocol.Integer(response["mediaId"], 1, long.MaxValue);
            var standby = SurfaceBrokerProtocol.RequiredText(response, "standby", 8);
            // The id in the response must name media that CreateMedia built for this same session
            // and that is still open.
            if (!media.TryGetValue(mediaId, out var local) ||
                local.SessionKey != owner.SessionKey || local.Closed)
                throw new DesktopKernelException("desktop-kernel-owner-changed");
            // If the owner changed during the await, the already attached media is closed so
            // nothing is left running without a holder.
            if (!owners.TryGetValue(owner.SessionKey, out currentOwner) ||
                !ReferenceEquals(currentOwner, owner))
            {
                local.Close();
                throw new DesktopKernelException("desktop-kernel-owner-changed");
            }
            // Anything other than "hit" is reported as "miss"; for example "cold" becomes "miss".
            return (local, standby == "hit" ? "hit" : "miss");
        }
        finally { starts.Remove(owner.SessionKey); }
    }

    public void Close(DesktopKernelWindowOwner owner, string? handle, string? reason = null)
    {
        // Calls from an owner that no longer holds the key are ignored.
        if (!owners.TryGetValue(owner.SessionKey, out var current) || !ReferenceEquals(current, owner)) return;
        owner.Retired = true;
        var message = new JsonObject { ["sessionKey"] = owner.SessionKey, ["handle"] = handle };
        // Only a reason accepted by DesktopKernelCloseReasons.Known is sent; when it yields null
        // the field is omitted.
        var safe = DesktopKernelCloseReasons.Known(reason);
        if (safe is not null) message["reason"] = safe;
        link.Notify("close", message);
        // With a handle only that prepared session closes and the retired owner stays mapped,
        // still receiving events; a null handle releases the whole key.
        if (handle is null)
        {
            owners.Remove(owner.SessionKey);
            handles.Remove(owner.SessionKey);
        }
    }

    public void QualityReport(DesktopKernelWindowOwner owner, string handle, JsonObject report)
    {
        // Reports are best effort: skipped while the link is closed and send errors are swallowed.
        if (!link.IsOpen) return;
        try
        {
            link.Notify("quality-report", new JsonObject
            {
                ["sessionKey"] = owner.SessionKey,
                ["handle"] = handle,
                ["report"] = report.DeepClone()
            });
        }
        catch { }
    }

    public async Task<KernelDataPrepared> PrepareDataSession(
        string hostDeviceId, string requestId, string purpose, bool takeover)
    {
        JsonObject response;
        try
        {
            response = await link.Request("data-prepare", new JsonObject
            {
                ["hostDeviceId"] = hostDeviceId,
                ["requestId"] = requestId,
                ["purpose"] = purpose,
                ["takeover"] = takeover
            });
        }
        catch (Exception error) { throw Remote(error); }
        var value = SurfaceBrokerProtocol.DataPrepared(response);
        // Recorded so LinkClosed can later emit a closed event for this handle.
        dataHandles.Add(value.Prepared.Handle);
        return value;
    }

    public async Task SubmitDataOffer(string handle, string sdp)
    {
        try
        {
            await link.Request("data-offer", new JsonObject { ["handle"] = handle, ["sdp"] = sdp });
        }
        catch (Exception error) { throw Remote(error); }
    }

    public async Task SubmitDataIce(string handle, JsonObject? candidate)
    {
        try
        {
            // The candidate is cloned for the same single-parent rule; a null candidate is sent as
            // JSON null.
            await link.Request("data-ice", new JsonObject
                { ["handle"] = handle, ["candidate"] = candidate?.DeepClone() });
        }
        catch (Exception error) { throw Remote(error); }
    }

    public Task CloseDataSession(string requestId, string? handle)
    {
        // Forgetting the handle first means a later link closure emits no synthetic closed event
        // for it.
        if (handle is not null) dataHandles.Remove(handle);
        link.Notify("data-close", new JsonObject { ["requestId"] = requestId, ["handle"] = handle });
        return Task.CompletedTask;
    }

    public Action OnDataSessionEvent(Action<DesktopKernelEvent> listener)
    {
        dataListeners.Add(listener);
        // The returned action unsubscribes; List.Remove takes one occurrence, so a listener added
        // twice needs both actions.
        return () => dataListeners.Remove(listener);
    }

    private void DataEvent(DesktopKernelEvent value)
    {
        // A "closed" event forgets the data handle, so a later link closure does not report it
        // again.
        if (value.Type == "closed") dataHandles.Remove(value.Handle);
        // The snapshot lets listeners unsubscribe during dispatch, and each listener's exception
        // is swallowed so the rest still run.
        foreach (var listener in dataListeners.ToArray())
        {
            try { listener(value); } catch { }
        }
    }

    private Task<JsonObject> Request(string type, JsonObject message)
    {
        // Serves the broker's requests; mid, mline and ufrag are validated only when present,
        // mline within 0 to 8, and unknown types fail with surface-broker-unsupported.
        return type switch
        {
            "media-create" => CreateMedia(message),
            "media-answer" => Local(message).Answer(SurfaceBrokerProtocol.RequiredText(message, "sdp", 96 * 1024)),
            "media-ice" => Local(message).Candidate(
                SurfaceBrokerProtocol.RequiredText(message, "candidate", 4096),
                message["mid"] is null ? null : SurfaceBrokerProtocol.RequiredText(message, "mid", 128),
                message["mline"] is null ? null : (int)SurfaceBrokerProtocol.Integer(message["mline"], 0, 8),
                message["ufrag"] is null ? null : SurfaceBrokerProtocol.RequiredText(message, "ufrag", 256)),
            "media-relay" => Local(message).Relay(
                SurfaceBrokerProtocol.RequiredText(message, "username", 512),
                SurfaceBrokerProtocol.RequiredText(message, "credential", 512)),
            _ => throw new SurfaceBrokerException("surface-broker-unsupported")
        };
    }

    private LocalSurfaceMedia Local(JsonObject message)
    {
        // Unknown ids and media already closed both fail as desktop-native-media-closed.
        if (!media.TryGetValue(
            SurfaceBrokerProtocol.Integer(message["mediaId"], 1, long.MaxValue),
            out var local) || local.Closed)
            throw new NativeMediaException("desktop-native-media-closed");
        return local;
    }

    private async Task<JsonObject> CreateMedia(JsonObject message)
    {
        var id = SurfaceBrokerProtocol.Integer(message["mediaId"], 1, long.MaxValue);
        var sessionKey = SurfaceBrokerProtocol.SessionKey(message["sessionKey"]);
        var handle = SurfaceBrokerProtocol.RequiredText(message, "handle", 64);
        // Accepted only while a StartNative for this session is pending with the same handle, and
        // only for an id not yet in use.
        if (!starts.TryGetValue(sessionKey, out var start) || start.Handle != handle ||
            media.ContainsKey(id))
            throw new SurfaceBrokerException("surface-media-unrequested");
        NativeMediaHandoff? handoff = null;
        // The hand-off is optional; any parse failure, including bad base64 in pending, is
        // reported as the protocol's invalid error.
        if (message["handoff"] is JsonObject candidate)
        {
            try
            {
                handoff = new NativeMediaHandoff(
                    SurfaceBrokerProtocol.RequiredText(message, "executable", 1024),
                    (int)SurfaceBrokerProtocol.Integer(candidate["processId"], 1, int.MaxValue),
                    SurfaceBrokerProtocol.Integer(candidate["process"], 1, long.MaxValue),
                    SurfaceBrokerProtocol.Integer(candidate["stdin"], 1, long.MaxValue),
                    SurfaceBrokerProtocol.Integer(candidate["stdout"], 1, long.MaxValue),
                    SurfaceBrokerProtocol.Integer(candidate["sequence"], 1, 9_007_199_254_740_991),
                    Convert.FromBase64String(
                        SurfaceBrokerProtocol.RequiredText(candidate, "pending", 128 * 1024)));
            }
            catch { throw SurfaceBrokerProtocol.Invalid(); }
        }
        var lease = message["lease"] as JsonObject ?? throw SurfaceBrokerProtocol.Invalid();
        var local = new LocalSurfaceMedia(
            id,
            sessionKey, SurfaceBrokerProtocol.Number(lease["remainingMs"]),
            SurfaceBrokerProtocol.RequiredText(lease, "expiresAt", 64), start.OnOfferSent);
        // Registered before the process starts so StartNative's lookup and the broker's answer,
        // ice, lease and close messages can find it.
        media[id] = local;
        var adopt = options.AdoptChild ?? NativeMediaProcess.AdoptChild;
        // Holds the hand-off until TakeStandby claims it; whatever is still unclaimed after
        // creation is discarded in finally.
        NativeMediaHandoff? adoptable = handoff;
        var processOptions = new NativeMediaProcessOptions
        {
            Executable = SurfaceBrokerProtocol.RequiredText(message, "executable", 1024),
            Binding = SurfaceBrokerProtocol.RequiredText(message, "binding", 80),
            BypassVpn = SurfaceBrokerProtocol.Boolean(message["bypassVpn"]),
            ProfileLevelId = message["profileLevelId"] is null ? null : SurfaceBrokerProtocol.RequiredText(message, "profileLevelId", 16),
            HevcTiers = message["hevcTiers"] is null ? null : SurfaceBrokerProtocol.Integers(message["hevcTiers"], 2),
            IceServers = SurfaceBrokerProtocol.IceServers(message["iceServers"]),
            Authority = local.Authority,
            Signal = local.Signal,
            TakeStandby = adoptable is null ? null : () =>
            {
                // The hand-off can be taken at most once; a second call returns null, and a failed
                // adoption logs and returns null so the process starts cold.
                var pending = adoptable;
                adoptable = null;
                if (pending is null) return null;
                try { return NativeMediaProcess.Adopt(pending, adopt); }
                catch (Exception error)
                {
                    Diagnostic("surface-broker: hand-off adoption failed (" + error.Message + "); cold start");
                    return null;
                }
            },
            OnPeer = value =>
            {
                if (local.Closed) return;
                // Kinds 0, 1 and 6 go to the broker as media-peer, with the payload decoded as
                // strict UTF-8 (invalid bytes throw) except kind 6, which sends no text; other
                // kinds go to the StartNative caller.
                if (value.Kind is 0 or 1 or 6)
                    link.Notify("media-peer", new JsonObject
                    {
                        ["mediaId"] = id,
                        ["kind"] = value.Kind,
                        ["text"] = value.Kind == 6 ? null : new UTF8Encoding(false, true).GetString(value.Payload),
                        ["mid"] = value.Mid, ["mline"] = value.MLine, ["ufrag"] = value.UsernameFragment
                    });
                else start.OnPeer(value);
            },
            OnFrame = value => { if (!local.Closed) start.OnFrame(value); },
            OnCodecFailure = () => { if (!local.Closed) start.OnCodecFailure(); },
            OnClosed = () =>
            {
                // Removes the map entry only if it is still this instance, then tells the broker
                // the media closed.
                local.MarkClosed();
                if (media.TryGetValue(id, out var current) && ReferenceEquals(current, local)) media.Remove(id);
                link.Notify("media-closed", new JsonObject { ["mediaId"] = id });
            }
        };
        try
        {
            // A configured factory replaces the real process, which otherwise comes from
            // NativeMediaProcess.CreateAsync wrapped in NativeKernelMedia.
            var opened = options.CreateLocalMedia is { } create
                ? await create(processOptions)
                : new NativeKernelMedia(await NativeMediaProcess.CreateAsync(processOptions));
            // Media closed during the await, for example by media-close or link closure, has its
            // new process closed and the request fails.
            if (local.Closed) { opened.Close(); throw new NativeMediaException("desktop-native-media-closed"); }
            local.Attach(opened);
            return new JsonObject { ["fromStandby"] = opened.FromStandby };
        }
        catch { local.MarkClosed(); media.Remove(id); throw; }
        finally
        {
            // Discard errors are ignored so they cannot mask the result or exception of creation.
            if (adoptable is { } owned)
                try { (options.DiscardHandoff ?? DiscardHandles)(owned); } catch { }
        }
    }

    private void Notify(string type, JsonObject message)
    {
        switch (type)
        {
            case "event":
                // Events for unknown keys are ignored; a "closed" event retires the owner first,
                // and delivery needs a current window, with a throwing check counted as not
                // current.
                var sessionKey = SurfaceBrokerProtocol.SessionKey(message["sessionKey"]);
                var value = SurfaceBrokerProtocol.Event(message["event"] as JsonObject ?? throw SurfaceBrokerProtocol.Invalid());
                if (!owners.TryGetValue(sessionKey, out var owner)) return;
                if (value.Type == "closed") owner.Retired = true;
                bool current;
                try { current = owner.WindowCurrent(); } catch { current = false; }
                if (current) owner.OnEvent(value);
                return;
            case "data-event":
                DataEvent(SurfaceBrokerProtocol.Event(
                    message["event"] as JsonObject ?? throw SurfaceBrokerProtocol.Invalid()));
                return;
            case "offer-sent":
                var offered = SurfaceBrokerProtocol.SessionKey(message["sessionKey"]);
                // One offer-sent reaches every open media sharing that session key.
                foreach (var candidate in media.Values)
                    if (candidate.SessionKey == offered && !candidate.Closed) candidate.OfferSent();
                return;
            case "media-lease":
                // Lease updates for unknown ids are ignored; lease values are parsed only when the
                // id matches.
                if (media.TryGetValue(
                    SurfaceBrokerProtocol.Integer(message["mediaId"], 1, long.MaxValue), out var lease))
                    lease.Lease(SurfaceBrokerProtocol.Number(message["remainingMs"]),
                        SurfaceBrokerProtocol.RequiredText(message, "expiresAt", 64));
                return;
            case "media-close":
                if (media.TryGetValue(SurfaceBrokerProtocol.Integer(message["mediaId"], 1, long.MaxValue), out var closed))
                    closed.CloseFromOwner();
                return;
            default:
                // Unhandled notification types are passed to OnOther, or dropped when it is null.
                options.OnOther?.Invoke(type, message);
                return;
        }
    }

    private void LinkClosed()
    {
        // Media closes first, then each owner is retired and, if it has a handle and a current
        // window, gets a closed event with reason "unavailable"; snapshots keep enumeration valid
        // when callbacks change the maps.
        Diagnostic("surface-broker: resident link closed; windows and receivers retire");
        foreach (var local in media.Values.ToArray()) local.CloseFromOwner();
        foreach (var (sessionKey, owner) in owners.ToArray())
        {
            owner.Retired = true;
            if (!handles.TryGetValue(sessionKey, out var handle)) continue;
            bool current;
            try { current = owner.WindowCurrent(); } catch { current = false; }
            if (current)
                try { owner.OnEvent(new DesktopKernelEvent("closed", handle) { Reason = "unavailable" }); }
                catch { }
        }
        owners.Clear();
        handles.Clear();
        // DataEvent removes each handle from dataHandles as it reports it, hence the snapshot.
        foreach (var handle in dataHandles.ToArray())
            DataEvent(new DesktopKernelEvent("closed", handle) { Reason = "unavailable" });
        dataHandles.Clear();
    }

    /// <summary>
    /// Carries the StartNative caller's handle and callbacks to CreateMedia, which wires them into
    /// the process options.
    /// </summary>
    private sealed class Start
    {
        public required string Handle;
        public required Action<NativePeerEvent> OnPeer;
        public required Action<NativeFrame> OnFrame;
        public required Action OnCodecFailure;
        public Action? OnOfferSent;
    }
    /// <summary>
    /// Only Link is required; when the others are null, NativeMediaProcess is used for creation and
    /// adoption, DiscardHandles for discarding, and extra notifications are dropped.
    /// </summary>
    public sealed class Options
    {
        public required SurfaceLink Link { get; init; }
        public Func<NativeMediaProcessOptions, Task<IDesktopKernelNativeMedia>>? CreateLocalMedia { get; init; }
        public Func<NativeMediaHandoff, INativeMediaChild>? AdoptChild { get; init; }
        public Action<NativeMediaHandoff>? DiscardHandoff { get; init; }
        public Action<string, JsonObject>? OnOther { get; init; }

        /// <summary>Operational one-line diagnostics (e.g. hand-off adoption outcomes); null discards.</summary>
        public Action<string>? OnDiagnostic { get; init; }
    }
}
