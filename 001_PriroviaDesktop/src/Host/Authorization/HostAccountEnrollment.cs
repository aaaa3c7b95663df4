/*
 * Defines enrollment data records: local phase with optional account and code, and authority
 * binding account, host key fingerprint, controller and epoch.
 */
using System.Text.Json.Nodes;

namespace Prirovia.Desktop.Host.Authorization;

public sealed record HostAccountEnrollmentLocalState(string Phase, string? AccountId, string? Code);

public sealed record HostAccountEnrollmentAuthority(
    string AccountId,
    string HostDeviceId,
    string HostPublicKeyFingerprintSha256,
    string ControllerDeviceId,
    string EnrollmentId,
    double Epoch,
    string VerifiedAt);
