/*
 * Immutable records holding a diagnostic switch's state and a named byte payload.
 */
using System.Text.Json;

namespace Prirovia.Desktop.Diagnostics;

public sealed record DiagnosticSwitchState(bool Enabled, double? ExpiresAtEpochMs);

public sealed record DiagnosticPackageEntry(string Name, byte[] Data);
