/*
 * Supplies protocol randomness from the system cryptographic generator and fresh X25519 key pairs.
 * It also pairs one handshake's private X25519 key with the exchange object sent to the peer.
 * Disposing the wrapper disposes only the private key pair.
 */
using System.Text.Json.Nodes;
using Prirovia.Desktop.Crypto;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Signal;

/// <summary>Cryptographically random randomness for protocol values.</summary>
public sealed class SystemProtocolRandom : IProtocolRandom
{
    public static readonly SystemProtocolRandom Instance = new();

    public byte[] Bytes(int count) => System.Security.Cryptography.RandomNumberGenerator.GetBytes(count);
    public X25519KeyPair X25519() => X25519KeyPair.Generate();
}

/// <summary>Native-only X25519 private key for the active public signalling handshake.</summary>
public sealed class PublicSignalEphemeralKey : IDisposable
{
    public PublicSignalEphemeralKey(JsonObject exchange, X25519KeyPair privateKey)
    {
        Exchange = exchange;
        PrivateKey = privateKey;
    }

    public JsonObject Exchange { get; }
    internal X25519KeyPair PrivateKey { get; }

    public void Dispose() => PrivateKey.Dispose();
}
