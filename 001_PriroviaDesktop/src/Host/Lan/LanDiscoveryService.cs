/*
 * Declares immutable records for LAN discovery: a network interface address, a snapshot of the
 * multicast broadcaster's status, and the options needed to build a signed announcement.
 */
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Host;

namespace Prirovia.Desktop.Host.Lan;

public sealed record LanInterfaceAddress(string Address, object Family, bool Internal);

public sealed record LanDiscoveryStatus(
    bool Enabled,
    bool Broadcasting,
    string MulticastAddress,
    int MulticastPort,
    string? LastBroadcastAt,
    string? Error);

public sealed record LanDiscoveryAnnouncementOptions
{
    /// <summary>
    /// Identity, Capabilities and SignPayload are required members, so an object initializer that
    /// omits any of them does not compile.
    /// </summary>
    public required JsonObject Identity { get; init; }
    public required JsonObject Capabilities { get; init; }
    public string? ConnectionMode { get; init; }
    public int? RemotePort { get; init; }
    public int? WorkspacePort { get; init; }
    public int? PairingPort { get; init; }
    public bool? PairingAvailable { get; init; }
    public double? NowMs { get; init; }
    public string? Nonce { get; init; }
    public required Func<string, string> SignPayload { get; init; }
}
