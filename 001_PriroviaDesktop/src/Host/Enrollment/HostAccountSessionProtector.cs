using Prirovia.Desktop.Account;
using Prirovia.Desktop.Host.Trust;

namespace Prirovia.Desktop.Host.Enrollment;

/// <summary>
/// Adapts the host's OS-backed secret protector to the account-session
/// store's asynchronous protector.
/// </summary>
public sealed class HostAccountSessionProtector(ISecretProtector inner)
    : IAccountSessionSecretProtector
{
    /// <summary>
    /// Each call runs synchronously on the caller's thread. The task only wraps the result, and
    /// exceptions from the inner protector throw before any task is returned.
    /// </summary>
    public Task<bool> IsAvailable() => Task.FromResult(inner.IsAvailable());
    public Task<byte[]> EncryptString(string value) => Task.FromResult(inner.EncryptString(value));
    public Task<string> DecryptString(byte[] value) =>
        Task.FromResult(inner.DecryptString(value));
}
