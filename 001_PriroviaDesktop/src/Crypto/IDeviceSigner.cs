using System.Text.Json.Nodes;

namespace Prirovia.Desktop.Crypto;

// Public contract shared by future signing providers.
public interface IDeviceSigner
{
    string DeviceId { get; }
    JsonObject PublicIdentity { get; }
    /// <summary>
    /// The payload is signed in its serialized form, so the exact string must be kept for checking.
    /// </summary>
    string SignPayload(string serializedPayload);
}
