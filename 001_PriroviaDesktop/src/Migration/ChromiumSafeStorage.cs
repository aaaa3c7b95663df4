using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Prirovia.Desktop.Migration;

/// <summary>
/// The Chromium os_crypt key of one userData root, as Electron's safeStorage uses it on Windows:
/// a 32-byte AES key kept in `Local State`, wrapped with DPAPI for the current user. Dispose wipes
/// the key.
/// </summary>
public sealed class ChromiumSafeStorage : IDisposable
{
    public const string LocalStateFile = "Local State";
    private const int NonceBytes = 12;
    private const int TagBytes = 16;
    private static readonly byte[] DpapiPrefix = "DPAPI"u8.ToArray();
    private static readonly byte[] V10Prefix = "v10"u8.ToArray();
    private static readonly byte[] V20Prefix = "v20"u8.ToArray();
    private readonly byte[] key;
    private bool disposed;

    /// <summary>Takes ownership of an unwrapped 32-byte key.</summary>
    public ChromiumSafeStorage(byte[] key)
    {
        this.key = key;
    }

    public static ChromiumSafeStorage OpenUserDataRoot(string userDataRoot)
    {
        JsonObject state = Json.ParseObject(
            ReadOnlyFile.Require(Path.Combine(userDataRoot, LocalStateFile), 4 * 1024 * 1024, "local-state-absent"),
            "local-state-invalid");
        byte[]? wrapped = state["os_crypt"] is JsonObject osCrypt ? Json.CanonicalBase64(Json.Text(osCrypt, "encrypted_key")) : null;
        if (wrapped is null || !wrapped.AsSpan().StartsWith(DpapiPrefix))
        {
            throw new MigrationDataException("os-crypt-key-invalid");
        }
        byte[] unwrapped;
        try
        {
            unwrapped = ProtectedData.Unprotect(wrapped[DpapiPrefix.Length..], null, DataProtectionScope.CurrentUser);
        }
        catch (Exception exception) when (exception is CryptographicException or PlatformNotSupportedException)
        {
            throw new MigrationDataException("os-crypt-key-unavailable", exception);
        }
        if (unwrapped.Length != 32)
        {
            CryptographicOperations.ZeroMemory(unwrapped);
            throw new MigrationDataException("os-crypt-key-invalid");
        }
        return new ChromiumSafeStorage(unwrapped);
    }

    /// <summary>
    /// Wraps a fresh key with DPAPI in the form `Local State` stores it.
    /// </summary>
    internal static string WrapKey(byte[] key) =>
        Convert.ToBase64String([.. DpapiPrefix, .. ProtectedData.Protect(key, null, DataProtectionScope.CurrentUser)]);

    public static SafeStorageFormat Format(ReadOnlySpan<byte> ciphertext) =>
        ciphertext.StartsWith(V10Prefix) ? SafeStorageFormat.V10AesGcm
        : ciphertext.StartsWith(V20Prefix) ? SafeStorageFormat.V20AppBound
        : SafeStorageFormat.LegacyDpapi;

    /// <summary>
    /// Encrypts in the v10 form: prefix, 12-byte nonce, ciphertext, 16-byte tag.
    /// </summary>
    public byte[] Encrypt(ReadOnlySpan<byte> plaintext)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        var sealedValue = new byte[V10Prefix.Length + NonceBytes + plaintext.Length + TagBytes];
        V10Prefix.CopyTo(sealedValue, 0);
        var nonce = sealedValue.AsSpan(V10Prefix.Length, NonceBytes);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(key, TagBytes);
        aes.Encrypt(nonce, plaintext, sealedValue.AsSpan(V10Prefix.Length + NonceBytes, plaintext.Length), sealedValue.AsSpan(sealedValue.Length - TagBytes));
        return sealedValue;
    }

    /// <summary>
    /// Opens a v10 value with the key, or a legacy value with DPAPI. App-bound v20 values cannot be
    /// opened outside the browser that wrote them, and plaintexts above maxBytes are refused.
    /// </summary>
    public byte[] Decrypt(byte[] ciphertext, int maxBytes)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        byte[] plaintext;
        switch (Format(ciphertext))
        {
            case SafeStorageFormat.V10AesGcm:
                int length = ciphertext.Length - V10Prefix.Length - NonceBytes - TagBytes;
                if (length < 0 || length > maxBytes) throw new MigrationDataException("safe-storage-ciphertext-invalid");
                plaintext = new byte[length];
                try
                {
                    using var aes = new AesGcm(key, TagBytes);
                    aes.Decrypt(ciphertext.AsSpan(V10Prefix.Length, NonceBytes), ciphertext.AsSpan(V10Prefix.Length + NonceBytes, length),
                        ciphertext.AsSpan(ciphertext.Length - TagBytes), plaintext);
                }
                catch (CryptographicException exception)
                {
                    throw new MigrationDataException("safe-storage-authentication-failed", exception);
                }
                return plaintext;
            case SafeStorageFormat.V20AppBound:
                throw new MigrationDataException("safe-storage-app-bound");
            default:
                try
                {
                    plaintext = ProtectedData.Unprotect(ciphertext, null, DataProtectionScope.CurrentUser);
                }
                catch (Exception exception) when (exception is CryptographicException or PlatformNotSupportedException)
                {
                    throw new MigrationDataException("safe-storage-dpapi-failed", exception);
                }
                if (plaintext.Length > maxBytes)
                {
                    CryptographicOperations.ZeroMemory(plaintext);
                    throw new MigrationDataException("safe-storage-ciphertext-invalid");
                }
                return plaintext;
        }
    }

    public void Dispose()
    {
        disposed = true;
        CryptographicOperations.ZeroMemory(key);
    }
}
