/*
 * Checks a PNG's header cheaply, decodes it, confirms that the decoded size matches the header,
 * and writes it to the clipboard through injected callbacks, mapping each outcome to one of four
 * status strings. The allowed callback is consulted before decoding and again before writing, and
 * any exception it throws counts as not allowed.
 */
using System;
using System.Buffers.Binary;

namespace Prirovia.Desktop.Host.Service;

/// <summary>Pure guest-side PNG validation and same-owner clipboard write orchestration.</summary>
public static class RemoteClipboardImage
{
    public const string Written = "written";
    public const string InvalidPng = "invalid-png";
    public const string Retired = "retired";
    public const string Failed = "failed";

    private static readonly byte[] PngSignature = [137, 80, 78, 71, 13, 10, 26, 10];

    /// <summary>PNG signature, first chunk shape, and DoS dimension ceilings.</summary>
    public static bool PngDimensionsAllowed(byte[] png)
    {
        // 33 bytes is the smallest file that holds the signature, the first chunk's 4-byte length
        // and 4-byte type, 13 bytes of IHDR data and its 4-byte CRC. Files above 8 MiB are
        // refused.
        if (png.Length < 33 || png.Length > 8_388_608
            || !png.AsSpan(0, 8).SequenceEqual(PngSignature)
            || BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(8)) != 13
            || !AsciiEquals(png.AsSpan(12, 4), "IHDR"))
            return false;
        // The dimensions are read as doubles, so width * height cannot overflow. Example: 32768 x
        // 2048 is exactly 67,108,864 and passes, while 32768 x 2049 fails.
        double width = BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(16));
        double height = BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(20));
        return width > 0 && height > 0 && width <= 32768 && height <= 32768
            && width * height <= 67_108_864;
    }

    private static bool AsciiEquals(ReadOnlySpan<byte> bytes, string text)
    {
        if (bytes.Length != text.Length) return false;
        // Only the low seven bits of each byte are compared with the character.
        for (var index = 0; index < bytes.Length; index++)
            if ((bytes[index] & 0x7F) != text[index]) return false;
        return true;
    }

    /// <summary>
    /// Decode once after cheap PNG/request checks and write while still on the caller's
    /// exclusive owner.
    /// </summary>
    public static string Write<TImage>(
        byte[] png,
        Func<bool> allowed,
        Func<byte[], TImage> decode,
        Action<TImage> write)
        where TImage : IClipboardImage
    {
        if (!SafeAllowed(allowed)) return Retired;
        if (!PngDimensionsAllowed(png)) return InvalidPng; // no decoder allocation
        TImage image;
        try
        {
            image = decode(png);
            // The decoded size is compared with the header values already bounded, so a decoder
            // result of a different size is refused. Decoder exceptions also map to invalid-png.
            if (image.IsEmpty || image.Width != BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(16))
                || image.Height != BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(20)))
                return InvalidPng;
        }
        catch
        {
            return InvalidPng;
        }
        // Checked again after decoding, so permission lost during the decode stops the write and
        // returns retired.
        if (!SafeAllowed(allowed)) return Retired;
        try
        {
            write(image);
            return Written;
        }
        catch
        {
            // This method itself does not log or expose clipboard/Win32 contents.
            return Failed;
        }
    }

    /// <summary>Windows presentation publication; non-Windows callers inject a writer.</summary>
    public static string WriteWindowsClipboardPng(
        byte[] png,
        Func<bool>? allowed = null,
        IClipboardPngWriter? writer = null)
    {
        // By default the write is always allowed and the Windows writer is used.
        var imageWriter = writer ?? WindowsClipboardPngWriter.Instance;
        return Write<DecodedPng>(png, allowed ?? (() => true), PngCodec.Decode, imageWriter.Write);
    }

    private static bool SafeAllowed(Func<bool> allowed)
    {
        try { return allowed(); }
        catch { return false; }
    }
}
