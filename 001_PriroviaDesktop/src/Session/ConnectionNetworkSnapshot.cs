/*
 * Immutable record holding one reading of connection and media statistics. Every property is
 * init-only, so values are set in an object initializer or copied with a `with` expression, and
 * two snapshots compare equal by value.
 */
namespace Prirovia.Desktop.Session;

public sealed record ConnectionNetworkSnapshot
{
  public string? Route { get; init; }
  public string? Protocol { get; init; }
  public string? Scope { get; init; }
  public bool? LocalRelay { get; init; }
  public bool? RemoteRelay { get; init; }
  public double? Download { get; init; }
  public double? Upload { get; init; }
  public double? Rtt { get; init; }
  public double? Fps { get; init; }
  public double? Loss { get; init; }
  public string? Codec { get; init; }
  public string? H264Reason { get; init; }
  public string? Decoder { get; init; }
  public string? LocalAddress { get; init; }
  public string? RemoteAddress { get; init; }
  public double? ReceiveProcessingMs { get; init; }
  /// <summary>
  /// ElapsedMs and RelayMs are not nullable, so when unset they read as 0 rather than null, unlike
  /// every other property here.
  /// </summary>
  public double ElapsedMs { get; init; }
  public double RelayMs { get; init; }
  public double? FirstP2PMs { get; init; }
  public string? ReceiveToDrawMedian { get; init; }
  public string? LocalType { get; init; }
  public string? RemoteType { get; init; }
  public double? VideoKbps { get; init; }
  public double? VideoPackets { get; init; }
  public double? VideoLost { get; init; }
}
