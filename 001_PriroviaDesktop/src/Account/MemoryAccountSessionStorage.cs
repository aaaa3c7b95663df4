/*
 * Holds the serialized session in a public property instead of protected storage: Read returns it,
 * Write replaces it and Delete sets it to null, each completing synchronously.
 * FromMigratedPlaintext seeds the value from bytes with the strict UTF-8 decoder.
 */
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Account;

public sealed class MemoryAccountSessionStorage : ISecureAccountSessionStorage
{
    public string? Value { get; set; }
    public static MemoryAccountSessionStorage FromMigratedPlaintext(ReadOnlySpan<byte> plaintext) => new() { Value = Utf8.Strict.GetString(plaintext) };
    public Task<object?> Read() => Task.FromResult<object?>(Value);
    public Task Write(string serializedRecord)
    {
        Value = serializedRecord;
        return Task.CompletedTask;
    }

    public Task Delete()
    {
        Value = null;
        return Task.CompletedTask;
    }
}
