using System.Text;
using Prirovia.Desktop.Account;
using Xunit;

namespace Prirovia.Desktop.Tests.Account;

public class SessionVaultTests
{
    /// <summary>
    /// XOR with 0x5A undoes itself, so decrypt reverses encrypt. "available" covers the locked
    /// case.
    /// </summary>
    sealed class Protector(bool available) : IAccountSessionSecretProtector
    {
        public Task<bool> IsAvailable() => Task.FromResult(available);
        public Task<byte[]> EncryptString(string value) => Task.FromResult(Encoding.UTF8.GetBytes(value).Select(b => (byte)(b ^ 0x5A)).ToArray());
        public Task<string> DecryptString(byte[] value) => Task.FromResult(Encoding.UTF8.GetString(value.Select(b => (byte)(b ^ 0x5A)).ToArray()));
    }

    /// <summary>
    /// The record is a Prirovia refresh session issued through phone login, with its masked phone.
    /// </summary>
    static readonly AccountSessionSecretRecord Record = new AccountSessionSecretRecord("prirovia", "account_test0001", "session_test0001",
        new string('r', 32), "2026-01-01T00:00:00.000Z", "2026-01-01T00:30:00.000Z", "2026-01-02T00:00:00.000Z", "2026-01-01T00:00:00.000Z")
    { CredentialKind = AccountSessionSecretRecord.PriroviaKind, IssuedVia = "phone-login", MaskedPhone = "138****5678" };

    [Fact]
    public async Task SessionIsKeptEncryptedAndRefusedWhenAlteredOrLocked()
    {
        // The "account" folder does not exist yet, so Save has to create it.
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "account", "session.encrypted.json");
        var vault = new AccountSessionVault(new EncryptedFileAccountSessionStorage(file, new Protector(true)));

        await vault.Save(Record);
        Assert.Equal(Record, await vault.Load());
        // The refresh token must never appear in the file as plain text.
        Assert.DoesNotContain(new string('r', 32), File.ReadAllText(file));

        // Same file, but the protector reports it cannot run, so Load refuses instead of reading.
        var locked = new AccountSessionVault(new EncryptedFileAccountSessionStorage(file, new Protector(false)));
        Assert.Equal("account-session-safe-storage-unavailable", (await Assert.ThrowsAsync<AccountDeviceContractException>(locked.Load)).Code);
        // One space is put at the start of the ciphertext string. That alone must be refused as a
        // bad envelope.
        File.WriteAllText(file, File.ReadAllText(file).Replace("\"ciphertextBase64\":\"", "\"ciphertextBase64\":\" "));
        Assert.Equal("invalid-account-session-envelope", (await Assert.ThrowsAsync<AccountDeviceContractException>(vault.Load)).Code);

        // After Clear, Load gives null rather than an error.
        await vault.Clear();
        Assert.Null(await vault.Load());
    }
}
