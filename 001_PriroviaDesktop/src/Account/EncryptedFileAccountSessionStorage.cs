/*
 * Stores the session secret as one encrypted file holding a small JSON envelope. Write checks
 * plaintext size, encrypts through the injected protector, and wraps the base64 ciphertext with a
 * schema version and protection tag. It then writes to a randomly named temporary file in the same
 * directory and moves that file over the target. Read refuses reparse points and directories,
 * enforces the size limits, validates the envelope strictly, then decrypts and size-checks the
 * plaintext. Protector availability is checked before each encrypt or decrypt, and protector
 * exceptions are rethrown as contract exceptions with fixed codes.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Account;

public sealed class EncryptedFileAccountSessionStorage : ISecureAccountSessionStorage
{
    public const int FileSchemaVersion = 1;
    /// <summary>
    /// Plaintext limit of 262144 UTF-8 bytes, enforced both before encryption and after decryption.
    /// </summary>
    public const int MaxPlaintextBytes = 256 * 1024;
    /// <summary>
    /// Envelope limit of 524288 bytes, applied to the whole file text and also to the base64 string
    /// length in ParseEnvelope.
    /// </summary>
    private const int MaxEnvelopeBytes = 512 * 1024;
    private readonly string filePath;
    private readonly IAccountSessionSecretProtector protector;

    public EncryptedFileAccountSessionStorage(string filePath, IAccountSessionSecretProtector protector)
    {
        if (!Path.IsPathFullyQualified(filePath))
        {
            throw new AccountDeviceContractException("invalid-account-session-storage-path", "账号会话存储路径必须是绝对路径。");
        }

        // The stored path is absolute and normalized, and its directory also hosts the temporary
        // file used by Write.
        this.filePath = Path.GetFullPath(filePath);
        this.protector = protector;
    }

    private static AccountDeviceContractException Fail(string code, string message) => new(code, message);

    private static string ParseEnvelope(JsonNode? value)
    {
        if (value is not JsonObject root)
        {
            throw Fail("invalid-account-session-envelope", "账号会话加密信封无效。");
        }

        // Keys are sorted ordinally so the list pattern below demands exactly these three keys,
        // with no extras and none missing.
        var keys = root.Select(pair => pair.Key).OrderBy(key => key, StringComparer.Ordinal).ToArray();
        var ciphertext = JsJson.Str(root["ciphertextBase64"]);
        // A ciphertext shorter than 4 characters is rejected because base64 of even one byte is 4
        // characters long.
        if (keys is not ["ciphertextBase64", "protection", "schemaVersion"]
            || JsJson.Num(root["schemaVersion"]) != FileSchemaVersion
            || JsJson.Str(root["protection"]) != "platform-safe-storage"
            || ciphertext is null || ciphertext.Length < 4 || ciphertext.Length > MaxEnvelopeBytes)
        {
            throw Fail("invalid-account-session-envelope", "账号会话加密信封字段无效。");
        }
        var decoded = NodeBase64.Decode(ciphertext);
        // Re-encoding must reproduce the input exactly, so only base64 that round-trips to itself
        // and decodes to at least one byte is accepted.
        if (decoded.Length == 0 || Convert.ToBase64String(decoded) != ciphertext)
        {
            throw Fail("invalid-account-session-envelope", "账号会话密文编码无效。");
        }

        return ciphertext;
    }

    public async Task<object?> Read()
    {
        var info = new FileInfo(filePath);
        if (!info.Exists)
        {
            // A missing file means no stored session and yields null, but a directory at that path
            // is an error rather than absence.
            if (Directory.Exists(filePath))
            {
                throw Fail("unsafe-account-session-storage-file", "账号会话存储不是受支持的普通文件。");
            }
            return null;
        }
        // Symbolic links and other reparse points are refused instead of followed.
        if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
        {
            throw Fail("unsafe-account-session-storage-file", "账号会话存储不是受支持的普通文件。");
        }

        var bytes = await File.ReadAllBytesAsync(filePath).ConfigureAwait(false);
        var serialized = Utf8.Lenient.GetString(bytes);
        // The size is measured on the decoded text re-encoded as UTF-8, not on the raw byte count.
        if (Encoding.UTF8.GetByteCount(serialized) > MaxEnvelopeBytes)
        {
            throw Fail("account-session-envelope-too-large", "账号会话加密信封超过容量限制。");
        }
        if (!JsJson.TryParse(Encoding.UTF8.GetBytes(serialized), out var envelopeNode))
        {
            throw Fail("invalid-account-session-envelope", "账号会话加密信封无法解码。");
        }
        var ciphertext = ParseEnvelope(envelopeNode);
        // Availability is checked only after the envelope is known to be well formed, so a
        // malformed file reports an envelope error first.
        await RequireProtector().ConfigureAwait(false);
        string plaintext;
        try
        {
            plaintext = await protector.DecryptString(NodeBase64.Decode(ciphertext)).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Any protector exception collapses into this one code; the original exception is not
            // attached.
            throw Fail("account-session-decryption-failed", "账号会话密文无法由当前系统安全存储解密。");
        }
        ValidatePlaintext(plaintext);
        return plaintext;
    }

    public async Task Write(string serializedRecord)
    {
        // Size is checked before the protector is queried, so oversized or empty input never
        // reaches encryption.
        ValidatePlaintext(serializedRecord);
        await RequireProtector().ConfigureAwait(false);
        byte[]? ciphertext;
        try
        {
            ciphertext = await protector.EncryptString(serializedRecord).ConfigureAwait(false);
        }
        catch (Exception)
        {
            throw Fail("account-session-encryption-failed", "账号会话无法由当前系统安全存储加密。");
        }
        // A null or empty result from the protector is treated as an encryption failure, matching
        // Read's rule that decoded ciphertext is never empty.
        if (ciphertext is null || ciphertext.Length == 0)
        {
            throw Fail("account-session-encryption-failed", "系统安全存储返回了无效账号会话密文。");
        }

        var envelope = JsJson.Stringify(new JsonObject
        {
            ["schemaVersion"] = FileSchemaVersion,
            ["protection"] = "platform-safe-storage",
            ["ciphertextBase64"] = Convert.ToBase64String(ciphertext)
        }) + "\n";
        // Checked again after wrapping, because base64 grows the ciphertext by about a third and
        // the JSON fields add more.
        if (Encoding.UTF8.GetByteCount(envelope) > MaxEnvelopeBytes)
        {
            throw Fail("account-session-envelope-too-large", "账号会话加密信封超过容量限制。");
        }
        var directory = Path.GetDirectoryName(filePath)!;
        Directory.CreateDirectory(directory);
        // The name joins a leading dot, the target name, the process id and 16 hex characters from
        // 8 random bytes; CreateNew then fails instead of overwriting any existing file.
        var temporary = Path.Combine(directory, $".{Path.GetFileName(filePath)}.{Environment.ProcessId}.{Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8))}.tmp");
        try
        {
            await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                await stream.WriteAsync(Encoding.UTF8.GetBytes(envelope)).ConfigureAwait(false);
            }
            // The move overwrites any existing session file with the fully written temporary file.
            File.Move(temporary, filePath, true);
        }
        finally
        {
            // After a successful move the temporary path no longer exists and this delete has
            // nothing to remove; after a failure it removes the partial file. Only IOException is
            // swallowed.
            try { File.Delete(temporary); }
            catch (IOException) { }
        }
    }

    public Task Delete()
    {
        var info = new FileInfo(filePath);
        // Deletion follows Read's path checks: reparse points and directories throw, and a missing
        // file is a no-op.
        if (info.Exists)
        {
            if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw Fail("unsafe-account-session-storage-file", "账号会话存储不是受支持的普通文件。");
            }
            File.Delete(filePath);
        }
        else if (Directory.Exists(filePath))
        {
            throw Fail("unsafe-account-session-storage-file", "账号会话存储不是受支持的普通文件。");
        }
        return Task.CompletedTask;
    }

    private async Task RequireProtector()
    {
        if (!await protector.IsAvailable().ConfigureAwait(false))
        {
            throw Fail("account-session-safe-storage-unavailable", "系统安全存储当前不可用。");
        }
    }

    private static void ValidatePlaintext(string value)
    {
        var bytes = Encoding.UTF8.GetByteCount(value);
        // Empty plaintext is rejected along with oversized plaintext, so an empty string is never
        // encrypted or returned.
        if (bytes is 0 || bytes > MaxPlaintextBytes)
        {
            throw Fail("invalid-account-session-plaintext", "账号会话明文容量无效。");
        }
    }
}
