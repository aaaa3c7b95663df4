using Prirovia.Desktop.Host.Authorization;
using Prirovia.Desktop.Kernel;
using Prirovia.Desktop.Protocol;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Prirovia.Desktop.Host.Enrollment;

public sealed class EmbeddedHostAccountOptions
{
    public required bool Embedded { get; init; }
    public required Func<JsonObject?> Identity { get; init; }
    public required Func<string, string> Sign { get; init; }
    public required Func<Task<HostAccountOrigins?>> Origins { get; init; }
    public required HttpMessageHandler Fetch { get; init; }
    /// <summary>
    /// The Func&lt;bool&gt; passed in reports whether the activation is still current and shutdown
    /// has not begun.
    /// </summary>
    public required Func<HostAccountEnrollmentAuthority, Func<bool>, Task> ActivateRuntime { get; init; }
    public required Func<string, Task> TeardownHostAccountAuthority { get; init; }
    public Func<bool> ShutdownStarted { get; init; } = () => false;
    public Action<string>? Diagnostic { get; init; }
    /// <summary>
    /// Null retry, reconcile and interval values are handed to the runtime as is.
    /// </summary>
    public IReadOnlyList<double>? VerificationRetryDelaysMs { get; init; }
    public IReadOnlyList<double>? PostLogoutReconcileDelaysMs { get; init; }
    public double? RevalidationIntervalMs { get; init; }
    public Func<double>? Now { get; init; }
}

/// <summary>Engine-neutral desktop host account authority. It owns the
/// enrollment runtime and one correlated channel for its paired host
/// connector.</summary>
public sealed class EmbeddedHostAccountAuthority
{
    private readonly EmbeddedHostAccountOptions options;
    private HostAccountEnrollmentRuntime? runtime;
    private HostAccountEnrollmentChannelServer? channel;
    private Action? unsubscribe;
    public HostAccountEnrollmentStore Store { get; } = new();

    public EmbeddedHostAccountAuthority(EmbeddedHostAccountOptions options)
    {
        this.options = options;
    }

    public HostAccountEnrollmentRuntime? Runtime => runtime;
    public HostAccountEnrollmentChannelServer? Channel => channel;

    public (bool Embedded, string? AdmittedAccountId) HostEnrollmentAuthority()
    {
        if (!options.Embedded) return (false, null);
        var identity = options.Identity();
        // Admission is looked up by the current device id and key fingerprint, so a rotated
        // identity maps to a different entry.
        return (true, Store.AdmittedAccountId(
            JsJson.Str(identity?["deviceId"]),
            JsJson.Str(identity?["publicKeyFingerprintSha256"])));
    }
    /// <summary>
    /// Null when not embedded or when no account is admitted for the current identity.
    /// </summary>
    public string? AdmittedAccountId() => HostEnrollmentAuthority().AdmittedAccountId;

    public async Task<string> VerifyHostAccountEnrollment(HostEnrollmentVerificationExpectation expected, CancellationToken signal)
    {
        var identity = options.Identity();
        // "mismatch" when there is no identity or it differs from the expected device or
        // fingerprint; "unavailable" when no account origin is configured or shutdown has begun.
        if (identity is null ||
            JsJson.Str(identity["deviceId"]) != expected.HostDeviceId ||
            JsJson.Str(identity["publicKeyFingerprintSha256"]) != expected.HostPublicKeyFingerprintSha256)
            return "mismatch";
        var origins = await options.Origins();
        if (origins is null || origins.AccountBaseUrl.Trim().Length == 0 || options.ShutdownStarted())
            return "unavailable";
        var expectedDeviceId = JsJson.Str(identity["deviceId"])!;
        var expectedFingerprint = JsJson.Str(identity["publicKeyFingerprintSha256"])!;
        var verifier = HostAccountEnrollmentSelf.CreateVerifier(
            origins.AccountBaseUrl.Trim(),
            origins.DeviceAccessBaseUrl,
            expectedDeviceId,
            // Re-read every signing identity field at sign time and refuse
            // if the identity has rotated since it was captured.
            payload =>
            {
                var current = options.Identity();
                if (JsJson.Str(current?["deviceId"]) != expectedDeviceId ||
                    JsJson.Str(current?["publicKeyFingerprintSha256"]) != expectedFingerprint)
                    throw new InvalidOperationException("host-account-enrollment-identity-changed");
                return options.Sign(payload);
            },
            options.Fetch,
            12000d,
            options.Now);
        return await verifier(expected, signal);
    }

    /// <summary>
    /// Once shutdown starts, the runtime sees no identity, and signing throws.
    /// </summary>
    private JsonObject? LiveIdentity() => options.ShutdownStarted() ? null : options.Identity();

    private string LiveSign(string serialized)
    {
        if (options.ShutdownStarted() || options.Identity() is null)
            throw new InvalidOperationException("host-account-enrollment-identity-unavailable");
        return options.Sign(serialized);
    }

    public HostAccountEnrollmentRuntime EnsureRuntime()
    {
        // Built lazily once; the same runtime, with its revalidation already started, is returned
        // afterwards.
        if (runtime is not null) return runtime;
        var created = new HostAccountEnrollmentRuntime(
            Store,
            new HostAccountEnrollmentRuntimePorts
            {
                Identity = LiveIdentity,
                Sign = LiveSign,
                Verify = VerifyHostAccountEnrollment,
                ActivateRuntime = async (authority, isCurrent) =>
                {
                    // Activation is skipped if superseded or shutting down, and the callee gets a
                    // check that combines both conditions.
                    if (!isCurrent() || options.ShutdownStarted()) return;
                    await options.ActivateRuntime(authority, () => isCurrent() && !options.ShutdownStarted());
                },
                SuspendRuntime = reason => options.TeardownHostAccountAuthority(reason),
                Self = HostAccountEnrollmentSelf.CreateService(
                    async () =>
                    {
                        if (options.ShutdownStarted()) return null;
                        var value = await options.Origins();
                        if (value is null || value.AccountBaseUrl.Trim().Length == 0 || options.ShutdownStarted()) return null;
                        // Origins are trimmed here so the self-service client never sees
                        // surrounding whitespace.
                        return value with { AccountBaseUrl = value.AccountBaseUrl.Trim() };
                    },
                    LiveIdentity,
                    LiveSign,
                    options.Fetch,
                    30000d,
                    options.Now),
                Diagnostic = options.Diagnostic,
                Now = options.Now,
            },
            options.VerificationRetryDelaysMs,
            options.RevalidationIntervalMs,
            options.PostLogoutReconcileDelaysMs);
        created.StartRevalidation();
        runtime = created;
        return created;
    }

    public bool StartChannel(Stream input, Stream output)
    {
        // The streams are disposed even when refused, so the caller never owns them after this
        // call.
        if (!options.Embedded || channel is not null || options.ShutdownStarted())
        {
            try { input.Dispose(); } catch (Exception) { }
            try { output.Dispose(); } catch (Exception) { }
            return false;
        }
        var activeRuntime = EnsureRuntime();
        HostAccountEnrollmentChannelServer? server = null;
        server = new HostAccountEnrollmentChannelServer(
            input,
            output,
            activeRuntime.Handler(),
            options.Now,
            onClosed: () =>
            {
                // A lost callback from a replaced channel must not clear or suspend on behalf of
                // the newer one.
                if (!ReferenceEquals(channel, server)) return;
                channel = null;
                // Suspends and tears down only once; an already suspended store is left as is.
                if (Store.Current().Phase != "suspended")
                {
                    Store.Suspend("controller-retired");
                    KernelLoop.Forget(TeardownControllerAsync());
                }
            });
        channel = server;
        // Drops the previous channel's store subscription so state is published only to the
        // current server.
        unsubscribe?.Invoke();
        unsubscribe = Store.Subscribe(state => server.Publish(state));
        // Pushes current state immediately, as Subscribe only reports later changes.
        server.Publish(Store.Current());
        return true;
    }

    private async Task TeardownControllerAsync()
    {
        try { await options.TeardownHostAccountAuthority("host-account-enrollment-controller-retired"); }
        catch (Exception) { }
    }

    public Task RuntimeRevoked() => options.Embedded && runtime is not null ? runtime.RuntimeRevoked() : Task.CompletedTask;
    public void Stop()
    {
        runtime?.Stop();
        // Cleared before Close so a lost callback raised by Close sees a different channel and
        // returns early.
        var active = channel;
        channel = null;
        active?.Close();
    }

    /// <summary>Engine-neutral host-kernel authority backed by this host
    /// account authority.</summary>
    public IHostKernelAuthority KernelAuthority(
        Func<string?> authenticatedAccountId,
        Func<Task> refresh,
        Func<Task<string>> admission) =>
        new EmbeddedKernelAuthority(this, authenticatedAccountId, refresh, admission);

    private sealed class EmbeddedKernelAuthority : IHostKernelAuthority
    {
        private readonly EmbeddedHostAccountAuthority owner;
        private readonly Func<string?> authenticatedAccountId;
        private readonly Func<Task> refresh;
        private readonly Func<Task<string>> admissionFunc;

        public EmbeddedKernelAuthority(EmbeddedHostAccountAuthority owner, Func<string?> authenticatedAccountId, Func<Task> refresh, Func<Task<string>> admission)
        {
            this.owner = owner;
            this.authenticatedAccountId = authenticatedAccountId;
            this.refresh = refresh;
            this.admissionFunc = admission;
        }

        public Task Refresh() => refresh();
        public Task<string> Admission() => admissionFunc();

        public bool AccountMatches(JsonObject? request)
        {
            var authority = owner.HostEnrollmentAuthority();
            var identity = owner.options.Identity();
            // Never matches when not embedded or when there is no identity.
            if (!authority.Embedded || identity is null) return false;
            return SameAccountControllerAuthorization.MatchesEnrolledHostAccountAuthorizationRequest(
                authority.AdmittedAccountId, authenticatedAccountId(), identity, request);
        }
    }
}
