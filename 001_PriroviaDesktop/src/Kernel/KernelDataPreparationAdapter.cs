using System.Text;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Account;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Kernel;

public sealed record KernelDataPrepared(DesktopKernelPrepared Prepared, string Executable, string MediaBinding)
{
  public bool PreviewStreams { get; init; }
}

/// <summary>Event contract consumed by the native adapter.</summary>
public sealed class KernelDataPeerEvents
{
  /// <summary>Called at most once for the response SCTP channel. The peer consumes the exact stream id and caps at that open.</summary>
  public required Action<int> ChannelOpened { get; init; }
  /// <summary>Called only after ChannelOpened for that stream. The peer verifies the same channel identifier.</summary>
  public required Action<int> ChannelClosed { get; init; }
  /// <summary>One complete UTF-8 WebRTC message (never more than 65536 bytes) on the response channel. Media is never valid here.</summary>
  public required Action<int, string> Message { get; init; }
  /// <summary>Delayed local viewer candidate in kernel form {candidate|null,sdpMid|null,sdpMLineIndex|null}.</summary>
  public required Action<JsonObject> IceCandidate { get; init; }
  /// <summary>Terminal integrity signal after the peer clears its bridge, channel, and one-shot offer authority.</summary>
  public required Action Failed { get; init; }
}

/// <summary>Strict SDP shape verifier. It only recognizes the required WebRTC Data Channel application m-line.</summary>
public static class KernelDataSdp
{
  /// <summary>
  /// Lines are split on LF and a trailing CR is dropped, so CRLF and LF SDP give the same m-lines.
  /// </summary>
  private static string[] MediaLines(string sdp) => sdp.Split('\n').Select(line => line.EndsWith('\r') ? line[..^1] : line)
    .Where(line => line.StartsWith("m=", StringComparison.Ordinal)).ToArray();
  /// <summary>Accepts a bounded remote answer with one application m-section and no media.</summary>
  public static bool AnswerValid(string? sdp)
  {
    // This bound counts UTF-16 chars, not bytes, unlike the UTF-8 byte limit in OfferValid.
    if (sdp is null || !sdp.StartsWith("v=0", StringComparison.Ordinal) || sdp.Length > 98_304) return false;
    var lines = MediaLines(sdp);
    // Under SDP offer/answer, port 0 marks a rejected m-section, so an answer that declines the
    // data channel fails here.
    return lines.Length == 1 && lines[0].StartsWith("m=application ", StringComparison.Ordinal) &&
      !lines[0].StartsWith("m=application 0 ", StringComparison.Ordinal);
  }
  /// <summary>Accepts the bounded owner offer with one data-only application m-section.</summary>
  public static bool OfferValid(string? sdp) =>
    sdp is not null && sdp.StartsWith("v=0", StringComparison.Ordinal) && Encoding.UTF8.GetByteCount(sdp) <= 61_440 &&
    MediaLines(sdp) is [{ } media] && media.StartsWith("m=application ", StringComparison.Ordinal);
}
