/*
 * Immutable records describing ICE servers with optional credentials, and controller preparation
 * timing measurements in milliseconds.
 */
using System.Net.WebSockets;

namespace Prirovia.Desktop.Signal;

public sealed record PublicIceServer(
    IReadOnlyList<string> Urls,
    string? Username = null,
    string? Credential = null);

public sealed record PublicControllerPreparePerformanceTimings(
    double AccountHostAuthorizedMs,
    double SignalSessionCreatedMs,
    double KeyAcceptedMs,
    double TurnCredentialReadyMs);
