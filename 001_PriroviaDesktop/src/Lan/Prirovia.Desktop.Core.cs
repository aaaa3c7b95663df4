/*
 * Holds the data shapes for paired LAN control: hosts found on the network, a controller session
 * built around a channel client, per-attempt transport results, a failure exception, and the
 * request and response records for the paired channel. The session can only be constructed within
 * this assembly, and its required properties must be set in the same object initializer.
 */
namespace Prirovia.Desktop.Lan;

// DiscoveredLanHost
public sealed record DiscoveredLanHost(string NetworkAddress, string IdentityDeviceId, string IdentityDisplayName, string IdentityPublicKeyFingerprintSha256, string ConnectionMode, System.Nullable<double> RemotePort, bool PointerCapability, bool KeyboardCapability);

// ControllerLanSession
public sealed class ControllerLanSession
{
    /// <summary>
    /// Callers must supply the channel here and also set every required init property, or the
    /// creation does not compile.
    /// </summary>
    internal ControllerLanSession(LanChannelClientSession channel)
    {
        Channel = channel;
    }

    internal LanChannelClientSession Channel { get; }
    public required string ServiceUrl { get; init; }
    public required string RemoteServiceUrl { get; init; }
    public required string Token { get; init; }
    public required string DeviceName { get; init; }
    /// <summary>
    /// Fixed value that cannot be set, unlike the ConnectionMode field that DiscoveredLanHost
    /// carries.
    /// </summary>
    public string ConnectionMode => "paired-lan";
    public required string PairedDeviceId { get; init; }
    public required string ExpiresAt { get; init; }
    public required System.Collections.Generic.IReadOnlyList<string> GrantedCapabilities { get; init; }
    /// <summary>
    /// Shows only PairedDeviceId, so Token and the URLs are left out of the text form.
    /// </summary>
    public override string ToString() => "ControllerLanSession(" + PairedDeviceId + ")";
}

// PairedLanTransportAttempt
public sealed record PairedLanTransportAttempt(int Attempt, string Outcome, System.Nullable<int> RetryDelayMs, string FailureCode, System.Nullable<int> HttpStatus);

// PairedLanException
public sealed class PairedLanException : System.Exception
{
    public PairedLanException(string message) : base(message)
    {
    }
}

// PairedLanResponse
public sealed record PairedLanResponse(int Status, string ContentType, byte[] Body)
{
    /// <summary>
    /// Inclusive 2xx range: 200 and 299 give true, 199 and 300 give false.
    /// </summary>
    public bool Ok => Status >= 200 && Status <= 299;
}

// PairedLanChannelRequest
public sealed record PairedLanChannelRequest(string Method, string Path, string ContentType = null, byte[] Body = null);
