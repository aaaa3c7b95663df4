using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Crypto;
using Prirovia.Desktop.Migration;
using Xunit;

namespace Prirovia.Desktop.Tests.Migration;

public sealed class ElectronUserDataTests : IDisposable
{
    /// <summary>
    /// Each test instance gets a fresh temporary profile, which Dispose deletes recursively.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("profile-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>Writes a host identity the way the earlier app stored it, sealed with safeStorage's v10 form.</summary>
    private void WriteIdentity(ChromiumSafeStorage storage, byte[] seed, byte[] publishedSeed)
    {
        // seed is the private key that gets sealed; publishedSeed gives the public key written to
        // the identity file. Passing different seeds builds the mismatch case.
        var spki = Curve25519Ct.Ed25519Spki(Curve25519Ct.Ed25519PublicKey(publishedSeed));
        var directory = Directory.CreateDirectory(Path.Combine(root, "device-trust")).FullName;
        File.WriteAllText(Path.Combine(directory, "device-identity.json"), new JsonObject
        {
            ["schemaVersion"] = 1, ["deviceId"] = "device_host000001", ["displayName"] = "Office PC", ["platform"] = "windows", ["appVersion"] = "0.9.0",
            ["roles"] = new JsonArray("host"), ["publicKeyAlgorithm"] = "ed25519", ["publicKeySpkiBase64"] = Convert.ToBase64String(spki),
            ["publicKeyFingerprintSha256"] = Convert.ToBase64String(SHA256.HashData(spki)).TrimEnd('=').Replace('+', '-').Replace('/', '_'),
            ["createdAt"] = "2024-01-01T00:00:00.000Z", ["updatedAt"] = "2024-01-01T00:00:00.000Z", ["privateKeyRef"] = "device.identity.ed25519",
        }.ToJsonString());
        // The seed is appended to a fixed prefix and base64-encoded. The ASCII text of that is
        // what gets sealed.
        var pkcs8 = Convert.ToBase64String([.. Convert.FromHexString("302e020100300506032b657004220420"), .. seed]);
        var sealedKey = Convert.ToBase64String(storage.Encrypt(Encoding.ASCII.GetBytes(pkcs8)));
        File.WriteAllText(Path.Combine(directory, "secrets.json"), new JsonObject { ["schemaVersion"] = 1, ["values"] = new JsonObject { ["device.identity.ed25519"] = sealedKey } }.ToJsonString());
    }

    [Fact]
    public void ReadsTheFormerHostIdentityOnlyWhenItsPrivateKeyMatches()
    {
        using var storage = new ChromiumSafeStorage(RandomNumberGenerator.GetBytes(32));
        var seed = RandomNumberGenerator.GetBytes(32);
        WriteIdentity(storage, seed, seed);
        using (var identity = ElectronUserData.ReadDeviceIdentity(root, ElectronRole.Host, storage))
        {
            Assert.Equal("device_host000001", identity.DeviceId);
            Assert.Equal(seed, identity.PrivateSeed.ToArray());
            // The returned public identity must drop the reference to the sealed secret.
            Assert.False(identity.PublicIdentity.ContainsKey("privateKeyRef"));
        }
        // The sealed key still opens, but it no longer matches the published public key.
        WriteIdentity(storage, seed, RandomNumberGenerator.GetBytes(32));
        Assert.Equal("identity-key-mismatch", Assert.Throws<MigrationDataException>(() => ElectronUserData.ReadDeviceIdentity(root, ElectronRole.Host, storage)).Code);
        using var otherKey = new ChromiumSafeStorage(RandomNumberGenerator.GetBytes(32));
        // With another storage key the sealed value fails authentication. This is reported even
        // though the key would also mismatch.
        Assert.Equal("safe-storage-authentication-failed", Assert.Throws<MigrationDataException>(() => ElectronUserData.ReadDeviceIdentity(root, ElectronRole.Host, otherKey)).Code);
    }

    [Fact]
    public void InventoryReportsWhatTheProfileHoldsWithoutAnOsCryptKey()
    {
        Directory.CreateDirectory(Path.Combine(root, "device-trust"));
        File.WriteAllText(Path.Combine(root, "device-trust", "settings-v1.json"), "{\"schemaVersion\":1}");
        File.WriteAllText(Path.Combine(root, "device-trust", "session-grants.json"), "{\"schemaVersion\":3,\"items\":[]}");
        // No storage key is passed, so the identity is reported invalid rather than read.
        var reports = ElectronMigrationInventory.Inspect(root, ElectronRole.Host).ToDictionary(report => report.Item);
        Assert.Equal(MigrationItemStatus.Absent, reports["os_crypt key"].Status);
        Assert.Equal((MigrationItemStatus.Invalid, "os_crypt key unavailable"), (reports["device identity"].Status, reports["device identity"].Detail));
        Assert.Equal(MigrationItemStatus.Present, reports["Host settings"].Status);
        // A schema version other than the expected one is reported as invalid and named in the
        // detail.
        Assert.Equal((MigrationItemStatus.Invalid, "unexpected schemaVersion 3"), (reports["session grants"].Status, reports["session grants"].Detail));
        Assert.Equal(MigrationItemStatus.Absent, reports["paired devices"].Status);
    }
}
