/*
 * Defines the status snapshot a local pairing server reports and the options it is built with:
 * host identity, a payload-signing callback, a controller-trust callback, an optional status
 * listener, a listen address and an optional clock.
 */
using System.Buffers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Prirovia.Desktop.Host.Lan;

public sealed record LocalPairingServerStatus(bool Open, int? Port, string? ExpiresAt, IReadOnlyList<JsonObject> PendingApprovals, string? Error);

public sealed record LocalPairingServerOptions
{
    public required JsonObject HostIdentity { get; init; }
    public required Func<string, string> SignPayload { get; init; }
    public required Func<JsonObject, string[], Task> TrustController { get; init; }
    public Action<LocalPairingServerStatus>? OnStatusChanged { get; init; }
    public string ListenHost { get; init; } = "0.0.0.0";
    public Func<double>? Now { get; init; }
}
