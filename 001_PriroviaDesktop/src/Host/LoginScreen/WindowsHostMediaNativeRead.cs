/*
 * Immutable result of one native frame read: a status string plus, for frames, sequence,
 * generation, session id, size, stride and pixels; three shared status-only instances.
 */
namespace Prirovia.Desktop.Host.LoginScreen;

public sealed record WindowsHostMediaNativeRead(string Status, ulong Sequence = 0, ulong Generation = 0, uint SessionId = 0, int Width = 0, int Height = 0, int StrideBytes = 0, byte[]? Pixels = null)
{
    public static readonly WindowsHostMediaNativeRead Empty = new("empty");
    public static readonly WindowsHostMediaNativeRead InProgress = new("in-progress");
    public static readonly WindowsHostMediaNativeRead Changed = new("changed");
}
