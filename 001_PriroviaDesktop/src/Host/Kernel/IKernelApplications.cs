/*
 * Lists, frames and fits applications in a kernel scope, each under an allowed check and returning
 * JSON; Fit also takes a view width and height.
 */
using System.Text.Json.Nodes;

namespace Prirovia.Desktop.Host.Kernel;

public interface IKernelApplications
{
    Task<JsonObject> List(KernelApplicationScope scope, Func<bool> allowed);
    Task<JsonObject> Frame(KernelApplicationScope scope, string id, Func<bool> allowed);
    Task<JsonObject> Fit(KernelApplicationScope scope, string id, int viewWidth, int viewHeight, Func<bool> allowed);
}
