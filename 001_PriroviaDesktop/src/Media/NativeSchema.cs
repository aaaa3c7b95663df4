using System.Collections.Generic;

namespace Prirovia.Desktop.Media;

/// <summary>
/// ICE server with resolved login material.
/// </summary>
public sealed record NativeIceServer(
    IReadOnlyList<string> Urls,
    string? Username,
    string? Credential);

/// <summary>
/// One decoded picture.
/// </summary>
public sealed record NativeFrame(
    long Sequence,
    bool Key,
    long? RtpTimestamp,
    byte[] Bytes,
    string Codec,
    double ReceivedAtMonoMs);

/// <summary>
/// Standby format advertisement.
/// </summary>
public sealed record NativeStandbyFormats(string ProfileLevelId, bool Hevc);

/// <summary>
/// One peer transport event.
/// </summary>
public sealed record NativePeerEvent(
    int Kind,
    int Lane,
    long Channel,
    int State,
    string Mid,
    int? MLine,
    string? UsernameFragment,
    bool Binary,
    byte[] Payload);

/// <summary>
/// The peer event kinds the kernel handles itself: the local SDP offer, a local ICE candidate,
/// and the end of the connection.
/// </summary>
public static class NativePeerEventKind
{
    public const int Offer = 0;
    public const int LocalCandidate = 1;
    public const int ConnectionClosed = 6;
}

/// <summary>
/// The native runtime's peer event kinds and data channel states as the data peer reads them.
/// </summary>
public static class NativeRuntime
{
    public const int EventAnswer = 0;
    public const int EventCandidate = 1;
    public const int EventChannel = 4;
    public const int EventMessage = 5;
    public const int EventFailed = 6;
    public const int EventChannelBufferedLow = 7;
    public const int ChannelOpen = 1;
    public const int ChannelClosed = 3;
}
