/*
 * Declares expectation records whose fields all default to null, letting callers name only what
 * they check, as the channel client does with account id and state. Also declares a contract
 * exception that carries an HTTP status next to its code.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Account;
using Prirovia.Desktop.Kernel;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.Enrollment;

public sealed record HostAccountEnrollmentChallengeExpectation(
    string? AccountId = null,
    string? HostDeviceId = null,
    string? ControllerDeviceId = null,
    string? Operation = null);

public sealed record HostAccountEnrollmentReceiptExpectation(
    string? AccountId = null,
    string? HostDeviceId = null,
    string? HostPublicKeyFingerprintSha256 = null,
    string? ControllerDeviceId = null,
    string? State = null,
    double? FromEpoch = null);

public sealed class HostAccountEnrollmentRequestException : AccountDeviceContractException
{
    /// <summary>
    /// The status is stored as given, with no range check.
    /// </summary>
    public HostAccountEnrollmentRequestException(string code, string message, int httpStatus)
        : base(code, message) => HttpStatus = httpStatus;
    public int HttpStatus { get; }
}
