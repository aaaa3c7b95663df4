/*
 * Models account session lifecycle changes as immutable records that share a base carrying the
 * occurrence time as a string, and each nested case derives from that base so consumers can switch
 * on the case type.
 */
namespace Prirovia.Desktop.Account;

public abstract record AccountSessionLifecycleEvent(string OccurredAt)
{
    public sealed record RefreshStarted(string OccurredAt) : AccountSessionLifecycleEvent(OccurredAt);

    /// <summary>
    /// The only case that carries the resulting session record.
    /// </summary>
    public sealed record RefreshSucceeded(
        string OccurredAt,
        AccountSessionSecretRecord Session)
        : AccountSessionLifecycleEvent(OccurredAt);

    /// <summary>
    /// Failure-style cases carry a diagnostic code string instead of a session.
    /// </summary>
    public sealed record RefreshFailed(string OccurredAt, string DiagnosticCode)
        : AccountSessionLifecycleEvent(OccurredAt);

    public sealed record ProviderUnavailable(string OccurredAt, string DiagnosticCode)
        : AccountSessionLifecycleEvent(OccurredAt);

    public sealed record ProviderAvailable(string OccurredAt) : AccountSessionLifecycleEvent(OccurredAt);

    public sealed record CredentialRevoked(string OccurredAt, string DiagnosticCode)
        : AccountSessionLifecycleEvent(OccurredAt);

    public sealed record SignOut(string OccurredAt) : AccountSessionLifecycleEvent(OccurredAt);
}
