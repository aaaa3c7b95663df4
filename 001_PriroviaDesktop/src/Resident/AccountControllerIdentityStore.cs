/*
 * Keeps a separate Ed25519 controller identity for each signed-in account in a JSON bank file, and
 * exposes the active identity and its signer. The constructor builds an unassigned legacy record
 * from the ControllerIdentityStore's identity and its stored encrypted key, then switches to the
 * bank's selected record if the bank file exists. SelectAccount hashes the account id into a key,
 * marks that key active and saves. ResolveLegacyConflict, ConfirmClaim and ReplaceRemoved act on
 * the selection it returned, and throw a selection-changed error if the bank on disk no longer
 * matches it. Each change goes through Save, which validates, writes, rereads and compares before
 * swapping the current key, and all public members share one lock.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Prirovia.Desktop.Account;
using Prirovia.Desktop.Crypto;
using Prirovia.Desktop.Host.Trust;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Resident;

public sealed class AccountControllerIdentityStore : IAccountControllerIdentity
{
    public const string FileName = "controller-account-identities-v1.json";
    /// <summary>
    /// The bank may hold at most 64 account records, and both the file read and the serialized save
    /// are capped at 256 * 1024 = 262,144 bytes.
    /// </summary>
    private const int MaxAccounts = 64, MaxBytes = 256 * 1024;
    private readonly string path, hostname, appVersion;
    private readonly ISecretProtector protector;
    private readonly Func<DateTimeOffset> clock;
    private readonly Action<string, System.Text.Json.Nodes.JsonNode> write;
    /// <summary>
    /// Record built from the ControllerIdentityStore; it is copied into a new bank as
    /// "unassignedLegacy" when no bank file exists yet.
    /// </summary>
    private readonly System.Text.Json.Nodes.JsonObject legacy;
    /// <summary>
    /// Holds the bank last confirmed by Save or read in the constructor; it is cleared to null when
    /// a save fails.
    /// </summary>
    private System.Text.Json.Nodes.JsonObject? bank;
    /// <summary>
    /// The key whose identity and signer the public members expose; it starts as the legacy key and
    /// changes only in Save.
    /// </summary>
    private Key current;
    private readonly object gate = new();
    /// <summary>
    /// Decode requires the decrypted blob to start with these 16 bytes, and Generate puts them
    /// before the 32-byte seed, so stored blobs are exactly 48 bytes.
    /// </summary>
    private static readonly byte[] Pkcs8Prefix = new byte[]
    {
        0x30, 0x2e, 0x02, 0x01, 0x00, 0x30, 0x05, 0x06, 0x03, 0x2b, 0x65, 0x70, 0x04, 0x22, 0x04, 0x20,
    };

    public AccountControllerIdentityStore(ControllerIdentityStore original, ISecretProtector protector, string hostname, string appVersion, Func<DateTimeOffset>? clock = null, Action<string, System.Text.Json.Nodes.JsonNode>? write = null)
    {
        this.protector = protector; this.hostname = hostname; this.appVersion = appVersion;
        this.clock = clock ?? (() => DateTimeOffset.UtcNow); this.write = write ?? ControllerIdentityStore.WriteJsonAtomic;
        path = Path.Combine(original.Root, FileName);
        // A missing "controller.identity.ed25519" value makes construction fail with the
        // unavailable error.
        var key = JsJson.Str(Read(Path.Combine(original.Root, "controller-secrets.json"))["values"]?["controller.identity.ed25519"])
            ?? throw Invalid();
        legacy = new()
        {
            ["identity"] = original.Identity.DeepClone(),
            ["ciphertext"] = key,
        };
        // The legacy key is decoded even when a bank exists, so a legacy key that can't be
        // decrypted or verified stops construction.
        current = Decode(legacy);
        // Without a bank file the store stays on the legacy key; the file is first written by
        // SelectAccount.
        if (!File.Exists(path))
        {
            return;
        }
        else
        {
            bank = ReadBank();
            current = Decode(Selected(bank));
        }
    }

    public System.Text.Json.Nodes.JsonObject Identity
    {
        // The identity is returned as a deep clone, so callers can't change the stored node.
        get { lock (gate) return (System.Text.Json.Nodes.JsonObject)current.Identity.DeepClone(); }
    }

    public Ed25519DeviceSigner Signer
    {
        get { lock (gate) return current.Signer; }
    }

    public DesktopDeviceClaim CurrentClaim()
    {
        lock (gate) return Claim(current);
    }

    public AccountControllerIdentitySelection SelectAccount(string accountId)
    {
        // The id must be "account_" followed by 8 to 160 letters, digits, underscores or hyphens;
        // "account_abc12345" passes and "account_abc" is rejected.
        if (!Regex.IsMatch(accountId, @"\Aaccount_[A-Za-z0-9_-]{8,160}\z")) throw Invalid();
        // The key is the lowercase hex SHA-256 of the prefixed id, 64 characters long, so it
        // passes IsSha256Hex in Validate.
        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("prirovia-controller-account-v1:" + accountId))).ToLowerInvariant();
        lock (gate)
        {
            var data = LoadOrCreate(key);
            var accounts = (System.Text.Json.Nodes.JsonObject)data["accounts"]!;
            // An account with no record yet, while a legacy record is unassigned, gets the legacy
            // identity through Selected's fallback instead of a new one, until ConfirmClaim or
            // ResolveLegacyConflict settles it.
            var legacySelected = accounts[key] is null && data["unassignedLegacy"] is System.Text.Json.Nodes.JsonObject;
            if (accounts[key] is null && !legacySelected)
            {
                // The capacity check applies only when a new record would be added.
                if (accounts.Count >= MaxAccounts)
                    throw new AccountDeviceContractException("account-identity-capacity", "此设备保存的账号已达上限，请联系支持。");
                accounts[key] = Generate();
            }

            data["activeAccountKey"] = key;
            // Refresh edits the selected record in place, so the new appVersion is part of what
            // Save writes.
            Refresh(Selected(data));
            Save(data);
            // This runs after Save because Selection reads current, which Save has just updated.
            return Selection(key, legacySelected);
        }
    }

    /// <summary>
    /// Gives the account a freshly generated record in place of the legacy one, which stays
    /// unassigned; after Save, Selected returns the new record, so the result carries a new device
    /// id and UsesUnassignedLegacy false.
    /// </summary>
    public AccountControllerIdentitySelection ResolveLegacyConflict(AccountControllerIdentitySelection selected)
    {
        lock (gate)
        {
            var data = RequireCurrent(selected);
            if (!selected.UsesUnassignedLegacy
                || data["unassignedLegacy"] is not System.Text.Json.Nodes.JsonObject
                || ((System.Text.Json.Nodes.JsonObject)data["accounts"]!).ContainsKey(selected.AccountKey))
            {
                throw Changed();
            }

            var accounts = (System.Text.Json.Nodes.JsonObject)data["accounts"]!;
            if (accounts.Count >= MaxAccounts)
                throw new AccountDeviceContractException("account-identity-capacity", "此设备保存的账号已达上限，请联系支持。");
            accounts[selected.AccountKey] = Generate();
            Save(data);
            return Selection(selected.AccountKey, false);
        }
    }

    /// <summary>
    /// Moves a deep clone of the legacy record into the account's slot and clears unassignedLegacy;
    /// the selected identity stays the same, and a non-legacy selection returns after the staleness
    /// check.
    /// </summary>
    public void ConfirmClaim(AccountControllerIdentitySelection selected)
    {
        lock (gate)
        {
            var data = RequireCurrent(selected);
            if (!selected.UsesUnassignedLegacy) return;
            var accounts = (System.Text.Json.Nodes.JsonObject)data["accounts"]!;
            if (accounts.Count >= MaxAccounts)
                throw new AccountDeviceContractException("account-identity-capacity", "此设备保存的账号已达上限，请联系支持。");
            if (accounts.ContainsKey(selected.AccountKey) || data["unassignedLegacy"] is not System.Text.Json.Nodes.JsonObject legacyRecord)
                throw Changed();
            accounts[selected.AccountKey] = legacyRecord.DeepClone();
            data["unassignedLegacy"] = null;
            Save(data);
        }
    }

    /// <summary>
    /// Replaces the account's identity with a generated one: for a legacy selection the legacy
    /// record is discarded, otherwise the existing account record is overwritten.
    /// </summary>
    public AccountControllerIdentitySelection ReplaceRemoved(AccountControllerIdentitySelection selected)
    {
        lock (gate)
        {
            var data = RequireCurrent(selected);
            var accounts = (System.Text.Json.Nodes.JsonObject)data["accounts"]!;
            if (selected.UsesUnassignedLegacy)
            {
                if (accounts.ContainsKey(selected.AccountKey) || data["unassignedLegacy"] is not System.Text.Json.Nodes.JsonObject)
                    throw Changed();
                if (accounts.Count >= MaxAccounts)
                    throw new AccountDeviceContractException("account-identity-capacity", "此设备保存的账号已达上限，请联系支持。");
                data["unassignedLegacy"] = null;
            }
            else
            {
                if (!accounts.ContainsKey(selected.AccountKey))
                    throw Changed();
            }

            accounts[selected.AccountKey] = Generate();
            Save(data);
            return Selection(selected.AccountKey, false);
        }
    }

    private AccountControllerIdentitySelection Selection(string key, bool legacySelected)
        => new(key, JsJson.Str(current.Identity["deviceId"])!, legacySelected, Claim(current));

    /// <summary>
    /// Each claim keeps the Key it was built from, so a later switch of current doesn't change
    /// claims already handed out.
    /// </summary>
    private static DesktopDeviceClaim Claim(Key key) => new(
        () => Task.FromResult((System.Text.Json.Nodes.JsonObject)key.Identity.DeepClone()),
        payload => Task.FromResult(key.Signer.SignPayload(payload))
    );

    /// <summary>
    /// Rereads the bank from disk and throws Changed if the active key or the selected device id
    /// differs from the selection, for example after another SelectAccount; a missing or unreadable
    /// file surfaces as Invalid through Read.
    /// </summary>
    private System.Text.Json.Nodes.JsonObject RequireCurrent(AccountControllerIdentitySelection selected)
    {
        var data = ReadBank();
        if (JsJson.Str(data["activeAccountKey"])!= selected.AccountKey
            || JsJson.Str(Selected(data)["identity"]?["deviceId"]) != selected.DeviceId)
            throw Changed();
        return data;
    }

    /// <summary>
    /// The new bank lives only in memory until Save writes it.
    /// </summary>
    private System.Text.Json.Nodes.JsonObject LoadOrCreate(string key)
    {
        if (!File.Exists(path))
        {
            return new()
            {
                ["schemaVersion"] = 1, ["activeAccountKey"] = key,
                ["unassignedLegacy"] = legacy.DeepClone(),
                ["accounts"] = new System.Text.Json.Nodes.JsonObject(),
            };
        }
        return ReadBank();
    }

    /// <summary>
    /// Falls back to the unassigned legacy record whenever the active key has no account record,
    /// and throws if neither exists.
    /// </summary>
    private static System.Text.Json.Nodes.JsonObject Selected(System.Text.Json.Nodes.JsonObject data)
    {
        var key = JsJson.Str(data["activeAccountKey"]) ?? throw Invalid();
        return data["accounts"]?[key] as System.Text.Json.Nodes.JsonObject
            ?? data["unassignedLegacy"] as System.Text.Json.Nodes.JsonObject
            ?? throw Invalid();
    }

    private System.Text.Json.Nodes.JsonObject ReadBank()
    {
        var data = Read(path);
        Validate(data);
        return data;
    }

    /// <summary>
    /// Size is checked before parsing; a missing file, an I/O or parse error, or a root that isn't
    /// an object all become the unavailable error.
    /// </summary>
    private static System.Text.Json.Nodes.JsonObject Read(string file)
    {
        try
        {
            if (new FileInfo(file).Length > MaxBytes) throw Invalid();
            return System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(file, Encoding.UTF8)) as System.Text.Json.Nodes.JsonObject ?? throw Invalid();
        }
        catch (AccountDeviceContractException) { throw; }
        catch { throw Invalid(); }
    }

    /// <summary>
    /// Checks schema version 1, a hex active key and at most 64 accounts, decodes every record
    /// (decrypting and testing each key), requires device ids and fingerprints to be unique across
    /// accounts and the legacy record, and requires Selected to resolve.
    /// </summary>
    private void Validate(System.Text.Json.Nodes.JsonObject data)
    {
        if (JsJson.Num(data["schemaVersion"]) != 1 || !IsSha256Hex(JsJson.Str(data["activeAccountKey"]))
            || data["accounts"] is not System.Text.Json.Nodes.JsonObject accounts || accounts.Count > MaxAccounts) throw Invalid();
        var ids = new HashSet<string>(); var prints = new HashSet<string>();
        foreach (var item in accounts)
        {
            if (!IsSha256Hex(item.Key))
                throw Invalid();
            ValidateRecord(item.Value);
        }
        if (data["unassignedLegacy"] is not null) ValidateRecord(data["unassignedLegacy"]);
        Selected(data);
        void ValidateRecord(System.Text.Json.Nodes.JsonNode? node)
        {
            var record = node as System.Text.Json.Nodes.JsonObject ?? throw Invalid();
            // The signer exists only to prove the record decodes, so it is disposed right after
            // the uniqueness check.
            var key = Decode(record); using (key.Signer)
            {
                if (!ids.Add(JsJson.Str(key.Identity["deviceId"])!) || !prints.Add(JsJson.Str(key.Identity["publicKeyFingerprintSha256"])!))
                    throw Invalid();
            }
        }
    }

    private void Save(System.Text.Json.Nodes.JsonObject next)
    {
        Validate(next);
        // Validation and the size check run before the try, so they fail with the unavailable
        // error rather than the persistence error.
        if (Encoding.UTF8.GetByteCount(next.ToJsonString()) > MaxBytes) throw Invalid();
        try
        {
            write(path, next);
            // The written file is read back and must deep-equal what was meant to be written, or
            // the save counts as failed.
            var actual = ReadBank();
            if (!System.Text.Json.Nodes.JsonNode.DeepEquals(actual, next)) throw Invalid();
            bank = actual;
            Key key = Decode(Selected(actual));
            // When the selected identity hasn't changed, the fresh signer is disposed and current
            // is kept; otherwise current switches to the new key.
            if (System.Text.Json.Nodes.JsonNode.DeepEquals(current.Identity, key.Identity))
                key.Signer.Dispose();
            else
                current = key;
        }
        catch
        {
            bank = null;
            throw new AccountDeviceContractException("account-identity-persistence-failed", "设备身份未能安全保存，请重试；请勿清除数据。");
        }
    }

    private sealed record Key(System.Text.Json.Nodes.JsonObject Identity, Ed25519DeviceSigner Signer);

    /// <summary>
    /// Requires an identity accepted by VerifyPublicIdentity for "controller", platform "windows"
    /// and a ciphertext of 1 to 16,383 characters. The ciphertext is base64, decrypted by the
    /// protector into a base64 string of the 48-byte blob. A signature over a fixed check string
    /// must verify against the identity's own SPKI, so a key that doesn't match its public identity
    /// is rejected.
    /// </summary>
    private Key Decode(System.Text.Json.Nodes.JsonObject record)
    {
        if (record["identity"] is not System.Text.Json.Nodes.JsonObject pub || !ControllerIdentityStore.VerifyPublicIdentity(pub, "controller")
            || JsJson.Str(pub["platform"]) != "windows" || JsJson.Str(record["ciphertext"]) is not { Length: > 0 and < 16384 } stored) throw Invalid();
        byte[]? seed = null;
        try
        {
            var pkcs8 = Convert.FromBase64String(protector.DecryptString(Convert.FromBase64String(stored)));
            if (pkcs8.Length != 48 || !pkcs8.AsSpan(0, 16).SequenceEqual(Pkcs8Prefix)) throw Invalid();
            seed = pkcs8[16..]; CryptographicOperations.ZeroMemory(pkcs8);
            var copy = (System.Text.Json.Nodes.JsonObject)pub.DeepClone(); var signer = new Ed25519DeviceSigner(copy, seed);
            if (!Ed25519Spki.Verify(JsJson.Str(copy["publicKeySpkiBase64"]), "prirovia-account-controller-key-check-v1", signer.SignPayload("prirovia-account-controller-key-check-v1")))
                throw Invalid();
            return new(copy, signer);
        }
        catch { throw Invalid(); }
        finally { if (seed is not null) CryptographicOperations.ZeroMemory(seed); }
    }

    /// <summary>
    /// Draws a 32-byte random seed and derives the public key and SPKI from it. The fingerprint is
    /// the base64url SHA-256 of the SPKI. The private blob is the prefix plus the seed,
    /// base64-encoded, encrypted by the protector, then base64-encoded again.
    /// </summary>
    private System.Text.Json.Nodes.JsonObject Generate()
    {
        var seed = RandomNumberGenerator.GetBytes(32);
        try
        {
            var spki = Curve25519Ct.Ed25519Spki(Curve25519Ct.Ed25519PublicKey(seed));
            var now = Stamp();
            var identity = new System.Text.Json.Nodes.JsonObject
            {
                ["identity"] = new System.Text.Json.Nodes.JsonObject
                {
                    ["schemaVersion"] = 1,
                    ["deviceId"] = "device_" + Guid.NewGuid().ToString("N"),
                    ["displayName"] = ControllerIdentityStore.SafeName(hostname + " Controller"),
                    ["platform"] = "windows",
                    ["appVersion"] = appVersion,
                    ["roles"] = new System.Text.Json.Nodes.JsonArray((System.Text.Json.Nodes.JsonNode)"controller"),
                    ["publicKeyAlgorithm"] = "ed25519",
                    ["publicKeySpkiBase64"] = Convert.ToBase64String(spki),
                    ["publicKeyFingerprintSha256"] = NodeBase64.EncodeUrl(SHA256.HashData(spki)),
                    ["createdAt"] = now,
                    ["updatedAt"] = now,
                },
            };
            byte[] pkcs8 = [.. Pkcs8Prefix, .. seed];
            var bp = protector.EncryptString(Convert.ToBase64String(pkcs8));
            identity["ciphertext"] = Convert.ToBase64String(bp);
            return identity;
        }
        finally { CryptographicOperations.ZeroMemory(seed); }
    }

    private void Refresh(System.Text.Json.Nodes.JsonObject record)
    {
        var id = (System.Text.Json.Nodes.JsonObject)record["identity"]!;
        // Nothing changes when the version already matches; otherwise appVersion and updatedAt are
        // both updated.
        if (JsJson.Str(id["appVersion"]) == appVersion) return;
        id["appVersion"] = appVersion; id["updatedAt"] = Stamp();
    }

    /// <summary>
    /// The clock is taken in whole Unix milliseconds and formatted as an ISO string by JsDate.
    /// </summary>
    private string Stamp() => JsDate.ToIsoString(Math.Floor((double)clock().ToUnixTimeMilliseconds()));
    private static AccountDeviceContractException Invalid() => new("account-local-device-identity-unavailable", "设备身份暂时无法安全读取，请勿卸载或清除数据。");
    private static AccountDeviceContractException Changed() => new("account-identity-selection-changed", "账号已切换，请重新同步。");
    /// <summary>
    /// Only exactly 64 lowercase hex characters pass, which is why SelectAccount lowercases its
    /// hash.
    /// </summary>
    internal static bool IsSha256Hex(string? s) => s is not null && Regex.IsMatch(s, @"\A[a-f0-9]{64}\z");
}
