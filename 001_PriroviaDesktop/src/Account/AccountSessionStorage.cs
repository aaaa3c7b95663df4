/*
 * Asynchronous contracts for the stored account session: one encrypts strings to bytes and
 * decrypts them back, the other reads, writes and deletes a serialized record.
 */
namespace Prirovia.Desktop.Account;

// Protects the stored account session.
public interface IAccountSessionSecretProtector
{
    Task<bool> IsAvailable();
    Task<byte[]> EncryptString(string value);
    Task<string> DecryptString(byte[] value);
}

public interface ISecureAccountSessionStorage
{
    Task<object> Read();
    Task Write(string serializedRecord);
    Task Delete();
}
