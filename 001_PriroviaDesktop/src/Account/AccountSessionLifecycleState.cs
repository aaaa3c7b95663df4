/*
 * Immutable record of one account session's phase, provider, account and session identifiers and
 * string timestamps, tagged with schema version 1.
 */
namespace Prirovia.Desktop.Account;

public sealed record AccountSessionLifecycleState(
    string Phase,
    string ProviderId,
    string AccountId,
    string? SessionId,
    string? RefreshAfter,
    string? ExpiresAt,
    string UpdatedAt,
    string TransitionedAt,
    string? DiagnosticCode)
{
    public const int SchemaVersion = 1;
}
