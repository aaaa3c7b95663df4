/*
 * Immutable records for a receiver performance sample, receiver overload state, and a device's
 * video height and frame-rate ceiling.
 */
using System.Collections.Generic;

namespace Prirovia.Desktop.Session;

/// <summary>
/// Thermal defaults to "nominal"; loss and decode values may be absent.
/// </summary>
public readonly record struct ReceiverPerfSample(
      double AtMs,
      double ElapsedMs,
      double Received,
      double Shown,
      double Dropped,
      double? LossPercent,
      double? DecodeMs,
      string Thermal = "nominal");

public sealed record ReceiverPerfState(
      double StartedAtMs,
      double SettleUntilMs,
      double? LastAtMs,
      IReadOnlyList<(double At, bool Overloaded)>? Window,
      double? ThermalSinceMs,
      double? HeldAtMs,
      bool Overloaded,
      string Reason);

public readonly record struct MediaDeviceCeiling(int MaxVideoHeight, int MaxFps);
