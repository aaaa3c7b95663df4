/*
 * Routes the host's signaling HTTP requests and kernel channel connections either through the
 * normal network stack or through a physical signaling connection opened by a helper executable.
 * The route mode comes from the base URL, whether the helper is present, the VPN bypass flag and
 * two environment switches. A failure on the physical path marks the route unhealthy, drops the
 * cached HTTP clients and starts a cooldown that is tied to the current network signature; while
 * the cooldown lasts, traffic takes the normal path. All shared state is guarded by one lock, and
 * clients are swapped out inside it but closed outside it.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Threading.Channels;
using Prirovia.Desktop.Account;
using Prirovia.Desktop.Host.Kernel;
using Prirovia.Desktop.Kernel;

namespace Prirovia.Desktop.Host.Signaling;

public sealed class HostSignalingRoute
{
    /// <summary>
    /// Total time allowed for address resolution plus the helper's prepare step in OpenFast.
    /// </summary>
    public const int FastPathBudgetMs = 2500;
    public const int FastPathMinPrepareMs = 1000;
    public const int FastPathUpgradeTimeoutMs = 3000;
    public const double FastPathCooldownMs = 600000;
    public const double StrictTransientCooldownMs = 30000;
    public const int StrictHandshakeTimeoutMs = 12000;
    /// <summary>
    /// Non-strict failures always get the 600000 ms cooldown. Strict failures get 30000 ms unless
    /// the interface is unavailable or failed. For example, ("route-tcp-failed", true) gives 30000
    /// and ("route-tcp-failed", false) gives 600000.
    /// </summary>
    public static double CooldownMs(string? code, bool strict) => !strict ||
        code is "route-interface-unavailable" or "route-interface-failed"
        ? FastPathCooldownMs : StrictTransientCooldownMs;
    public enum RouteMode { Normal, Strict, FastPath }
    /// <summary>
    /// Contains every code FastPathFailureCode can return, plus "route-upgrade-failed" and
    /// "route-cooldown", which only the channel path reports.
    /// </summary>
    public static readonly IReadOnlyList<string> FailureCodes = ["route-dns-timeout",
        "route-dns-failed", "route-interface-unavailable", "route-interface-failed",
        "route-tcp-failed", "route-prepare-timeout", "route-helper-failed",
        "route-tls-failed", "route-upgrade-failed", "route-cooldown", "route-other"];
    /// <summary>
    /// Only the helper path, base URL and bypass flag are required; the constructor fills in
    /// defaults for the optional seams.
    /// </summary>
    public sealed class Options
    {
        public required Func<string> HelperPath { get; init; }
        public required string BaseUrl { get; init; }
        public required Func<bool> BypassVpn { get; init; }
        public Func<string, string?> Environment { get; init; } = System.Environment.GetEnvironmentVariable;
        public PhysicalSignalOpener Open { get; init; } = (path, options) => PhysicalSignalTransport.Open(path, options);
        public Func<bool>? HelperAvailable { get; init; }
        public IPhysicalSignalAddressResolver? Resolver { get; init; }
        public Func<double>? Now { get; init; }
        public Func<string>? NetworkSignature { get; init; }
        public Func<Stream, string, CancellationToken, Task<WebSocket>>? Upgrade { get; init; }
        public Action<string>? Log { get; init; }
    }
    private readonly Options options;
    private readonly IPhysicalSignalAddressResolver resolver;
    private readonly Func<double> now;
    private readonly Func<string> signature;
    /// <summary>
    /// Takes an extra feature-header argument. The Options.Upgrade seam drops it, while the default
    /// passes it to PhysicalSignalWebSocket.Upgrade.
    /// </summary>
    private readonly Func<Stream, string, string?, CancellationToken, Task<WebSocket>> upgrade;
    private readonly Func<bool> helperAvailable;
    private readonly Lock gate = new();
    /// <summary>
    /// Created lazily; RecordFailure and Reset null them under the gate and close the old instances
    /// outside it.
    /// </summary>
    private PhysicalSignalHttpClient? strictHttp, fastHttp;
    /// <summary>
    /// Zero means no cooldown; otherwise the value is a deadline on the now() millisecond clock.
    /// </summary>
    private double cooldownUntil;
    /// <summary>
    /// Network signature taken when the failure was recorded; if the signature differs later, the
    /// cooldown ends early.
    /// </summary>
    private string cooldownSignature = "";
    private bool healthy, closed;
    private string? lastFailure;
    public HostSignalingRoute(Options options)
    {
        this.options = options;
        resolver = options.Resolver ?? new PhysicalSignalAddressResolver();
        now = options.Now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        signature = options.NetworkSignature ?? LocalNetworkSignature;
        upgrade = options.Upgrade is { } seam ? (s, t, _, c) => seam(s, t, c)
            : (s, t, f, c) => PhysicalSignalWebSocket.Upgrade(s, t, c, f);
        // Checked once, on first use, and cached; a relative path or any exception counts as the
        // helper being absent.
        var exists = new Lazy<bool>(() =>
        {
            try { var p = options.HelperPath(); return Path.IsPathFullyQualified(p) && File.Exists(p); }
            catch { return false; }
        });
        helperAvailable = options.HelperAvailable ?? (() => exists.Value);
    }
    public RouteMode Mode
    {
        get
        {
            // Checks are ordered: no fixed origin or no helper gives Normal; bypass or the
            // experiment switch gives Strict even after Close; otherwise Close or the fast-path
            // switch set to "0" gives Normal.
            if (!PhysicalSignalOrigin.IsFixed(options.BaseUrl) || !helperAvailable()) return RouteMode.Normal;
            bool bypass;
            try { bypass = options.BypassVpn(); } catch { bypass = false; }
            if (bypass || options.Environment("PRIROVIA_PHYSICAL_SIGNALING_EXPERIMENT") == "1") return RouteMode.Strict;
            lock (gate) if (closed) return RouteMode.Normal;
            return options.Environment("PRIROVIA_SIGNALING_FAST_PATH") == "0" ? RouteMode.Normal : RouteMode.FastPath;
        }
    }
    /// <summary>
    /// Builds a sorted, comma-joined list of "interface=address" entries for each non-internal IPv4
    /// address, and returns an empty string if reading the interfaces throws.
    /// </summary>
    public static string LocalNetworkSignature()
    {
        try
        {
            return string.Join(",", Prirovia.Desktop.Host.Kernel.KernelNetworkWatch.ReadInterfaces()
                .SelectMany(pair => pair.Value.Where(row => !row.Internal && row.Family == "IPv4")
                    .Select(row => pair.Key + "=" + row.Address))
                .Order(StringComparer.Ordinal));
        }
        catch { return ""; }
    }
    public static string FastPathFailureCode(Exception error)
    {
        // Unwraps the HttpRequestException that Wrap produces, so the inner physical failure code
        // can be classified.
        var cause = error is HttpRequestException { InnerException: PhysicalSignalException p } ? p : error;
        // Exact matches are checked before prefix matches, so "dns-timeout" maps to
        // route-dns-timeout while other "dns-" codes map to route-dns-failed. An unclassified
        // error maps to route-other, and an unrecognised code maps to route-helper-failed.
        return PhysicalSignalTransport.FailureCode(cause) switch
        {
            null => "route-other",
            "dns-timeout" => "route-dns-timeout",
            var s when s.StartsWith("dns-", StringComparison.Ordinal) => "route-dns-failed",
            "interface-unavailable" or "interface-ambiguous" => "route-interface-unavailable",
            var s when s.StartsWith("interface-", StringComparison.Ordinal) => "route-interface-failed",
            var s when s.StartsWith("tcp-", StringComparison.Ordinal) => "route-tcp-failed",
            "physical-prepare-timeout" => "route-prepare-timeout",
            "physical-tls-failed" or "physical-tls-unverified" => "route-tls-failed",
            _ => "route-helper-failed",
        };
    }

    /// <summary>
    /// Besides answering, this clears an expired cooldown, or one recorded under a different
    /// network signature, so the next check starts clean.
    /// </summary>
    public bool Available()
    {
        lock (gate)
        {
            if (closed) return false;
            if (cooldownUntil == 0) return true;
            if (now() >= cooldownUntil || signature() != cooldownSignature) { cooldownUntil = 0; return true; }
            return false;
        }
    }
    /// <summary>
    /// InCooldown is also true after Close, because Available returns false once the route is
    /// closed.
    /// </summary>
    public (bool Healthy, bool InCooldown, string? LastFailure) Status()
    {
        var available = Available();
        lock (gate) return (healthy, !available, lastFailure);
    }
    /// <summary>
    /// Invalidates the resolver so the next fast open resolves the address again; the dropped
    /// clients are closed after the lock is released.
    /// </summary>
    public void RecordFailure(string code, bool strict = false)
    {
        PhysicalSignalHttpClient? fast, normal;
        lock (gate)
        {
            healthy = false;
            lastFailure = code;
            cooldownUntil = now() + CooldownMs(code, strict);
            cooldownSignature = signature();
            (fast, normal, fastHttp, strictHttp) = (fastHttp, strictHttp, null, null);
        }
        resolver.Invalidate();
        fast?.Close();
        normal?.Close();
    }
    /// <summary>
    /// The prepare timeout is whatever remains of the 2500 ms budget after resolution, capped by
    /// the request and floored at 1000 ms. For example, if resolution takes 600 ms and 5000 is
    /// requested, the result is min(2500, 1900) = 1900; if resolution takes 2000 ms, the result is
    /// max(1000, 500) = 1000. A failed resolution only leaves RemoteV4 unset.
    /// </summary>
    public async Task<PhysicalSignalConnection> OpenFast(PhysicalSignalOpenOptions request)
    {
        var started = now();
        ResolvedSignalAddress? address;
        try { address = await resolver.Resolve().ConfigureAwait(false); } catch { address = null; }
        var remaining = FastPathBudgetMs - (now() - started);
        var prepare = (int)Math.Max(FastPathMinPrepareMs, Math.Min(
            Math.Min(request.PrepareTimeoutMs, FastPathBudgetMs), Math.Round(remaining)));
        try
        {
            var connection = await options.Open(options.HelperPath(), new PhysicalSignalOpenOptions
            {
                Signal = request.Signal, OnNetworkInvalidated = request.OnNetworkInvalidated,
                PrepareTimeoutMs = prepare, RemoteV4 = address?.Address,
            }).ConfigureAwait(false);
            // This is the only place that sets healthy, and the fast HTTP path in Send requires
            // healthy to be set.
            lock (gate) if (!closed) healthy = true;
            return connection;
        }
        catch (Exception error) when (
            error is not OperationCanceledException &&
            !request.Signal.IsCancellationRequested)
        { RecordFailure(FastPathFailureCode(error)); throw; }
    }
    /// <summary>
    /// Does no address resolution and records no failure; its callers classify and record failures
    /// themselves.
    /// </summary>
    public Task<PhysicalSignalConnection> OpenStrict(PhysicalSignalOpenOptions request)
    {
        lock (gate) if (closed) return Task.FromException<PhysicalSignalConnection>(
            new PhysicalSignalException("physical-signaling-context-unavailable", true));
        return options.Open(options.HelperPath(), new PhysicalSignalOpenOptions
        {
            Signal = request.Signal, OnNetworkInvalidated = request.OnNetworkInvalidated,
            PrepareTimeoutMs = request.PrepareTimeoutMs
        });
    }
    /// <summary>
    /// Only the call that creates the client starts its prewarm, and a fault is only logged.
    /// </summary>
    PhysicalSignalHttpClient StrictHttp()
    {
        PhysicalSignalHttpClient client;
        lock (gate)
        {
            if (closed) throw new PhysicalSignalException("http-closed", true);
            if (strictHttp is not null) return strictHttp;
            client = strictHttp = new(OpenStrict);
        }
        Forget(client.Prewarm(), "host.physical-signaling.prewarm-failed");
        return client;
    }
    PhysicalSignalHttpClient FastHttp()
    {
        lock (gate)
        {
            if (closed) throw new PhysicalSignalException("http-closed", true);
            return fastHttp ??= new(OpenFast);
        }
    }
    /// <summary>
    /// Reads the exception so the fault counts as observed, then logs the fixed failure string;
    /// exceptions from the logger are swallowed.
    /// </summary>
    void Forget(Task task, string failure) => _ = task.ContinueWith(t =>
    {
        _ = t.Exception;
        try { options.Log?.Invoke(failure); } catch { }
    }, TaskContinuationOptions.OnlyOnFaulted);
    /// <summary>
    /// The "http-closed" exception that StrictHttp or FastHttp throw after Close is swallowed here.
    /// </summary>
    public void Prewarm()
    {
        try
        {
            switch (Mode)
            {
                case RouteMode.Strict: if (Available()) StrictHttp(); break;
                case RouteMode.FastPath: if (Available()) Forget(FastHttp().Prewarm(), "host.signaling-fast-path.prewarm-failed"); break;
            }
        }
        catch (PhysicalSignalException) { }
    }
    public void Reset()
    {
        PhysicalSignalHttpClient? a, b;
        lock (gate) (a, b, strictHttp, fastHttp) = (strictHttp, fastHttp, null, null);
        a?.Close(); b?.Close();
    }
    /// <summary>
    /// Unlike Reset, this keeps the clients and only invalidates the resolver and the fast client;
    /// the strict client is left as it is.
    /// </summary>
    public void Invalidate()
    {
        resolver.Invalidate();
        PhysicalSignalHttpClient? fast;
        lock (gate) fast = fastHttp;
        fast?.Invalidate();
    }
    public void Close()
    {
        lock (gate) { closed = true; healthy = false; }
        Reset();
    }
    public HttpMessageHandler Handler(HttpMessageHandler normal) => new RoutedHandler(this, normal);
    static HttpRequestException Wrap(PhysicalSignalException error) => new(error.Message, error);
    /// <summary>
    /// Fast mode goes through the physical path only after some OpenFast call has succeeded. Until
    /// then, and during a cooldown, requests take the normal path while Prewarm tries to open the
    /// fast client. Strict mode does not check health, only availability.
    /// </summary>
    public async Task<HttpResponseMessage> Send(HttpRequestMessage request,
        CancellationToken cancellationToken,
        Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> normal)
    {
        var mode = Mode;
        if (mode == RouteMode.Normal || !PhysicalSignalOrigin.IsRoutableRequest(request.RequestUri))
            return await normal(request, cancellationToken).ConfigureAwait(false);
        if (!Available() || mode == RouteMode.FastPath && !Status().Healthy)
        {
            if (mode == RouteMode.FastPath && Available()) Prewarm();
            return await normal(request, cancellationToken).ConfigureAwait(false);
        }
        // Buffers the content so it can still be sent by the normal path if the physical send
        // fails before anything was transmitted.
        if (request.Content is not null) await request.Content.LoadIntoBufferAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await (mode == RouteMode.Strict ? StrictHttp() : FastHttp())
                .Send(request, cancellationToken).ConfigureAwait(false);
        }
        catch (PhysicalSignalException error) when (error.Unsent && !
            cancellationToken.IsCancellationRequested)
        {
            RecordFailure(FastPathFailureCode(error), mode == RouteMode.Strict);
            return await normal(request, cancellationToken).ConfigureAwait(false);
        }
        catch (PhysicalSignalException error)
        { if (!cancellationToken.IsCancellationRequested) RecordFailure("route-other", mode == RouteMode.Strict); throw Wrap(error); }
    }
    sealed class RoutedHandler(HostSignalingRoute route, HttpMessageHandler normal) : HttpMessageHandler
    {
        /// <summary>
        /// disposeHandler is false, so disposing the invoker leaves the normal handler undisposed.
        /// </summary>
        readonly HttpMessageInvoker invoker = new(normal, false);
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            route.Send(request, cancellationToken, invoker.SendAsync);
        protected override void Dispose(bool disposing) { if (disposing) invoker.Dispose(); base.Dispose(disposing); }
    }
    /// <summary>
    /// A channel that first tries a physical connection plus a WebSocket upgrade and falls back to
    /// the normal transport. Its completion steps are posted to the synchronization context
    /// captured at construction.
    /// </summary>
    sealed class PhysicalFirstChannel : IKernelChannelTransport
    {
        readonly HostSignalingRoute route;
        readonly bool strict;
        readonly KernelChannelTransportOptions input;
        readonly Func<KernelChannelTransportOptions, IKernelChannelTransport> normal;
        readonly Action<string, string?> emit;
        readonly SynchronizationContext? loop = SynchronizationContext.Current;
        readonly CancellationTokenSource stop = new();
        readonly CancellationTokenRegistration abort;
        IKernelChannelTransport? inner;
        /// <summary>
        /// Set once the channel is closed; after that the pending result is discarded and the
        /// channel never falls back.
        /// </summary>
        bool retired;
        public PhysicalFirstChannel(HostSignalingRoute route, KernelChannelTransportOptions input,
            Func<KernelChannelTransportOptions, IKernelChannelTransport> normal,
            Action<string, string?> emit, bool strict)
        {
            this.route = route; this.input = input; this.normal = normal;
            this.emit = emit; this.strict = strict;
            // Cancelling the caller's signal closes the channel on the captured context; an
            // already-cancelled signal closes it at once.
            abort = input.Signal.Register(() => Post(Close));
            if (input.Signal.IsCancellationRequested) Close(); else _ = Decide();
        }
        void Post(Action action)
        {
            if (loop is null || SynchronizationContext.Current == loop) action();
            else loop.Post(_ => action(), null);
        }
        async Task Decide()
        {
            if (!route.Available()) { Post(() => Fallback("kernel-channel-route-normal", "route-cooldown")); return; }
            var open = new PhysicalSignalOpenOptions { Signal = stop.Token };
            PhysicalSignalConnection connection;
            try { connection = await (strict ? route.OpenStrict(open) : route.OpenFast(open)).ConfigureAwait(false); }
            catch (Exception error)
            {
                // Fast failures are already recorded inside OpenFast, so only strict failures are
                // recorded here. The fallback then reports the latest failure code.
                if (strict && error is not OperationCanceledException && !stop.IsCancellationRequested)
                    route.RecordFailure(FastPathFailureCode(error), true);
                Post(() => Fallback("kernel-channel-route-fallback", route.Status().LastFailure ?? "route-other")); return;
            }
            var upgradeTimeout = strict ? StrictHandshakeTimeoutMs : FastPathUpgradeTimeoutMs;
            WebSocket socket;
            try
            {
                // The handshake ends on whichever comes first, the channel's stop token or the
                // mode-specific upgrade timeout.
                using var handshake = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
                handshake.CancelAfter(upgradeTimeout);
                socket = await route.upgrade(connection.Stream, input.AccessToken,
                    HostKernelSocket.FeatureHeader(input.Features), handshake.Token).ConfigureAwait(false);
            }
            catch { connection.Close(); if (stop.IsCancellationRequested) return;
                route.RecordFailure("route-upgrade-failed", strict);
                Post(() => Fallback("kernel-channel-route-fallback", "route-upgrade-failed")); return; }
            Post(() =>
            {
                // If the channel was closed while the upgrade ran, the new socket and connection
                // are discarded.
                if (retired) { try { socket.Abort(); } catch { } connection.Close(); return; }
                emit("kernel-channel-route-physical", null);
                try { input.OnRouted?.Invoke(); } catch { }
                // The socket factory waits on this until inner has been assigned, so the kernel
                // socket never runs ahead of the assignment.
                var assigned = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                inner = HostKernelSocket.Create(
                    input, async _ => { await assigned.Task.ConfigureAwait(false); return socket; },
                    upgradeTimeout, onRetired: connection.Close);
                assigned.SetResult();
            });
        }
        /// <summary>
        /// Does nothing once retired. OnRouted is raised on both the physical and the fallback
        /// outcome.
        /// </summary>
        void Fallback(string stage, string code)
        {
            if (retired) return;
            emit(stage, code);
            try { input.OnRouted?.Invoke(); } catch { }
            // If the normal transport cannot be created, the channel reports an error and then
            // closes itself.
            try { inner = normal(input); } catch { try { input.OnError(); } catch { } Close(); }
        }
        /// <summary>
        /// Reports infinity once the channel is retired without an inner transport, and zero while
        /// a decision is still pending.
        /// </summary>
        public double BufferedAmount => inner?.BufferedAmount ?? (retired ? double.PositiveInfinity : 0);
        public void Send(string text) { if (inner is null) throw new InvalidOperationException("session-kernel-host-channel-unavailable"); inner.Send(text); }
        public void Close()
        {
            // With an inner transport, closing is delegated to it; otherwise the pending open is
            // cancelled and OnClose is raised once.
            if (inner is { } assigned) { retired = true; assigned.Close(); return; }
            if (retired) return;
            retired = true; abort.Dispose();
            try { stop.Cancel(); } catch (ObjectDisposedException) { }
            try { input.OnClose(); } catch { }
        }
    }
    /// <summary>
    /// Wraps the normal transport factory: only the exact channel URL in Strict or FastPath mode
    /// gets the physical-first channel, and the mode is read again for each channel.
    /// </summary>
    public Func<KernelChannelTransportOptions, IKernelChannelTransport> KernelTransport(
        Func<KernelChannelTransportOptions, IKernelChannelTransport> normal, Action<string, string?> diagnostic) =>
        input => Mode switch
        {
            RouteMode.Strict when PhysicalSignalOrigin.IsChannelUrl(input.Url) =>
                new PhysicalFirstChannel(this, input, normal,
                    (stage, code) => SessionKernelDiagnostics.Emit(diagnostic, stage, code), true),
            RouteMode.FastPath when PhysicalSignalOrigin.IsChannelUrl(input.Url) =>
                new PhysicalFirstChannel(this, input, normal,
                    (stage, code) => SessionKernelDiagnostics.Emit(diagnostic, stage, code), false),
            _ => normal(input),
        };
}

public static class PhysicalSignalOrigin
{
    public const string Origin = "https://signal.desklink.example";
    public const string Host = "signal.desklink.example";
    public const string ChannelPath = "/api/session-kernel/v1/channel";
    public const string ChannelUrl = $"wss://{Host}{ChannelPath}";
    public static bool IsFixed(string? baseUrl)
    {
        var url = baseUrl is null ? null : JsUrl.Parse(baseUrl);
        // Accepts only the bare https origin: no port, credentials, query or fragment, and a path
        // of "/".
        return url is { Protocol: "https:", Hostname: Host, Port: "", Username: "", Password: "", Pathname: "/", Search: "", Hash: "" };
    }
    /// <summary>
    /// Matches https requests to the signaling host (compared case-insensitively) on the default
    /// port, with no user info or fragment, and a path under "/v1/".
    /// </summary>
    public static bool IsRoutableRequest(Uri? uri) => uri is
        { IsAbsoluteUri: true, Scheme: "https", Host: var host, UserInfo: "", IsDefaultPort: true } &&
        string.Equals(host, Host, StringComparison.OrdinalIgnoreCase) && uri.Fragment.Length == 0 &&
        uri.AbsolutePath.StartsWith("/v1/", StringComparison.Ordinal);
    /// <summary>
    /// Plain ordinal string equality, so any difference in case or a trailing slash means the URL
    /// is not matched.
    /// </summary>
    public static bool IsChannelUrl(string? url) => url == ChannelUrl;
}
