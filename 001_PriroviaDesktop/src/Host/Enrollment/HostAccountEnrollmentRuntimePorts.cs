/*
 * Bundles the delegates and records that enrollment code calls to reach its host: identity,
 * signing, verification, runtime activation and suspension, plus optional self-status, clock, wait
 * and diagnostic hooks. The types hold no logic of their own, and each required delegate must be
 * set in the object initializer.
 */
using Prirovia.Desktop.Host.Authorization;
using System.Text.Json.Nodes;

namespace Prirovia.Desktop.Host.Enrollment;

/// <summary>
/// Carries the values handed to Verify together with a cancellation token.
/// </summary>
public sealed record HostEnrollmentVerificationExpectation(
    string AccountId,
    string HostDeviceId,
    string HostPublicKeyFingerprintSha256,
    string EnrollmentId,
    double Epoch);

public sealed record HostSelfStatus(string State, double Epoch);

public sealed class HostAccountEnrollmentSelfPort
{
    public required Func<string, Func<bool>, CancellationToken, Task<string>> Logout { get; init; }
    public required Func<string, Func<bool>, CancellationToken, Task<HostSelfStatus>> Status { get; init; }
}

public sealed class HostAccountEnrollmentRuntimePorts
{
    public required Func<JsonObject> Identity { get; init; }
    public required Func<string, string> Sign { get; init; }
    public required Func<
        HostEnrollmentVerificationExpectation,
        CancellationToken,
        Task<string>> Verify { get; init; }
    public required Func<HostAccountEnrollmentAuthority, Func<bool>, Task> ActivateRuntime { get; init; }
    public required Func<string, Task> SuspendRuntime { get; init; }
    /// <summary>
    /// Left null unless set, as are Now, Wait and Diagnostic, so callers must check for null before
    /// invoking them.
    /// </summary>
    public HostAccountEnrollmentSelfPort? Self { get; init; }
    public Func<double>? Now { get; init; }
    public Func<double, CancellationToken, Task>? Wait { get; init; }
    public Action<string>? Diagnostic { get; init; }
}
