using System.Buffers.Text;
using System.Security.Cryptography;

namespace Prirovia.Desktop.Protocol;

/// <summary>
/// Base64 as Node's Buffer reads and writes it.
/// </summary>
public static class NodeBase64
{
    /// <summary>
    /// Buffer.from(text, "base64"): takes both the standard and the URL alphabet, skips any other
    /// character, stops at the first '=', and drops the bits of an incomplete last byte; it never
    /// throws.
    /// </summary>
    public static byte[] Decode(string text)
    {
        var bytes = new List<byte>(text.Length * 3 / 4);
        int bits = 0, count = 0;
        foreach (var c in text)
        {
            if (c == '=') break;
            var value = c switch
            {
                >= 'A' and <= 'Z' => c - 'A',
                >= 'a' and <= 'z' => c - 'a' + 26,
                >= '0' and <= '9' => c - '0' + 52,
                '+' or '-' => 62,
                '/' or '_' => 63,
                _ => -1,
            };
            if (value < 0) continue;
            bits = (bits << 6 | value) & 0xffffff;
            count += 6;
            if (count < 8) continue;
            count -= 8;
            bytes.Add((byte)(bits >> count));
        }
        return [.. bytes];
    }

    /// <summary>
    /// buffer.toString("base64url"): the URL alphabet with no padding.
    /// </summary>
    public static string EncodeUrl(ReadOnlySpan<byte> bytes) => Base64Url.EncodeToString(bytes);

    /// <summary>
    /// randomBytes(count).toString("base64url").
    /// </summary>
    public static string RandomUrl(int count) => EncodeUrl(RandomNumberGenerator.GetBytes(count));
}
