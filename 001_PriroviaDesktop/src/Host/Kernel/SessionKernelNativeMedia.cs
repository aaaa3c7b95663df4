/*
 * Defines the contract between the session kernel and a native media engine. Start hands over a
 * session together with a set of callbacks, and every later call names its session by a generation
 * number. The engine reports back through SessionKernelNativeEvents. Two immutable records
 * describe session quality and transport settings.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Host.Preview;
using Prirovia.Desktop.Session;

namespace Prirovia.Desktop.Host.Kernel;

/// <summary>
/// The metric fields are nullable, so a missing measurement stays distinct from a measured zero.
/// </summary>
public sealed record HostSessionQuality(
    bool AdaptiveUsed,
    int? AdaptiveMaxFps,
    string Route,
    long? RttAvgMs,
    long? RttP90Ms,
    long? BitrateKbpsAvg,
    double? LossPercent,
    IReadOnlyCollection<string> Resolutions,
    SessionQualitySwitches Switches);
public sealed record SessionKernelNativeTransport(
    long Generation,
    string Binding,
    double TtlMs,
    JsonArray IceServers);
/// <summary>
/// Members marked required must be set in the object initializer, while the nullable callbacks may
/// be left unset and need a null check before they are invoked.
/// </summary>
public sealed class SessionKernelNativeEvents
{
    public required Action<string> Answer { get; init; }
    public required Action<JsonObject> Ice { get; init; }
    public required Action Failed { get; init; }
    public Action<string>? FailureCode { get; init; }
    public required Action<string> Control { get; init; }
    public Action<double>? SourceClosed { get; init; }
    public Action<string>? Service { get; init; }
    public Action? TransportReady { get; init; }
    public Action<KernelPreviewStatus>? PreviewStatus { get; init; }
}
public interface ISessionKernelNativeMedia
{
    Task Start(SessionKernelNativeSession session, SessionKernelNativeEvents events);
    Task Offer(long generation, string sdp);
    Task Ice(long generation, JsonObject candidate);
    Task Stop(long generation);
    Task ControlReply(long generation, string payload);
    Task ServiceReply(long generation, string payload);
    Task SelectSource(long generation, double sourceEpoch, string windowHex);
    Task ResetDesktop(long generation, double sourceEpoch);
    Task SetMediaProfile(long generation, KernelMediaProfile profile);
    Task RequestH264Fallback(long generation);
    void SetPlanRelayCeiling(long generation, int? relayMaxBitrateKbps);
    Task SetInitialMediaProfile(long generation, KernelMediaProfile profile);
    KernelHostTimingLedger HostTiming(long generation);
    JsonObject NetworkStatus(long generation);
    Task Renew(long generation, string binding, double sequence, double ttlMs);
    Task RefreshRelayCredential(long generation, string username, string credential);
    bool SupportsNativeVoice();
    /// <summary>
    /// Default members let an implementation skip optional features: SessionQuality and MediaState
    /// return null, MediaFeedback does nothing, and the cursor and preview calls fail with
    /// NotSupportedException.
    /// </summary>
    HostSessionQuality? SessionQuality(long generation) => null;
    /// <summary>
    /// The exception travels inside the returned task instead of being thrown, so it surfaces only
    /// when the caller awaits the task.
    /// </summary>
    Task SetCaptureCursor(long generation, bool capture)
        => Task.FromException(new NotSupportedException("session-kernel-cursor-unsupported"));
    JsonObject? MediaState(long generation) => null;
    void MediaFeedback(long generation, MediaReceiverFeedback feedback) { }
    Task SetPreviewPolicy(long generation, KernelPreviewPolicy policy) => Task.FromException(new NotSupportedException("session-kernel-preview-unsupported"));
}
