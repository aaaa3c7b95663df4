using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Crypto;

/// <summary>
/// Signs device payloads with an Ed25519 seed held in memory. The seed is copied, so the caller
/// may wipe its own buffer; Dispose wipes the copy and every later signature throws.
/// </summary>
public sealed class Ed25519DeviceSigner : IDeviceSigner, IDisposable
{
    private readonly JsonObject identity;
    private readonly byte[] seed;
    private readonly Lock gate = new();
    private bool disposed;

    public Ed25519DeviceSigner(JsonObject identity, ReadOnlySpan<byte> seed)
    {
        this.identity = (JsonObject)identity.DeepClone();
        this.seed = seed.ToArray();
    }

    public string DeviceId => JsJson.Str(identity["deviceId"])!;
    public JsonObject PublicIdentity => (JsonObject)identity.DeepClone();

    public string SignPayload(string serializedPayload)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            return Convert.ToBase64String(Curve25519Ct.Ed25519Sign(seed, Encoding.UTF8.GetBytes(serializedPayload)));
        }
    }

    public void Dispose()
    {
        lock (gate)
        {
            disposed = true;
            CryptographicOperations.ZeroMemory(seed);
        }
    }
}
