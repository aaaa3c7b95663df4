/*
 * Holds one paired device's identity, public key and fingerprint, trust state, allowed transports,
 * granted capabilities, and pairing, connection and revocation times.
 */
namespace Prirovia.Desktop.Lan;

public sealed record PairedDevice(
    string DeviceId,
    string DisplayName,
    string Platform,
    string PublicKeySpkiBase64,
    string PublicKeyFingerprintSha256,
    string TrustState,
    IReadOnlyList<string> AllowedTransports,
    IReadOnlyList<string> GrantedCapabilities,
    string PairedAt,
    string? LastConnectedAt,
    string? RevokedAt,
    string? OwnerAccountId = null);
