/*
 * Brokers remote desktop sessions between windows or data requesters and one shared kernel
 * controller that is created lazily. Window owners are registered by session key and data owners
 * by lane. Each preparation checks the account directory for the host, gets the controller, asks
 * it to prepare, and then confirms again that nothing changed during the awaits.
 * `RequireController` must finish before any controller call; `Prepare` and `PrepareData` await it
 * themselves. `Reset` raises the scope epoch so that in-flight work sees it is stale, and it drops
 * all owners. Controller events and quality reports are sent back to whichever owner is still
 * current.
 */
using System.Net.Http;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Account;
using Prirovia.Desktop.Crypto;
using Prirovia.Desktop.Media;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Session;

namespace Prirovia.Desktop.Kernel;

public sealed partial class DesktopKernelSessionService : IDesktopKernelSessionBroker,
    IDesktopKernelDataBroker, IDisposable
{
    /// <summary>
    /// Most dependencies are delegates that are called again at every check, so changes to the
    /// account, identity or service are seen mid-preparation rather than frozen at construction.
    /// SecureStorageReady defaults to true and BypassVpn defaults to false.
    /// </summary>
    public sealed class Options {
        public required Func<string?> SignedInAccountId { get; init; }
        public required Func<IDesktopKernelDirectoryService?> AccountService { get; init; }
        public required Func<IDeviceSigner?> Identity { get; init; }
        public Func<bool> SecureStorageReady { get; init; } = () => true;
        public required Func<bool> ShuttingDown { get; init; }
        public required string SignalOrigin { get; init; }
        public required HttpMessageHandler Fetch { get; init; }
        public required Func<KernelChannelTransportOptions, IKernelChannelTransport> CreateTransport { get; init; }
        public required Func<Task<NativeMediaExecutable>> ResolveExecutable { get; init; }
        public NativeMediaStandbyPool<NativeMediaProcess>? Standby { get; init; }
        public bool MediaExperiment { get; init; }
        public Func<bool> BypassVpn { get; init; } = () => false;
        public Func<string, JsonObject?>? KnownSessionPlan { get; init; }
        public Action<string>? OnDiagnostic { get; init; }
        public Action<double>? ScheduleSpareWindow { get; init; }
        public Func<double>? MonotonicMilliseconds { get; init; }
        public Action<DesktopKernelController.Options>? Configure { get; init; }
        public Func<NativeMediaProcessOptions, Task<IDesktopKernelNativeMedia>>? CreateNativeMedia { get; init; }
        public bool AllowInsecureLoopbackForTests { get; init; }
        public Action<SessionQualityReport, SessionTelemetryTunables>? OnQualityReport { get; init; }
    }
    /// <summary>
    /// Caps how many ready picture sessions are remembered while waiting for their quality report;
    /// once the cap is passed, the oldest entries are evicted first.
    /// </summary>
    public const int MaxPendingQualitySessions = 16;
    /// <summary>
    /// Context captured when a session becomes ready; it later overwrites the matching fields of
    /// the report.
    /// </summary>
    private sealed record QualitySession(string OwnerKey, SessionTunables Tunables, string? PlanTier, string NetworkType);
    private readonly Dictionary<string, QualitySession> qualitySessions = [];
    /// <summary>
    /// Holds handles in insertion order so that NoteSessionReady can evict the oldest entries from
    /// qualitySessions.
    /// </summary>
    private readonly Queue<string> qualityOrder = [];
    private SessionQualityUploader? qualityUploader;
    /// <summary>
    /// Wired as the controller's OnSessionReady. It records only window owners on the "picture"
    /// lane with telemetry enabled. For example, when a 17th session becomes ready, the queue holds
    /// 17 handles, which is more than 16, so the oldest handle is dequeued and its entry is
    /// removed.
    /// </summary>
    internal void NoteSessionReady(object? value, string handle, string lane, SessionTunables tunables, JsonObject? plan) {
        if (value is not DesktopKernelWindowOwner owner || lane != "picture" || !tunables.Telemetry.Enabled) return;
        qualitySessions[handle] = new(owner.SessionKey, tunables, SessionQualityReport.PlanTierOf(plan), SessionQualityApp.NetworkType());
        qualityOrder.Enqueue(handle);
        while (qualityOrder.Count > MaxPendingQualitySessions) qualitySessions.Remove(qualityOrder.Dequeue());
    }
    /// <summary>
    /// Forwards the report under the owner's session key so that the ownership check below can
    /// match it.
    /// </summary>
    void IDesktopKernelSessionBroker.QualityReport(DesktopKernelWindowOwner owner, string handle, JsonObject report) => QualityReport(owner.SessionKey, handle, report);
    public void QualityReport(string ownerKey, string handle, JsonNode? report)
    {
        try {
            // A report is accepted only from the session key that registered the handle. The entry
            // is removed before parsing, so each handle yields at most one report, even when the
            // report turns out malformed.
            if (!qualitySessions.TryGetValue(handle, out var session) || session.OwnerKey != ownerKey) return;
            qualitySessions.Remove(handle);
            var value = SessionQualityReport.FromJson(report);
            if (value is null || value.Kind != "controller") return;
            // Overwrites the revision, plan tier and network type with the values recorded at
            // ready time, and clears Switches, so the submitted values come from this process
            // rather than from the report.
            var bound = value with { TunablesRevision = session.Tunables.Revision, PlanTier = session.PlanTier, NetworkType = session.NetworkType, Switches = null };
            // A configured callback takes precedence; otherwise an uploader is created on first
            // use and reused after that.
            if (options.OnQualityReport is not null) options.OnQualityReport(bound, session.Tunables.Telemetry);
            else (qualityUploader ??= new(options.SignalOrigin, options.Fetch)).Submit(bound, session.Tunables.Telemetry);
        } catch { /* Local observability never affects a remote session. */ }
    }

    /// <summary>
    /// WarmDeviceChannel passes the idle delay to ScheduleSpareWindow, and Prewarm passes the
    /// shorter hover delay; both values are in milliseconds.
    /// </summary>
    public const double SpareIdleDelayMs = 3000;
    public const double SpareHoverDelayMs = 300;
    public const double SpareReplenishDelayMs = 20000;
    /// <summary>
    /// Base capabilities for every picture session; Prepare appends the optional power capabilities
    /// after these.
    /// </summary>
    public static readonly string[] RendererCapabilities = [
        "visual.view",
        "input.control",
        "clipboard.write"
    ];
    private readonly Options options;
    private readonly Func<double> mono;
    /// <summary>
    /// One window owner per session key. Registering a new owner replaces and cancels the previous
    /// one.
    /// </summary>
    private readonly Dictionary<string, DesktopKernelWindowOwner> owners = [];
    /// <summary>
    /// One data owner per lane. The lane is chosen from the purpose in PrepareData, so a new
    /// request on a busy lane replaces the earlier one.
    /// </summary>
    private readonly Dictionary<string, DesktopKernelDataOwner> dataOwners = [];
    private DesktopKernelController? controller;
    /// <summary>
    /// The shared in-flight controller creation, so concurrent callers await the same task instead
    /// of creating two controllers.
    /// </summary>
    private Task<DesktopKernelController>? initialization;
    /// <summary>
    /// Bumped by Reset. A controller creation remembers the value it started with and treats any
    /// difference as stale.
    /// </summary>
    private long scopeEpoch = 1;
    public DesktopKernelDirectoryCache DirectoryCache { get; } = new();

    public DesktopKernelSessionService(Options options)
    {
        this.options = options;
        // Falls back to the contract's monotonic clock, so timing marks and measurements share one
        // time base.
        mono = options.MonotonicMilliseconds ?? DesktopKernelContract.Monotonic;
    }

    private void Diagnostic(KernelPreparationDiagnostic row)
    {
        // Failures of the diagnostic sink are swallowed so that preparation continues.
        try { options.OnDiagnostic?.Invoke(row.ToJson()); } catch { /* A broken recorder never owns remote session state. */ }
    }

    private bool OwnerCurrent(DesktopKernelWindowOwner owner)
    {
        try {
            // The owner counts only when it is the exact instance registered under its key and its
            // window still reports current; any exception counts as not current.
            return owners.TryGetValue(owner.SessionKey, out var current)
                && ReferenceEquals(current, owner) && owner.WindowCurrent();
        } catch { return false; }
    }

    public void Reset()
    {
        // The epoch is bumped first, so a creation still in flight fails its Current check and
        // disposes its own result instead of publishing it.
        scopeEpoch++;
        var existing = controller;
        // The fields are cleared before Dispose runs, so a callback that fires during disposal
        // finds no controller to call into.
        controller = null;
        initialization = null;
        existing?.Dispose();
        owners.Clear();
        dataOwners.Clear();
        DirectoryCache.Invalidate();
    }

    /// <summary>
    /// Maps a data-session purpose to the capabilities it requests. Every purpose includes
    /// visual.view; only the power purposes add a system capability. An unknown purpose throws.
    /// </summary>
    public static string[] DataCapabilities(string purpose) => purpose switch {
        "terminal" => ["visual.view", "input.control"],
        "power-availability" => ["visual.view"],
        "power-restart" => ["visual.view", "system.restart"],
        "power-shutdown" => ["visual.view", "system.shutdown"],
        "preview" => ["visual.view", "input.control"],
        _ => throw new DesktopKernelException("desktop-data-session-purpose-invalid")
    };

    public Task<DesktopKernelController> RequireController()
    {
        // Returns the cached controller first, then any shared pending creation. A new creation
        // starts only when there is neither.
        if (controller is not null) return Task.FromResult(controller);
        if (initialization is not null) return initialization;
        var accountId = options.SignedInAccountId();
        var identity = options.Identity();
        var epoch = scopeEpoch;
        // Fails with a faulted task and leaves initialization unset, so a later call retries once
        // an account and identity exist.
        if (accountId is null || identity is null)
            return Task.FromException<DesktopKernelController>(new DesktopKernelException("desktop-kernel-account-unavailable"));
        // Staleness test shared with the controller through IsCurrent: no shutdown, the same
        // epoch, the same identity instance and the same account id as at the start.
        bool Current() => !options.ShuttingDown() && scopeEpoch == epoch
            && ReferenceEquals(options.Identity(), identity) && options.SignedInAccountId() == accountId;
        async Task<DesktopKernelController> Create() {
            // Yielding makes Create return its task before any work runs, so initialization is
            // assigned before the body checks state or publishes the controller.
            await Task.Yield();
            if (!Current()) throw new DesktopKernelException("desktop-kernel-owner-changed");
            var runtimeOptions = new DesktopKernelController.Options {
                AccountId = accountId,
                Identity = identity.PublicIdentity,
                SignalOrigin = options.SignalOrigin,
                NetworkGeneration = epoch,
                IsCurrent = Current,
                SignPayload = identity.SignPayload,
                Fetch = options.Fetch,
                CreateTransport = options.CreateTransport,
                OnPreparation = Diagnostic,
                MonotonicMilliseconds = options.MonotonicMilliseconds,
                CreateNativeMedia = options.CreateNativeMedia,
                AllowInsecureLoopbackForTests = options.AllowInsecureLoopbackForTests,
                OnSessionReady = NoteSessionReady,
                OnAttemptTiming = (value, stage, at) => {
                    // Keeps only the first time recorded for each stage, so retries inside one
                    // attempt do not move a mark later.
                    if (value is DesktopKernelWindowOwner owner && !owner.TimingMarks.ContainsKey(stage))
                        owner.TimingMarks[stage] = at;
                },
                OnEvent = (value, message) => {
                    // For data owners, a "closed" event retires the owner and frees its lane, but
                    // only if that exact instance still holds the lane. The event itself is still
                    // delivered while the sender is current, so the requester sees the close.
                    if (value is DesktopKernelDataOwner data) {
                        if (message.Type == "closed") data.Retired = true;
                        if (dataOwners.TryGetValue(data.Lane, out var active) && ReferenceEquals(active, data) && message.Type == "closed")
                            dataOwners.Remove(data.Lane);
                        bool senderCurrent;
                        try { senderCurrent = data.SenderCurrent(); }
                        catch { senderCurrent = false; }
                        if (senderCurrent)
                            data.OnEvent(message);
                        return;
                    }
                    // Window owners are retired on "closed" but stay registered. They receive
                    // events only while OwnerCurrent holds.
                    if (value is not DesktopKernelWindowOwner owner) return;
                    if (message.Type == "closed") owner.Retired = true;
                    if (OwnerCurrent(owner)) owner.OnEvent(message);
                }
            };
            // Lets the host adjust the runtime options just before the controller is built.
            options.Configure?.Invoke(runtimeOptions);
            var created = DesktopKernelController.Create(runtimeOptions);
            // Checks again after construction; a controller built for a stale scope is disposed
            // rather than published.
            if (!Current()) {
                created.Dispose();
                throw new DesktopKernelException("desktop-kernel-owner-changed");
            }
            controller = created;
            return created;
        }
        // Clears initialization once the creation settles, whether it succeeds or fails, so a
        // failed creation does not block later retries. The reference check keeps a newer creation
        // started after a Reset from being cleared.
        async Task Settle(Task<DesktopKernelController> task) {
            try { await task; }
            catch { /* Callers observe the failure through the returned task. */ }
            finally { if (ReferenceEquals(initialization, task)) initialization = null; }
        }
        var pending = Create();
        initialization = pending;
        _ = Settle(pending);
        return pending;
    }

    /// <summary>
    /// Warms only when all of these hold: no shutdown, secure storage ready, an identity present, a
    /// signed-in view with an account id, and a directory entry for this device that is unrevoked
    /// and has the "controller" role. A missing directory or device list also returns early.
    /// </summary>
    public void WarmDeviceChannel(DesktopAccountView view)
    {
        var identity = options.Identity();
        var deviceId = identity is null ? null : JsJson.Str(identity.PublicIdentity["deviceId"]);
        if (options.ShuttingDown() || !options.SecureStorageReady() || identity is null
            || view.Status != "signed-in" || options.SignedInAccountId() is null
            || (view.Directory?["devices"] as JsonArray)?.OfType<JsonObject>().Any(
                device => JsJson.Str(device["deviceId"]) == deviceId
                    && JsJson.IsNullProperty(device, "revokedAt")
                    && (device["roles"] as JsonArray)?.Any(role
                        => JsJson.Str(role) == "controller") is true) is not true) return;
        // The channel warm runs without being awaited, and the spare window and standby pool are
        // warmed alongside it.
        _ = WarmChannel();
        options.ScheduleSpareWindow?.Invoke(SpareIdleDelayMs);
        options.Standby?.Warm();

        async Task WarmChannel() {
            // Errors are swallowed here because a later preparation repeats the same steps and
            // reports its own failure.
            try { await (await RequireController()).WarmChannel(); }
            catch { /* Opening preparation will retry and report its own failure. */ }
        }
    }

    /// Resolves a currently listed, non-revoked device with the `host` role
    /// from the signed-in account's Directory.
    public (JsonObject Account, JsonObject Host) RequireDirectoryHost(string hostDeviceId)
    {
        // A missing account service, a view that is not signed in, a missing account or no
        // matching host all raise the same error code.
        var view = (options.AccountService() ?? throw new DesktopKernelException("account-directory-host-unavailable")).View();
        var account = view.Snapshot["account"] as JsonObject;
        // The host must match the id, have revokedAt null according to JsJson.IsNullProperty, and
        // list the "host" role.
        var host = (view.Directory?["devices"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault(device =>
            JsJson.Str(device["deviceId"]) == hostDeviceId
            && JsJson.IsNullProperty(device, "revokedAt")
            && device["roles"] is JsonArray roles && roles.Any(role => JsJson.Str(role) == "host"));
        if (view.Status != "signed-in" || account is null || host is null)
            throw new DesktopKernelException("account-directory-host-unavailable");
        return (account, host);
    }

    public bool Prewarm(string hostDeviceId)
    {
        // Ids longer than 160 characters, a shutdown or any failure of the host lookup return
        // false without warming anything.
        if (hostDeviceId is null || hostDeviceId.Length > 160 || options.ShuttingDown()) return false;
        try { RequireDirectoryHost(hostDeviceId); }
        catch { return false; }
        var service = options.AccountService();
        if (service is null) return false;
        WarmDeviceChannel(service.View());
        // The directory refresh runs without being awaited, and only when the account service is
        // idle and the cache says a prewarm is due.
        if (service.View().Operation == "idle" && DirectoryCache.PrewarmDue(service)) KernelLoop.Forget(DirectoryCache.Refresh(service));
        options.ScheduleSpareWindow?.Invoke(SpareHoverDelayMs);
        return true;
    }

    /// <summary>
    /// Power capabilities and power data sessions are allowed only for hosts whose platform is
    /// "windows" or "macos".
    /// </summary>
    private static bool PowerHostPlatform(string platform) => platform is "windows" or "macos";

    /// <summary>
    /// Prepares a picture session for a window. It registers the owner, gets the directory and the
    /// controller, builds the host authority, and asks the controller to prepare with the renderer
    /// and optional capabilities. Any failure retires and unregisters the owner and cancels its
    /// controller work.
    /// </summary>
    public async Task<(DesktopKernelPrepared Prepared, DesktopKernelPrepareTiming Timing)> Prepare(
        DesktopKernelWindowOwner owner, string hostDeviceId,
        IReadOnlyList<string>? optionalCapabilities = null, bool prewarmedWindow = false,
        bool takeover = false)
    {
        if (hostDeviceId is null || hostDeviceId.Length > 160)
            throw new DesktopKernelException("desktop-kernel-target-invalid");
        var optional = optionalCapabilities ?? [];
        // Optional capabilities allow at most two distinct values, both from the two power
        // capabilities. For example, ["system.restart","system.restart"] fails the distinct count
        // and throws.
        if (optional.Count > 2 || optional.Distinct().Count() != optional.Count
            || optional.Any(capability => capability is not ("system.restart" or "system.shutdown")))
            throw new DesktopKernelException("desktop-kernel-optional-capabilities-invalid");
        if (owners.TryGetValue(owner.SessionKey, out var existing)) {
            existing.Retired = true;
            controller?.Cancel(existing);
        }
        // A new attempt starts unretired, even when this owner instance was retired by an earlier
        // close.
        owner.Retired = false;
        // Resets the timing origin and marks, so every mark in the result is measured from the
        // start of this attempt.
        owner.TimingOrigin = mono();
        owner.TimingMarks.Clear();
        // The owner is registered before any await, so Current and OwnerCurrent hold while the
        // attempt runs.
        owners[owner.SessionKey] = owner;
        var accountId = options.SignedInAccountId();
        var service = options.AccountService() ?? throw new DesktopKernelException("desktop-account-unavailable");
        var identityStore = options.Identity();
        var verificationFailed = false;
        // The attempt stays valid only while the owner is current and the account service
        // instance, the identity store instance and the account id have not changed.
        bool Current() => OwnerCurrent(owner) && ReferenceEquals(options.AccountService(), service)
            && ReferenceEquals(options.Identity(), identityStore) && options.SignedInAccountId() == accountId;
        void MarkOnce(string stage) {
            if (!owner.TimingMarks.ContainsKey(stage)) owner.TimingMarks[stage] = mono();
        }
        // A failed background directory check sets a flag that makes AuthorityCurrent fail, and it
        // cancels the controller work if this owner is still registered.
        async Task VerifyDirectory(Task<DesktopAccountView> read) {
            try { await read; }
            catch {
                verificationFailed = true;
                if (owners.TryGetValue(owner.SessionKey, out var active) && ReferenceEquals(active, owner))
                    controller?.Cancel(owner);
            }
        }
        // Failures from WarmChannel are tolerated while the attempt is still current. The
        // "channel-ready" mark is recorded only on success.
        async Task<DesktopKernelController> RuntimeAndChannel() {
            var runtime = await DesktopKernelContract.Measure("runtime", RequireController, Diagnostic, mono);
            if (!Current()) throw new DesktopKernelException("desktop-kernel-owner-changed");
            try {
                await runtime.WarmChannel();
                MarkOnce("channel-ready");
            } catch {
                if (!Current()) throw new DesktopKernelException("desktop-kernel-owner-changed");
            }
            return runtime;
        }
        try {
            if (identityStore is null) throw new DesktopKernelException("desktop-kernel-account-unavailable");
            var identity = identityStore.PublicIdentity;
            // A fresh cache entry lets the authority be built without waiting. The refresh then
            // runs as background verification while the controller is obtained. Without a fresh
            // entry, the refreshed directory and the runtime are both obtained before any
            // authority is built.
            var cached = accountId is null ? null : DirectoryCache.Fresh(service, accountId);
            Task<DesktopAccountView>? verification = null;
            DesktopKernelWindowAuthority authority;
            DesktopKernelController created;
            if (cached is not null && accountId is not null) {
                // The host is checked against the current view even when the authority comes from
                // the cache.
                RequireDirectoryHost(hostDeviceId);
                authority = new(cached, accountId, identity, hostDeviceId);
                MarkOnce("directory-ready");
                verification = DesktopKernelContract.Measure("directory", () => DirectoryCache.Refresh(service),
                    Diagnostic, mono);
                _ = VerifyDirectory(verification);
                created = await DesktopKernelContract.Measure("runtime", RequireController, Diagnostic, mono);
                if (!Current()) throw new DesktopKernelException("desktop-kernel-owner-changed");
            } else {
                var (directory, createdRuntime) = await DesktopKernelContract.PreparePrerequisites(
                    () => DesktopKernelContract.Measure("directory", () => DirectoryCache.Refresh(service),
                        Diagnostic, mono),
                    RuntimeAndChannel,
                    Current);
                MarkOnce("directory-ready");
                if (!Current() || accountId is null) throw new DesktopKernelException("desktop-kernel-owner-changed");
                RequireDirectoryHost(hostDeviceId);
                authority = new(directory, accountId, identity, hostDeviceId);
                created = createdRuntime;
            }
            // Optional power capabilities are rejected for hosts that are neither windows nor
            // macos.
            if (optional.Count > 0 && !PowerHostPlatform(JsJson.Str(authority.Host["platform"])))
                throw new DesktopKernelException("desktop-kernel-power-target-unsupported");
            // Combines three conditions: the background verification has not failed, the attempt
            // is still current, and the authority still matches the live view and identity.
            bool AuthorityCurrent() => !verificationFailed && Current()
                && authority.IsCurrent(service.View(), identityStore.PublicIdentity);
            if (!AuthorityCurrent()) throw new DesktopKernelException("desktop-kernel-owner-changed");
            // For example, with optional ["system.restart"] the controller receives visual.view,
            // input.control, clipboard.write and system.restart.
            var prepared = await DesktopKernelContract.Measure("session", () => created.Prepare(owner, new DesktopKernelPrepareInput {
                Account = authority.Account,
                Host = authority.Host,
                Capabilities = [.. RendererCapabilities, .. optional],
                IsCurrent = AuthorityCurrent,
                RemoteTakeover = takeover
            }), Diagnostic, mono);
            // In the cached path, the verification is awaited only after preparation finishes. A
            // fault rethrows here, and a refreshed directory that no longer authorizes the host
            // discards the prepared session.
            if (verification is not null) {
                var read = await verification;
                if (!authority.IsCurrent(read, identityStore.PublicIdentity))
                    throw new DesktopKernelException("desktop-kernel-owner-changed");
                MarkOnce("directory-verified");
            }
            // A final check after all awaits: the owner must not be retired, the authority must
            // still hold, and the controller that prepared must still be the published one.
            if (owner.Retired || !AuthorityCurrent() || !ReferenceEquals(created, controller))
                throw new DesktopKernelException("desktop-kernel-owner-changed");
            // If the controller returned no plan, the known plan for the account is used when one
            // is available.
            var plan = prepared.Plan ?? (accountId is null ? null : options.KnownSessionPlan?.Invoke(accountId));
            // Each mark is rounded to the nearest millisecond from the origin, for example 1234.6
            // becomes 1235. Values that are negative, above 120000 or not safe integers are
            // dropped. The cache result and the window origin are labelled as well.
            var timings = new DesktopKernelPrepareTiming(owner.TimingMarks
                .Select(entry => (entry.Key, Elapsed: Math.Floor(entry.Value - owner.TimingOrigin + .5)))
                .Where(entry => JsJson.IsSafeInteger(entry.Elapsed) && entry.Elapsed >= 0
                    && entry.Elapsed <= 120000)
                .ToDictionary(entry => entry.Key, entry => (long)entry.Elapsed),
                cached is null ? "miss" : "hit",
                prewarmedWindow ? "prewarmed" : "created");
            return (prepared with { Plan = plan }, timings);
        } catch {
            // Retires the owner and unregisters it only if it is still the registered instance, so
            // a newer attempt under the same key is not removed.
            owner.Retired = true;
            if (owners.TryGetValue(owner.SessionKey, out var current) && ReferenceEquals(current, owner))
                owners.Remove(owner.SessionKey);
            controller?.Cancel(owner);
            throw;
        }
    }

    /// <summary>
    /// Offer qualities accepted by StartNative; "1080p" is accepted by a separate check.
    /// </summary>
    private static readonly string[] OfferQualities = ["auto", "smooth", "clear"];
    public async Task<(IDesktopKernelNativeMedia Media, string StandbyUse)> StartNative(
        DesktopKernelWindowOwner owner, string handle, double fps, string quality,
        string profileLevelId, IReadOnlyList<int> hevcTiers, Action<NativePeerEvent> onPeer,
        Action<NativeFrame> onFrame, Action onCodecFailure, Action? onOfferSent = null)
    {
        // Captures the controller before any await, so a replacement during ResolveExecutable or
        // StartNativePicture is detected by reference comparison.
        var active = controller;
        if (!OwnerCurrent(owner)) throw new DesktopKernelException("desktop-kernel-window-unavailable");
        DesktopKernelContract.Handle(handle);
        if (fps is not (15 or 30 or 60) || quality != "1080p" && !OfferQualities.Contains(quality))
            throw new DesktopKernelException("controller-media-profile-invalid");
        // HEVC tiers allow at most two distinct values, each 0 or 1.
        if (hevcTiers.Count > 2 || hevcTiers.Distinct().Count() != hevcTiers.Count
            || hevcTiers.Any(tier => tier is not (0 or 1)))
            throw new DesktopKernelException("desktop-kernel-offer-invalid");
        // Accepts only the two listed profile-level ids. A frame rate of 60, or the second id,
        // also requires MediaExperiment; for example, fps 60 with the experiment off throws.
        if (profileLevelId is not ("42e033" or "42e034")
            || (fps == 60 || profileLevelId == "42e034") && !options.MediaExperiment)
            throw new DesktopKernelException("desktop-kernel-offer-invalid");
        // NativeStarted allows native media to start only once per owner.
        if (active is null || owner.NativeStarted || options.Identity() is null)
            throw new DesktopKernelException("desktop-native-media-unavailable");
        var executable = await options.ResolveExecutable();
        if (!OwnerCurrent(owner) || !ReferenceEquals(controller, active) || owner.NativeStarted || options.Identity() is null)
            throw new DesktopKernelException("desktop-kernel-owner-changed");
        var bypassVpn = options.BypassVpn();
        // The flag is set before awaiting, so a concurrent call is rejected. The catch clears it
        // so a failed start can be retried.
        owner.NativeStarted = true;
        try {
            var native = await active.StartNativePicture(owner, handle, new() {
                Executable = executable.Executable,
                BypassVpn = bypassVpn,
                Profile = new(quality, fps),
                ProfileLevelId = profileLevelId,
                HevcTiers = hevcTiers,
                TakeStandby = options.Standby is null ? null : () => { options.Standby.NoteFormats(profileLevelId, hevcTiers.Count > 0);
                    return options.Standby.Take(executable.Executable, executable.Identity); },
                OnOfferSent = onOfferSent,
                OnPeer = onPeer,
                OnFrame = onFrame,
                OnCodecFailure = onCodecFailure
            });
            if (!OwnerCurrent(owner) || !ReferenceEquals(controller, active))
                throw new DesktopKernelException("desktop-kernel-owner-changed");
            // Only a freshly launched process is reported to the pool. The returned label is "hit"
            // when the process came from standby and "miss" otherwise.
            if (!native.FromStandby) options.Standby?.NoteSessionStarted();
            return (native, native.FromStandby ? "hit" : "miss");
        } catch {
            owner.NativeStarted = false;
            throw;
        }
    }

    public void Close(DesktopKernelWindowOwner owner, string? handle, string? reason = null)
    {
        // Calls for an owner that is not the registered instance are ignored.
        if (!owners.TryGetValue(owner.SessionKey, out var current) || !ReferenceEquals(current, owner)) return;
        owner.Retired = true;
        controller?.Cancel(owner, handle, DesktopKernelCloseReasons.Failed(reason));
        // With a handle, the owner stays registered, so OwnerCurrent still passes and the
        // controller's close event can reach it. Without a handle, it is unregistered at once.
        if (handle is null) owners.Remove(owner.SessionKey);
    }

    public static bool DataOfferAllowed(string? sdp)
    {
        // The SDP must start with "v=0", be at most 61440 UTF-8 bytes and contain no NUL
        // character.
        if (sdp is null || !sdp.StartsWith("v=0", StringComparison.Ordinal)
            || System.Text.Encoding.UTF8.GetByteCount(sdp) > 61440 || sdp.Contains('\0')) return false;
        // Lines are split on LF or CRLF. Exactly one media line is allowed and it must be an
        // application section; for example, an offer with audio plus application has two "m="
        // lines and is refused.
        var media = LineBreak().Split(sdp)
            .Where(line => line.StartsWith("m=", StringComparison.Ordinal)).ToArray();
        return media.Length == 1 && media[0].StartsWith("m=application ", StringComparison.Ordinal);
    }

    private bool DataOwnerCurrent(DesktopKernelDataOwner owner)
    {
        try {
            // The owner must still hold its lane, must not be retired, and its sender must report
            // current; an exception counts as not current.
            return dataOwners.TryGetValue(owner.Lane, out var current) && ReferenceEquals(current, owner)
                && !owner.Retired && owner.SenderCurrent();
        } catch { return false; }
    }

    private DesktopKernelDataOwner RequireDataOwner(object? sender, string handle)
    {
        // Searches every lane by handle. A handle exists only after PrepareData succeeds, and the
        // caller must be the same sender object.
        var owner = dataOwners.Values.FirstOrDefault(candidate => candidate.Handle == handle);
        if (owner is null || !ReferenceEquals(owner.Sender, sender) || !DataOwnerCurrent(owner))
            throw new DesktopKernelException("desktop-data-session-unavailable");
        return owner;
    }

    public int DataSessions => dataOwners.Count;

    /// <summary>
    /// Prepares a terminal, preview or power data session on behalf of a sender. The flow follows
    /// Prepare, except that the directory is always refreshed and the binding tag is checked at the
    /// end.
    /// </summary>
    public async Task<KernelDataPrepared> PrepareData(object? sender, Func<bool> senderCurrent,
        Action<DesktopKernelEvent> onEvent, string hostDeviceId, string requestId,
        string purpose, bool? takeover)
    {
        // Host ids must be "device_" followed by 8 to 80 characters from letters, digits, "_" and
        // "-".
        if (hostDeviceId is null || !DataHostPattern().IsMatch(hostDeviceId))
            throw new DesktopKernelException("desktop-kernel-target-invalid");
        if (purpose is not ("terminal" or "power-availability" or "power-restart" or "power-shutdown" or "preview"))
            throw new DesktopKernelException("desktop-data-session-purpose-invalid");
        // Takeover must be given, and it may be true only for "terminal".
        if (takeover is not bool take || take && purpose != "terminal")
            throw new DesktopKernelException("desktop-data-session-takeover-invalid");
        var requestIdCanonical = DesktopKernelContract.Handle(requestId);
        // All three power purposes share the "power" lane, while previews get one lane per host,
        // so a new power request replaces any earlier power session.
        var lane = purpose switch {
            "terminal" => "terminal",
            "preview" => DesktopKernelController.PreviewLane(hostDeviceId),
            _ => "power"
        };
        if (dataOwners.TryGetValue(lane, out var previous)) {
            previous.Retired = true;
            dataOwners.Remove(lane);
            controller?.Cancel(previous);
        }
        var owner = new DesktopKernelDataOwner {
            RequestId = requestIdCanonical,
            HostDeviceId = hostDeviceId,
            Purpose = purpose,
            Lane = lane,
            Sender = sender,
            SenderCurrent = senderCurrent,
            OnEvent = onEvent
        };
        // Registered before any await, so DataOwnerCurrent holds while the preparation runs.
        dataOwners[lane] = owner;
        var accountId = options.SignedInAccountId();
        var service = options.AccountService() ?? throw new DesktopKernelException("desktop-account-service-unavailable");
        var identityStore = options.Identity();
        bool Current() => DataOwnerCurrent(owner) && ReferenceEquals(options.AccountService(), service)
            && ReferenceEquals(options.Identity(), identityStore) && options.SignedInAccountId() == accountId;
        try {
            if (identityStore is null || accountId is null) throw new DesktopKernelException("desktop-kernel-account-unavailable");
            // The directory refresh is awaited before the controller is requested; there is no
            // cached shortcut here.
            var directory = await DesktopKernelContract.Measure(
                "directory", () => DirectoryCache.Refresh(service), Diagnostic, mono);
            var created = await DesktopKernelContract.Measure("runtime", RequireController, Diagnostic, mono);
            if (!Current()) throw new DesktopKernelException("desktop-kernel-owner-changed");
            var authority = new DesktopKernelWindowAuthority(directory, accountId,
                identityStore.PublicIdentity, hostDeviceId);
            bool AuthorityCurrent() => Current() && authority.IsCurrent(service.View(), identityStore.PublicIdentity);
            // Power purposes require a windows or macos host.
            if (purpose is not ("terminal" or "preview")
                && !PowerHostPlatform(JsJson.Str(authority.Host["platform"])))
                throw new DesktopKernelException("desktop-kernel-power-target-unsupported");
            if (!AuthorityCurrent()) throw new DesktopKernelException("desktop-kernel-owner-changed");
            // The executable is resolved before the session is prepared, and the authority is
            // checked again after each await.
            var executable = await options.ResolveExecutable();
            if (!AuthorityCurrent()) throw new DesktopKernelException("desktop-kernel-owner-changed");
            var prepared = await DesktopKernelContract.Measure("session", () => created.Prepare(owner, new DesktopKernelPrepareInput {
                Account = authority.Account,
                Host = authority.Host,
                Capabilities = DesktopKernelSessionService.DataCapabilities(purpose),
                IsCurrent = AuthorityCurrent,
                Purpose = purpose is "terminal" or "preview" ? purpose : "power",
                Takeover = purpose == "terminal" && take
            }), Diagnostic, mono);
            if (owner.Retired || !AuthorityCurrent() || !ReferenceEquals(created, controller))
                throw new DesktopKernelException("desktop-kernel-owner-changed");
            // The attempt id is derived from the binding, this device's id and the host id.
            // Characters 8 through 39 must equal the frame binding tag from the controller;
            // otherwise the session is refused.
            var attemptId = SessionKernelMessages.ConnectionAttemptId(prepared.Binding, JsJson.Str(identityStore.PublicIdentity["deviceId"]), hostDeviceId);
            if (attemptId[8..40] != prepared.FrameBindingTag) throw new DesktopKernelException("desktop-kernel-unavailable");
            // The handle is set only on success, which is what makes the owner findable by
            // RequireDataOwner.
            owner.Handle = prepared.Handle;
            return new KernelDataPrepared(prepared, executable.Executable, attemptId);
        } catch (Exception failure) {
            owner.Retired = true;
            if (dataOwners.TryGetValue(lane, out var current) && ReferenceEquals(current, owner)) dataOwners.Remove(lane);
            controller?.Cancel(owner);
            // Any message containing the busy code is rethrown unchanged. Other messages pass
            // through only if they match the bare or refusal code patterns and are otherwise
            // replaced with the generic code. For example, "desktop-kernel-host-busy:abc" passes,
            // while "timeout" becomes "desktop-kernel-unavailable".
            if (failure.Message.Contains("desktop-kernel-session-busy", StringComparison.Ordinal)) throw;
            throw new DesktopKernelException(
                BareKernelCode().IsMatch(failure.Message) || RefusalCode().IsMatch(failure.Message)
                ? failure.Message : "desktop-kernel-unavailable");
        }
    }

    public void DataOffer(object? sender, string handle, string? sdp)
    {
        var canonicalHandle = DesktopKernelContract.Handle(handle);
        var owner = RequireDataOwner(sender, canonicalHandle);
        if (!DataOfferAllowed(sdp) || controller is null) throw new DesktopKernelException("desktop-data-offer-invalid");
        // Data offers always use a fixed "auto" profile at 30 fps.
        controller.Offer(owner, canonicalHandle, sdp!, new KernelOfferProfile("auto", 30));
    }

    public void DataIce(object? sender, string handle, JsonNode? value)
    {
        var canonicalHandle = DesktopKernelContract.Handle(handle);
        var owner = RequireDataOwner(sender, canonicalHandle);
        var active = controller;
        // A null value is passed through as a null candidate. Anything else must be a JSON object
        // whose serialized form is at most 4096 UTF-8 bytes.
        if (active is null || (value is not null && value is not JsonObject)
            || System.Text.Encoding.UTF8.GetByteCount(JsJson.Stringify(value)) > 4096)
            throw new DesktopKernelException("desktop-kernel-ice-invalid");
        // The candidate is wrapped as an ice-candidate body and run through the public signal
        // validation. A deep clone is used because a JsonNode can have only one parent.
        var normalized = value is null ? null : Prirovia.Desktop.Signal.PublicSignalTransport.ValidateBody(new JsonObject {
            ["kind"] = "ice-candidate", ["candidate"] = value.DeepClone()
        }, "ice-candidate");
        // Validation runs before this check, so the owner and controller are confirmed again just
        // before forwarding.
        if (!DataOwnerCurrent(owner) || !ReferenceEquals(active, controller))
            throw new DesktopKernelException("desktop-kernel-owner-changed");
        if (normalized is not null && JsJson.Str(normalized["kind"]) != "ice-candidate")
            throw new DesktopKernelException("desktop-kernel-ice-invalid");
        active.Candidate(owner, canonicalHandle, normalized?["candidate"] as JsonObject);
    }

    public void DataClose(object? sender, string requestId, string? handle)
    {
        // The handle is only validated; the owner is found by request id. An unknown request id or
        // a different sender returns silently.
        var requestIdCanonical = DesktopKernelContract.Handle(requestId);
        if (handle is not null) DesktopKernelContract.Handle(handle);
        var owner = dataOwners.Values.FirstOrDefault(candidate => candidate.RequestId == requestIdCanonical);
        if (owner is null || !ReferenceEquals(owner.Sender, sender)) return;
        owner.Retired = true;
        dataOwners.Remove(owner.Lane);
        controller?.Cancel(owner, handle);
    }

    public void CloseDataSessions(object? sender)
    {
        // ToArray takes a snapshot, so removing entries during the loop does not modify the
        // dictionary being enumerated.
        foreach (var owner in dataOwners.Values.Where(candidate => ReferenceEquals(candidate.Sender, sender)).ToArray()) {
            owner.Retired = true;
            dataOwners.Remove(owner.Lane);
            controller?.Cancel(owner);
        }
    }

    /// <summary>
    /// Disposing only resets; the service keeps no other resources of its own.
    /// </summary>
    public void Dispose() => Reset();

    /// <summary>
    /// \z anchors at the absolute end of the input, so a trailing newline fails the match, unlike
    /// $.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^device_[A-Za-z0-9_-]{8,80}\\z")]
    private static partial System.Text.RegularExpressions.Regex DataHostPattern();
    [System.Text.RegularExpressions.GeneratedRegex("^desktop-kernel-[a-z0-9-]{1,64}\\z")]
    private static partial System.Text.RegularExpressions.Regex BareKernelCode();
    /// <summary>
    /// Refusal messages allow five refusal kinds, each followed by a colon and 1 to 1400 characters
    /// from letters, digits, "_" and "-".
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^desktop-kernel-(?:remote-session-limit|remote-session-takeover|remote-taken-over|terminal-in-use|host-busy):[A-Za-z0-9_-]{1,1400}\\z")]
    private static partial System.Text.RegularExpressions.Regex RefusalCode();
    [System.Text.RegularExpressions.GeneratedRegex("\\r?\\n")]
    private static partial System.Text.RegularExpressions.Regex LineBreak();
}
