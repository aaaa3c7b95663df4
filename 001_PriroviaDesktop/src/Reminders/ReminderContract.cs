/*
 * Provides end-to-end encryption for reminder payloads with X25519 key agreement, HKDF-SHA256 key
 * derivation and AES-256-GCM. Encrypt and Decrypt follow the same path: parse the keys, compute
 * the X25519 shared secret, turn it into a key bound to a ReminderBinding, then seal or open the
 * data. CanonicalBinding serialises the binding into one byte string, which is used both in the
 * key salt and as GCM associated data, so any changed binding field makes decryption fail.
 * Scalars, shared secrets and derived keys are zeroed right after their last use.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Reminders;

public sealed record ReminderEncryptedContent(
  string? CiphertextBase64,
  string? EphemeralPublicKeySpkiBase64,
  string? NonceBase64);

public sealed record ReminderKeyPair(
  string PublicKeySpkiBase64,
  string PublicKeyFingerprintSha256,
  string PrivateKeyPkcs8Base64);

public static class ReminderCrypto {
  public const string Context = "PRIROVIA-REMINDER-E2EE-V1";
  private const int MaxPlaintextBytes = 128 * 1024;
  public static readonly byte[] X25519Pkcs8Prefix = Convert.FromHexString("302e020100300506032b656e04220420");

  /// <summary>
  /// Account fields are written only when AccountId is non-null, so bindings with and without an
  /// account scope give different bytes. The insertion order fixes the serialised field order, and
  /// both sides must produce identical bytes.
  /// </summary>
  public static byte[] CanonicalBinding(ReminderBinding value) {
    var node = new JsonObject();
    if (value.AccountId is not null) {
      node["accountScope"] = "exact";
      node["accountId"] = value.AccountId;
      node["hostDeviceId"] = value.HostDeviceId;
      node["sessionEpoch"] = value.SessionEpoch;
    }
    node["channelId"] = value.ChannelId;
    node["createdAt"] = value.CreatedAt;
    node["envelopeId"] = value.EnvelopeId;
    node["expiresAt"] = value.ExpiresAt;
    node["idempotencyKey"] = value.IdempotencyKey;
    node["sourceDeviceId"] = value.SourceDeviceId;
    node["targetDeviceId"] = value.TargetDeviceId;
    return JsJson.StringifyUtf8(node);
  }

  /// <summary>
  /// The salt is SHA-256 over Context followed by the canonical binding, and Context is also the
  /// HKDF info. The 32-byte result is the AES-256 key.
  /// </summary>
  public static byte[] DeriveKey(byte[] sharedSecret, ReminderBinding binding) {
    using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
    hash.AppendData(System.Text.Encoding.UTF8.GetBytes(Context));
    hash.AppendData(CanonicalBinding(binding));
    var salt = hash.GetHashAndReset();
    return HKDF.DeriveKey(HashAlgorithmName.SHA256, sharedSecret, 32, salt, System.Text.Encoding.UTF8.GetBytes(Context));
  }

  public static byte[] PublicKeyRaw(string spkiBase64) {
    byte[] bytes;
    // The decode exception is discarded, so callers only ever see the contract error code.
    try { bytes = NodeBase64.Decode(spkiBase64); } catch (Exception exception) { _ = exception; throw new ReminderContractException("reminder-encryption-public-key-invalid"); }
    return Crypto.Curve25519Ct.X25519RawFromSpki(bytes) ?? throw new ReminderContractException("reminder-encryption-public-key-invalid");
  }

  public static byte[] PrivateKeyRaw(string pkcs8Base64) {
    byte[] bytes;
    try { bytes = NodeBase64.Decode(pkcs8Base64); } catch (Exception exception) { _ = exception; throw new ReminderContractException("reminder-encryption-private-key-invalid"); }
    // A valid key is exactly the fixed prefix followed by 32 scalar bytes, which is the layout
    // FromPrivate writes. Any other length, or a prefix mismatch, is rejected.
    if (bytes.Length != X25519Pkcs8Prefix.Length + 32 || !bytes[..X25519Pkcs8Prefix.Length].SequenceEqual(X25519Pkcs8Prefix)) throw new ReminderContractException("reminder-encryption-private-key-invalid");
    return bytes[X25519Pkcs8Prefix.Length..];
  }

  public static string Fingerprint(byte[] spki) => NodeBase64.EncodeUrl(SHA256.HashData(spki));

  public static ReminderKeyPair FromPrivate(byte[] scalar) {
    var spki = Crypto.Curve25519Ct.X25519Spki(Crypto.Curve25519Ct.X25519PublicKey(scalar));
    var publicKey = Convert.ToBase64String(spki);
    // This PKCS#8 string still holds the scalar after Generate zeroes its own array.
    var pkcs8 = Convert.ToBase64String([.. X25519Pkcs8Prefix, .. scalar]);
    return new ReminderKeyPair(publicKey, Fingerprint(spki), pkcs8);
  }

  public static ReminderKeyPair Generate() {
    var scalar = RandomNumberGenerator.GetBytes(32);
    try { return FromPrivate(scalar); } finally { CryptographicOperations.ZeroMemory(scalar); }
  }

  /// <summary>
  /// Passing ephemeralScalar and nonce makes the output deterministic. When they are null, fresh
  /// random values are used. A scalar supplied by the caller is not zeroed here, so the caller
  /// keeps ownership of it.
  /// </summary>
  public static ReminderEncryptedContent Encrypt(byte[] plaintext, string recipientPublicKeySpkiBase64, ReminderBinding binding, byte[]? ephemeralScalar = null, byte[]? nonce = null) {
    // The plaintext length must be between 1 and 131072 bytes.
    if (plaintext.Length is < 1 or > MaxPlaintextBytes) throw new ReminderContractException("reminder-plaintext-size-invalid");
    var recipientPublicKey = PublicKeyRaw(recipientPublicKeySpkiBase64);
    var localScalar = ephemeralScalar ?? RandomNumberGenerator.GetBytes(32);
    var shared = Crypto.Curve25519Ct.X25519(localScalar, recipientPublicKey);
    // The ephemeral public key must be derived before the scalar is zeroed on the next line.
    var ephemeralPublicKey = Convert.ToBase64String(Crypto.Curve25519Ct.X25519Spki(Crypto.Curve25519Ct.X25519PublicKey(localScalar)));
    if (ephemeralScalar is null) CryptographicOperations.ZeroMemory(localScalar);
    var key = DeriveKey(shared, binding);
    CryptographicOperations.ZeroMemory(shared);
    var localNonce = nonce ?? RandomNumberGenerator.GetBytes(12);
    // The output is the ciphertext followed by a 16-byte tag. For example, 100 plaintext bytes
    // give 116 combined bytes, with the tag at offsets 100 to 115.
    var combined = new byte[plaintext.Length + 16];
    using var aes = new AesGcm(key, 16);
    aes.Encrypt(localNonce, plaintext, combined.AsSpan(0, plaintext.Length), combined.AsSpan(plaintext.Length), CanonicalBinding(binding));
    CryptographicOperations.ZeroMemory(key);
    return new ReminderEncryptedContent(Convert.ToBase64String(combined), ephemeralPublicKey, Convert.ToBase64String(localNonce));
  }

  public static byte[] Decrypt(ReminderEncryptedContent encrypted, string recipientPrivateKeyPkcs8Base64, ReminderBinding binding) {
    var combined = NodeBase64.Decode(encrypted.CiphertextBase64);
    // The combined length must be between 17 and 131088 bytes, which means at least one plaintext
    // byte plus the 16-byte tag.
    if (combined.Length <= 16 || combined.Length > MaxPlaintextBytes + 16) throw new ReminderContractException("reminder-ciphertext-size-invalid");
    var privateRaw = PrivateKeyRaw(recipientPrivateKeyPkcs8Base64);
    var shared = Crypto.Curve25519Ct.X25519(privateRaw, PublicKeyRaw(encrypted.EphemeralPublicKeySpkiBase64));
    CryptographicOperations.ZeroMemory(privateRaw);
    var key = DeriveKey(shared, binding);
    CryptographicOperations.ZeroMemory(shared);
    var nonce = NodeBase64.Decode(encrypted.NonceBase64);
    if (nonce.Length != 12) throw new ReminderContractException("reminder-encryption-nonce-invalid");
    var plaintext = new byte[combined.Length - 16];
    using var aes = new AesGcm(key, 16);
    // If the tag or the binding does not match, AesGcm throws a CryptographicException rather than
    // returning data.
    aes.Decrypt(nonce, combined.AsSpan(0, plaintext.Length), combined.AsSpan(plaintext.Length), plaintext, CanonicalBinding(binding));
    CryptographicOperations.ZeroMemory(key);
    return plaintext;
  }
}
