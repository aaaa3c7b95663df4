/*
 * Loads or creates this controller's Ed25519 device identity under a "device-trust" folder and
 * checks the other files stored beside it. Create is the only entry point. It writes a new
 * identity and an encrypted seed when both files are absent. Otherwise it validates both files and
 * proves the decrypted seed signs for the stored public key. It then normalizes the paired-host
 * registry and the network settings, and builds the signer. Each persisted file is written through
 * WriteJsonAtomic, with stable key order and the Pretty formatting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Prirovia.Desktop.Crypto;
using Prirovia.Desktop.Host.Trust;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Signal;

namespace Prirovia.Desktop.Resident;

public sealed partial class ControllerIdentityStore
{
    public const string Directory = "device-trust";
    public const string IdentityFile = "controller-identity.json";
    public const string SecretsFile = "controller-secrets.json";
    public const string PairedHostsFile = "paired-hosts.json";
    public const string SettingsFile = "controller-settings.json";
    public const string PrivateKeyRef = "controller.identity.ed25519";
    /// <summary>
    /// Upper bound on the registry's item count; NormalizePairedHosts rejects the whole file above
    /// it rather than truncating it.
    /// </summary>
    public const int MaxPairedHosts = 2200;
    /// <summary>
    /// Sixteen fixed bytes placed before the 32-byte seed when it is encrypted, and required again
    /// on load, so a valid decrypted blob is exactly 48 bytes.
    /// </summary>
    private static readonly byte[] Pkcs8Prefix = [0x30, 0x2e, 0x02, 0x01, 0x00, 0x30, 0x05,
        0x06, 0x03, 0x2b, 0x65, 0x70, 0x04, 0x22, 0x04, 0x20];
    /// <summary>
    /// Every capability name a paired record may list; its 13 entries match the Count &lt;= 13
    /// limit applied to grantedCapabilities.
    /// </summary>
    private static readonly string[] KnownCapabilities =
    [
        "visual.view", "input.control", "clipboard.read", "clipboard.write", "window.close",
        "workspace.read", "workspace.write", "transfer.upload", "transfer.download",
        "agent.fixedActions", "terminal.pty", "runtime.stopOwned", "handoff.generate"
    ];
    /// <summary>
    /// Fixed key order for the public identity: PublicIdentity copies only these keys, in this
    /// order, so the stored JSON has a stable layout and drops any extra keys.
    /// </summary>
    private static readonly string[] IdentityOrder =
    [
        "schemaVersion", "deviceId", "displayName", "platform", "appVersion", "roles",
        "publicKeyAlgorithm", "publicKeySpkiBase64", "publicKeyFingerprintSha256", "createdAt", "updatedAt"
    ];
    /// <summary>
    /// Private so instances only come from Create, after the files on disk have been validated.
    /// </summary>
    private ControllerIdentityStore(
        string root,
        JsonObject identity,
        Ed25519DeviceSigner signer,
        bool bypassVpn,
        bool created)
    {
        Root = root;
        Identity = identity;
        Signer = signer;
        BypassVpnForRemoteTraffic = bypassVpn;
        Created = created;
    }
    public string Root { get; }
    public JsonObject Identity { get; }
    public Ed25519DeviceSigner Signer { get; }
    public bool BypassVpnForRemoteTraffic { get; }
    /// <summary>
    /// True only when this Create call generated a new identity and secrets file.
    /// </summary>
    public bool Created { get; }

    /// <summary>
    /// Thrown for any malformed persisted file, and also when the private key fails to match the
    /// public identity.
    /// </summary>
    public sealed class InvalidException(string message) : Exception(message);
    public static ControllerIdentityStore Create(
        string userDataRoot,
        ISecretProtector protector,
        string hostname,
        string appVersion,
        Func<DateTimeOffset>? clock = null)
    {
        // Refuses to run without the platform protector, because the seed is only ever stored
        // encrypted through it.
        if (!protector.IsAvailable())
        {
            throw new InvalidOperationException("system secure storage is unavailable");
        }
        var now = clock ?? (() => DateTimeOffset.UtcNow);
        var root = Path.Combine(Path.GetFullPath(userDataRoot), Directory);
        System.IO.Directory.CreateDirectory(root);
        var identityPath = Path.Combine(root, IdentityFile);
        var secretsPath = Path.Combine(root, SecretsFile);
        JsonNode? identityNode = ReadJson(identityPath);
        JsonNode? secretsNode = ReadJson(secretsPath);
        JsonObject identity;
        byte[] seed;
        var created = false;
        // Only the (null, null) pair counts as a first run. If just one file exists, the default
        // branch throws on the missing one instead of overwriting the other.
        switch (identityNode, secretsNode)
        {
            case (null, null):
                // The 32 random bytes are the Ed25519 seed; the public key, SPKI and fingerprint
                // are all derived from it.
                seed = RandomNumberGenerator.GetBytes(32);
                var spki = Curve25519Ct.Ed25519Spki(Curve25519Ct.Ed25519PublicKey(seed));
                var timestamp = now();
                var isoNow = JsDate.ToIsoString(Math.Floor((double)timestamp.ToUnixTimeMilliseconds()));
                identity = new JsonObject
                {
                    ["schemaVersion"] = 1,
                    ["deviceId"] = "device_" + Guid.NewGuid().ToString("N"),
                    ["displayName"] = SafeName(hostname + " Controller"),
                    ["platform"] = "windows",
                    ["appVersion"] = appVersion,
                    ["roles"] = new JsonArray("controller"),
                    ["publicKeyAlgorithm"] = "ed25519",
                    ["publicKeySpkiBase64"] = Convert.ToBase64String(spki),
                    ["publicKeyFingerprintSha256"] = NodeBase64.EncodeUrl(SHA256.HashData(spki).AsSpan()),
                    ["createdAt"] = isoNow,
                    ["updatedAt"] = isoNow
                };
                var pkcs8Base64 = Convert.ToBase64String([.. Pkcs8Prefix, .. seed]);
                byte[] protectedValue = protector.EncryptString(pkcs8Base64);
                // The identity file is written before the secrets file, so if the second write
                // fails, the next run finds only one file and throws rather than creating a fresh
                // identity.
                WriteJsonAtomic(identityPath, Stored(identity));
                WriteJsonAtomic(
                    secretsPath,
                    new JsonObject
                    {
                        ["schemaVersion"] = 1,
                        ["values"] = new JsonObject { [PrivateKeyRef] = Convert.ToBase64String(protectedValue) }
                    });
                created = true;
                break;
            default:
                // The stored identity must name this exact private-key reference, pass the
                // public-identity checks and carry the controller role.
                if (identityNode is not JsonObject value
                    || JsJson.Str(value["privateKeyRef"]) != PrivateKeyRef
                    || !VerifyPublicIdentity(value, "controller"))
                {
                    throw new InvalidException("controller identity is invalid");
                }
                if (secretsNode is not JsonObject secrets
                    || JsJson.Num(secrets["schemaVersion"]) != 1
                    || secrets["values"] is not JsonObject values
                    || JsJson.Str(values[PrivateKeyRef]) is not { } encoded)
                {
                    throw new InvalidException("controller private-key envelope is invalid");
                }
                // Rebuilds the identity from IdentityOrder, so privateKeyRef and any extra keys
                // are absent from the in-memory copy.
                identity = PublicIdentity(value);
                byte[] decrypted = Convert.FromBase64String(protector.DecryptString(Convert.FromBase64String(encoded)));
                // The decrypted base64 must give 16 prefix bytes plus a 32-byte seed; any other
                // length or prefix means the envelope doesn't hold this key.
                if (decrypted.Length != 48
                    || !decrypted.AsSpan(0, 16).SequenceEqual(Pkcs8Prefix))
                {
                    throw new InvalidException("controller private key does not match its public identity");
                }
                seed = decrypted[16..];
                byte[]? publicRaw = Curve25519Ct.Ed25519RawFromSpki(Convert.FromBase64String(
                    JsJson.Str(identity["publicKeySpkiBase64"])!));
                // Signs a fresh random challenge with the decrypted seed and verifies it against
                // the stored SPKI. This proves the seed and the public identity belong together
                // before any signer is built.
                byte[] challenge = Encoding.UTF8.GetBytes("controller-identity-check:" + Guid.NewGuid().ToString("D"));
                if (publicRaw == null || !Ed25519Spki.Verify(
                    JsJson.Str(identity["publicKeySpkiBase64"])!,
                    Encoding.UTF8.GetString(challenge),
                    Convert.ToBase64String(Curve25519Ct.Ed25519Sign(seed, challenge))))
                {
                    throw new InvalidException("controller private key does not match its public identity");
                }
                // A version change only refreshes appVersion and updatedAt; Stored re-adds
                // privateKeyRef when the file is rewritten.
                if (JsJson.Str(identity["appVersion"]) != appVersion)
                {
                    identity["appVersion"] = appVersion;
                    identity["updatedAt"] = JsDate.ToIsoString(Math.Floor((double)now().ToUnixTimeMilliseconds()));
                    WriteJsonAtomic(identityPath, Stored(identity));
                }
                break;
        }
        // Runs after the identity is settled, and both calls can throw, so a bad registry or
        // settings file aborts Create.
        NormalizePairedHosts(Path.Combine(root, PairedHostsFile));
        var bypass = NormalizeSettings(Path.Combine(root, SettingsFile));
        var signer = new Ed25519DeviceSigner(identity, seed);
        // Clears this method's seed array once the signer has been constructed from it.
        CryptographicOperations.ZeroMemory(seed);
        return new ControllerIdentityStore(root, identity, signer, bypass, created);
    }

    /// <summary>
    /// Replaces control characters with spaces, trims, collapses whitespace runs to one space and
    /// keeps at most 64 runes, so surrogate pairs are not split. For example, "  my\tPC\n" plus "
    /// Controller" becomes "my PC Controller". An empty result falls back to the default name.
    /// </summary>
    public static string SafeName(string value) =>
        string.Concat(Whitespace().Replace(ControlCharacters().Replace(value, " ").Trim(), " ")
            .EnumerateRunes().Take(64).Select(rune => rune.ToString()))
        is { Length: > 0 } name ? name : "Prirovia Remote Controller";

    private static JsonObject PublicIdentity(JsonObject stored)
    {
        var value = new JsonObject();
        foreach (var key in IdentityOrder)
        {
            // Missing keys become explicit null values instead of being omitted, which keeps every
            // key present in order.
            value[key] = stored[key]?.DeepClone();
        }
        return value;
    }

    private static JsonObject Stored(JsonObject identity)
    {
        var value = PublicIdentity(identity);
        value["privateKeyRef"] = PrivateKeyRef;
        return value;
    }

    /// <summary>
    /// Checks field shapes first, then the key material. The SPKI must be canonical base64 (it
    /// re-encodes to the same text), its SHA-256 base64url must equal the fingerprint, and
    /// Ed25519RawFromSpki must accept it. Any decode exception yields false.
    /// </summary>
    public static bool VerifyPublicIdentity(JsonObject value, string role)
    {
        if (JsJson.Num(value["schemaVersion"]) is not 1 ||
            JsJson.Str(value["deviceId"]) is not { } deviceId ||
            !DeviceId().IsMatch(deviceId) ||
            JsJson.Str(value["displayName"]) is not { } displayName ||
            displayName.Length is < 1 or > 64 ||
            JsJson.Str(value["platform"]) is not ("windows" or "macos" or "linux" or "unknown") ||
            JsJson.Str(value["appVersion"]) is null ||
            JsJson.Str(value["publicKeyAlgorithm"]) != "ed25519" ||
            value["roles"] is not JsonArray roles ||
            !roles.Any(item => JsJson.Str(item) == role) ||
            JsJson.Str(value["publicKeySpkiBase64"]) is not { } spki ||
            JsJson.Str(value["publicKeyFingerprintSha256"]) is not { } fingerprint ||
            JsJson.Str(value["createdAt"]) is null ||
            JsJson.Str(value["updatedAt"]) is null)
        {
            return false;
        }
        try
        {
            byte[] raw = NodeBase64.Decode(spki);
            return Convert.ToBase64String(raw) == spki &&
                NodeBase64.EncodeUrl(SHA256.HashData(raw).AsSpan()) == fingerprint &&
                Curve25519Ct.Ed25519RawFromSpki(raw) != null;
        }
        catch
        {
            return false;
        }
    }
    /// <summary>
    /// A missing registry is created empty at schema 2. Any single bad record throws for the whole
    /// file; records are never skipped.
    /// </summary>
    private static void NormalizePairedHosts(string path)
    {
        var source = ReadJson(path);
        if (source is null)
        {
            WriteJsonAtomic(path, new JsonObject
            {
                ["schemaVersion"] = 2,
                ["items"] = new JsonArray()
            });
            return;
        }
        if (source is not JsonObject registry || JsJson.Num(registry["schemaVersion"]) is not (1 or 2) ||
            registry["items"] is not JsonArray items || items.Count > MaxPairedHosts)
        {
            throw new InvalidException("paired Host registry is invalid");
        }
        var ids = new HashSet<string>();
        var normalized = new JsonArray();
        // Schema 1 files are accepted but always rewritten as schema 2.
        bool rewrite = JsJson.Num(registry["schemaVersion"]) != 2;
        foreach (var node in items)
        {
            if (node is not JsonObject value)
            {
                throw new InvalidException("paired Host record is invalid");
            }
            var ownerAccountId = JsJson.Str(value["ownerAccountId"]);
            var transports = value["allowedTransports"] as JsonArray;
            var grantedCapabilities = value["grantedCapabilities"] as JsonArray;
            var trustState = JsJson.Str(value["trustState"]);
            var displayName = JsJson.Str(value["displayName"]);
            // The display-name check works on raw text: 1 to 64 UTF-16 units and no control
            // characters. Unlike the identity path, it doesn't sanitize the name.
            var validDisplayName = displayName is { Length: >= 1 and <= 64 }
                && !ControlCharacters().IsMatch(displayName);
            // A revoked record must have a non-null revokedAt. Any other trust state must have
            // revokedAt as a null property. Transports must be one or two distinct values from
            // "lan" and "relay".
            var valid = (ownerAccountId is null || AccountId().IsMatch(ownerAccountId)) &&
                validDisplayName &&
                JsJson.Str(value["platform"]) is "windows" or "macos" or "linux" or "unknown" &&
                trustState is "pending" or "trusted" or "revoked" &&
                transports is { Count: >= 1 and <= 2 } &&
                transports.All(item => JsJson.Str(item) is "lan" or "relay") &&
                transports.Select(JsJson.Str).Distinct().Count() == transports.Count &&
                grantedCapabilities is { Count: <= 13 } &&
                grantedCapabilities.All(item => JsJson.Str(item) is { } capability &&
                    KnownCapabilities.Contains(capability)) &&
                grantedCapabilities.Select(JsJson.Str).Distinct().Count() == grantedCapabilities.Count &&
                IsoTimestamp(value["pairedAt"]) &&
                (JsJson.IsNullProperty(value, "lastConnectedAt") || IsoTimestamp(value["lastConnectedAt"])) &&
                (JsJson.IsNullProperty(value, "revokedAt") || IsoTimestamp(value["revokedAt"])) &&
                (trustState == "revoked"
                    ? !JsJson.IsNullProperty(value, "revokedAt") && value["revokedAt"] != null
                    : JsJson.IsNullProperty(value, "revokedAt"));
            var deviceId = JsJson.Str(value["deviceId"]) ?? "";
            if (valid)
            {
                // Builds a synthetic host identity from the record so VerifyPublicIdentity can
                // check the key and fingerprint. The literal "paired" only fills the required
                // appVersion, and pairedAt serves as both timestamps.
                var hostIdentity = new JsonObject
                {
                    ["schemaVersion"] = 1,
                    ["deviceId"] = deviceId,
                    ["displayName"] = value["displayName"]?.DeepClone(),
                    ["platform"] = value["platform"]?.DeepClone(),
                    ["appVersion"] = "paired",
                    ["roles"] = new JsonArray("host"),
                    ["publicKeyAlgorithm"] = "ed25519",
                    ["publicKeySpkiBase64"] = value["publicKeySpkiBase64"]?.DeepClone(),
                    ["publicKeyFingerprintSha256"] = value["publicKeyFingerprintSha256"]?.DeepClone(),
                    ["createdAt"] = value["pairedAt"]?.DeepClone(),
                    ["updatedAt"] = value["pairedAt"]?.DeepClone()
                };
                // The ids.Add check rejects a second record with the same deviceId.
                valid = VerifyPublicIdentity(hostIdentity, "host") && ids.Add(deviceId);
            }
            if (!valid)
            {
                throw new InvalidException("paired Host record is invalid");
            }
            // Keeps only grants that RemoteCapabilityPolicy currently treats as active. For
            // example, if only visual.view were active, a record granting visual.view and
            // terminal.pty would be stored with just visual.view, and the file rewritten.
            var activeCapabilities = (grantedCapabilities?
                .Select(JsJson.Str)
                .Where(capability => capability is not null &&
                    RemoteCapabilityPolicy.ActiveProductRemoteCapabilities.Contains(capability))
                .Cast<string>()
                .ToList()) ?? [];
            // The non-null assertion holds because a valid record has already required
            // grantedCapabilities to be an array.
            if (activeCapabilities.Count != grantedCapabilities!.Count)
            {
                rewrite = true;
            }
            // Records without the key are rewritten to carry an explicit ownerAccountId, null when
            // it was absent.
            if (!value.ContainsKey("ownerAccountId"))
            {
                rewrite = true;
            }
            var updated = (JsonObject)value.DeepClone()!;
            updated["ownerAccountId"] = ownerAccountId;
            updated["grantedCapabilities"] = new JsonArray(activeCapabilities.Select(capability => (JsonNode)capability).ToArray());
            normalized.Add(updated);
        }
        // The file is left untouched when no record changed and the schema was already 2.
        if (rewrite)
        {
            WriteJsonAtomic(path, new JsonObject
            {
                ["schemaVersion"] = 2,
                ["items"] = normalized
            });
        }
    }
    /// <summary>
    /// Returns the VPN-bypass flag. A missing file or missing key is written back with true and
    /// returns true. A present value that isn't a boolean, or a schema other than 1, throws.
    /// </summary>
    private static bool NormalizeSettings(string path)
    {
        var source = ReadJson(path);
        if (source is null)
        {
            WriteJsonAtomic(path, new JsonObject
            {
                ["schemaVersion"] = 1,
                ["bypassVpnForRemoteTraffic"] = true
            });
            return true;
        }
        if (source is not JsonObject settings || JsJson.Num(settings["schemaVersion"]) != 1)
        {
            throw new InvalidException("controller network settings are invalid");
        }
        if (!settings.ContainsKey("bypassVpnForRemoteTraffic"))
        {
            WriteJsonAtomic(path, new JsonObject
            {
                ["schemaVersion"] = 1,
                ["bypassVpnForRemoteTraffic"] = true
            });
            return true;
        }
        return JsJson.Bool(settings["bypassVpnForRemoteTraffic"])
            ?? throw new InvalidException("controller network settings are invalid");
    }
    /// <summary>
    /// Accepts a string of 20 to 40 characters that JsDate.Parse turns into a number other than
    /// NaN.
    /// </summary>
    private static bool IsoTimestamp(JsonNode? value) =>
        JsJson.Str(value) is { Length: >= 20 and <= 40 } text && !double.IsNaN(JsDate.Parse(text));
    /// <summary>
    /// A missing file returns null, which callers treat as "create the default"; a present file is
    /// parsed as UTF-8 without a byte-order mark.
    /// </summary>
    private static JsonNode? ReadJson(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }
        JsonNode? value = JsJson.Parse(File.ReadAllText(path, new UTF8Encoding(false)))
            ?? JsonValue.Create<string?>(null);
        return value;
    }

    public static void WriteJsonAtomic(string path, JsonNode value)
    {
        // The process id and a GUID make the temporary name unique, so concurrent writers to the
        // same path don't share a temp file.
        var temporary = $"{path}.{Environment.ProcessId}.{Guid.NewGuid():D}.tmp";
        File.WriteAllText(temporary, Pretty(value) + "\n", new UTF8Encoding(false));
        try
        {
            // Replacing the target with a finished file means readers see either the old content
            // or the new, never a partial write.
            File.Move(temporary, path, true);
        }
        catch
        {
            // Cleanup failures are swallowed so the original move exception is the one rethrown.
            try { File.Delete(temporary); } catch { }
            throw;
        }
    }
    /// <summary>
    /// Formats with two-space indentation and empty containers collapsed. For example, an object
    /// whose key a holds [1] becomes "{", "  \"a\": [", "    1", "  ]", "}" on separate lines.
    /// </summary>
    public static string Pretty(JsonNode? value)
    {
        var builder = new StringBuilder();
        Write(builder, value, "");
        return builder.ToString();
    }
    private static void Write(StringBuilder builder, JsonNode? value, string indent)
    {
        var child = indent + "  ";
        switch (value)
        {
            // Non-empty containers come first, so the bare JsonObject and JsonArray cases below
            // only catch empty ones and print {} or [].
            case JsonObject { Count: > 0 } obj:
                builder.Append("{\n");
                var first = true;
                foreach (var pair in obj)
                {
                    if (!first)
                    {
                        builder.Append(",\n");
                    }
                    first = false;
                    builder.Append(child);
                    JsJson.Quote(builder, pair.Key);
                    builder.Append(": ");
                    Write(builder, pair.Value, child);
                }
                builder.Append('\n').Append(indent).Append('}');
                break;
            case JsonArray { Count: > 0 } array:
                builder.Append("[\n");
                for (var i = 0; i < array.Count; i++)
                {
                    if (i > 0)
                    {
                        builder.Append(",\n");
                    }
                    builder.Append(child);
                    Write(builder, array[i], child);
                }
                builder.Append('\n').Append(indent).Append(']');
                break;
            case JsonObject:
                builder.Append("{}");
                break;
            case JsonArray:
                builder.Append("[]");
                break;
            default:
                // Scalars and null are handed to JsJson.Stringify unchanged.
                builder.Append(JsJson.Stringify(value));
                break;
        }
    }

    /// <summary>
    /// \z rather than $ stops a trailing newline from passing. Generated ids, which are "device_"
    /// plus 32 hex digits, fall inside the 8–80 range.
    /// </summary>
    [GeneratedRegex("^device_[A-Za-z0-9_-]{8,80}\\z")]
    private static partial Regex DeviceId();
    [GeneratedRegex("^account_[A-Za-z0-9_-]{8,160}\\z")]
    private static partial Regex AccountId();
    /// <summary>
    /// Matches U+0000–U+001F and U+007F; SafeName turns these into spaces, while the paired-host
    /// check rejects them.
    /// </summary>
    [GeneratedRegex("[\\u0000-\\u001f\\u007f]")]
    private static partial Regex ControlCharacters();
    [GeneratedRegex("\\s+")]
    private static partial Regex Whitespace();
}
