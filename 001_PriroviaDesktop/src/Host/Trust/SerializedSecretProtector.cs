namespace Prirovia.Desktop.Host.Trust;

/// <summary>
/// Lets one call at a time reach the inner protector, so stores on several threads can share it.
/// The inner protector stays owned by the caller.
/// </summary>
public sealed class SerializedSecretProtector(ISecretProtector inner) : ISecretProtector
{
    private readonly Lock gate = new();

    public bool IsAvailable() { lock (gate) return inner.IsAvailable(); }
    public byte[] EncryptString(string value) { lock (gate) return inner.EncryptString(value); }
    public string DecryptString(byte[] value) { lock (gate) return inner.DecryptString(value); }
}
