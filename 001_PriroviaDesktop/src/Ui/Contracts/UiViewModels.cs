using System;

namespace Prirovia.Desktop.Ui.Contracts;

/// <summary>
/// Phase is a free string, so nothing here ties Code, DeviceName, Platform or HostDeviceId to a
/// particular phase; each stays null unless set.
/// </summary>
public sealed record LocalHostView(
    string Phase,
    string? Code = null,
    string? DeviceName = null,
    string? Platform = null,
    bool Retryable = false,
    string? HostDeviceId = null,
    bool ClockSkewed = false);

public sealed record RemoteAfterRestartView(string Phase, string Action);

/// <summary>
/// IsHost defaults to true, so an entry built without it counts as a host.
/// </summary>
public sealed record AccountDevice(
    string DeviceId,
    string DisplayName,
    string Platform,
    string EffectivePresence,
    bool IsHost = true,
    bool Revoked = false,
    bool ActiveSession = false,
    string? AuthorizationState = null,
    bool LanAnnouncementFresh = false);

/// <summary>
/// ConnectedAt is nullable and is not checked against Phase or Controlling.
/// </summary>
public sealed record HostedControlView(
    string Token,
    string DeviceName,
    HostedControlPhase Phase,
    bool Controlling,
    DateTimeOffset? ConnectedAt);

// Result of submitting a phone number (or a resend) or a code. CodeStep = the server returned a
// code step; MaskedPhone / ResendAt are only meaningful on that step. A failure is ErrorCode +
// ErrorLimit (+ RetryAfterSeconds).
public sealed record PhoneLoginStepResult(
    bool CodeStep,
    string? MaskedPhone,
    DateTimeOffset ResendAt,
    string? ErrorCode,
    int? ErrorLimit = null,
    int? RetryAfterSeconds = null);
