/*
 * Reads a desktop app's per-user data folder and turns what it finds into validated objects: a
 * device signing identity, an optional reminder encryption key, an optional decrypted account
 * session, and any JSON file. Each reader loads a file through ReadOnlyFile.ReadIfExists with a
 * byte cap and parses it with Json. It then checks fixed schema fields and throws
 * MigrationDataException with a short code on any mismatch. Private keys are decrypted through the
 * caller's ChromiumSafeStorage via DecryptPkcs8, and each one is checked against the stored public
 * key before it is returned. The two key holder classes own the returned key bytes and zero them
 * on Dispose.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Prirovia.Desktop.Migration;

public static partial class ElectronUserData
{
    public const string ControllerDirectoryName = "Prirovia Remote";
    public const string HostDirectoryName = "Prirovia Remote Host";
    public static readonly string LegacyHostRelativeDirectory = Path.Combine("@aicoding", "host-shell");
    /// <summary>
    /// Accepted values of the identity's platform field; any other value, including a missing one,
    /// fails validation.
    /// </summary>
    private static readonly string[] Platforms = ["windows", "macos", "linux", "unknown"];

    /// <summary>
    /// Joins the folder Environment reports for ApplicationData with the role's directory name; any
    /// role other than Controller maps to the host directory.
    /// </summary>
    public static string DefaultRoot(ElectronRole role) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        role == ElectronRole.Controller ? ControllerDirectoryName : HostDirectoryName);

    /// <summary>
    /// Controller device ids must be device_ followed by 8 to 80 letters, digits, underscores or
    /// hyphens; \z anchors at the true end, so a trailing newline is rejected where $ would allow
    /// it.
    /// </summary>
    [GeneratedRegex("^device_[A-Za-z0-9_-]{8,80}\\z")]
    private static partial Regex DeviceIdPattern();

    /// <summary>
    /// Both files must exist: if neither does the code is identity-absent, and if only one does it
    /// is identity-incomplete. The public identity is validated first, then the secret named by the
    /// role's reference is decrypted and its derived public key is compared with the stored one.
    /// </summary>
    public static MigratedDeviceIdentity ReadDeviceIdentity(string userDataRoot, ElectronRole role, ChromiumSafeStorage safeStorage)
    {
        bool controller = role == ElectronRole.Controller;
        var directory = Path.Combine(userDataRoot, "device-trust");
        var reference = controller ? "controller.identity.ed25519" : "device.identity.ed25519";
        // Caps reads at 64 KiB for the identity file and 512 KiB for the secrets file.
        byte[]? identityBytes = ReadOnlyFile.ReadIfExists(
            Path.Combine(directory, controller ? "controller-identity.json" : "device-identity.json"), 64 * 1024);
        byte[]? secretBytes = ReadOnlyFile.ReadIfExists(
            Path.Combine(directory, controller ? "controller-secrets.json" : "secrets.json"), 512 * 1024);
        if (identityBytes is null && secretBytes is null)
        {
            throw new MigrationDataException("identity-absent");
        }
        if (identityBytes is null || secretBytes is null)
        {
            throw new MigrationDataException("identity-incomplete");
        }

        JsonObject identity = Json.ParseObject(identityBytes, "identity-invalid");
        byte[] publicKey = ValidatePublicIdentity(identity, controller, reference);
        JsonObject secrets = Json.ParseObject(secretBytes, "identity-secrets-invalid");
        string ciphertext;
        // The secrets file needs schemaVersion 1 and a values object of at most 32 entries with a
        // text entry under the reference; any failure falls through to identity-secrets-invalid
        // below.
        if (Json.Integer(secrets, "schemaVersion") == 1 &&
            secrets["values"] is JsonObject values &&
            values.Count <= 32 &&
            (ciphertext = Json.Text(values, reference)!) is not null)
        {
            byte[] privateKey = DecryptPkcs8(safeStorage, ciphertext, Curve25519.Ed25519Pkcs8Prefix, "identity-private-key");
            try
            {
                // Compares, in fixed time, the key derived from the decrypted private key with the
                // stored SPKI bytes that follow the prefix.
                if (!CryptographicOperations.FixedTimeEquals(
                        Curve25519.Ed25519PublicKey(privateKey),
                        publicKey.AsSpan(Curve25519.Ed25519SpkiPrefix.Length)))
                {
                    throw new MigrationDataException("identity-key-mismatch");
                }
                // The returned identity is a copy without privateKeyRef; the parsed object is not
                // changed.
                var redacted = (JsonObject)identity.DeepClone();
                redacted.Remove("privateKeyRef");
                return new MigratedDeviceIdentity(role, redacted, privateKey);
            }
            catch
            {
                // Zeroes the decrypted key before rethrowing when the match fails or anything
                // after decryption throws.
                CryptographicOperations.ZeroMemory(privateKey);
                throw;
            }
        }
        throw new MigrationDataException("identity-secrets-invalid");
    }

    /// <summary>
    /// Checks every public field in one condition and returns the decoded SPKI bytes for the key
    /// comparison. Roles that are not strings become null and so fail the role check. Example:
    /// roles ["host","host"] fails the distinct check, and a controller identity with roles
    /// ["host"] fails because controller is required.
    /// </summary>
    private static byte[] ValidatePublicIdentity(JsonObject identity, bool controller, string reference)
    {
        string[] roles = identity["roles"] is JsonArray array
            ? [.. array.Select(node => node is JsonValue value && value.TryGetValue(out string? role) ? role : null)]
            : [];
        string? displayName = Json.Text(identity, "displayName");
        if (Json.Integer(identity, "schemaVersion") != 1 ||
            Json.Text(identity, "privateKeyRef") != reference ||
            Json.Text(identity, "deviceId") is not { } deviceId ||
            (controller ? !DeviceIdPattern().IsMatch(deviceId) :
                deviceId.Length is > 160 or 0 || deviceId.Any(char.IsControl)) ||
            displayName is null || displayName.Length is < 1 or > 64 ||
            !Platforms.Contains(Json.Text(identity, "platform")) ||
            Json.Text(identity, "appVersion") is not { Length: <= 64 } ||
            Json.Text(identity, "publicKeyAlgorithm") != "ed25519" ||
            roles.Length == 0 ||
            roles.Any(role => role is not ("controller" or "host")) ||
            roles.Distinct().Count() != roles.Length ||
            (controller && !roles.Contains("controller")) ||
            Json.Text(identity, "createdAt") is null ||
            Json.Text(identity, "updatedAt") is null)
        {
            throw new MigrationDataException("identity-invalid");
        }

        // The decoded bytes must be 44 long and start with the Ed25519 SPKI prefix; the bytes
        // after the prefix are what the derived key is compared against.
        byte[]? public_ = Json.CanonicalBase64(Json.Text(identity, "publicKeySpkiBase64"));
        if (public_ is null || public_.Length != 44 ||
            !public_.AsSpan().StartsWith(Curve25519.Ed25519SpkiPrefix))
        {
            throw new MigrationDataException("identity-public-key-invalid");
        }
        // The fingerprint is the base64url SHA-256 of the whole SPKI byte array, prefix included.
        if (Json.Text(identity, "publicKeyFingerprintSha256") !=
            Json.Base64Url(SHA256.HashData(public_)))
        {
            throw new MigrationDataException("identity-fingerprint-mismatch");
        }
        return public_;
    }

    /// <summary>
    /// Unlike the device identity, a missing pair of files is not an error and yields null, but one
    /// file alone still throws. Both JSON objects must have exactly the listed keys, no more and no
    /// fewer.
    /// </summary>
    public static MigratedReminderKey? ReadReminderKey(string controllerRoot, ChromiumSafeStorage safeStorage)
    {
        var directory = Path.Combine(controllerRoot, "reminders", "encryption");
        byte[]? identityBytes = ReadOnlyFile.ReadIfExists(Path.Combine(directory, "reminder-encryption-identity.json"), 16 * 1024);
        byte[]? secretBytes = ReadOnlyFile.ReadIfExists(Path.Combine(directory, "reminder-encryption-secrets.json"), 16 * 1024);
        if (identityBytes is null && secretBytes is null)
        {
            return null;
        }
        if (identityBytes is null || secretBytes is null)
        {
            throw new MigrationDataException("reminder-key-incomplete");
        }
        JsonObject identity = Json.ParseObject(identityBytes, "reminder-identity-invalid");
        if (!Json.HasExactKeys(identity, "schemaVersion", "deviceId", "platform", "publicKeyAlgorithm",
                "publicKeySpkiBase64", "publicKeyFingerprintSha256", "updatedAt", "createdAt", "privateKeyRef") ||
            Json.Integer(identity, "schemaVersion") != 1 ||
            Json.Text(identity, "publicKeyAlgorithm") != "x25519" ||
            Json.Text(identity, "privateKeyRef") != "controller.reminders.x25519" ||
            Json.Text(identity, "deviceId") is not { } deviceId)
        {
            throw new MigrationDataException("reminder-identity-invalid");
        }
        byte[]? public_ = Json.CanonicalBase64(Json.Text(identity, "publicKeySpkiBase64"));
        if (public_ is null || public_.Length != 44 || !public_.AsSpan().StartsWith(Curve25519.X25519SpkiPrefix) ||
            Json.Text(identity, "publicKeyFingerprintSha256") != Json.Base64Url(SHA256.HashData(public_)))
        {
            throw new MigrationDataException("reminder-identity-invalid");
        }

        JsonObject secret = Json.ParseObject(secretBytes, "reminder-secrets-invalid");
        // The values object must hold exactly one entry, under the fixed reference, with 4 to 8192
        // characters of text.
        if (!Json.HasExactKeys(secret, "schemaVersion", "values") ||
            Json.Integer(secret, "schemaVersion") != 1 ||
            secret["values"] is not JsonObject { Count: 1 } values ||
            Json.Text(values, "controller.reminders.x25519") is not { Length: >= 4 and <= 8192 } ciphertext)
        {
            throw new MigrationDataException("reminder-secrets-invalid");
        }
        byte[] private_ = DecryptPkcs8(safeStorage, ciphertext!, Curve25519.X25519Pkcs8Prefix, "reminder-private-key");
        // A mismatch zeroes the decrypted scalar before throwing; on success the returned key owns
        // it.
        if (!CryptographicOperations.FixedTimeEquals(Curve25519.X25519PublicKey(private_), public_.AsSpan(Curve25519.X25519SpkiPrefix.Length)))
        {
            CryptographicOperations.ZeroMemory(private_);
            throw new MigrationDataException("reminder-key-mismatch");
        }
        // The public key is re-encoded from the decoded bytes rather than passed through as the
        // stored text.
        return new MigratedReminderKey(deviceId!, Convert.ToBase64String(public_), private_);
    }

    /// <summary>
    /// Returns null when the session file is missing; otherwise returns the decrypted plaintext,
    /// which the caller then owns and should zero.
    /// </summary>
    public static byte[]? ReadAccountSession(string userDataRoot, ChromiumSafeStorage safeStorage)
    {
        byte[]? bytes = ReadOnlyFile.ReadIfExists(
            Path.Combine(userDataRoot, "account", "session.encrypted.json"), 512 * 1024);
        if (bytes is null)
        {
            return null;
        }
        JsonObject envelope = Json.ParseObject(bytes, "account-session-envelope-invalid");
        // Decoded before the shape check, but a null result still fails the ciphertext pattern
        // below.
        byte[]? ciphertext = Json.CanonicalBase64(Json.Text(envelope, "ciphertextBase64"));
        if (!Json.HasExactKeys(envelope, "schemaVersion", "protection", "ciphertextBase64") ||
            Json.Integer(envelope, "schemaVersion") != 1 ||
            Json.Text(envelope, "protection") != "platform-safe-storage" ||
            ciphertext is not { Length: > 0 })
        {
            throw new MigrationDataException("account-session-envelope-invalid");
        }
        byte[] plaintext = safeStorage.Decrypt(ciphertext, 256 * 1024);
        try
        {
            if (plaintext.Length == 0)
            {
                throw new MigrationDataException("account-session-plaintext-invalid");
            }
            // The decoder throws on invalid bytes; the count is discarded, so the call only proves
            // that the plaintext is valid UTF-8.
            new UTF8Encoding(false, true).GetCharCount(plaintext);
            return plaintext;
        }
        catch (DecoderFallbackException exception)
        {
            // Invalid UTF-8 is zeroed and reported as a migration error with the decoder exception
            // attached.
            CryptographicOperations.ZeroMemory(plaintext);
            throw new MigrationDataException("account-session-plaintext-invalid", exception);
        }
        catch
        {
            CryptographicOperations.ZeroMemory(plaintext);
            throw;
        }
    }

    /// <summary>
    /// The stored text is base64 of an encrypted payload whose plaintext is itself 64 ASCII base64
    /// characters. Those decode to 48 bytes (64 / 4 × 3), which must start with the given PKCS#8
    /// prefix. Error codes append -encoding or -format to the caller's code.
    /// </summary>
    private static byte[] DecryptPkcs8(ChromiumSafeStorage safeStorage, string ciphertextBase64, byte[] pkcs8Prefix, string code)
    {
        byte[] encrypted;
        try
        {
            encrypted = Convert.FromBase64String(ciphertextBase64);
        }
        catch (FormatException exception)
        {
            throw new MigrationDataException(code + "-encoding", exception);
        }
        byte[] payload = safeStorage.Decrypt(encrypted, 4096);
        var pkcs8 = new byte[48];
        try
        {
            if (payload.Length != 64 ||
                !Convert.TryFromBase64Chars(
                    Encoding.ASCII.GetString(payload).AsSpan(),
                    pkcs8,
                    out int bytesWritten) ||
                bytesWritten != 48 ||
                !pkcs8.AsSpan().StartsWith(pkcs8Prefix))
            {
                throw new MigrationDataException(code + "-format");
            }
            // Copies bytes 16 to 47, the 32 bytes after the first 16, into a new array before the
            // finally block zeroes both working buffers.
            return pkcs8.AsSpan(16).ToArray();
        }
        finally
        {
            // Zeroes both buffers whether decoding succeeds or throws.
            CryptographicOperations.ZeroMemory(payload);
            CryptographicOperations.ZeroMemory(pkcs8);
        }
    }

    /// <summary>
    /// Returns null for a missing file; a parse failure is reported as data-file-invalid, and reads
    /// are capped at 4 MiB unless the caller passes another limit.
    /// </summary>
    public static JsonObject? ReadJsonFile(string userDataRoot, string relativePath, long maxBytes = 4 * 1024 * 1024)
    {
        byte[]? bytes = ReadOnlyFile.ReadIfExists(Path.Combine(userDataRoot, relativePath), maxBytes);
        return bytes is null ? null : Json.ParseObject(bytes, "data-file-invalid");
    }
}

/// <summary>
/// Holds a validated public identity and owns its private key bytes. PrivateSeed throws
/// ObjectDisposedException after Dispose, which zeroes those bytes.
/// </summary>
public sealed class MigratedDeviceIdentity : IDisposable
{
    private readonly byte[] seed;
    private bool disposed;

    internal MigratedDeviceIdentity(ElectronRole role, JsonObject publicIdentity, byte[] seed)
    {
        Role = role;
        PublicIdentity = publicIdentity;
        this.seed = seed;
    }

    public ElectronRole Role { get; }
    public JsonObject PublicIdentity { get; }
    /// <summary>
    /// These non-null assertions hold because ReadDeviceIdentity rejects identities that lack a
    /// device id or a matching fingerprint.
    /// </summary>
    public string DeviceId => Json.Text(PublicIdentity, "deviceId")!;
    public string PublicKeyFingerprintSha256 => Json.Text(PublicIdentity, "publicKeyFingerprintSha256")!;
    /// <summary>
    /// Returns a view over the owned array, not a copy, so a span kept past Dispose sees zeroes.
    /// </summary>
    public ReadOnlySpan<byte> PrivateSeed
    {
        get
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            return seed;
        }
    }

    public void Dispose()
    {
        disposed = true;
        CryptographicOperations.ZeroMemory(seed);
    }
}

/// <summary>
/// Follows the same ownership and disposal rules as MigratedDeviceIdentity for a reminder private
/// scalar; its constructor is public, so code outside this file can build one too.
/// </summary>
public sealed class MigratedReminderKey : IDisposable
{
    private byte[] scalar;
    private bool disposed;

    public MigratedReminderKey(string deviceId, string publicKeySpkiBase64, byte[] privateScalar)
    {
        scalar = privateScalar;
        DeviceId = deviceId;
        PublicKeySpkiBase64 = publicKeySpkiBase64;
    }

    public string DeviceId { get; }
    public string PublicKeySpkiBase64 { get; }
    public ReadOnlySpan<byte> PrivateScalar
    {
        get
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            return scalar;
        }
    }

    public void Dispose()
    {
        disposed = true;
        CryptographicOperations.ZeroMemory(scalar);
    }
}
