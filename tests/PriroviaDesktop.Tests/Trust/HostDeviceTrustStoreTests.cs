using System.Text;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Crypto;
using Prirovia.Desktop.Host.Trust;
using Xunit;

namespace Prirovia.Desktop.Tests.Trust;

/// <summary>A reversible stand-in for the Windows data protection the store is handed.</summary>
internal sealed class TestProtector(bool available = true, byte salt = 0) : ISecretProtector
{
    /// <summary>
    /// Returning false makes the store see no secure storage.
    /// </summary>
    public bool IsAvailable() => available;
    /// <summary>
    /// XOR with a fixed byte and salt is its own inverse. A different salt turns a stored key into
    /// different bytes.
    /// </summary>
    public byte[] EncryptString(string value) => [.. Encoding.UTF8.GetBytes(value).Select(b => (byte)(b ^ 0x5a ^ salt))];
    public string DecryptString(byte[] value) => Encoding.UTF8.GetString([.. value.Select(b => (byte)(b ^ 0x5a ^ salt))]);
}

public sealed class HostDeviceTrustStoreTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own root, and Dispose deletes
    /// it.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("trust-").FullName;
    private string Trust => Path.Combine(root, HostDeviceTrustStore.DeviceTrustDirectory);

    private HostDeviceTrustStore Open(ISecretProtector? protector = null) =>
        HostDeviceTrustStore.Open(root, new HostDeviceTrustOptions { AppVersion = "1.2.3", Hostname = "office-pc", Protector = protector ?? new TestProtector() });

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public void SignsDevicePayloadsWithTheStoredIdentityAndRefusesTamperedOnes()
    {
        string deviceId, spki, signature;
        using (var created = Open())
        {
            deviceId = (string)created.Identity["deviceId"]!;
            spki = (string)created.Identity["publicKeySpkiBase64"]!;
            // The public identity never exposes a reference to the private key.
            Assert.False(created.Identity.ContainsKey("privateKeyRef"));
        }
        // Reopening reads the same key back through the protector.
        using var store = Open();
        IDeviceSigner signer = store;
        Assert.Equal(deviceId, signer.DeviceId);
        signature = signer.SignPayload("{\"a\":1}");
        Assert.True(Ed25519Spki.Verify(spki, "{\"a\":1}", signature));
        Assert.False(Ed25519Spki.Verify(spki, "{\"a\":2}", signature));
        var bad = Convert.FromBase64String(signature);
        bad[0] ^= 1;
        Assert.False(Ed25519Spki.Verify(spki, "{\"a\":1}", Convert.ToBase64String(bad)));
        // An empty payload is refused with a store code rather than signed.
        Assert.Equal("invalid-signing-payload", Assert.Throws<DeviceTrustStoreException>(() => store.SignDevicePayload("")).Code);
        store.Dispose();
        // The store is disposed here and again by the using declaration, so a second Dispose must
        // not throw.
        Assert.Throws<ObjectDisposedException>(() => store.SignDevicePayload("x"));
    }

    [Fact]
    public void RefusesToOpenWithoutSecureStorageOrWithAnIncompleteOrForeignKey()
    {
        Assert.Equal("secure-storage-unavailable", Assert.Throws<DeviceTrustStoreException>(() => Open(new TestProtector(false))).Code);
        // A refused open must leave no trust directory behind.
        Assert.False(Directory.Exists(Trust));
        Open().Dispose();
        // A key that decrypts to something else is refused; the identity is never rotated.
        Assert.Equal("device-key-invalid", Assert.Throws<DeviceTrustStoreException>(() => Open(new TestProtector(salt: 1))).Code);
        // Without the secrets file the identity is incomplete, and the store refuses to open
        // rather than generating a new key.
        File.Delete(Path.Combine(Trust, HostDeviceTrustStore.SecretsFile));
        Assert.Equal("incomplete-device-identity", Assert.Throws<DeviceTrustStoreException>(() => Open()).Code);
    }

    [Fact]
    public void MigratesLegacySettingsAndRevokesPairingsOfTheOldSchema()
    {
        Directory.CreateDirectory(Trust);
        // A schema 0 settings file is migrated on open: preferredFps moves under "remote", and the
        // device roles start with "host".
        File.WriteAllText(Path.Combine(Trust, HostDeviceTrustStore.LegacySettingsFile), "{\"schemaVersion\":0,\"preferredFps\":60}");
        var spki = Curve25519Ct.Ed25519Spki(Curve25519Ct.Ed25519PublicKey(new byte[32]));
        var paired = new JsonObject
        {
            ["deviceId"] = "device_controller1", ["displayName"] = "Laptop", ["platform"] = "windows",
            ["publicKeySpkiBase64"] = Convert.ToBase64String(spki),
            ["publicKeyFingerprintSha256"] = Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(spki)).TrimEnd('=').Replace('+', '-').Replace('/', '_'),
            ["trustState"] = "trusted", ["allowedTransports"] = new JsonArray("lan"), ["grantedCapabilities"] = new JsonArray("visual.view"),
            ["pairedAt"] = "2024-01-01T00:00:00.000Z", ["lastConnectedAt"] = null, ["revokedAt"] = null,
        };
        File.WriteAllText(Path.Combine(Trust, HostDeviceTrustStore.PairedDevicesFile), new JsonObject { ["schemaVersion"] = 1, ["items"] = new JsonArray(paired) }.ToJsonString());
        using (var store = Open())
        {
            Assert.Equal(60, (double)store.Settings["remote"]!["preferredFps"]!);
            Assert.Equal("host", (string)store.Settings["device"]!["roles"]![0]!);
        }
        // The legacy settings file is kept as a backup.
        Assert.True(File.Exists(Path.Combine(Trust, HostDeviceTrustStore.LegacySettingsBackupFile)));
        var pairs = JsonNode.Parse(File.ReadAllText(Path.Combine(Trust, HostDeviceTrustStore.PairedDevicesFile)))!;
        // Pairings are rewritten at schema 2, and entries from the old schema are revoked, not
        // carried over as trusted.
        Assert.Equal(2, (int)pairs["schemaVersion"]!);
        Assert.Equal("revoked", (string)pairs["items"]![0]!["trustState"]!);
        File.WriteAllText(Path.Combine(Trust, HostDeviceTrustStore.SettingsFile), "{\"schemaVersion\":2}");
        // A settings file at schema 2 is refused with a code instead of being read.
        Assert.Equal("unsupported-settings-version", Assert.Throws<DeviceTrustStoreException>(() => Open()).Code);
    }
}
