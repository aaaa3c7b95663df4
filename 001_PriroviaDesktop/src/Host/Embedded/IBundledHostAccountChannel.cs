/*
 * Reads the bundled host's enrollment and signs an account proof over a JSON challenge. It also
 * activates with a receipt, suspends for a reason, or retires an account, and the changing calls
 * return the new local state or a retirement result.
 */
using System.Text.Json.Nodes;
using Prirovia.Desktop.Host.Authorization;
using Prirovia.Desktop.Host.Enrollment;

namespace Prirovia.Desktop.Host.Embedded;

// Account enrollment channel to the bundled host.
public interface IBundledHostAccountChannel
{
    Task<HostAccountEnrollmentRead> Read();
    Task<string> SignProof(string accountId, JsonObject challenge);
    Task<HostAccountEnrollmentLocalState> Activate(string accountId, JsonObject receipt);
    Task<HostAccountEnrollmentLocalState> Suspend(string reason);
    Task<HostAccountEnrollmentRetirement> RetireAccount(string accountId);
}
