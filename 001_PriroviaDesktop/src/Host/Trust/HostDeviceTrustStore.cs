/*
 * Keeps a host's device-trust state in a directory of JSON files: app settings, its Ed25519
 * identity and encrypted private key, the paired controller devices, and short-lived session
 * grants. Open or Create reads and validates each of these files, migrating or repairing where
 * needed, decrypts and checks the key, and builds the store. Afterwards the public mutators run
 * under one lock: they build changed copies of the lists, write them through
 * files.WriteJsonAtomic, and only then swap the in-memory fields. Trust decisions depend on a
 * caller-supplied owner context, an account directory that must list both this host and the
 * controller with matching keys, plus an account epoch recorded per paired device in memory.
 * Pairing, relay changes and grant recording re-resolve that context between writes and revoke or
 * fail when it changes, while ReconcilePairedOwnerContext rebuilds the in-memory epochs and
 * revokes whatever no longer matches.
 */
namespace Prirovia.Desktop.Host.Trust;

using System.Net;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Crypto;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Signal;
using Js = Prirovia.Desktop.Protocol.JsJson;

/// <summary>
/// Implements IDeviceSigner so other components can sign with the host key; Dispose zeroes the seed
/// and releases a protector created by Open.
/// </summary>
public sealed class HostDeviceTrustStore : IDeviceSigner, IDisposable {
  public const string DeviceTrustDirectory = "device-trust";
  public const int DeviceTrustSchemaVersion = 1;
  public const int PairedDevicesSchemaVersion = 2;
  public const int RemoteControlProtocolVersion = 5;
  public const string PrivateKeyRef = "device.identity.ed25519";
  public const string SettingsFile = "settings-v1.json";
  public const string LegacySettingsFile = "settings.json";
  public const string LegacySettingsBackupFile = "settings-v0.backup.json";
  public const string IdentityFile = "device-identity.json";
  public const string SecretsFile = "secrets.json";
  public const string PairedDevicesFile = "paired-devices.json";
  public const string SessionGrantsFile = "session-grants.json";
  /// <summary>
  /// Upper bound for SignDevicePayload, counted in UTF-8 bytes: 300 × 1024 = 307,200 bytes.
  /// </summary>
  public const int MaxDeviceSigningPayloadBytes = 300 * 1024;

  static readonly string[] DeviceRoles = ["controller", "host"];
  static readonly string[] HostPlatforms = ["windows", "macos", "linux", "unknown"];
  /// <summary>
  /// Paired controllers may report mobile platforms too, so paired records accept the host list
  /// plus three more, while the host's own identity only accepts HostPlatforms.
  /// </summary>
  static readonly string[] DevicePlatforms = [.. HostPlatforms, "android", "ios", "harmonyos"];
  static readonly string[] TrustStates = ["pending", "trusted", "revoked"];
  static readonly string[] Transports = ["lan", "relay"];
  /// <summary>
  /// Fixed 16-byte prefix placed before the 32-byte seed by Ed25519Pkcs8;
  /// DecryptAndVerifyIdentityKey requires a 48-byte blob starting with it and takes the seed from
  /// byte 16 on.
  /// </summary>
  static readonly byte[] Ed25519Pkcs8Prefix = Convert.FromHexString("302e020100300506032b657004220420");
  /// <summary>
  /// Held as doubles because stored JSON numbers are compared as double, so 30 matches while 30.5
  /// does not.
  /// </summary>
  static readonly double[] Fps = [15, 30, 60];
  static readonly string[] PaneLayouts = ["single", "split-horizontal", "split-vertical"];
  static readonly string[] ListenPolicies = ["loopback", "lan-paired"];
  static readonly string[] GrantPresets = ["view-only", "remote-control", "ai-assisted"];

  /// <summary>
  /// Guards settings, identity, pairedDevices, sessionGrants and disposed; C# lock is reentrant, so
  /// methods holding it may call GetTrustedPairedDevice, which takes it again.
  /// </summary>
  readonly object sync = new();
  /// <summary>
  /// Separate gate that only protects identityReplacement, so concurrent replacement requests can
  /// join the one in flight without waiting on sync.
  /// </summary>
  readonly Lock replacementGate = new();
  /// <summary>
  /// In-memory only: maps a device id to the account epoch under which it was last confirmed. It
  /// starts empty after Create, so no paired device counts as authorized until TrustPairedDevice or
  /// ReconcilePairedOwnerContext fills it.
  /// </summary>
  readonly System.Collections.Concurrent.ConcurrentDictionary<string, double> pairedOwnerEpochs = new(StringComparer.Ordinal);
  /// <summary>
  /// Task of the identity replacement currently running, or null; cleared by the caller that
  /// started it.
  /// </summary>
  Task<JsonObject>? identityReplacement;
  JsonObject settings;
  JsonObject identity;
  List<JsonObject> pairedDevices;
  List<JsonObject> sessionGrants;
  readonly bool secureStorageAvailable;
  readonly string rootPath;
  /// <summary>
  /// The 32-byte Ed25519 seed used by both signing methods; zeroed in Dispose.
  /// </summary>
  readonly byte[] identitySeed;
  readonly ISecretProtector protector;
  readonly string platform;
  readonly string appVersion;
  readonly Func<double> nowMs;
  readonly TrustFileSystem files;
  /// <summary>
  /// Set only by Open when it created the default protector, so Dispose releases only what this
  /// store created.
  /// </summary>
  IDisposable? ownedProtector;
  bool disposed;

  HostDeviceTrustStore(
    JsonObject settings, JsonObject identity, List<JsonObject> pairedDevices, List<JsonObject> sessionGrants,
    bool secureStorageAvailable, string rootPath, byte[] identitySeed, ISecretProtector protector,
    string platform, string appVersion, Func<double> nowMs, TrustFileSystem files
  ) {
    this.settings = settings;
    this.identity = identity;
    this.pairedDevices = pairedDevices;
    this.sessionGrants = sessionGrants;
    this.secureStorageAvailable = secureStorageAvailable;
    this.rootPath = rootPath;
    this.identitySeed = identitySeed;
    this.protector = protector;
    this.platform = platform;
    this.appVersion = appVersion;
    this.nowMs = nowMs;
    this.files = files;
  }

  static DeviceTrustStoreException Error(string code, string message)
    => new(code, message);

  static double SystemNow() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

  string NowIso() => JsDate.ToIsoString(nowMs());

  /// <summary>
  /// When the options carry no protector, builds the default one and wraps it in
  /// SerializedSecretProtector. The raw protector belongs to the store: it is disposed here if
  /// Create throws, or later by Dispose. The hostname falls back to the DNS host name and becomes
  /// the default display name.
  /// </summary>
  public static HostDeviceTrustStore Open(string userDataRoot, HostDeviceTrustOptions options) {
    ArgumentNullException.ThrowIfNull(options);
    ChromiumSafeStorageProtector? ownedDefaultProtector = null;
    var secretProtector = options.Protector;
    if (secretProtector == null) {
      ownedDefaultProtector = new ChromiumSafeStorageProtector(userDataRoot);
      secretProtector = new SerializedSecretProtector(ownedDefaultProtector);
    }
    try {
      var store = Create(
        Path.Combine(userDataRoot, DeviceTrustDirectory), secretProtector,
        options.Hostname ?? Dns.GetHostName(), options.AppVersion, options.Platform, options.NowMs, options.FileSystem
      );
      store.ownedProtector = ownedDefaultProtector;
      return store;
    } catch {
      ownedDefaultProtector?.Dispose();
      throw;
    }
  }

  /// <summary>
  /// Public entry point that always uses TrustFileSystem.Default.
  /// </summary>
  public static HostDeviceTrustStore Create(
    string rootPath, ISecretProtector protector, string hostname, string appVersion,
    string? platform = null, Func<double>? nowMs = null
    ) => Create(rootPath, protector, hostname, appVersion, platform, nowMs, null);

  /// <summary>
  /// Loads or initializes the state in a fixed order: settings, identity and key, paired devices,
  /// then session grants. The grant pass comes last because it needs the pair list and the set of
  /// peers revoked while the pairs were loaded.
  /// </summary>
  internal static HostDeviceTrustStore Create(
    string rootPath, ISecretProtector protector, string hostname, string appVersion,
    string? platform, Func<double>? nowMs, TrustFileSystem? fileSystem
  ) {
    var files = fileSystem ?? TrustFileSystem.Default;
    var actualNow = nowMs ?? SystemNow;
    // Platform defaults to "win32", which PlatformName maps to "windows".
    var actualPlatform = platform ?? "win32";
    var available = protector.IsAvailable();
    // Checked before any directory is created, so an unavailable secure storage leaves neither
    // files nor a key behind.
    if (!available) throw Error("secure-storage-unavailable", "系统安全存储当前不可用，未生成设备私钥。");
    rootPath = Path.GetFullPath(rootPath);
    Directory.CreateDirectory(rootPath);
    var settingsFile = Path.Combine(rootPath, SettingsFile);
    var storedSettings = ReadJson(settingsFile);
    JsonObject appSettings;
    // No current settings file: migrate the legacy file if there is one, otherwise start from
    // defaults, and persist the result so the next start takes the else branch.
    if (storedSettings == null) {
      var legacy = ReadJson(Path.Combine(rootPath, LegacySettingsFile));
      appSettings = legacy == null ? CreateDefaultAppSettings(hostname) : MigrateLegacySettings(legacy, hostname);
      if (legacy != null)
        files.WriteJsonIfMissing(Path.Combine(rootPath, LegacySettingsBackupFile), legacy);
      files.WriteJsonAtomic(settingsFile, appSettings, true);
    } else {
      // ValidateSettings throws on any invalid field. Roles other than exactly ["host"] are
      // rewritten to ["host"], because this store only acts as a host.
      appSettings = ValidateSettings(storedSettings);
      var storedConnection = storedSettings as JsonObject;
      var connection = storedConnection?["connection"];
      var roles = (JsonArray)appSettings["device"]!["roles"]!;
      var cleanHost = roles.Count == 1 && Js.Str(roles[0]) == "host";
      if (!cleanHost) {
        var repairedDevice = TrustJs.Spread((JsonObject)appSettings["device"]!, new JsonObject { ["roles"] = TrustJs.StringArray(["host"]) });
        appSettings = TrustJs.Spread(appSettings, new JsonObject { ["device"] = repairedDevice });
      }
      // Rewrites the file when roles were repaired or when the stored connection lacks
      // bypassVpnForRemoteTraffic; ValidateSettings has already merged in the default value, so
      // the write adds it on disk.
      if (!cleanHost || connection is JsonObject connectionObject && !connectionObject.ContainsKey("bypassVpnForRemoteTraffic"))
        files.WriteJsonAtomic(settingsFile, appSettings, true);
    }
    var identityPath = Path.Combine(rootPath, IdentityFile);
    var secretsPath = Path.Combine(rootPath, SecretsFile);
    var storedIdentity = ReadJson(identityPath);
    var storedSecrets = ReadJson(secretsPath);
    JsonObject loadedIdentity;
    byte[] seed;
    // Neither identity nor secrets on disk: generate a new identity. Exactly one of them present
    // is an error instead, so a lost file never silently yields a new identity.
    if (storedIdentity == null && storedSecrets == null) {
      // Fresh 32-byte seed from the cryptographic RNG; zeroed if anything below throws, otherwise
      // kept as the store's signing seed.
      seed = RandomNumberGenerator.GetBytes(32);
      try {
        var spki = Curve25519Ct.Ed25519Spki(Curve25519Ct.Ed25519PublicKey(seed));
        var pkcs8 = Ed25519Pkcs8(seed);
        // The base64 text of the prefixed blob is what gets encrypted; the blob itself is zeroed
        // right after encoding.
        var stored = Convert.ToBase64String(pkcs8);
        CryptographicOperations.ZeroMemory(pkcs8);
        var nowText = JsDate.ToIsoString(actualNow());
        var deviceSettings = (JsonObject)appSettings["device"]!;
        // The public record holds the SPKI, its fingerprint and the name of the secret entry,
        // never the key itself.
        loadedIdentity = new() {
          ["schemaVersion"] = DeviceTrustSchemaVersion,
          ["deviceId"] = "device_" + NodeBase64.RandomUrl(16),
          ["displayName"] = deviceSettings["displayName"]!.DeepClone(),
          ["platform"] = PlatformName(actualPlatform),
          ["appVersion"] = appVersion,
          ["roles"] = deviceSettings["roles"]!.DeepClone(),
          ["publicKeyAlgorithm"] = "ed25519",
          ["publicKeySpkiBase64"] = Convert.ToBase64String(spki),
          ["publicKeyFingerprintSha256"] = TrustJs.Fingerprint(spki),
          ["createdAt"] = nowText,
          ["updatedAt"] = nowText,
          ["privateKeyRef"] = PrivateKeyRef
        };
        // The secret envelope maps that entry name to base64 of the protector's ciphertext.
        var envelope = new JsonObject {
          ["schemaVersion"] = DeviceTrustSchemaVersion,
          ["values"] = new JsonObject { [PrivateKeyRef] = Convert.ToBase64String(protector.EncryptString(stored)) }
        };
        // Secrets are written before the identity. If the process stops between the two writes,
        // only the secrets file exists, and the next Create stops with incomplete-device-identity
        // instead of generating a new key.
        files.WriteJsonAtomic(secretsPath, envelope, true);
        files.WriteJsonAtomic(identityPath, loadedIdentity, true);
      } catch {
        CryptographicOperations.ZeroMemory(seed);
        throw;
      }
    } else {
      if (storedIdentity == null || storedSecrets == null)
        throw Error("incomplete-device-identity", "设备公开身份与安全密钥记录不完整；为避免静默更换身份，Host 已停止设备信任能力。");
      loadedIdentity = ValidateIdentity(storedIdentity);
      // ValidateIdentity guarantees privateKeyRef equals PrivateKeyRef, so the lookup always uses
      // that entry name.
      var privateKeyRef = Js.Str(loadedIdentity["privateKeyRef"])!;
      var ciphertext = Js.Str(ValidateSecretEnvelope(storedSecrets)["values"]![privateKeyRef]);
      if (ciphertext == null)
        throw Error("device-key-missing", "系统安全存储中缺少设备私钥。");
      // Throws device-key-invalid when decryption or the key check fails; the store does not
      // rotate the key on its own.
      seed = DecryptAndVerifyIdentityKey(protector, ciphertext, loadedIdentity);
    }
    var pairedDevicesPath = Path.Combine(rootPath, PairedDevicesFile);
    var storedPairs = ReadJson(pairedDevicesPath);
    // One timestamp serves every revocation made during this load, so pairs and grants revoked
    // together share the same revokedAt.
    var migrationTime = JsDate.ToIsoString(actualNow());
    var loadedPairs = ValidatePairList(storedPairs, migrationTime);
    var pairedDevices = loadedPairs.Items;
    // A rewrite is needed for a missing file (created empty), schema 1 data, a leftover approval
    // marker, an added ownerAccountId field or newly revoked records; the rewritten file carries
    // no marker.
    if (loadedPairs.RewriteRequired) files.WriteJsonAtomic(pairedDevicesPath, PairedCollection(pairedDevices, null), true);
    var grantsPath = Path.Combine(rootPath, SessionGrantsFile);
    var storedGrants = ReadJson(grantsPath);
    var sessionGrants = ValidateGrantList(storedGrants);
    // Peers that may keep grants: trusted, not revoked and with an owner account. This view uses
    // only what is on disk; owner epochs are not checked during load.
    var activePaired = pairedDevices.Where(paired => TrustJs.StrEq(paired["trustState"], "trusted") && TrustJs.IsNull(paired, "revokedAt") && paired["ownerAccountId"] != null)
      .Select(paired => Js.Str(paired["deviceId"])!)
      .ToHashSet(StringComparer.Ordinal);
    // A missing grants file counts as changed, so an empty grants file gets created.
    var grantsChanged = storedGrants == null;
    foreach (var grant in sessionGrants) {
      var peerId = Js.Str(grant["peerDeviceId"])!;
      // Each unrevoked grant whose peer was revoked during this load, or is not an active trusted
      // pair, is revoked with the load timestamp. Example: a grant for a pair that was pending on
      // disk is revoked, because the pair load revoked that pair.
      if (TrustJs.IsNull(grant, "revokedAt") && (loadedPairs.NewlyRevokedPeerIds.Contains(peerId) || !activePaired.Contains(peerId))) {
        grant["revokedAt"] = migrationTime;
        grantsChanged = true;
      }
    }
    if (grantsChanged) files.WriteJsonAtomic(grantsPath, GrantCollection(sessionGrants), true);
    // available is always true here, since the method threw earlier otherwise.
    return new(appSettings, loadedIdentity, pairedDevices, sessionGrants, available, rootPath, seed, protector, actualPlatform, appVersion, actualNow, files);
  }

  /// <summary>
  /// Reverses the storage chain: base64 decode, protector decrypt to text, then base64 decode to
  /// the prefixed blob. It then proves the seed belongs to the recorded public key by signing 32
  /// random bytes and verifying the signature with the key taken from the SPKI.
  /// </summary>
  static byte[] DecryptAndVerifyIdentityKey(ISecretProtector protector, string ciphertext, JsonObject identity) {
    byte[]? pkcs8 = null;
    try {
      pkcs8 = NodeBase64.Decode(protector.DecryptString(NodeBase64.Decode(ciphertext)));
      var prefix = Ed25519Pkcs8Prefix;
      // Anything other than a 48-byte blob starting with the expected prefix is rejected before
      // the seed is sliced out.
      if (pkcs8.Length != 48 || !pkcs8.AsSpan().StartsWith(prefix))
        throw new CryptographicException("pkcs8");
      // Range slicing copies bytes 16 to 47 into a new 32-byte array, which outlives the blob
      // zeroed in finally.
      var seed = pkcs8[16..];
      var publicSpki = NodeBase64.Decode(Js.Str(identity["publicKeySpkiBase64"])!);
      var publicKey = Curve25519Ct.Ed25519RawFromSpki(publicSpki);
      var probe = RandomNumberGenerator.GetBytes(32);
      var signature = Curve25519Ct.Ed25519Sign(seed, probe);
      // The recorded fingerprint must match the SPKI, the SPKI must parse to a raw key, and the
      // probe signature must verify; otherwise the seed copy is zeroed before failing.
      if (TrustJs.Fingerprint(publicSpki) != Js.Str(identity["publicKeyFingerprintSha256"])
        || publicKey == null
        || !Curve25519Ct.Ed25519Verify(publicKey, probe, signature)) {
        CryptographicOperations.ZeroMemory(seed);
        throw new CryptographicException("device identity key mismatch");
      }
      return seed;
    } catch (Exception) {
      throw Error("device-key-invalid", "设备私钥无法解密或与公开身份不匹配；Host 未自动轮换身份。");
    } finally {
      if (pkcs8 != null) CryptographicOperations.ZeroMemory(pkcs8);
    }
  }

  /// <summary>
  /// Concatenates the fixed prefix and the seed into a new array; callers zero it when done.
  /// </summary>
  static byte[] Ed25519Pkcs8(ReadOnlySpan<byte> seed) {
    var prefix = Ed25519Pkcs8Prefix;
    byte[] result = [.. prefix, ..seed];
    return result;
  }

  /// <summary>
  /// Returns a copy without privateKeyRef that carries the running appVersion, so callers cannot
  /// alter the stored record.
  /// </summary>
  public JsonObject Identity {
    get { lock (sync) return PublicIdentity(identity); }
  }

  public JsonObject Settings { get { lock (sync) return TrustJs.Clone(settings); } }
  /// <summary>
  /// Reads through Identity, so each access clones the record under the lock.
  /// </summary>
  string IDeviceSigner.DeviceId => Js.Str(Identity["deviceId"])!;
  JsonObject IDeviceSigner.PublicIdentity => Identity;
  string IDeviceSigner.SignPayload(string serializedPayload) => SignDevicePayload(serializedPayload);

  /// <summary>
  /// True when the stored identity's display name, platform, app version or roles differ from the
  /// current settings and runtime values.
  /// </summary>
  public bool IdentityMetadataRefreshPending {
    get { lock (sync) return IdentityMetadataDiffers(); }
  }

  bool IdentityMetadataDiffers() {
    var device = (JsonObject)settings["device"]!;
    // Roles are compared as serialized JSON, so order matters: ["host","controller"] differs from
    // ["controller","host"].
    return Js.Str(identity["displayName"]) != Js.Str(device["displayName"])
      || Js.Str(identity["platform"]) != PlatformName(platform)
      || Js.Str(identity["appVersion"]) != appVersion
      || Js.Stringify(identity["roles"]) != Js.Stringify(device["roles"]);
  }

  /// <summary>
  /// Writes an updated identity file only when the metadata differs, keeping deviceId, keys and
  /// createdAt. The field is replaced after the write succeeds, so a failed write leaves memory
  /// unchanged.
  /// </summary>
  public JsonObject RefreshIdentityMetadata() {
    lock (sync) {
      ThrowIfDisposed();
      if (IdentityMetadataDiffers()) {
        var device = (JsonObject)settings["device"]!;
        var next = TrustJs.Spread(identity, new JsonObject {
          ["displayName"] = device["displayName"]!.DeepClone(),
          ["platform"] = PlatformName(platform),
          ["appVersion"] = appVersion,
          ["roles"] = device["roles"]!.DeepClone(),
          ["updatedAt"] = NowIso()
        });
        files.WriteJsonAtomic(Path.Combine(rootPath, IdentityFile), next, true);
        identity = next;
      }
      return PublicIdentity(identity);
    }
  }

  /// <summary>
  /// Length is checked in UTF-16 characters, from 1 to 32,768, whereas SignDevicePayload counts
  /// UTF-8 bytes. Both sign the UTF-8 bytes with the identity seed and return base64.
  /// </summary>
  public string SignLanDiscoveryPayload(string serializedPayload) {
    if (serializedPayload == null || serializedPayload.Length is < 1 or > 32 * 1024)
      throw Error("invalid-discovery-payload", "局域网发现签名内容无效。");
    lock (sync) {
      ThrowIfDisposed();
      var signature = Curve25519Ct.Ed25519Sign(identitySeed, System.Text.Encoding.UTF8.GetBytes(serializedPayload));
      return Convert.ToBase64String(signature);
    }
  }

  public string SignDevicePayload(string serializedPayload) {
    // Example: 120,000 characters that take three bytes each in UTF-8 encode to 360,000 bytes and
    // are rejected, even though the character count is below 307,200.
    var byteLength = serializedPayload == null ? 0 : System.Text.Encoding.UTF8.GetByteCount(serializedPayload);
    if (serializedPayload == null || byteLength is < 1 or > MaxDeviceSigningPayloadBytes)
      throw Error("invalid-signing-payload", "设备签名内容无效。");
    // Signing runs under the lock, so Dispose cannot zero the seed in the middle of a signature.
    lock (sync) {
      ThrowIfDisposed();
      var signature = Curve25519Ct.Ed25519Sign(identitySeed, System.Text.Encoding.UTF8.GetBytes(serializedPayload));
      return Convert.ToBase64String(signature);
    }
  }

  /// <summary>
  /// Only the two listed authorization strings are accepted. Concurrent callers share one
  /// replacement: the first caller creates the task and runs ReplaceIdentity synchronously, the
  /// others block on that same task, and each receives its own clone of the result. Only the files
  /// change; the in-memory identity and seed stay as loaded.
  /// </summary>
  public JsonObject ReplaceRevokedIdentityOnDisk(string authorization) {
    if (authorization is not ("owner-confirmed-revoked-account-recovery" or "owner-approved-stable-binding-revoked-host-replacement"))
      throw Error("host-identity-replacement-not-authorized", "Host identity replacement was not authorized.");
    TaskCompletionSource<JsonObject>? owner = null;
    Task<JsonObject> replacement;
    using (replacementGate.EnterScope()) {
      if (identityReplacement != null) replacement = identityReplacement;
      else identityReplacement = replacement = (owner = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously)).Task;
    }
    // Only the caller that created the completion source does the work;
    // RunContinuationsAsynchronously keeps continuations from running inline on this thread during
    // SetResult.
    if (owner != null) {
      try { owner.SetResult(ReplaceIdentity()); }
      catch (Exception error) { owner.SetException(error); }
      finally { using (replacementGate.EnterScope()) if (ReferenceEquals(identityReplacement, replacement)) identityReplacement = null; }
    }
    // GetResult rethrows the replacement's exception to every waiter. The slot is cleared when the
    // work ends, so a later call starts a new replacement.
    return TrustJs.Clone(replacement.GetAwaiter().GetResult());
  }

  /// <summary>
  /// Holds sync for the whole replacement. The identity and secrets files must still describe the
  /// identity this store loaded; otherwise it refuses with a precondition error before generating
  /// anything.
  /// </summary>
  JsonObject ReplaceIdentity() {
    lock (sync) {
      ThrowIfDisposed();
      var identityPath = Path.Combine(rootPath, IdentityFile);
      var secretsPath = Path.Combine(rootPath, SecretsFile);
      var currentIdentityRaw = ReadJson(identityPath);
      var currentSecretsRaw = ReadJson(secretsPath);
      if (currentIdentityRaw is not JsonObject currentIdentity
        || !TrustJs.StrictEquals(currentIdentity["deviceId"], identity["deviceId"])
        || !currentIdentity.ContainsKey("deviceId")
        || !TrustJs.StrictEquals(currentIdentity["publicKeySpkiBase64"], identity["publicKeySpkiBase64"])
        || !currentIdentity.ContainsKey("publicKeySpkiBase64")
        || currentSecretsRaw is not JsonObject)
        throw Error("host-identity-replacement-precondition-failed", "Host identity changed before the approved replacement.");
      // The new seed is needed only to derive the public key and the encrypted blob; it is zeroed
      // in the finally below and never kept.
      var nextSeed = RandomNumberGenerator.GetBytes(32);
      JsonObject nextIdentity;
      JsonObject nextSecrets;
      try {
        var spki = Curve25519Ct.Ed25519Spki(Curve25519Ct.Ed25519PublicKey(nextSeed));
        var pkcs8 = Ed25519Pkcs8(nextSeed);
        var ciphertext = Convert.ToBase64String(pkcs8);
        CryptographicOperations.ZeroMemory(pkcs8);
        var nowText = NowIso();
        // The new identity copies displayName and platform, takes a fresh deviceId, and always has
        // roles ["host"].
        nextIdentity = new JsonObject {
          ["schemaVersion"] = DeviceTrustSchemaVersion,
          ["deviceId"] = "device_" + NodeBase64.RandomUrl(16),
          ["displayName"] = identity["displayName"]!.DeepClone(),
          ["platform"] = identity["platform"]!.DeepClone(),
          ["appVersion"] = appVersion,
          ["roles"] = TrustJs.StringArray(["host"]),
          ["publicKeyAlgorithm"] = "ed25519",
          ["publicKeySpkiBase64"] = Convert.ToBase64String(spki),
          ["publicKeyFingerprintSha256"] = TrustJs.Fingerprint(spki),
          ["createdAt"] = nowText,
          ["updatedAt"] = nowText,
          ["privateKeyRef"] = PrivateKeyRef
        };
        nextSecrets = new JsonObject {
          ["schemaVersion"] = DeviceTrustSchemaVersion,
          ["values"] = new JsonObject { [PrivateKeyRef] = Convert.ToBase64String(protector.EncryptString(ciphertext)) }
        };
      } finally { CryptographicOperations.ZeroMemory(nextSeed); }

      try {
        // Secrets are written first, then the identity, and both are read back; the new deviceId,
        // SPKI and encrypted entry must match what was written.
        files.WriteJsonAtomic(secretsPath, nextSecrets, true);
        files.WriteJsonAtomic(identityPath, nextIdentity, true);
        var persistedIdentity = ReadJson(identityPath);
        var persistedSecrets = ReadJson(secretsPath);
        if (persistedIdentity is not JsonObject writtenFirst
            || !TrustJs.StrictEquals(writtenFirst["deviceId"], nextIdentity["deviceId"])
            || !TrustJs.StrictEquals(writtenFirst["publicKeySpkiBase64"], nextIdentity["publicKeySpkiBase64"])
            || persistedSecrets is not JsonObject writtenSecrets
            || writtenSecrets["values"] is not JsonObject persistedValues
            || !TrustJs.StrictEquals(persistedValues[PrivateKeyRef], nextSecrets["values"]![PrivateKeyRef]))
          throw Error("host-identity-replacement-verification-failed", "The new Host identity did not persist exactly.");
      } catch (Exception) {
        // On any failure the previous raw secrets and identity are written back in the same order;
        // if that restore itself throws, a rollback-failed error replaces the original one.
        try {
          files.WriteJsonAtomic(secretsPath, currentSecretsRaw, true);
          files.WriteJsonAtomic(identityPath, currentIdentity, true);
        } catch {
          throw Error("host-identity-replacement-rollback-failed", "Host identity replacement failed and rollback did not complete.");
        }
        // After a successful restore the original error is rethrown.
        throw;
      }

      var publicIdentity = PublicIdentity(nextIdentity);
      // The new identity must differ from the loaded one in deviceId, SPKI and fingerprint; a
      // match in any of them restores the old files and fails.
      if (TrustJs.StrictEquals(publicIdentity["deviceId"], identity["deviceId"])
        || TrustJs.StrictEquals(publicIdentity["publicKeySpkiBase64"], identity["publicKeySpkiBase64"])
        || TrustJs.StrictEquals(publicIdentity["publicKeyFingerprintSha256"], identity["publicKeyFingerprintSha256"])) {
        try {
          files.WriteJsonAtomic(secretsPath, currentSecretsRaw, true);
          files.WriteJsonAtomic(identityPath, currentIdentity, true);
        } catch {
          throw Error("host-identity-replacement-rollback-failed", "Host identity replacement failed and rollback did not complete.");
        }
        throw Error("host-identity-replacement-not-distinct", "The replacement Host identity was not distinct.");
      }
      // Returns the public form, without privateKeyRef.
      return publicIdentity;
    }
  }

  /// <summary>
  /// Pairs a controller in three persisted steps: pending with an approval marker, trusted with the
  /// marker, then trusted without it. Between steps the owner context is resolved again. It must
  /// keep the same account id and epoch and still list the controller exactly; any change revokes
  /// the record and throws.
  /// </summary>
  public JsonObject TrustPairedDevice(
    JsonObject controllerIdentity,
    IReadOnlyList<string> grantedCapabilities,
    PairedDeviceOwnerContextProvider currentOwnerContext
  ) {
    ArgumentNullException.ThrowIfNull(controllerIdentity);
    ArgumentNullException.ThrowIfNull(grantedCapabilities);
    // The identity must be well formed and self-consistent, with roles exactly ["controller"], and
    // the capability list must be non-empty and unique, contain visual.view, and hold only active
    // capabilities.
    if (!TrustJs.IsBoundedText(controllerIdentity["deviceId"], 160)
        || !TrustJs.IsBoundedText(controllerIdentity["displayName"], 64)
        || Js.Str(controllerIdentity["platform"]) is not { } controllerPlatform
        || !DevicePlatforms.Contains(controllerPlatform)
        || !TrustJs.StrEq(controllerIdentity["publicKeyAlgorithm"], "ed25519")
        || !RolesExactly(controllerIdentity, "controller")
        || !TrustJs.PublicKeyMatchesFingerprint(
          controllerIdentity["publicKeySpkiBase64"], controllerIdentity["publicKeyFingerprintSha256"]
        )
        || !TrustJs.HasUniqueStrings(grantedCapabilities)
        || grantedCapabilities.Count < 1
        || !grantedCapabilities.Contains("visual.view")
        || !grantedCapabilities.All(RemoteCapabilityPolicy.IsActive))
      throw Error("invalid-pairing-identity", "配对设备身份或权限无效。");

    lock (sync) {
      ThrowIfDisposed();
      var deviceId = Js.Str(controllerIdentity["deviceId"])!;
      var resolvedOwner = ResolveCurrentOwnerContext(currentOwnerContext);
      // The directory must list both this host, as checked in ResolveOwnerContext, and this
      // controller with matching key, algorithm and roles.
      if (resolvedOwner is not { } owner || !DirectoryHasExactController(owner.Context, controllerIdentity))
        throw Error("pairing-owner-context-unavailable", "当前 Host 与 Controller 不在同一有效账号设备目录中。");
      var nextPairedDevices = ClonePairedDevices();
      var existing = nextPairedDevices.FirstOrDefault(item => Js.Str(item["deviceId"]) == deviceId);
      // A known device id may be re-paired only with the same SPKI and fingerprint; a different
      // key is refused instead of replacing the old one.
      if (existing != null
          && (!TrustJs.StrictEquals(existing["publicKeyFingerprintSha256"], controllerIdentity["publicKeyFingerprintSha256"])
              || !TrustJs.StrictEquals(existing["publicKeySpkiBase64"], controllerIdentity["publicKeySpkiBase64"])))
        throw Error("pairing-identity-collision", "设备 ID 已绑定其他公钥，已拒绝替换。");
      var nowText = NowIso();
      var ownerAccountId = owner.Checkpoint.AccountId;
      // Re-pairing under the same owner keeps lastConnectedAt, and keeps pairedAt if the old
      // record was trusted; a new owner starts both fresh.
      var sameOwner = existing != null && Js.Str(existing["ownerAccountId"]) == ownerAccountId;
      // Every pairing starts pending, with LAN-only transport and no revocation; relay has to be
      // enabled separately through SetPairedRelayAllowed.
      var pairedDevice = new JsonObject {
        ["deviceId"] = deviceId,
        ["ownerAccountId"] = ownerAccountId,
        ["displayName"] = TrustJs.SafeDisplayName(Js.Str(controllerIdentity["displayName"])),
        ["platform"] = controllerIdentity["platform"]!.DeepClone(),
        ["publicKeySpkiBase64"] = controllerIdentity["publicKeySpkiBase64"]!.DeepClone(),
        ["publicKeyFingerprintSha256"] = controllerIdentity["publicKeyFingerprintSha256"]!.DeepClone(),
        ["trustState"] = "pending",
        ["allowedTransports"] = TrustJs.StringArray(["lan"]),
        ["grantedCapabilities"] = TrustJs.StringArray(grantedCapabilities),
        ["pairedAt"] = sameOwner && TrustJs.StrEq(existing!["trustState"], "trusted") ? existing["pairedAt"]?.DeepClone() : nowText,
        ["lastConnectedAt"] = sameOwner ? existing!["lastConnectedAt"]?.DeepClone() : null,
        ["revokedAt"] = null
      };
      // Assign overwrites the cloned existing record in place, so the record keeps its position in
      // the list.
      if (existing != null) TrustJs.Assign(existing, pairedDevice);
      else nextPairedDevices.Add(pairedDevice);

      // Pairing switches the listen policy to lan-paired. The settings file is written here,
      // before the approval steps, while the in-memory settings field is replaced only after the
      // final check passes.
      var connection = (JsonObject)settings["connection"]!;
      var needsListenPolicyMigration = !TrustJs.StrEq(connection["listenPolicy"], "lan-paired");
      var nextSettings = needsListenPolicyMigration
        ? TrustJs.Spread(settings, new JsonObject { ["connection"] = TrustJs.Spread(connection, new JsonObject { ["listenPolicy"] = "lan-paired" }) })
        : TrustJs.Clone(settings);
      if (needsListenPolicyMigration)
        files.WriteJsonAtomic(Path.Combine(rootPath, SettingsFile), nextSettings, true);

      // Marker naming the device, owner and epoch. ValidatePairList revokes the marked device on
      // the next load, so an approval interrupted while the marker is on disk never leaves that
      // device trusted.
      var marker = new JsonObject { ["deviceId"] = deviceId, ["ownerAccountId"] = ownerAccountId, ["accountEpoch"] = owner.Checkpoint.AccountEpoch };
      var pairedPath = Path.Combine(rootPath, PairedDevicesFile);
      void PersistPairedDevices(JsonObject? markerValue)
        => files.WriteJsonAtomic(pairedPath, PairedCollection(nextPairedDevices, markerValue), true);
      // Marks the record revoked, makes the revoked list the live list, persists it without the
      // marker, then throws the given error. If that write fails the error code changes; when the
      // last successful write still carried the marker, the next load revokes the device anyway.
      JsonObject RevokeAndFail(string code, string message) {
        pairedDevice["trustState"] = "revoked";
        pairedDevice["revokedAt"] = NowIso();
        TrustJs.Assign(nextPairedDevices.First(item => Js.Str(item["deviceId"]) == deviceId), pairedDevice);
        pairedDevices = nextPairedDevices;
        try {
          PersistPairedDevices(null);
        } catch (Exception) {
          throw Error("pairing-fail-closed-persist-failed", message + " 撤销落盘失败；未完成事务标记会在重启时继续隔离。 (Error)");
        }
        throw Error(code, message);
      }
      PersistPairedDevices(marker);
      // First recheck, made once the pending record and the marker are on disk.
      var beforeApproval = ResolveCurrentOwnerContext(currentOwnerContext);
      if (beforeApproval == null || !SameOwnerCheckpoint(owner.Checkpoint, beforeApproval.Value.Checkpoint) || !DirectoryHasExactController(beforeApproval.Value.Context, controllerIdentity))
        return RevokeAndFail("pairing-owner-context-changed", "配对批准期间账号或设备目录发生变化，已拒绝并撤销。");

      // The trusted state is written while the marker is still present.
      pairedDevice["trustState"] = "trusted";
      pairedDevice["revokedAt"] = null;
      TrustJs.Assign(nextPairedDevices.First(item => Js.Str(item["deviceId"]) == deviceId), pairedDevice);
      PersistPairedDevices(marker);
      var beforeCommit = ResolveCurrentOwnerContext(currentOwnerContext);
      if (beforeCommit == null || !SameOwnerCheckpoint(owner.Checkpoint, beforeCommit.Value.Checkpoint) || !DirectoryHasExactController(beforeCommit.Value.Context, controllerIdentity))
        return RevokeAndFail("pairing-owner-context-changed", "配对批准期间账号或设备目录发生变化，已拒绝并撤销。");
      // Clearing the marker is the commit point; the recheck after it can still revoke.
      PersistPairedDevices(null);
      var afterCommit = ResolveCurrentOwnerContext(currentOwnerContext);
      if (afterCommit == null || !SameOwnerCheckpoint(owner.Checkpoint, afterCommit.Value.Checkpoint) || !DirectoryHasExactController(afterCommit.Value.Context, controllerIdentity))
        return RevokeAndFail("pairing-owner-context-changed", "配对提交期间账号或设备目录发生变化，已拒绝并撤销。");

      // All checks passed: the settings and the list become live, and the device is authorized for
      // the epoch seen at the last check.
      settings = nextSettings;
      pairedDevices = nextPairedDevices;
      pairedOwnerEpochs[deviceId] = afterCommit.Value.Checkpoint.AccountEpoch;
      return TrustJs.Clone(pairedDevice);
    }
  }

  /// <summary>
  /// Returns a clone of the record only when it is authorized for the given owner context; a null
  /// context, or a device with no epoch recorded in memory, yields null.
  /// </summary>
  public JsonObject? GetTrustedPairedDevice(string deviceId, PairedDeviceOwnerContext? ownerContext) {
    lock (sync) {
      var paired = pairedDevices.FirstOrDefault(item => Js.Str(item["deviceId"]) == deviceId && PairedDeviceIsAuthorized(item, ownerContext));
      return paired == null ? null : TrustJs.Clone(paired);
    }
  }

  /// <summary>
  /// Authorized means the in-memory epoch for the device equals the context's current epoch and the
  /// record passes PairedDeviceMatchesOwnerDirectory. Example: epoch 3 recorded at pairing and a
  /// context now at epoch 4 give false until ReconcilePairedOwnerContext records 4.
  /// </summary>
  bool PairedDeviceIsAuthorized(JsonObject paired, PairedDeviceOwnerContext? ownerContext) {
    var current = ResolveOwnerContext(ownerContext);
    return current.HasValue
      && ownerContext != null
      && pairedOwnerEpochs.TryGetValue(Js.Str(paired["deviceId"])!, out var epoch)
      && epoch == current.Value.AccountEpoch
      && PairedDeviceMatchesOwnerDirectory(paired, ownerContext);
  }

  /// <summary>
  /// Directory match without the epoch: trusted and unrevoked, owned by the context's account,
  /// granted visual.view with all capabilities active, and listed exactly as a controller in the
  /// directory.
  /// </summary>
  bool PairedDeviceMatchesOwnerDirectory(JsonObject paired, PairedDeviceOwnerContext? ownerContext) {
    var current = ResolveOwnerContext(ownerContext);
    return current.HasValue
      && ownerContext != null
      && TrustJs.StrEq(paired["trustState"], "trusted")
      && TrustJs.IsNull(paired, "revokedAt")
      && Js.Str(paired["ownerAccountId"]) == current.Value.AccountId
      && TrustJs.Includes(paired["grantedCapabilities"], "visual.view")
      && paired["grantedCapabilities"] is JsonArray capabilities
      && capabilities.All(RemoteCapabilityPolicy.IsActive)
      && DirectoryHasExactController(ownerContext, paired);
  }

  /// <summary>
  /// Switches transports between LAN only and LAN plus relay for a device authorized under the
  /// current owner. Turning relay off also revokes that peer's active grants. The owner is resolved
  /// again after the writes, and a change at that point throws paired-owner-context-changed.
  /// </summary>
  public JsonObject SetPairedRelayAllowed(
    string deviceId, bool allowed, PairedDeviceOwnerContextProvider currentOwnerContext
  ) {
    if (deviceId == null || !TrustJs.DeviceIdPattern().IsMatch(deviceId))
      throw Error("invalid-relay-policy", "公网连接策略无效。");
    lock (sync) {
      ThrowIfDisposed();
      var owner = ResolveCurrentOwnerContext(currentOwnerContext);
      if (owner is null || GetTrustedPairedDevice(deviceId, owner.Value.Context) is null)
        throw Error("paired-device-not-found", "未找到当前账号可修改的已配对设备。");
      var nextPairedDevices = ClonePairedDevices();
      // First cannot fail here, because GetTrustedPairedDevice found this id in the same list
      // under the same lock.
      var paired = nextPairedDevices.First(item => Js.Str(item["deviceId"]) == deviceId);
      paired["allowedTransports"] = TrustJs.StringArray(allowed
        ? ["lan", "relay"] : new List<string> { "lan" });
      files.WriteJsonAtomic(Path.Combine(rootPath, PairedDevicesFile), PairedCollection(nextPairedDevices, null), true);
      pairedDevices = nextPairedDevices;
      if (!allowed) {
        var nextGrants = CloneSessionGrants();
        RevokeActiveSessionGrantsForPeer(nextGrants, deviceId, NowIso());
        files.WriteJsonAtomic(Path.Combine(rootPath, SessionGrantsFile), GrantCollection(nextGrants), true);
        sessionGrants = nextGrants;
      }
      var resolvedOwner = ResolveCurrentOwnerContext(currentOwnerContext);
      if (resolvedOwner is null || !SameOwnerCheckpoint(owner.Value.Checkpoint, resolvedOwner.Value.Checkpoint)
        || GetTrustedPairedDevice(deviceId, resolvedOwner.Value.Context) is null)
        throw Error("paired-owner-context-changed", "修改连接策略期间账号或设备目录发生变化。");
      return TrustJs.Clone(paired);
    }
  }

  /// <summary>
  /// Needs no owner context. Revoking an already revoked record writes nothing and only drops its
  /// epoch. Otherwise the pair file is written first, then every active grant for the peer gets the
  /// same revokedAt and the grants file is written.
  /// </summary>
  public JsonObject RevokePairedDevice(string deviceId, DateTimeOffset? now = null) {
    if (deviceId == null || !TrustJs.DeviceIdPattern().IsMatch(deviceId))
      throw Error("invalid-paired-device", "要撤销的配对设备无效。");
    lock (sync) {
      ThrowIfDisposed();
      var nextPairedDevices = ClonePairedDevices();
      var paired = nextPairedDevices.FirstOrDefault(item => Js.Str(item["deviceId"]) == deviceId)
        ?? throw Error("paired-device-not-found", "未找到要撤销的配对设备。");
      if (TrustJs.StrEq(paired["trustState"], "revoked") && !TrustJs.IsNull(paired, "revokedAt")) {
        pairedOwnerEpochs.TryRemove(deviceId, out _);
        return TrustJs.Clone(paired);
      }
      // An explicit now takes precedence over the store clock.
      var revokedAt = JsDate.ToIsoString(now?.ToUnixTimeMilliseconds() ?? nowMs());
      paired["trustState"] = "revoked";
      paired["revokedAt"] = revokedAt;
      files.WriteJsonAtomic(Path.Combine(rootPath, PairedDevicesFile), PairedCollection(nextPairedDevices, null), true);
      pairedDevices = nextPairedDevices;
      pairedOwnerEpochs.TryRemove(deviceId, out _);
      var nextGrants = CloneSessionGrants();
      RevokeActiveSessionGrantsForPeer(nextGrants, deviceId, revokedAt);
      files.WriteJsonAtomic(Path.Combine(rootPath, SessionGrantsFile), GrantCollection(nextGrants), true);
      sessionGrants = nextGrants;
      return TrustJs.Clone(paired);
    }
  }

  /// <summary>
  /// Sets revokedAt on each unrevoked grant for the peer in the given list and returns how many
  /// changed; grants already revoked keep their original time.
  /// </summary>
  static int RevokeActiveSessionGrantsForPeer(List<JsonObject> grants, string deviceId, string revokedAt) {
    var revoked = 0;
    foreach (var grant in grants) {
      if (Js.Str(grant["peerDeviceId"]) != deviceId || !TrustJs.IsNull(grant, "revokedAt")) continue;
      grant["revokedAt"] = revokedAt;
      revoked++;
    }
    return revoked;
  }

  /// <summary>
  /// True when some pair is authorized for the context, allows LAN and grants visual.view.
  /// GetTrustedPairedDevice takes sync again, which works because the lock is reentrant.
  /// </summary>
  public bool HasTrustedLanController(PairedDeviceOwnerContext? ownerContext) {
    lock (sync) {
      return pairedDevices.Any(item => GetTrustedPairedDevice(Js.Str(item["deviceId"])!, ownerContext) is not null
        && TrustJs.Includes(item["allowedTransports"], "lan")
        && TrustJs.Includes(item["grantedCapabilities"], "visual.view"));
    }
  }

  /// <summary>
  /// Sets listenPolicy to lan-paired only when the owner resolves, at least one authorized LAN
  /// controller exists, and the policy is not lan-paired yet; otherwise it does nothing.
  /// </summary>
  public void MigrateTrustedLanListenPolicy(PairedDeviceOwnerContextProvider currentOwnerContext) {
    lock (sync) {
      ThrowIfDisposed();
      var owner = ResolveCurrentOwnerContext(currentOwnerContext);
      var connection = (JsonObject)settings["connection"]!;
      if (owner is null || !HasTrustedLanController(owner.Value.Context) || TrustJs.StrEq(connection["listenPolicy"], "lan-paired"))
        return;
      var nextSettings = TrustJs.Spread(settings, new JsonObject { ["connection"] = TrustJs.Spread(connection, new JsonObject { ["listenPolicy"] = "lan-paired" }) });
      files.WriteJsonAtomic(Path.Combine(rootPath, SettingsFile), nextSettings, true);
      settings = nextSettings;
    }
  }

  /// <summary>
  /// Brings disk and memory in line with the current owner context. Trusted, unrevoked pairs that
  /// no longer match the directory are revoked; if the provider fails or returns an unusable
  /// context, that means every trusted pair. The epoch map is then rebuilt, and grants whose peer
  /// is not authorized afterwards are revoked. Returns both counts.
  /// </summary>
  public PairedOwnerReconciliation ReconcilePairedOwnerContext(
    PairedDeviceOwnerContextProvider currentOwnerContext,
    DateTimeOffset? now = null
  ) {
    lock (sync) {
      ThrowIfDisposed();
      var resolvedOwner = ResolveCurrentOwnerContext(currentOwnerContext);
      var owner = resolvedOwner?.Context;
      var revokedAt = JsDate.ToIsoString(now?.ToUnixTimeMilliseconds() ?? nowMs());
      var nextPairedDevices = ClonePairedDevices();
      var revokedPairs = 0;
      foreach (var paired in nextPairedDevices) {
        if (!TrustJs.StrEq(paired["trustState"], "trusted") || !TrustJs.IsNull(paired, "revokedAt") || PairedDeviceMatchesOwnerDirectory(paired, owner)) continue;
        paired["trustState"] = "revoked";
        paired["revokedAt"] = revokedAt;
        revokedPairs++;
      }
      if (revokedPairs > 0) {
        files.WriteJsonAtomic(Path.Combine(rootPath, PairedDevicesFile), PairedCollection(nextPairedDevices, null), true);
        pairedDevices = nextPairedDevices;
      }
      // Clearing before refilling drops epochs of devices that are gone or no longer match, and
      // stamps every matching device with the current epoch.
      pairedOwnerEpochs.Clear();
      if (resolvedOwner is { } ownerToken) foreach (var paired in nextPairedDevices) {
        if (PairedDeviceMatchesOwnerDirectory(paired, ownerToken.Context)) pairedOwnerEpochs[Js.Str(paired["deviceId"])!] = ownerToken.Checkpoint.AccountEpoch;
      }
      // Computed after the epochs are refilled, so a peer counts as active only if it matched just
      // now.
      var activePaired = new HashSet<string>(nextPairedDevices.Where(paired => PairedDeviceIsAuthorized(paired, owner)).Select(paired => Js.Str(paired["deviceId"])!), StringComparer.Ordinal);
      var nextGrants = CloneSessionGrants();
      var revokedGrants = 0;
      foreach (var grant in nextGrants) {
        if (!TrustJs.IsNull(grant, "revokedAt") || activePaired.Contains(Js.Str(grant["peerDeviceId"])!)) continue;
        grant["revokedAt"] = revokedAt;
        revokedGrants++;
      }
      if (revokedGrants > 0) {
        files.WriteJsonAtomic(Path.Combine(rootPath, SessionGrantsFile), GrantCollection(nextGrants), true);
        sessionGrants = nextGrants;
      }
      return new(revokedPairs, revokedGrants);
    }
  }

  /// <summary>
  /// Removes each capability that RemoteCapabilityPolicy.IsActive rejects from the paired records,
  /// revokes unrevoked grants that carry any such capability, and turns off the three agent-control
  /// flags under aiCoding. Each file is written only when its content changed, in the order pairs,
  /// grants, settings.
  /// </summary>
  public AgentBridgeRetirement RetireAgentBridgeCapabilities(DateTimeOffset? now = null) {
    lock (sync) {
      ThrowIfDisposed();
      var nextPairs = ClonePairedDevices();
      var adjustedPairs = 0;
      foreach (var paired in nextPairs) {
        var capabilities = (JsonArray)paired["grantedCapabilities"]!;
        // Example: ["visual.view", X], where X is inactive, becomes ["visual.view"] and counts as
        // one adjusted pair.
        var stable = capabilities.Where(RemoteCapabilityPolicy.IsActive).Select(node => Js.Str(node)!).ToList();
        if (stable.Count != capabilities.Count) {
          paired["grantedCapabilities"] = TrustJs.StringArray(stable);
          adjustedPairs++;
        }
      }
      var revokedAt = JsDate.ToIsoString(now?.ToUnixTimeMilliseconds() ?? nowMs());
      var nextGrants = CloneSessionGrants();
      var revokedGrants = 0;
      foreach (var grant in nextGrants) {
        if (!TrustJs.IsNull(grant, "revokedAt") || !((JsonArray)grant["capabilities"]!).Any(capability => !RemoteCapabilityPolicy.IsActive(capability))) continue;
        grant["revokedAt"] = revokedAt;
        revokedGrants++;
      }
      var aiCoding = (JsonObject)settings["aiCoding"]!;
      // Comparing with true treats false and a missing value alike, so settings change only when
      // at least one flag is on.
      var hadAgentControl = Js.Bool(aiCoding["workspaceWrite"]) == true
        || Js.Bool(aiCoding["fixedActions"]) == true
        || Js.Bool(aiCoding["restrictedTerminal"]) == true;
      var nextSettings = hadAgentControl
        ? TrustJs.Spread(settings, new JsonObject { ["aiCoding"] = TrustJs.Spread(aiCoding, new JsonObject {
            ["workspaceWrite"] = false,
            ["fixedActions"] = false,
            ["restrictedTerminal"] = false
          }) })
        : TrustJs.Clone(settings);
      if (adjustedPairs > 0) {
        files.WriteJsonAtomic(Path.Combine(rootPath, PairedDevicesFile), PairedCollection(nextPairs, null), true);
        pairedDevices = nextPairs;
      }
      if (revokedGrants > 0) {
        files.WriteJsonAtomic(Path.Combine(rootPath, SessionGrantsFile), GrantCollection(nextGrants), true);
        sessionGrants = nextGrants;
      }
      if (hadAgentControl) {
        files.WriteJsonAtomic(Path.Combine(rootPath, SettingsFile), nextSettings, true);
        settings = nextSettings;
      }
      return new(adjustedPairs, revokedGrants, hadAgentControl);
    }
  }

  /// <summary>
  /// Stores a grant for a peer authorized under the current owner. The steps are: validate, prune,
  /// write lastConnectedAt to the pair file, recheck the owner, write the grants, and recheck
  /// again. A change found after the grants write marks the new grant revoked, writes that, and
  /// throws.
  /// </summary>
  public void RecordSessionGrant(JsonObject grant, PairedDeviceOwnerContextProvider currentOwnerContext) {
    ArgumentNullException.ThrowIfNull(grant);
    lock (sync) {
      ThrowIfDisposed();
      var resolvedOwner = ResolveCurrentOwnerContext(currentOwnerContext);
      var peerDeviceId = Js.Str(grant["peerDeviceId"]);
      var paired = resolvedOwner is { } owner && peerDeviceId is not null
        ? GetTrustedPairedDevice(peerDeviceId, owner.Context)
        : null;
      if (resolvedOwner is not { } resolved || paired is null || !ValidNewGrant(grant, paired))
        throw Error("invalid-session-grant", "短时会话授权无效。");
      var grantId = Js.Str(grant["id"])!;
      var nextGrants = CloneSessionGrants();
      var now = nowMs();
      // Revoked and expired grants are dropped from the copy before the capacity check, so the
      // 1,024 limit, which matches ValidateGrantList's cap, counts only live grants; a duplicate
      // id among them is refused too.
      nextGrants.RemoveAll(item => !TrustJs.IsNull(item, "revokedAt") || JsDate.Parse(Js.Str(item["expiresAt"])) <= now);
      if (nextGrants.Count >= 1024 || nextGrants.Any(item => Js.Str(item["id"]) == grantId))
        throw Error("session-grant-capacity", "短时会话授权记录已满或重复。");
      nextGrants.Add(TrustJs.Clone(grant));
      var pairs = ClonePairedDevices();
      // The pair's lastConnectedAt becomes the grant's issuedAt and is persisted before the grant
      // itself.
      pairs.First(item => Js.Str(item["deviceId"]) == peerDeviceId)["lastConnectedAt"] = grant["issuedAt"]!.DeepClone();
      files.WriteJsonAtomic(Path.Combine(rootPath, PairedDevicesFile), PairedCollection(pairs, null), true);
      pairedDevices = pairs;
      var beforeGrantWrite = ResolveCurrentOwnerContext(currentOwnerContext);
      if (beforeGrantWrite is null || !SameOwnerCheckpoint(resolved.Checkpoint, beforeGrantWrite.Value.Checkpoint) || GetTrustedPairedDevice(peerDeviceId!, beforeGrantWrite.Value.Context) is null)
        throw Error("paired-owner-context-changed", "记录会话授权期间账号或设备目录发生变化。");
      var path = Path.Combine(rootPath, SessionGrantsFile);
      files.WriteJsonAtomic(path, GrantCollection(nextGrants), true);
      if (ResolveCurrentOwnerContext(currentOwnerContext) is not { } afterGrantWrite
        || !SameOwnerCheckpoint(resolved.Checkpoint, afterGrantWrite.Checkpoint)
        || GetTrustedPairedDevice(peerDeviceId!, afterGrantWrite.Context) is null) {
        var persistedGrant = nextGrants.FirstOrDefault(item => Js.Str(item["id"]) == grantId);
        if (persistedGrant != null) persistedGrant["revokedAt"] = NowIso();
        files.WriteJsonAtomic(path, GrantCollection(nextGrants), true);
        sessionGrants = nextGrants;
        throw Error("paired-owner-context-changed", "记录会话授权期间账号或设备目录发生变化，授权已撤销。");
      }
      sessionGrants = nextGrants;
    }
  }

  /// <summary>
  /// A new grant needs an id starting with grant_, unique active capabilities that the pair already
  /// holds, confirmation local-user, no revokedAt, and ISO timestamps with expiresAt strictly after
  /// issuedAt. Example: issued at 10:00 and expiring at 10:00 fails, while expiring at 10:05
  /// passes. A missing id or non-array capabilities throws InvalidOperationException instead of
  /// returning false.
  /// </summary>
  static bool ValidNewGrant(JsonObject grant, JsonObject paired) {
    if ((Js.Str(grant["id"]) ?? throw new InvalidOperationException("TypeError: grant.id.startsWith is not a function")).StartsWith("grant_", StringComparison.Ordinal) is false)
      return false;
    if (grant["capabilities"] is not JsonArray capabilities)
      throw new InvalidOperationException("TypeError: values.every is not a function");
    if (!TrustJs.HasUniqueStrings(capabilities)
      || capabilities.Count < 1
      || !capabilities.All(capability => RemoteCapabilityPolicy.IsActive(capability) && TrustJs.Includes(paired["grantedCapabilities"], Js.Str(capability)!))
      || !TrustJs.StrEq(grant["confirmation"], "local-user")
      || !TrustJs.IsNull(grant, "revokedAt")
      || !TrustJs.IsIsoTimestamp(grant["issuedAt"])
      || !TrustJs.IsIsoTimestamp(grant["expiresAt"]))
      return false;
    return JsDate.Parse(Js.Str(grant["expiresAt"])) > JsDate.Parse(Js.Str(grant["issuedAt"]));
  }

  /// <summary>
  /// Both setters go through SetConnectionFlag and return a copy of the full settings.
  /// </summary>
  public JsonObject SetLanDiscoveryEnabled(bool enabled) => SetConnectionFlag("lanDiscovery", enabled);
  public JsonObject SetBypassVpnForRemoteTraffic(bool enabled)
    => SetConnectionFlag("bypassVpnForRemoteTraffic", enabled);

  /// <summary>
  /// Writes a boolean under connection[key], then swaps the settings field; a failed write leaves
  /// memory unchanged.
  /// </summary>
  JsonObject SetConnectionFlag(string key, bool enabled) {
    lock (sync) {
      ThrowIfDisposed();
      var connection = TrustJs.Spread((JsonObject)settings["connection"]!, new JsonObject { [key] = enabled });
      var next = TrustJs.Spread(settings, new JsonObject { ["connection"] = connection });
      files.WriteJsonAtomic(Path.Combine(rootPath, SettingsFile), next, true);
      settings = next;
      return TrustJs.Clone(next);
    }
  }

  /// <summary>
  /// Builds a snapshot under the lock. A grant is listed only when it is unrevoked and unexpired,
  /// includes visual.view with all capabilities active, and its peer is authorized under the given
  /// context, so without a context no grant is listed. Paired devices are listed in full, revoked
  /// ones included. Disposal is not checked.
  /// </summary>
  public JsonObject GetStatus(PairedDeviceOwnerContext? ownerContext = null) {
    lock (sync) {
      var now = nowMs();
      JsonArray safeGrants = new();
      foreach (var grant in sessionGrants) {
        if (TrustJs.IsNull(grant, "revokedAt")
          && JsDate.Parse(Js.Str(grant["expiresAt"])) > now
          && TrustJs.Includes(grant["capabilities"], "visual.view")
          && grant["capabilities"] is JsonArray grantCapabilities
          && grantCapabilities.All(RemoteCapabilityPolicy.IsActive)
          && GetTrustedPairedDevice(Js.Str(grant["peerDeviceId"])!, ownerContext) is not null) safeGrants.Add(TrustJs.Clone(grant));
      }
      // The secureStorage backend and the currentAccess block are fixed values, not read from the
      // stored state.
      return new JsonObject {
        ["protocolVersion"] = RemoteControlProtocolVersion,
        ["identity"] = PublicIdentity(identity),
        ["settings"] = TrustJs.Clone(settings),
        ["pairedDevices"] = new JsonArray([.. pairedDevices.Select(item => (JsonNode)TrustJs.Clone(item))]),
        ["sessionGrants"] = safeGrants,
        ["secureStorage"] = new JsonObject { ["available"] = secureStorageAvailable, ["backend"] = "electron-safe-storage" },
        ["currentAccess"] = new JsonObject {
          ["mode"] = "development-ephemeral-token",
          ["pairedIdentityRequired"] = false,
          ["unattendedAccess"] = false
        }
      };
    }
  }

  (PairedDeviceOwnerContext Context, OwnerCheckpoint Checkpoint)? ResolveCurrentOwnerContext(
    PairedDeviceOwnerContextProvider provider
  ) {
    // Calls the provider once. An exception from it is treated like an absent context and yields
    // null, as does a context that ResolveOwnerContext rejects.
    PairedDeviceOwnerContext? context;
    OwnerCheckpoint? checkpoint;
    try { context = provider(); }
    catch { return null; }
    checkpoint = ResolveOwnerContext(context);
    return context is not null && checkpoint is { } resolved ? (context, resolved) : null;
  }

  /// <summary>
  /// Validates a context against this host: the epoch must be a non-negative safe integer,
  /// accountId must match the pattern, and devices must be an array. The checkpoint pairs that
  /// epoch with the account id.
  /// </summary>
  OwnerCheckpoint? ResolveOwnerContext(PairedDeviceOwnerContext? context) {
    if (context is null
        || !JsJson.IsSafeInteger(context.AccountEpoch)
        || context.AccountEpoch < 0
        || context.Directory is null
        || !TrustJs.AccountIdPattern().IsMatch(TrustJs.JsStringOf(context.Directory, "accountId"))
        || context.Directory["devices"] is not JsonArray devices)
      return null;
    // Compares against the in-memory identity, so after ReplaceRevokedIdentityOnDisk the directory
    // must still list the loaded identity, unrevoked, with the same ed25519 SPKI and fingerprint
    // and roles exactly ["host"], for contexts to resolve.
    var self = FindDevice(devices, identity["deviceId"]);
    if (self is null || !TrustJs.IsNull(self, "revokedAt") || !TrustJs.StrEq(self["publicKeyAlgorithm"], "ed25519")
      || !self.ContainsKey("publicKeySpkiBase64") || !TrustJs.StrictEquals(self["publicKeySpkiBase64"], identity["publicKeySpkiBase64"])
      || !self.ContainsKey("publicKeyFingerprintSha256") || !TrustJs.StrictEquals(self["publicKeyFingerprintSha256"], identity["publicKeyFingerprintSha256"])
      || !RolesExactly(self, "host"))
      return null;
    return new OwnerCheckpoint(context.AccountEpoch, Js.JsString(context.Directory["accountId"]));
  }

  /// <summary>
  /// Exact match of a directory entry to an identity or paired record: unrevoked, ed25519, same
  /// SPKI and fingerprint with both keys present, and roles exactly ["controller"]. A non-array
  /// devices field throws instead of returning false.
  /// </summary>
  static bool DirectoryHasExactController(PairedDeviceOwnerContext context, JsonObject identityLike) {
    if (context.Directory["devices"] is not JsonArray devices)
      throw new InvalidOperationException("TypeError: devices.find is not a function");
    var device = FindDevice(devices, identityLike["deviceId"]);
    return device is not null
      && TrustJs.IsNull(device, "revokedAt")
      && TrustJs.StrEq(device["publicKeyAlgorithm"], "ed25519")
      && device.ContainsKey("publicKeySpkiBase64")
      && TrustJs.StrictEquals(device["publicKeySpkiBase64"], identityLike["publicKeySpkiBase64"])
      && device.ContainsKey("publicKeyFingerprintSha256")
      && TrustJs.StrictEquals(device["publicKeyFingerprintSha256"], identityLike["publicKeyFingerprintSha256"])
      && RolesExactly(device, "controller");
  }

  /// <summary>
  /// Returns the first object whose deviceId strictly equals the given node; non-object entries are
  /// skipped, but a null entry throws.
  /// </summary>
  static JsonObject? FindDevice(JsonArray devices, JsonNode? deviceId) {
    foreach (var node in devices)
      if (node == null) throw new InvalidOperationException("TypeError: Cannot read properties of null (reading 'deviceId')");
      else if (node is JsonObject obj && obj.TryGetPropertyValue("deviceId", out var value) && TrustJs.StrictEquals(value, deviceId)) return obj;
    return null;
  }

  /// <summary>
  /// A missing or null roles property throws; a non-array, or any array other than the single given
  /// role, returns false.
  /// </summary>
  static bool RolesExactly(JsonObject value, string role) {
    if (!value.TryGetPropertyValue("roles", out var roles) || roles == null) throw new InvalidOperationException("TypeError: Cannot read properties of undefined (reading 'length')");
    return roles is JsonArray array && array.Count == 1 && Js.Str(array[0]) == role;
  }

  /// <summary>
  /// Epoch and account id must both be equal, so a bump of the epoch alone counts as a change.
  /// </summary>
  static bool SameOwnerCheckpoint(OwnerCheckpoint left, OwnerCheckpoint right)
    => left.AccountEpoch == right.AccountEpoch && left.AccountId == right.AccountId;

  /// <summary>
  /// Deep copies, so edits to them never touch the live lists until they are swapped in.
  /// </summary>
  List<JsonObject> ClonePairedDevices() => pairedDevices.Select(TrustJs.Clone).ToList();
  List<JsonObject> CloneSessionGrants() => sessionGrants.Select(TrustJs.Clone).ToList();

  /// <summary>
  /// Schema 2 file; approvalInProgress is a copy of the marker or null, and ValidatePairList reads
  /// it back on load.
  /// </summary>
  static JsonObject PairedCollection(List<JsonObject> items, JsonObject? marker) => new() {
    ["schemaVersion"] = PairedDevicesSchemaVersion,
    ["approvalInProgress"] = marker?.DeepClone(),
    ["items"] = new JsonArray(items.Select(item => (JsonNode?)item.DeepClone()).ToArray())
  };

  /// <summary>
  /// The grants file stays at schema 1, the only version ValidateGrantList accepts.
  /// </summary>
  static JsonObject GrantCollection(List<JsonObject> items) => new() {
    ["schemaVersion"] = 1,
    ["items"] = new JsonArray(items.Select(item => (JsonNode?)item.DeepClone()).ToArray())
  };

  /// <summary>
  /// Drops privateKeyRef and reports the running appVersion, even when the stored record still
  /// holds an older one.
  /// </summary>
  JsonObject PublicIdentity(JsonObject stored) {
    var copy = TrustJs.Clone(stored);
    copy.Remove("privateKeyRef");
    copy["appVersion"] = appVersion;
    return copy;
  }

  /// <summary>
  /// Callers treat a null result as no stored file; an unreadable file raises
  /// local-state-unreadable with the file name.
  /// </summary>
  static JsonNode? ReadJson(string filePath) => TrustFileSystem.ReadJson(filePath,
    () => Error("local-state-unreadable", "无法读取本地设备状态：" + Path.GetFileName(filePath)));

  /// <summary>
  /// Maps runtime platform names to the identity vocabulary; anything else becomes unknown, which
  /// HostPlatforms still accepts.
  /// </summary>
  public static string PlatformName(string nodePlatform) => nodePlatform switch {
    "win32" => "windows",
    "darwin" => "macos",
    "linux" => "linux",
    _ => "unknown"
  };

  void ThrowIfDisposed() {
    ObjectDisposedException.ThrowIf(disposed, this);
  }

  /// <summary>
  /// Idempotent. Zeroes the seed under the lock, so no signature is in progress, and disposes the
  /// protector only if Open created it.
  /// </summary>
  public void Dispose() {
    lock (sync) {
      if (disposed)
        return;
      disposed = true;
      CryptographicOperations.ZeroMemory(identitySeed);
      ownedProtector?.Dispose();
    }
  }

  /// <summary>
  /// Defaults used for new installs, migration and validation; listenPolicy starts as loopback
  /// until a pairing switches it, and all agent-control flags start off.
  /// </summary>
  public static JsonObject CreateDefaultAppSettings(string displayName) => new() {
    ["schemaVersion"] = 1,
    ["device"] = new JsonObject {
      ["displayName"] = TrustJs.SafeDisplayName(displayName),
      ["roles"] = TrustJs.StringArray(["host"]),
      ["startAtLogin"] = false,
      ["runInBackground"] = true
    },
    ["connection"] = new JsonObject {
      ["lanDiscovery"] = true,
      ["listenPolicy"] = "loopback",
      ["relay"] = "disabled",
      ["bypassVpnForRemoteTraffic"] = true
    },
    ["security"] = new JsonObject {
      ["requirePairingConfirmation"] = true,
      ["unattendedAccess"] = false,
      ["defaultGrantPreset"] = "ai-assisted"
    },
    ["remote"] = new JsonObject { ["preferredFps"] = 30, ["defaultPaneLayout"] = "single", ["clipboardEnabled"] = true },
    ["aiCoding"] = new JsonObject {
      ["workspaceWrite"] = false,
      ["fixedActions"] = false,
      ["restrictedTerminal"] = false,
      ["evidenceRetention"] = "host-session"
    },
    ["transfer"] = new JsonObject { ["conflictPolicy"] = "keep-both", ["maximumFileBytes"] = 268435456, ["automaticCleanup"] = "disabled" },
    ["diagnostics"] = new JsonObject { ["redactedExportEnabled"] = true }
  };

  /// <summary>
  /// Accepts only schemaVersion 0. The display name comes from the legacy file or the hostname;
  /// preferredFps, defaultPaneLayout, clipboardEnabled and maximumFileBytes are validated when
  /// present and copied over the defaults. Example: {schemaVersion: 0, preferredFps: 60} yields the
  /// defaults with remote.preferredFps set to 60.
  /// </summary>
  internal static JsonObject MigrateLegacySettings(JsonNode? value, string hostname) {
    if (value is not JsonObject legacy || Js.Num(value["schemaVersion"]) != 0)
      throw Error("unsupported-settings-version", "旧版设置格式不受支持，未执行迁移。");
    var defaults = CreateDefaultAppSettings(Js.Str(value["displayName"]) ?? hostname);
    if (legacy.ContainsKey("preferredFps") && (Js.Num(value["preferredFps"]) is not { } fps || !Fps.Contains(fps))
      || legacy.ContainsKey("defaultPaneLayout") && (Js.Str(value["defaultPaneLayout"]) is not { } pane || !PaneLayouts.Contains(pane))
      || legacy.ContainsKey("clipboardEnabled") && Js.Bool(value["clipboardEnabled"]) is null
      || legacy.ContainsKey("maximumFileBytes") && (!JsJson.IsInteger(Js.Num(value["maximumFileBytes"])) || Js.Num(value["maximumFileBytes"]) < 1))
      throw Error("invalid-settings", "旧版设置字段无效，未执行迁移。");
    var remote = new JsonObject();
    foreach (var key in new[] { "preferredFps", "defaultPaneLayout", "clipboardEnabled" })
      if (legacy.ContainsKey(key)) remote[key] = value[key]!.DeepClone();
    var transfer = new JsonObject();
    if (legacy.ContainsKey("maximumFileBytes")) transfer["maximumFileBytes"] = value["maximumFileBytes"]!.DeepClone();
    return TrustJs.Spread(defaults, new JsonObject {
      ["remote"] = TrustJs.Spread((JsonObject)defaults["remote"]!, remote),
      ["transfer"] = TrustJs.Spread((JsonObject)defaults["transfer"]!, transfer)
    });
  }

  /// <summary>
  /// Requires schema 1, all seven sections as objects, and at most 128 × 1024 = 131,072 characters
  /// of serialized JSON, then checks each known field against its allowed values.
  /// </summary>
  internal static JsonObject ValidateSettings(JsonNode? value) {
    if (value is not JsonObject root || Js.Num(root["schemaVersion"]) != 1)
      throw Error("unsupported-settings-version", "本地设置版本不受支持。");
    if (root["device"] is not JsonObject device || Js.Str(device["displayName"]) is not { } displayName
      || device["roles"] is not JsonArray roles || root["connection"] is not JsonObject connection
      || root["security"] is not JsonObject security || root["remote"] is not JsonObject remote
      || root["aiCoding"] is not JsonObject aiCoding || root["transfer"] is not JsonObject transfer
      || root["diagnostics"] is not JsonObject diagnostics)
      throw Error("invalid-settings", "本地设置结构无效。");
    if (Js.Stringify(root).Length > 128 * 1024)
      throw Error("invalid-settings", "本地设置字段无效。");
    var settings = CreateDefaultAppSettings(displayName);
    // Roles may mix host and controller, and an empty array passes too, because Create later
    // forces them to ["host"]; relay must be disabled and unattendedAccess false.
    if (!roles.All(role => Js.Str(role) is "host" or "controller")
      || Js.Bool(device["startAtLogin"]) == null || Js.Bool(device["runInBackground"]) == null
      || Js.Bool(connection["lanDiscovery"]) == null || !ListenPolicies.Contains(TrustJs.JsStringOf(connection, "listenPolicy"))
      || !TrustJs.StrEq(connection["relay"], "disabled")
      || connection.ContainsKey("bypassVpnForRemoteTraffic") && Js.Bool(connection["bypassVpnForRemoteTraffic"]) == null
      || Js.Bool(security["requirePairingConfirmation"]) == null || Js.Bool(security["unattendedAccess"]) != false
      || !GrantPresets.Contains(TrustJs.JsStringOf(security, "defaultGrantPreset"))
      || !Fps.Contains(TrustJs.ToNumber(remote, "preferredFps")) || !PaneLayouts.Contains(TrustJs.JsStringOf(remote, "defaultPaneLayout"))
      || Js.Bool(remote["clipboardEnabled"]) == null
      || Js.Bool(aiCoding["workspaceWrite"]) is null || Js.Bool(aiCoding["fixedActions"]) is null || Js.Bool(aiCoding["restrictedTerminal"]) is null
      || !TrustJs.StrEq(aiCoding["evidenceRetention"], "host-session")
      || !TrustJs.StrEq(transfer["conflictPolicy"], "keep-both")
      || !JsJson.IsInteger(Js.Num(transfer["maximumFileBytes"])) || TrustJs.ToNumber(transfer, "maximumFileBytes") < 1
      || !TrustJs.StrEq(transfer["automaticCleanup"], "disabled") || Js.Bool(diagnostics["redactedExportEnabled"]) is null)
      throw Error("invalid-settings", "本地设置字段无效。");
    // Stored sections replace the default sections whole, and unknown top-level keys are kept. The
    // display name is sanitized, and connection is merged over the default connection, so a
    // missing bypassVpnForRemoteTraffic becomes true.
    JsonObject merged = TrustJs.Spread(settings, root);
    merged["device"] = TrustJs.Spread((JsonObject)root["device"]!, new JsonObject { ["displayName"] = TrustJs.SafeDisplayName(displayName) });
    merged["connection"] = TrustJs.Spread((JsonObject)settings["connection"]!, connection);
    return merged;
  }

  /// <summary>
  /// Checks every field of the stored identity, then decodes the SPKI and requires it to parse, to
  /// re-encode to the same base64 text and to hash to the stored fingerprint, so a non-canonical
  /// encoding is rejected.
  /// </summary>
  internal static JsonObject ValidateIdentity(JsonNode? value) {
    if (value is not JsonObject root || Js.Num(root["schemaVersion"]) != 1 || Js.Str(root["deviceId"]) == null || Js.Str(root["displayName"]) == null
        || Js.Str(root["publicKeySpkiBase64"]) is not { } spkiBase64 || Js.Str(root["publicKeyFingerprintSha256"]) is not { } fingerprint
        || !TrustJs.StrEq(root["publicKeyAlgorithm"], "ed25519") || !TrustJs.StrEq(root["privateKeyRef"], PrivateKeyRef)
        || root["roles"] is not JsonArray roles || !TrustJs.IsBoundedText(root["deviceId"], 160) || !TrustJs.IsBoundedText(root["displayName"], 64)
        || !HostPlatforms.Contains(TrustJs.JsStringOf(root, "platform")) || !TrustJs.IsBoundedText(root["appVersion"], 64)
        || roles.Count == 0 || !TrustJs.HasUniqueStrings(roles) || !roles.All(role => DeviceRoles.Contains(Js.JsString(role)))
        || !TrustJs.Base64Pattern().IsMatch(spkiBase64) || !TrustJs.FingerprintPattern().IsMatch(fingerprint)
        || !TrustJs.IsIsoTimestamp(root["createdAt"]) || !TrustJs.IsIsoTimestamp(root["updatedAt"]))
      throw Error("invalid-device-identity", "本地设备身份结构无效。");
    var spki = NodeBase64.Decode(spkiBase64);
    if (!TrustJs.IsParsableSpki(spki) || Convert.ToBase64String(spki) != spkiBase64 || TrustJs.Fingerprint(spki) != fingerprint)
      throw Error("invalid-device-identity", "设备公开密钥或指纹无效。");
    return TrustJs.Clone(root);
  }

  /// <summary>
  /// Accepts schema 1 with at most 32 string values of at most 65,536 characters each; the envelope
  /// is returned as is, not cloned.
  /// </summary>
  internal static JsonObject ValidateSecretEnvelope(JsonNode? value) {
    if (value is JsonObject root && Js.Num(root["schemaVersion"]) == 1
      && root["values"] is JsonObject values && values.Count <= 32
      && values.All(pair => Js.Str(pair.Value) is { } ciphertext && ciphertext.Length <= 64 * 1024))
      return root;
    throw Error("invalid-secret-envelope", "设备密钥存储结构无效。");
  }

  /// <summary>
  /// Account epoch and id captured when an owner context resolves; compared to detect changes
  /// between steps.
  /// </summary>
  private readonly record struct OwnerCheckpoint(double AccountEpoch, string AccountId);

  /// <summary>
  /// Load result: the normalized records, whether the file must be rewritten, and the ids revoked
  /// during this load.
  /// </summary>
  internal sealed record PairedDeviceLoad(List<JsonObject> Items, bool RewriteRequired, HashSet<string> NewlyRevokedPeerIds);

  /// <summary>
  /// A missing file yields an empty list flagged for rewrite. Schema 1 or 2 is accepted with at
  /// most 256 records, and schema 1 always requires a rewrite to schema 2.
  /// </summary>
  internal static PairedDeviceLoad ValidatePairList(JsonNode? value, string migrationTime) {
    if (value == null) return new(new(), true, new(StringComparer.Ordinal));
    var schemaNumber = value is JsonObject schemaObject ? Js.Num(schemaObject["schemaVersion"]) : null;
    if (value is not JsonObject root || schemaNumber is not (1 or PairedDevicesSchemaVersion)
      || root["items"] is not JsonArray array || array.Count > 256)
      throw Error("invalid-paired-devices", "配对设备列表无效。");
    var v1 = schemaNumber == 1;
    var rewriteRequired = v1;
    var newlyRevokedPeerIds = new HashSet<string>(StringComparer.Ordinal);
    // Only schema 2 can carry a marker. A present marker must be well formed, and any marker
    // forces a rewrite, which drops it.
    var approvalMarker = schemaNumber == PairedDevicesSchemaVersion ? root["approvalInProgress"] : null;
    if (approvalMarker is not null) {
      if (approvalMarker is not JsonObject marker
          || !TrustJs.DeviceIdPattern().IsMatch(TrustJs.JsStringOf(marker, "deviceId"))
          || !TrustJs.AccountIdPattern().IsMatch(TrustJs.JsStringOf(marker, "ownerAccountId"))
          || !JsJson.IsSafeInteger(Js.Num(marker["accountEpoch"]))
          || Js.Num(marker["accountEpoch"]) < 0)
        throw Error("invalid-paired-devices", "配对批准事务标记无效。");
      rewriteRequired = true;
    }
    var items = new List<JsonObject>();
    foreach (var node in array) {
      if (node is not JsonObject stored)
        throw Error("invalid-paired-devices", "配对设备记录包含无效或重复字段。");
      var ownerNode = stored["ownerAccountId"];
      if (ownerNode != null && (Js.Str(ownerNode) is not { } ownerId || !TrustJs.AccountIdPattern().IsMatch(ownerId))
        || !TrustJs.IsBoundedText(stored["deviceId"], 160) || !TrustJs.IsBoundedText(stored["displayName"], 64)
        || !DevicePlatforms.Contains(TrustJs.JsStringOf(stored, "platform"))
        || !TrustJs.PublicKeyMatchesFingerprint(stored["publicKeySpkiBase64"], stored["publicKeyFingerprintSha256"])
        || !TrustStates.Contains(TrustJs.JsStringOf(stored, "trustState"))
        || stored["allowedTransports"] is not JsonArray allowed || !TrustJs.HasUniqueStrings(allowed)
        || !allowed.All(transport => Transports.Contains(Js.JsString(transport)))
        || stored["grantedCapabilities"] is not JsonArray capabilities
        || !TrustJs.HasUniqueStrings(capabilities)
        || !capabilities.All(RemoteCapabilityPolicy.IsSessionGrantCapability)
        || !TrustJs.IsIsoTimestamp(stored["pairedAt"])
        || !TrustJs.IsNullableIsoTimestamp(stored, "lastConnectedAt")
        || !TrustJs.IsNullableIsoTimestamp(stored, "revokedAt"))
        throw Error("invalid-paired-devices", "配对设备记录包含无效或重复字段。");
      // ownerAccountId is always set, to null when absent, so later code can read it the same way
      // for every record.
      var item = TrustJs.Spread(stored, new JsonObject { ["ownerAccountId"] = ownerNode?.DeepClone() });
      var deviceId = Js.Str(item["deviceId"])!;
      // Revoked on load: non-revoked schema 1 records, trusted records without an owner, the
      // record named by an approval marker, and every pending record. Example: a schema 2 trusted
      // record with an owner and no marker stays trusted.
      if (v1 && !TrustJs.StrEq(item["trustState"], "revoked") || TrustJs.StrEq(item["trustState"], "trusted") && item["ownerAccountId"] == null
          || approvalMarker is JsonObject && TrustJs.StrictEquals(item["deviceId"], ((JsonObject)approvalMarker)["deviceId"])
          || TrustJs.StrEq(item["trustState"], "pending")) {
        item["trustState"] = "revoked";
        // An existing revokedAt is kept; only a missing one gets the migration time.
        item["revokedAt"] ??= migrationTime;
        newlyRevokedPeerIds.Add(deviceId);
        rewriteRequired = true;
      }
      // A trusted record with a revokedAt is contradictory and rejects the whole file.
      if (TrustJs.StrEq(item["trustState"], "trusted") && !TrustJs.IsNull(item, "revokedAt"))
        throw Error("invalid-paired-devices", "可信配对记录不能同时被撤销。");
      if (TrustJs.StrEq(item["trustState"], "revoked") && TrustJs.IsNull(item, "revokedAt")) {
        item["revokedAt"] = migrationTime;
        newlyRevokedPeerIds.Add(deviceId);
        rewriteRequired = true;
      }
      if (!stored.ContainsKey("ownerAccountId")) rewriteRequired = true;
      items.Add(item);
    }
    // Duplicate device ids reject the whole file.
    if (!TrustJs.HasUniqueStrings(items.Select(item => Js.Str(item["deviceId"])!)))
      throw Error("invalid-paired-devices", "配对设备记录包含无效或重复字段。");
    return new(items, rewriteRequired, newlyRevokedPeerIds);
  }

  /// <summary>
  /// A missing file yields an empty list. Requires schema 1 and at most 1,024 items, each with ISO
  /// times, bounded ids, unique capabilities accepted by IsSessionGrantCapability, a local-user or
  /// unattended-policy confirmation, and expiresAt after issuedAt; ids must be unique across the
  /// list.
  /// </summary>
  internal static List<JsonObject> ValidateGrantList(JsonNode? value) {
    if (value == null) return new();
    if (value is not JsonObject root || Js.Num(root["schemaVersion"]) != 1
      || root["items"] is not JsonArray array || array.Count > 1024)
      throw Error("invalid-session-grants", "会话授权列表无效。");
    if (!array.All(node => node is JsonObject item && TrustJs.IsIsoTimestamp(item["issuedAt"]) && TrustJs.IsIsoTimestamp(item["expiresAt"])
        && TrustJs.IsBoundedText(item["id"], 160) && TrustJs.IsBoundedText(item["peerDeviceId"], 160)
        && item["capabilities"] is JsonArray capabilities && TrustJs.HasUniqueStrings(capabilities)
        && capabilities.All(RemoteCapabilityPolicy.IsSessionGrantCapability)
        && (TrustJs.StrEq(item["confirmation"], "local-user") || TrustJs.StrEq(item["confirmation"], "unattended-policy"))
        && TrustJs.IsNullableIsoTimestamp(item, "revokedAt")
        && JsDate.Parse(Js.Str(item["expiresAt"])) > JsDate.Parse(Js.Str(item["issuedAt"]))) || !TrustJs.HasUniqueStrings(array.Select(item => Js.Str(((JsonObject)item)["id"])!)))
      throw Error("invalid-session-grants", "会话授权记录包含无效或重复字段。");
    // Returns deep copies of the stored items.
    return array.Select(item => TrustJs.Clone((JsonObject)item)).ToList();
  }
}
