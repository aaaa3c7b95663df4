/*
 * Holds one accepted session: the constructor fixes generation, binding, capabilities, TTL and ICE
 * servers, and init-only properties add the adaptive tunables plus media, LAN and performance
 * settings.
 */
using System.Text.Json.Nodes;
using Prirovia.Desktop.Session;

namespace Prirovia.Desktop.Host.Kernel;

/// <summary>SessionKernelNativeSession: the accepted-session envelope — the
/// binding (generation/binding/capabilities/ttlMs/iceServers) and the media
/// settings in force.</summary>
public sealed record SessionKernelNativeSession(
    long Generation,
    string Binding,
    int Capabilities,
    double TtlMs,
    JsonArray IceServers)
{
    /// <summary>
    /// Declared non-null but starts null through default!, so each creator must set it in an object
    /// initializer, as with MediaPolicy, LanCeiling and Perf; only PlanCeiling may stay null.
    /// </summary>
    public SessionAdaptiveTunables Tunables { get; init; } = default!;
    public SessionMediaPolicy MediaPolicy { get; init; } = default!;
    public MediaCeiling? PlanCeiling { get; init; }
    public SessionLanCeiling LanCeiling { get; init; } = default!;
    public SessionMediaPerf Perf { get; init; } = default!;
}
