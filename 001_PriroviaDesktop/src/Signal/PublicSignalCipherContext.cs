/*
 * Holds an established mailbox cipher: its key id, its end-to-end context id and the raw key,
 * which is internal. ToString shows only the key id.
 */
namespace Prirovia.Desktop.Signal;

/// <summary>Established mailbox cipher identity. Native key-derivation state remains transport-internal.</summary>
public sealed class PublicSignalCipherContext
{
    public PublicSignalCipherContext(string keyId, string e2eeContextId, byte[] key)
    {
        KeyId = keyId;
        E2eeContextId = e2eeContextId;
        Key = key;
    }

    public string KeyId { get; }
    public string E2eeContextId { get; }
    internal byte[] Key { get; }

    public override string ToString() => "PublicSignalCipherContext(" + KeyId + ")";
}
