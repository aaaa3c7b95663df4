/*
 * Immutable record of one host recovery event with attempt and delay.
 */
namespace Prirovia.Desktop.Host.Embedded;

public sealed record HostRecoveryEvent(
    string Event,
    string Reason,
    int? ExitCode,
    int Attempt,
    int DelayMs);
