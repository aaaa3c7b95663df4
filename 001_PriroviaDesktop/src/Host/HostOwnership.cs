/*
 * The enrollment port reports the admitted account, starts its channel on an input and output
 * stream, and exposes a kernel authority that refreshes, returns an admission and matches request
 * accounts. Network ownership is ensured, released and queried for service state and startup
 * failure.
 */
using System.Text.Json.Nodes;

namespace Prirovia.Desktop.Host;

public interface IHostEnrollmentPort
{
    string AdmittedAccountId();
    IHostKernelAuthority Authority { get; }
    void StartChannel(System.IO.Stream input, System.IO.Stream output);
    Task RuntimeRevoked();
    void Stop();
}

public interface IHostKernelAuthority
{
    Task Refresh();
    Task<string> Admission();
    bool AccountMatches(JsonObject request);
}

public interface IHostNetworkOwnership
{
    Task Ensure();
    bool IsStartupServiceNotReady { get; }
    string StartupFailure { get; }
    string GetServiceState();
    Task Release();
    Task WaitForFailedOwnerRetirement();
}
