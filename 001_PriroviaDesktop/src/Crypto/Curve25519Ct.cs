using System.Security.Cryptography;
using Org.BouncyCastle.Math.EC.Rfc8032;
using X25519Curve = Org.BouncyCastle.Math.EC.Rfc7748.X25519;

namespace Prirovia.Desktop.Crypto;

/// <summary>
/// Ed25519 signatures and X25519 agreement over raw 32-byte keys, in constant time, and the keys'
/// SubjectPublicKeyInfo DER form of RFC 8410.
/// </summary>
public static class Curve25519Ct
{
    // SEQUENCE { SEQUENCE { OID 1.3.101.112 (Ed25519) or 1.3.101.110 (X25519) }, BIT STRING { key } }
    private static readonly byte[] Ed25519SpkiPrefix = [0x30, 0x2a, 0x30, 0x05, 0x06, 0x03, 0x2b, 0x65, 0x70, 0x03, 0x21, 0x00];
    private static readonly byte[] X25519SpkiPrefix = [0x30, 0x2a, 0x30, 0x05, 0x06, 0x03, 0x2b, 0x65, 0x6e, 0x03, 0x21, 0x00];

    public static byte[] Ed25519PublicKey(byte[] seed)
    {
        var publicKey = new byte[Ed25519.PublicKeySize];
        Ed25519.GeneratePublicKey(Key(seed), publicKey);
        return publicKey;
    }

    public static byte[] Ed25519Sign(ReadOnlySpan<byte> seed, byte[] message)
    {
        var signature = new byte[Ed25519.SignatureSize];
        Ed25519.Sign(Key(seed), message, signature);
        return signature;
    }

    /// <summary>A key or signature of another length, or a key off the curve, does not verify.</summary>
    public static bool Ed25519Verify(byte[] publicKey, byte[] message, byte[] signature) =>
        publicKey.Length == Ed25519.PublicKeySize && signature.Length == Ed25519.SignatureSize
        && Ed25519.Verify(signature, publicKey, message);

    public static byte[] Ed25519Spki(byte[] publicKey) => [.. Ed25519SpkiPrefix, .. Key(publicKey)];

    /// <summary>The raw key of an exact Ed25519 SPKI; null for anything else.</summary>
    public static byte[]? Ed25519RawFromSpki(byte[] spki) => Raw(spki, Ed25519SpkiPrefix);

    /// <summary>The shared secret; an all-zero result (a low-order peer key) is refused.</summary>
    public static byte[] X25519(byte[] scalar, byte[] publicKey)
    {
        var shared = new byte[X25519Curve.PointSize];
        if (!X25519Curve.CalculateAgreement(Key(scalar), Key(publicKey), shared))
            throw new CryptographicException("x25519-agreement-failed");
        return shared;
    }

    public static byte[] X25519PublicKey(byte[] scalar)
    {
        var publicKey = new byte[X25519Curve.PointSize];
        X25519Curve.ScalarMultBase(Key(scalar), publicKey);
        return publicKey;
    }

    public static byte[] X25519Spki(byte[] publicKey) => [.. X25519SpkiPrefix, .. Key(publicKey)];

    /// <summary>The raw key of an exact X25519 SPKI; null for anything else.</summary>
    public static byte[]? X25519RawFromSpki(byte[] spki) => Raw(spki, X25519SpkiPrefix);

    private static ReadOnlySpan<byte> Key(ReadOnlySpan<byte> key) =>
        key.Length == 32 ? key : throw new ArgumentException("A Curve25519 key is 32 bytes.", nameof(key));

    private static byte[]? Raw(byte[] spki, byte[] prefix) =>
        spki.Length == prefix.Length + 32 && spki.AsSpan(0, prefix.Length).SequenceEqual(prefix)
            ? spki[prefix.Length..] : null;
}
