// Reminder encryption identity: an X25519 key pair whose public half is kept
// in an identity file and whose private half is protected with the host
// secure-storage contract in a separate secrets file.

using System.Text.Json.Nodes;
using Prirovia.Desktop.Host.Trust;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Reminders;

/// <summary>
/// A ready reminder encryption identity: public material for registration and
/// the decrypted private key (PKCS8 base64) for local decryption.
/// </summary>
public sealed class DesktopReminderEncryptionIdentity
{
  /// <summary>
  /// The two file names sit side by side in one directory; LoadOrCreate treats the presence of only
  /// one of them as corruption.
  /// </summary>
  public const string IdentityFile = "reminder-encryption-identity.json";
  public const string SecretsFile = "reminder-encryption-secrets.json";
  /// <summary>
  /// This is the single key allowed inside the secrets "values" object, and the stored identity's
  /// privateKeyRef must equal it.
  /// </summary>
  public const string PrivateKeyRef = "controller.reminders.x25519";

  /// <summary>
  /// The constructor is private, so LoadOrCreate is the only place that builds an instance.
  /// </summary>
  private DesktopReminderEncryptionIdentity(
    JsonObject registration,
    string privateKeyPkcs8Base64
  )
  {
    Registration = registration;
    PrivateKeyPkcs8Base64 = privateKeyPkcs8Base64;
  }

  /// <summary>Public registration document (no file path for other callers).</summary>
  public JsonObject Registration { get; }

  /// <summary>The decrypted PKCS8 X25519 private key, base64.</summary>
  public string PrivateKeyPkcs8Base64 { get; }

  /// <summary>
  /// Returns null only when nothing exists at the path. Every other unusable state throws.
  /// </summary>
  private static JsonNode? ReadJson(string path)
  {
    var info = new FileInfo(path);
    if (!info.Exists)
    {
      // A directory where the file is expected is product trust-state failure.
      if (Directory.Exists(path))
      {
        throw new IOException("desktop-reminder-encryption-file-untrusted");
      }
      return null;
    }
    // Links and oversized files are refused.
    if (
      (info.Attributes & FileAttributes.ReparsePoint) != 0
      || info.Length > 16384
    )
    {
      // The length limit is 16384 bytes, so for example a 20000-byte file is refused before it is
      // read.
      throw new IOException("desktop-reminder-encryption-file-untrusted");
    }
    // A document that parses to JSON null is rejected, as is a document that fails to parse.
    var raw = System.Text.Encoding.UTF8.GetString(File.ReadAllBytes(path));
    return JsJson.Parse(raw)
      ?? throw new InvalidDataException("desktop-reminder-encryption-json");
  }

  /// <summary>
  /// The content is written to a staging file and then renamed over the target, so readers see
  /// either the old file or the whole new one.
  /// </summary>
  private static void WriteJsonAtomic(string path, JsonNode value)
  {
    // A process-unique temporary file prevents two instances from publishing
    // different generations through the same staging path.
    var temp = $"{path}.{Environment.ProcessId}.tmp";
    // CreateNew fails when a staging file with the same process id already exists, rather than
    // appending to it.
    using (
      var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write)
    )
    {
      // The file is UTF-8 without a byte-order mark and ends with a newline.
      stream.Write(new System.Text.UTF8Encoding(false).GetBytes(JsJson.Stringify(value) + "\n"));
    }
    try
    {
      // If the rename fails, the staging file is removed and the original exception is rethrown,
      // leaving the target untouched.
      File.Move(temp, path, overwrite: true);
    }
    catch (Exception)
    {
      try { File.Delete(temp); }
      catch (Exception) { }
      throw;
    }
  }

  /// <summary>
  /// The key set must match exactly: both name lists are sorted ordinally and joined with NUL, so
  /// any extra or missing field fails. The values must also match: schemaVersion 1, the caller's
  /// device and platform, parseable timestamps, and the fixed privateKeyRef.
  /// </summary>
  private static JsonObject ValidateStoredIdentity(
    JsonNode? value,
    string deviceId,
    string platform
  )
  {
    // Version tolerance is at owning boundaries, not inside one schema.
    if (
      value is JsonObject obj
      && string.Join("\0", obj.Select(p => p.Key).Order(StringComparer.Ordinal))
        == string.Join(
          "\0",
          new[]
          {
            "schemaVersion",
            "deviceId",
            "platform",
            "publicKeyAlgorithm",
            "publicKeySpkiBase64",
            "publicKeyFingerprintSha256",
            "updatedAt",
            "createdAt",
            "privateKeyRef",
          }.Order(StringComparer.Ordinal)
        )
      && JsJson.Num(obj["schemaVersion"]) is double sv and 1
      && JsJson.Str(obj["deviceId"]) == deviceId
      && JsJson.Str(obj["platform"]) == platform
      && JsJson.Str(obj["publicKeyAlgorithm"]) == "x25519"
      && JsJson.Str(obj["publicKeySpkiBase64"]) != null
      && JsJson.Str(obj["publicKeyFingerprintSha256"]) != null
      && !double.IsNaN(JsDate.Parse(JsJson.Str(obj["createdAt"])))
      && !double.IsNaN(JsDate.Parse(JsJson.Str(obj["updatedAt"])))
      && JsJson.Str(obj["privateKeyRef"]) == PrivateKeyRef
    )
    {
      return obj;
    }
    throw new InvalidDataException("desktop-reminder-encryption-identity-invalid");
  }

  /// <summary>
  /// The secrets file must hold exactly schemaVersion 1 and a values object keyed by PrivateKeyRef.
  /// The method returns the base64 protected envelope of 4 to 8192 characters, not the decrypted
  /// key.
  /// </summary>
  private static string ValidateStoredSecrets(JsonNode? value)
  {
    if (
      value is JsonObject obj
      && string.Join("\0", obj.Select(p => p.Key).Order(StringComparer.Ordinal))
        == "schemaVersion\0values"
      && JsJson.Num(obj["schemaVersion"]) is double sv and 1
      && obj["values"] is JsonObject values
      && string.Join("", values.Select(p => p.Key)) == PrivateKeyRef
      && JsJson.Str(values[PrivateKeyRef]) is { } key
      && key.Length is >= 4 and <= 8192
    )
    {
      return key;
    }
    throw new InvalidDataException("desktop-reminder-encryption-secrets-invalid");
  }

  /// <summary>
  /// The public key is rebuilt from the private key and compared with the stored SPKI and
  /// fingerprint. Any failure while deriving it counts as a mismatch.
  /// </summary>
  private static bool PublicIdentityMatches(JsonObject identity, string privateKeyPkcs8Base64)
  {
    try
    {
      var rebuilt = ReminderCrypto.FromPrivate(ReminderCrypto.PrivateKeyRaw(privateKeyPkcs8Base64));
      return rebuilt.PublicKeySpkiBase64 == JsJson.Str(identity["publicKeySpkiBase64"])
        && rebuilt.PublicKeyFingerprintSha256
          == JsJson.Str(identity["publicKeyFingerprintSha256"]);
    }
    catch (Exception)
    {
      return false;
    }
  }

  /// <summary>
  /// The result drops createdAt and privateKeyRef, giving the same shape as the identity returned
  /// on first creation.
  /// </summary>
  private static JsonObject Registered(JsonObject identity) => new()
  {
    ["schemaVersion"] = 1,
    ["deviceId"] = JsJson.Str(identity["deviceId"]),
    ["platform"] = JsJson.Str(identity["platform"]),
    ["publicKeyAlgorithm"] = "x25519",
    ["publicKeySpkiBase64"] = JsJson.Str(identity["publicKeySpkiBase64"]),
    ["publicKeyFingerprintSha256"] = JsJson.Str(identity["publicKeyFingerprintSha256"]),
    ["updatedAt"] = JsJson.Str(identity["updatedAt"]),
  };

  /// <summary>
  /// Loads the identity and its protected private key, or generates and stores
  /// both. Refuses to operate without an available secure-storage provider.
  /// A partial state (public file without protected secrets) is corruption,
  /// never a rotation.
  /// </summary>
  public static DesktopReminderEncryptionIdentity LoadOrCreate(
    string rootPath,
    ISecretProtector protector,
    string deviceId,
    string platform,
    DateTimeOffset? now = null
  )
  {
    if (!protector.IsAvailable())
    {
      throw new InvalidOperationException("desktop-reminder-secure-storage-unavailable");
    }
    // The root path is resolved and created first, and is then refused if the directory itself is
    // a link.
    rootPath = Path.GetFullPath(rootPath);
    Directory.CreateDirectory(rootPath);
    if ((new DirectoryInfo(rootPath).Attributes & FileAttributes.ReparsePoint) != 0)
    {
      throw new IOException("desktop-reminder-encryption-directory-untrusted");
    }
    var identityPath = Path.Combine(rootPath, IdentityFile);
    var secretsPath = Path.Combine(rootPath, SecretsFile);
    var identityNode = ReadJson(identityPath);
    var secretsNode = ReadJson(secretsPath);
    // Exactly one file present is corruption; when both are absent, a new key pair is generated.
    if ((identityNode == null) != (secretsNode == null))
    {
      throw new InvalidDataException("desktop-reminder-encryption-partial-state");
    }
    if (identityNode == null)
    {
      var pair = ReminderCrypto.Generate();
      // The timestamp is truncated to whole milliseconds, and the same value is stored as both
      // createdAt and updatedAt.
      var updated = JsDate.ToIsoString(
        Math.Floor((double)(now ?? DateTimeOffset.UtcNow).ToUnixTimeMilliseconds())
      );
      var publicIdentity = new JsonObject
      {
        ["schemaVersion"] = 1,
        ["deviceId"] = deviceId,
        ["platform"] = platform,
        ["publicKeyAlgorithm"] = "x25519",
        ["publicKeySpkiBase64"] = pair.PublicKeySpkiBase64,
        ["publicKeyFingerprintSha256"] = pair.PublicKeyFingerprintSha256,
        ["updatedAt"] = updated,
      };

      // Protect the private key before the first metadata rename.
      var protectedSecret = protector.EncryptString(pair.PrivateKeyPkcs8Base64);
      var storedIdentity = (JsonObject)publicIdentity.DeepClone();
      storedIdentity["createdAt"] = updated;
      storedIdentity["privateKeyRef"] = PrivateKeyRef;
      var storedSecrets = new JsonObject
      {
        ["schemaVersion"] = 1,
        ["values"] = new JsonObject { [PrivateKeyRef] = Convert.ToBase64String(protectedSecret) },
      };
      // The identity file is written first. If writing the secrets fails, the identity file is
      // deleted, so the next load does not see a partial state.
      WriteJsonAtomic(identityPath, storedIdentity);
      try
      {
        WriteJsonAtomic(secretsPath, storedSecrets);
      }
      catch (Exception)
      {
        try { File.Delete(identityPath); }
        catch (Exception) { }
        throw;
      }

      // A freshly generated identity returns the private key from memory without decrypting it
      // again.
      return new DesktopReminderEncryptionIdentity(
        publicIdentity,
        pair.PrivateKeyPkcs8Base64
      );
    }
    var stored = ValidateStoredIdentity(identityNode, deviceId, platform);
    var envelope = ValidateStoredSecrets(secretsNode);
    // The envelope is base64-decoded before it is decrypted.
    var privateKey = protector.DecryptString(NodeBase64.Decode(envelope));
    if (!PublicIdentityMatches(stored, privateKey))
    {
      throw new InvalidDataException("desktop-reminder-encryption-key-mismatch");
    }
    return new DesktopReminderEncryptionIdentity(Registered(stored), privateKey);
  }
}
