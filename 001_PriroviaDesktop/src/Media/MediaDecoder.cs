/*
 * Checks decoder configs for support. Decoded frames and pictures have to be closed. A decoder
 * instance accepts chunks and reports its queue size. A requester pairs a command with its reply,
 * and a text transport reports ready state and buffered amount. A timer cancels, and enums name
 * recovery reasons and codecs.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Prirovia.Desktop.Media;

// Decode-capability contract.
public interface IDecoderCapabilities
{
    Task<bool> IsConfigSupportedAsync(DecoderConfig config);
}

// A decoded frame owns platform resources until explicitly closed.
public interface IKernelDecodedFrame
{
    long Timestamp { get; }
    void Close();
}

/// <summary>
/// Pictures inherit Close from the decoded frame, so a picture holds platform resources until it is
/// closed.
/// </summary>
public interface IKernelPicture : IKernelDecodedFrame
{
    int DisplayWidth { get; }
    int DisplayHeight { get; }
}

public interface IKernelDecoderInstance
{
    int DecodeQueueSize { get; }
    void Decode(KernelChunk chunk);
    void Close();
}

// Gets a correlated reply for one command.
public interface IKernelCommandRequester
{
    /// <summary>
    /// Options defaults to null, so a request can be made with only a command and a source.
    /// </summary>
    Task<KernelCommandReply> RequestAsync(JsonNode command, KernelCommandSource source,
        KernelCommandRequestOptions options = null);
}

public interface IKernelCommandTransport
{
    string ReadyState { get; }
    double BufferedAmount { get; }
    void Send(string text);
}

public interface IMediaTimer
{
    void Cancel();
}

public enum KernelDecoderRecoveryReason
{
    DecoderBacklog,
    DecoderError,
    DecoderStale,
    IdentityRejected,
    CanvasClears
}

public enum KernelFrameCodec
{
    H264,
    H265
}
