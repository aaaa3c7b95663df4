/*
 * Declares the permit's failure exception, a lease record of sequence, expiry and deadlines, and
 * the identity record tying binding, capabilities, grant and lease epoch together.
 */
using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Kernel;

public sealed class SessionKernelPermitException : Exception
{
    public SessionKernelPermitException()
        : base("session-kernel-permit-invalid")
    {
    }
}

public sealed record SessionKernelLease(
    long Sequence,
    string ExpiresAt,
    double Deadline,
    double IssuedMonotonic);

public sealed record SessionKernelPermitIdentity(
    SessionKernelBinding Binding,
    IReadOnlyList<string> Capabilities,
    string GrantId,
    string FrameBindingTag,
    string LeaseEpoch,
    bool SupportsRenewal);
