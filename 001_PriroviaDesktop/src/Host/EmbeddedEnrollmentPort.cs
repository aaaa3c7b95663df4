/*
 * Builds an EmbeddedHostAccountAuthority from a HostEnrollmentContext and exposes it as an
 * IHostEnrollmentPort. The constructor turns context members into callbacks, most of which check
 * ShuttingDown when they are invoked, so one shutting-down host yields no identity or origins and
 * refuses to sign. Kernel code reaches the authority through Authority, which reads the bound
 * account from whichever runtime is current, while the remaining members forward straight to the
 * inner authority.
 */
#nullable enable

using System;
using System.IO;
using System.Threading.Tasks;
using Prirovia.Desktop.Host.Kernel;
using Prirovia.Desktop.Host.Enrollment;

namespace Prirovia.Desktop.Host;

/// <summary>
/// Bundled-account host state owned directly by the native host.  The kernel
/// runtime is suspended while enrollment owns the durable manifest, avoiding an
/// unsubscribe/subscribe reconnect seam during bundled/linked/admitted journeys.
/// </summary>
public sealed class EmbeddedEnrollmentPort : IHostEnrollmentPort
{
    private readonly EmbeddedHostAccountAuthority authority;

    public EmbeddedEnrollmentPort(HostEnrollmentContext context, Func<HostRuntime?> runtime)
    {
        // These lambdas read context state on every call rather than once here, so a later
        // shutdown takes effect. Origins stays null while AccountBaseUrl is blank.
        authority = new EmbeddedHostAccountAuthority(new()
        {
            Embedded = true,
            Identity = () => context.ShuttingDown() ? null : context.Trust.Identity,
            Sign = payload => context.ShuttingDown()
                ? throw new InvalidOperationException("host-account-enrollment-identity-unavailable")
                : context.Trust.SignDevicePayload(payload),
            Origins = () => Task.FromResult<HostAccountOrigins?>(
                string.IsNullOrWhiteSpace(context.AccountBaseUrl) || context.ShuttingDown()
                    ? null
                    : new HostAccountOrigins(context.AccountBaseUrl, context.DeviceAccessBaseUrl)),
            Fetch = context.Fetch,
            ActivateRuntime = (_, isCurrent) => context.ActivateRuntime(isCurrent),
            TeardownHostAccountAuthority = context.SuspendRuntime,
            ShutdownStarted = context.ShuttingDown,
            Diagnostic = context.Diagnostic
        });
        // runtime() is re-read on each lookup; the account id comes from Client first and falls
        // back to TerminalClient, or null when neither is bound. The other two callbacks do
        // nothing.
        Authority = authority.KernelAuthority(
            () => runtime()?.Client?.BoundAccountId ?? runtime()?.TerminalClient?.BoundAccountId,
            () => Task.CompletedTask,
            () => Task.FromResult<string?>(null));
    }

    /// <summary>Core ownership of the kernel-owned account authority.</summary>
    public EmbeddedHostAccountAuthority Inner => authority;
    public IHostKernelAuthority Authority { get; }
    public string? AdmittedAccountId() => authority.AdmittedAccountId();
    public void StartChannel(Stream input, Stream output) => authority.StartChannel(input, output);
    public Task RuntimeRevoked() => authority.RuntimeRevoked();
    public void Stop() => authority.Stop();
}
