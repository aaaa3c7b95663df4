/*
 * Carries a telemetry on/off flag with an optional token, plus a shared off instance and a
 * flag-only string form.
 */
namespace Prirovia.Desktop.Session;

/// <summary>
/// Telemetry token + enabled flag.
/// </summary>
public sealed record SessionTelemetryTunables(bool Enabled, string? Token) {
    public static readonly SessionTelemetryTunables Disabled = new(false, null);

    /// <summary>
    /// The string form shows only the flag, never the token.
    /// </summary>
    public override string ToString() => Enabled ? "telemetry enabled" : "telemetry disabled";
}
