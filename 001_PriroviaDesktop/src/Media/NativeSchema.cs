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
