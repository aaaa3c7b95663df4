/*
 * The settings account extends the kernel directory service with registering and cancelling host
 * service delegation. Each of those calls takes an identity, a certificate, a cancellation token
 * and a diagnostic callback. The owner carries one account id, checks whether it is current,
 * authorizes an identity, and offers register and cancel calls without the diagnostic callback.
 */
using System.Text.Json.Nodes;
using Prirovia.Desktop.Kernel;

namespace Prirovia.Desktop.Host.WindowsService;

// Native reader exposed to the settings process.
public interface IHostServiceSettingsAccount : IDesktopKernelDirectoryService
{
    Task<JsonObject> RegisterHostServiceDelegation(
        JsonObject identity, JsonObject certificate, CancellationToken signal,
        Action<string> onDiagnostic);
    Task CancelHostServiceEnrollment(
        JsonObject identity, JsonObject certificate, CancellationToken signal,
        Action<string> onDiagnostic);
}

public interface IHostServiceSettingsOwner
{
    string AccountId { get; }
    bool IsCurrent();
    Task Authorize(JsonObject identity);
    Task<JsonObject> Register(
        JsonObject identity, JsonObject certificate, CancellationToken signal);
    Task Cancel(
        JsonObject identity, JsonObject certificate, CancellationToken signal);
}
