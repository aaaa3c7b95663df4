/*
 * Holds default limits for a remote terminal pty as init-only properties that callers can
 * override; the Ms-suffixed values are doubles, and the character and byte caps are ints.
 */
namespace Prirovia.Desktop.Host.Terminal;

public sealed record RemoteTerminalPtyLimits
{
    public double EndReceiptMs { get; init; } = 5_000;
    public double ReceiptMs { get; init; } = 7_500;
    public double ReclaimMs { get; init; } = 5_000;
    public double ExitSettleQuietMs { get; init; } = 100;
    public double ExitSettleMaxMs { get; init; } = 1_000;
    public double FlushMs { get; init; } = 1_000;
    public int DataPieceChars { get; init; } = 16_384;
    public int MaxPendingInputBytes { get; init; } = 1_048_576;
    public int MaxWriteChars { get; init; } = 65_536;
}
