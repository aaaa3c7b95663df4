using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Migration;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.Trust;

/// <summary>
/// Protects secrets the way Electron's safeStorage does on Windows, with the os_crypt key in the
/// userData root's `Local State`, so secrets written by the earlier desktop app stay readable. The
/// key is created and wrapped with DPAPI on first use when `Local State` holds none.
/// </summary>
public sealed class ChromiumSafeStorageProtector : ISecretProtector, IDisposable
{
    private const int MaxSecretBytes = 1024 * 1024;
    private readonly string userDataRoot;
    private ChromiumSafeStorage? storage;

    public ChromiumSafeStorageProtector(string userDataRoot)
    {
        this.userDataRoot = Path.GetFullPath(userDataRoot);
    }

    /// <summary>
    /// False when the key can be neither read nor created, for example without DPAPI.
    /// </summary>
    public bool IsAvailable()
    {
        try { Storage(); return true; }
        catch (Exception exception) when (exception is MigrationDataException or CryptographicException or PlatformNotSupportedException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public byte[] EncryptString(string value) => Storage().Encrypt(Encoding.UTF8.GetBytes(value));

    public string DecryptString(byte[] value)
    {
        byte[] plaintext = Storage().Decrypt(value, MaxSecretBytes);
        try { return Utf8.Lenient.GetString(plaintext); }
        finally { CryptographicOperations.ZeroMemory(plaintext); }
    }

    private ChromiumSafeStorage Storage()
    {
        if (storage is not null) return storage;
        var path = Path.Combine(userDataRoot, ChromiumSafeStorage.LocalStateFile);
        var state = File.Exists(path) ? Json.ParseObject(File.ReadAllBytes(path), "local-state-invalid") : new JsonObject();
        if (state["os_crypt"] is not JsonObject osCrypt || !osCrypt.ContainsKey("encrypted_key"))
        {
            // A missing key is created once; an existing but unreadable key is never replaced,
            // since that would strand every secret sealed under it.
            var key = RandomNumberGenerator.GetBytes(32);
            try
            {
                state["os_crypt"] = new JsonObject { ["encrypted_key"] = ChromiumSafeStorage.WrapKey(key) };
                Directory.CreateDirectory(userDataRoot);
                TrustFileSystem.Default.WriteJsonAtomic(path, state, false);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(key);
            }
        }
        return storage = ChromiumSafeStorage.OpenUserDataRoot(userDataRoot);
    }

    public void Dispose() => storage?.Dispose();
}
