/*
 * Immutable records for the account layer: a view of account state built around a JSON snapshot,
 * and a pair of delegates for device identity and proof signing.
 */
using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Account;

public sealed record DesktopAccountView(
    string Configuration,
    string Operation,
    JsonObject Snapshot,
    JsonObject? Directory,
    JsonObject? LocalDeviceRegistration,
    string? ErrorCode,
    int? ErrorLimit,
    JsonObject? LoginDevices,
    (bool Current, JsonObject? Device) DeviceRemoved,
    JsonObject? DataRights = null,
    JsonObject? DeletionStatus = null
)
{
    /// <summary>
    /// Read live from the snapshot's status field on each access.
    /// </summary>
    public string Status => JsJson.Str(Snapshot["status"]);
    /// <summary>
    /// Null when the snapshot has no account object or the object lacks accountId.
    /// </summary>
    public string? AccountId => (Snapshot["account"] as JsonObject)?["accountId"]?.GetValue<string>();
    public string? CredentialKind { get; init; }
    public string? CredentialIssuedVia { get; init; }
    public string? LocalMaskedPhone { get; init; }
    /// <summary>
    /// Null when no claim limit applies; otherwise a code paired with an optional numeric limit.
    /// </summary>
    public (string Code, int? Limit)? ClaimLimit { get; init; }
}

/// <summary>
/// Carries the installation-proof signing path from the application host into pure account domain.
/// </summary>
public sealed record DesktopDeviceClaim(
    Func<Task<JsonObject>> Identity,
    Func<string, Task<string>> SignSerializedProof);
