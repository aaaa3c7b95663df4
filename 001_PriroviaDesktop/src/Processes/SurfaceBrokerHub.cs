/*
 * Sends each native media request to the attached surface server that claims the 32-character tag
 * cut from its attempt binding. The same list of attached servers feeds both this routing and the
 * maintenance counts. Attach adds a server to that list and removes it again when its link closes.
 */
using System.Security.Principal;
using System.Text.Json.Nodes;
using Microsoft.Win32.SafeHandles;
using Prirovia.Desktop.Kernel;
using Prirovia.Desktop.Media;
namespace Prirovia.Desktop.Processes;

/// <summary>
/// Routes native media requests to the hosted surface that owns the attempt binding.
/// </summary>
public sealed class SurfaceBrokerHub
{
    public IDesktopKernelSessionBroker? Broker { get; set; }
    public Action<string>? OnDiagnostic { get; set; }
    public Action? AdmitNewSession { get; set; }
    public Task<IDesktopKernelNativeMedia> CreateNativeMedia(NativeMediaProcessOptions options)
    {
        string? binding = options.Binding;
        // Only a 72-character binding that starts with "attempt_" yields a tag: characters 8 to
        // 39, the 32 characters after the prefix. Any other binding leaves the tag null, and the
        // request fails as unavailable.
        string? tag = binding is { Length: 72 } && binding.StartsWith("attempt_", StringComparison.Ordinal)
            ? binding[8..40]
            : null;
        SurfaceBrokerServer? owner = tag is null ? null : servers.FirstOrDefault(candidate => candidate.Owns(tag));
        return owner is null
            ? Task.FromException<IDesktopKernelNativeMedia>(DesktopKernelContract.Unavailable())
            : owner.CreateMedia(options, tag!);
    }
    public SurfaceBrokerServer Attach(SurfaceLink link, SafeProcessHandle surfaceProcess)
    {
        var server = new SurfaceBrokerServer(this, link, surfaceProcess);
        servers.Add(server);
        link.Closed += () => servers.Remove(server);
        return server;
    }
    internal void Diagnostic(string line)
    {
        // Exceptions from the diagnostic callback are swallowed, so a failing logger never
        // propagates into the broker code that reports through it.
        try { OnDiagnostic?.Invoke(line); } catch { }
    }
    public int Surfaces => servers.Count;
    public Prirovia.Desktop.Resident.ControllerMaintenance.Status MaintenanceStatus(
        bool hostedChannelReady,
        bool hostedSessionActive,
        bool shuttingDown) =>
        new(
            servers.Sum(server => server.ActiveConnections),
            (Broker as DesktopKernelSessionService)?.DataSessions ?? 0,
            servers.Sum(server => server.ActiveMedia),
            hostedChannelReady,
            hostedSessionActive,
            shuttingDown);
    private readonly List<SurfaceBrokerServer> servers = [];
}
