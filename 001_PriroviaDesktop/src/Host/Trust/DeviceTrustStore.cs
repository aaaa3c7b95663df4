/*
 * Declares the trust store's exception, which hands a code and message to ContractException, three
 * records carrying an epoch with a JSON directory or update and revoke counts, and the options a
 * host passes in.
 */
using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.Trust;

public sealed class DeviceTrustStoreException : ContractException
{
    public DeviceTrustStoreException(string code, string message) : base(code, message)
    {
    }
}

public sealed record PairedDeviceOwnerContext(double AccountEpoch, JsonObject Directory);

public sealed record AgentBridgeRetirement(int UpdatedDevices, int RevokedGrants, bool UpdatedSettings);

public sealed record PairedOwnerReconciliation(int RevokedDevices, int RevokedGrants);

public sealed class HostDeviceTrustOptions
{
    /// <summary>
    /// AppVersion is the only required option; every other one may be left null.
    /// </summary>
    public required string AppVersion { get; init; }
    public string? Hostname { get; init; }
    public string? Platform { get; init; }
    public ISecretProtector? Protector { get; init; }
    public Func<double>? NowMs { get; init; }
    internal TrustFileSystem? FileSystem { get; init; }
}
