/*
 * Immutable records hold controller session data: a prepared session with ICE servers and timings,
 * an offer with requested capabilities and optional media settings, and an answer with SDP and
 * grant details; they carry no logic or shared state.
 */
using System.Collections.Generic;

namespace Prirovia.Desktop.Signal;

public sealed record PublicControllerPreparedSession(
    string SessionId,
    string ConnectionAttemptId,
    string HostDeviceId,
    IReadOnlyList<PublicIceServer> IceServers,
    PublicControllerPreparePerformanceTimings PerformanceTimings);

/// <summary>
/// The trailing media fields default to null, so callers may omit them, and GrantExpiresAt is kept
/// as an unparsed string.
/// </summary>
public sealed record PublicControllerSessionAnswer(
    string SessionId,
    string AnswerSdp,
    string GrantId,
    IReadOnlyList<string> GrantedCapabilities,
    string GrantExpiresAt,
    string? FrameBinding = null,
    IReadOnlyList<string>? MediaMids = null,
    string? ActiveMediaMid = null);

public sealed record RemoteMediaProfile(
    string Quality,
    double MaxFps);

/// <summary>
/// Slot, profile, ICE transport policy and required frame binding default to null when omitted.
/// </summary>
public sealed record PublicControllerOffer(
    string SessionId,
    string SourceId,
    string OfferSdp,
    IReadOnlyList<string> RequestedCapabilities,
    string RemoteTrafficRoute,
    string? SlotId = null,
    RemoteMediaProfile? Profile = null,
    string? IceTransportPolicy = null,
    string? RequiredFrameBinding = null);
