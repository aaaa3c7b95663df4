using System.Security.Cryptography;

namespace Prirovia.Desktop.Crypto;

/// <summary>
/// An ephemeral X25519 key pair for one handshake. Dispose wipes the private scalar.
/// </summary>
public sealed class X25519KeyPair : IDisposable
{
    private readonly byte[] privateKey;

    private X25519KeyPair(byte[] privateKey)
    {
        this.privateKey = privateKey;
        PublicKey = Curve25519Ct.X25519PublicKey(privateKey);
        PublicKeySpki = Curve25519Ct.X25519Spki(PublicKey);
    }

    public static X25519KeyPair Generate() => new(RandomNumberGenerator.GetBytes(32));

    /// <summary>The raw 32-byte public key.</summary>
    public byte[] PublicKey { get; }
    /// <summary>The public key as DER SubjectPublicKeyInfo, the form sent to the peer.</summary>
    public byte[] PublicKeySpki { get; }

    /// <summary>
    /// ECDH with the peer's raw 32-byte public key. The caller wipes the returned secret.
    /// </summary>
    public byte[] SharedSecret(byte[]? peerPublicKey) => Curve25519Ct.X25519(privateKey, peerPublicKey!);

    public void Dispose() => CryptographicOperations.ZeroMemory(privateKey);
}
