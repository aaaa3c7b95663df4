using System.Buffers.Binary;
using System.Text;
using System.Text.Json.Nodes;

namespace Prirovia.Desktop.Processes;

/// <summary>
/// The framed link between the resident and one surface process: each message is a little-endian
/// u32 byte length followed by that many bytes of UTF-8 JSON holding one object. One reader and
/// one writer may use it at a time.
/// </summary>
public sealed class SurfaceChannel(Stream stream, int peerProcessId) : IDisposable
{
    public const int MaxMessageBytes = 8 * 1024 * 1024;

    public int PeerProcessId { get; } = peerProcessId;

    /// <summary>A string property of a message; null when absent or not a string.</summary>
    public static string? Text(JsonObject message, string key) =>
        message[key] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    /// <summary>One framed message, ready for SendAsync; a message over the limit throws.</summary>
    public byte[] Encode(JsonObject message)
    {
        var json = Encoding.UTF8.GetBytes(message.ToJsonString());
        return json.Length <= MaxMessageBytes ? Frame(json) : throw new SurfacePipeException("surface-pipe-message-too-large");
    }

    internal static byte[] Frame(byte[] payload)
    {
        var bytes = new byte[4 + payload.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(bytes, (uint)payload.Length);
        payload.CopyTo(bytes, 4);
        return bytes;
    }

    public async Task SendAsync(byte[] bytes)
    {
        await stream.WriteAsync(bytes).ConfigureAwait(false);
        await stream.FlushAsync().ConfigureAwait(false);
    }

    /// <summary>The next message; null at the end of the stream. A malformed message throws.</summary>
    public async Task<JsonObject?> ReceiveAsync()
    {
        var bytes = await ReadFrameAsync(MaxMessageBytes, CancellationToken.None).ConfigureAwait(false);
        if (bytes is null) return null;
        return JsonNode.Parse(bytes) as JsonObject ?? throw new SurfacePipeException("surface-pipe-message-invalid");
    }

    /// <summary>The next frame's bytes; null when the stream ends before a frame starts.</summary>
    internal async Task<byte[]?> ReadFrameAsync(int max, CancellationToken cancel)
    {
        var prefix = new byte[4];
        if (!await FillAsync(prefix, true, cancel).ConfigureAwait(false)) return null;
        var length = BinaryPrimitives.ReadUInt32LittleEndian(prefix);
        if (length > max) throw new SurfacePipeException("surface-pipe-message-too-large");
        var bytes = new byte[length];
        await FillAsync(bytes, false, cancel).ConfigureAwait(false);
        return bytes;
    }

    private async Task<bool> FillAsync(byte[] bytes, bool endAllowed, CancellationToken cancel)
    {
        for (var read = 0; read < bytes.Length;)
        {
            var count = await stream.ReadAsync(bytes.AsMemory(read), cancel).ConfigureAwait(false);
            if (count == 0)
                return read == 0 && endAllowed ? false : throw new SurfacePipeException("surface-pipe-truncated");
            read += count;
        }
        return true;
    }

    public void Dispose() => stream.Dispose();
}
