using System.Buffers.Binary;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Prirovia.Desktop.Media;

/// <summary>
/// The controller stdio packet format (version 1) spoken with the native media helper: a
/// little-endian u32 header length, a u32 payload length, the UTF-8 JSON header object, then the
/// raw payload bytes.
/// </summary>
public static class Cdc1
{
    public const int MaxHeaderBytes = 64 * 1024;
    public const int MaxPayloadBytes = 16 * 1024 * 1024;

    /// <summary>JSON text as JSON.stringify writes it: non-ASCII characters stay unescaped.</summary>
    public static readonly JsonSerializerOptions Text = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static byte[] Encode(JsonObject header, byte[] payload)
    {
        var json = Encoding.UTF8.GetBytes(header.ToJsonString(Text));
        if (json.Length > MaxHeaderBytes || payload.Length > MaxPayloadBytes) throw new InvalidDataException("cdc1-oversized");
        var bytes = new byte[8 + json.Length + payload.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(bytes, (uint)json.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(4), (uint)payload.Length);
        json.CopyTo(bytes, 8);
        payload.CopyTo(bytes, 8 + json.Length);
        return bytes;
    }

    /// <summary>Frames pushed stdout bytes into packets; a malformed packet throws from Push.</summary>
    public sealed class Reader(Action<JsonObject, byte[]> packet)
    {
        private byte[] buffer = new byte[64 * 1024];
        private int length;

        public void Push(byte[] bytes)
        {
            if (buffer.Length - length < bytes.Length)
                Array.Resize(ref buffer, Math.Max(buffer.Length * 2, length + bytes.Length));
            bytes.CopyTo(buffer, length);
            length += bytes.Length;
            while (length >= 8)
            {
                var header = BinaryPrimitives.ReadUInt32LittleEndian(buffer);
                var payload = BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(4));
                if (header is 0 or > MaxHeaderBytes || payload > MaxPayloadBytes) throw new InvalidDataException("cdc1-oversized");
                var total = 8 + (int)header + (int)payload;
                if (length < total) return;
                var value = JsonNode.Parse(buffer.AsSpan(8, (int)header)) as JsonObject
                    ?? throw new InvalidDataException("cdc1-header");
                var body = buffer[(8 + (int)header)..total];
                // The packet is consumed before it is handed on, so a throwing handler leaves the
                // reader at the next packet.
                Buffer.BlockCopy(buffer, total, buffer, 0, length - total);
                length -= total;
                packet(value, body);
            }
        }

        /// <summary>End of stream: a packet cut short is an error.</summary>
        public void Finish()
        {
            if (length > 0) throw new InvalidDataException("cdc1-truncated");
        }

        /// <summary>The bytes of a packet not yet complete, handed to the next reader.</summary>
        public byte[] TakePartial()
        {
            var partial = buffer[..length];
            length = 0;
            return partial;
        }
    }
}
