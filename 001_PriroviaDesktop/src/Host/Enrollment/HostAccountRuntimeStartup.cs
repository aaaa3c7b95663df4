namespace Prirovia.Desktop.Host.Enrollment;

/// <summary>
/// Result of host account runtime initialization.
/// Claim-IPC applicability is platform-derived.
/// </summary>
public sealed record HostAccountRuntimeStartupResult(
    bool ClaimIpcApplicable,
    bool ClaimIpcReady,
    bool AccountSessionReady);

/// <summary>Startup ordering and readiness for host account runtime.</summary>
public static class HostAccountRuntimeStartup
{
    /// <summary>
    /// Ordered durable directory activation. The caller supplies concrete
    /// refresh/project/reconcile/sync sinks; a context surrender mid-flight
    /// stops before the next external adapter call.
    /// </summary>
    public static async Task RunHostAccountRuntimeActivation(
        Action assertContextCurrent,
        Func<Task> refreshDirectory,
        Action assertDirectoryProjected,
        Func<Task> reconcilePairedOwner,
        Func<Task> syncLanRemoteAccess,
        Func<Task> syncPublicRemoteAccess)
    {
        // Every external adapter call is preceded and followed by a
        // context check.
        assertContextCurrent();
        // If the context changes during an await, the next assertion throws and no later step
        // runs.
        await refreshDirectory();
        assertContextCurrent();
        // The directory projection is asserted after every step from the refresh on, so no later
        // step runs against an unprojected directory.
        assertDirectoryProjected();
        await reconcilePairedOwner();
        assertContextCurrent();
        assertDirectoryProjected();
        await syncLanRemoteAccess();
        assertContextCurrent();
        assertDirectoryProjected();
        await syncPublicRemoteAccess();
        assertContextCurrent();
        assertDirectoryProjected();
    }

    /// <summary>
    /// Starts an account-context-bound runtime resource and publishes it
    /// while the context is still current; otherwise the started resource
    /// is closed instead of being abandoned.
    /// </summary>
    public static async Task<bool> PublishGenerationBoundRuntimeResource<T>(
        Func<bool> isCurrent,
        Func<Task<T>> start,
        Action<T> publish,
        Func<T, Task> close)
    {
        // Checked before start, so no resource is started for a context that is already stale.
        if (!isCurrent()) return false;
        var value = await start();
        // The context may change during start. A stale result is closed and never published, so
        // only one of publish and close runs.
        if (!isCurrent())
        {
            await close(value);
            return false;
        }
        publish(value);
        return true;
    }

    /// <summary>
    /// No local-device ownership claim IPC exists on this host, on any
    /// platform.
    /// </summary>
    public static bool LocalHostDeviceClaimIpcSupported(string platform) => false;

    /// <summary>
    /// Ordered startup: claim IPC applicability is derived first, then the
    /// account session is prepared. Claim IPC is never reported ready.
    /// </summary>
    public static async Task<HostAccountRuntimeStartupResult> InitializeHostAccountRuntime(
        string platform,
        Func<Task<bool>> initializeAccountSession)
    {
        var claimIpcApplicable = LocalHostDeviceClaimIpcSupported(platform);
        // Runs even though claim IPC is never applicable. The result carries only the session
        // readiness, and ClaimIpcReady is always false.
        var accountSessionReady = await initializeAccountSession();
        return new HostAccountRuntimeStartupResult(
            claimIpcApplicable,
            false,
            accountSessionReady);
    }
}
