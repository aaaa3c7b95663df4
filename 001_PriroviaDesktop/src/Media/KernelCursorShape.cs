/*
 * Holds a host cursor image with its hotspot and the stream size, derives a content-based id for
 * it, and serializes it to JSON with the PNG as base64.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Prirovia.Desktop.Media;

/// Host cursor image normalized to full-stream coordinates.
public sealed record KernelCursorShape(int Width, int Height, int HotspotX, int HotspotY, int ScreenWidth,
    int ScreenHeight, byte[] Png)
{
    string? cachedId;
    public string Id => cachedId ??= PngHash();

    /// <summary>
    /// Hashes a 24-byte header of the six int fields, each big-endian, followed by the PNG bytes,
    /// using SHA-256 as lowercase hex. The result is cached on first use, so equal geometry and
    /// pixels give equal ids.
    /// </summary>
    string PngHash()
    {
        var identity = new byte[24 + Png.Length];
        foreach (var (index, value) in new[] { Width, Height, HotspotX, HotspotY, ScreenWidth, ScreenHeight }.Index())
            BinaryPrimitives.WriteInt32BigEndian(identity.AsSpan(index * 4, 4), value);
        Png.CopyTo(identity, 24);
        return Convert.ToHexStringLower(SHA256.HashData(identity));
    }

    public JsonObject Json() => new()
    {
        ["width"] = Width, ["height"] = Height, ["hotspotX"] = HotspotX, ["hotspotY"] = HotspotY,
        ["screenWidth"] = ScreenWidth, ["screenHeight"] = ScreenHeight, ["png"] = Convert.ToBase64String(Png),
    };
}
