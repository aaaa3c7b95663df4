using System.Runtime.InteropServices;
using StbImageSharp;

namespace Prirovia.Desktop.Host.Service;

/// <summary>A decoded PNG as 8-bit RGBA rows, top row first.</summary>
public sealed record DecodedPng(int Width, int Height, byte[] Rgba) : IClipboardImage
{
    public bool IsEmpty => Width <= 0 || Height <= 0 || Rgba.Length != Width * Height * 4;
}

public static class PngCodec
{
    /// <summary>Decodes any valid PNG to RGBA; a corrupt image throws.</summary>
    public static DecodedPng Decode(byte[] png)
    {
        var image = ImageResult.FromMemory(png, ColorComponents.RedGreenBlueAlpha);
        return new DecodedPng(image.Width, image.Height, image.Data);
    }
}

/// <summary>
/// Publishes the image as CF_DIBV5 with straight alpha; Windows derives CF_DIB and CF_BITMAP from
/// it for readers that want those.
/// </summary>
public sealed class WindowsClipboardPngWriter : IClipboardPngWriter
{
    public static readonly WindowsClipboardPngWriter Instance = new();
    private const uint DibV5 = 17;
    private const uint Moveable = 2;
    private const int HeaderBytes = 124;

    public void Write(DecodedPng image)
    {
        var stride = image.Width * 4;
        var dib = new byte[HeaderBytes + stride * image.Height];
        var header = dib.AsSpan();
        BitConverter.TryWriteBytes(header[0..], HeaderBytes);
        BitConverter.TryWriteBytes(header[4..], image.Width);
        // A positive height makes the DIB bottom-up, the order most clipboard readers expect.
        BitConverter.TryWriteBytes(header[8..], image.Height);
        BitConverter.TryWriteBytes(header[12..], (ushort)1);
        BitConverter.TryWriteBytes(header[14..], (ushort)32);
        BitConverter.TryWriteBytes(header[16..], 3u); // BI_BITFIELDS
        BitConverter.TryWriteBytes(header[20..], (uint)(stride * image.Height));
        BitConverter.TryWriteBytes(header[40..], 0x00FF0000u);
        BitConverter.TryWriteBytes(header[44..], 0x0000FF00u);
        BitConverter.TryWriteBytes(header[48..], 0x000000FFu);
        BitConverter.TryWriteBytes(header[52..], 0xFF000000u);
        BitConverter.TryWriteBytes(header[56..], 0x73524742u); // LCS_sRGB
        BitConverter.TryWriteBytes(header[108..], 4u); // LCS_GM_IMAGES
        for (var y = 0; y < image.Height; y++)
        {
            var source = y * stride;
            var target = HeaderBytes + (image.Height - 1 - y) * stride;
            for (var x = 0; x < stride; x += 4)
            {
                dib[target + x] = image.Rgba[source + x + 2];
                dib[target + x + 1] = image.Rgba[source + x + 1];
                dib[target + x + 2] = image.Rgba[source + x];
                dib[target + x + 3] = image.Rgba[source + x + 3];
            }
        }
        var opened = false;
        // Another process may hold the clipboard open, so opening is retried 10 times, 20 ms apart.
        for (var attempt = 0; attempt < 10 && !(opened = OpenClipboard(0)); attempt++)
            Thread.Sleep(20);
        if (!opened) throw new InvalidOperationException("clipboard-unavailable");
        try
        {
            if (!EmptyClipboard()) throw new InvalidOperationException("clipboard-unavailable");
            var memory = GlobalAlloc(Moveable, (nuint)dib.Length);
            if (memory == 0) throw new InvalidOperationException("clipboard-unavailable");
            var locked = GlobalLock(memory);
            if (locked == 0)
            {
                GlobalFree(memory);
                throw new InvalidOperationException("clipboard-unavailable");
            }
            try { Marshal.Copy(dib, 0, locked, dib.Length); }
            finally { GlobalUnlock(memory); }
            // The system owns the memory once SetClipboardData succeeds.
            if (SetClipboardData(DibV5, memory) == 0)
            {
                GlobalFree(memory);
                throw new InvalidOperationException("clipboard-unavailable");
            }
        }
        finally { CloseClipboard(); }
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool OpenClipboard(nint owner);
    [DllImport("user32.dll")]
    private static extern bool CloseClipboard();
    [DllImport("user32.dll")]
    private static extern bool EmptyClipboard();
    [DllImport("user32.dll")]
    private static extern nint SetClipboardData(uint format, nint memory);
    [DllImport("kernel32.dll")]
    private static extern nint GlobalAlloc(uint flags, nuint bytes);
    [DllImport("kernel32.dll")]
    private static extern nint GlobalLock(nint memory);
    [DllImport("kernel32.dll")]
    private static extern bool GlobalUnlock(nint memory);
    [DllImport("kernel32.dll")]
    private static extern nint GlobalFree(nint memory);
}
