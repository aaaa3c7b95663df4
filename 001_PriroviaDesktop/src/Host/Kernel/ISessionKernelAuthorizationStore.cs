using System.Text.Json;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.Kernel;

// Shared contract so a fake store and an asynchronous owner are
// interchangeable without sharing private state.
public interface ISessionKernelAuthorizationStore
{
    void Submit(JsonObject request);
    Task<JsonObject> Decide(string requestId, string kind);
    /// <summary>
    /// A relationship is looked up by account, controller device and fingerprint together.
    /// </summary>
    JsonObject FindEffectiveRelationship(string accountId, string controllerDeviceId, string fingerprint);
}
