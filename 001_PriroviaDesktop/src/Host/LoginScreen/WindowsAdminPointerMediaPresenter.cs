/*
 * Describes a captured login-screen frame and builds the fixed 64-byte little-endian header sent
 * ahead of its pixels. The header is built only after ids, size, stride and buffer length pass
 * validation; otherwise it throws.
 */
using System.Buffers.Binary;

namespace Prirovia.Desktop.Host.LoginScreen;

public sealed record WindowsLoginScreenFrameProjection(
    int Width,
    int Height,
    int Stride,
    ulong Sequence,
    byte[] Pixels)
{
    public const string PixelFormat = "BGRA8-top-down";
}

public static class WindowsKernelLoginFrame
{
    public const int HeaderBytes = 64;
    /// <summary>
    /// 2^53 - 1, the largest integer a double holds exactly.
    /// </summary>
    private const long MaxSafeInteger = 9007199254740991;

    public static byte[] Header(
        long id,
        long generation,
        long epoch,
        WindowsLoginScreenFrameProjection frame)
    {
        // Width is range-checked before the stride product is formed. For 1920x1080, stride must
        // be 7680 and the pixel buffer 8,294,400 bytes.
        if (!Positive(id) || !Positive(generation) || !Positive(epoch)
            || frame.Sequence < 1
            || frame.Width is < 16 or > 4096
            || frame.Height is < 16 or > 2160
            || frame.Stride != frame.Width * 4
            || frame.Pixels.Length != frame.Stride * frame.Height
            || frame.GetPixelFormat() != WindowsLoginScreenFrameProjection.PixelFormat)
            throw new InvalidOperationException("kernel-login-frame-invalid");
        // Layout: magic at 0, a 32-bit 1 at 4, id, generation, epoch and sequence as 64-bit values
        // at 8 to 39, then width, height, stride and pixel length as 32-bit values at 40 to 55.
        // Bytes 56 to 63 stay zero.
        byte[] header = new byte[HeaderBytes];
        "CDKF"u8.CopyTo(header);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(4), 1);
        BinaryPrimitives.WriteUInt64LittleEndian(header.AsSpan(8), (ulong)id);
        BinaryPrimitives.WriteUInt64LittleEndian(header.AsSpan(16), (ulong)generation);
        BinaryPrimitives.WriteUInt64LittleEndian(header.AsSpan(24), (ulong)epoch);
        BinaryPrimitives.WriteUInt64LittleEndian(header.AsSpan(32), frame.Sequence);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(40), (uint)frame.Width);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(44), (uint)frame.Height);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(48), (uint)frame.Stride);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(52), (uint)frame.Pixels.Length);
        return header;
    }

    private static bool Positive(long value) => value > 0 && value <= MaxSafeInteger;
}
