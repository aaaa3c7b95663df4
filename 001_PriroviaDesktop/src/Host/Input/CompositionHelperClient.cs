/*
 * Adapts a NativeHelperClient to ICompositionHelper by passing Run and Stop straight through,
 * including the optional predicate supplied with each run.
 */
using System.Text.Json.Nodes;
using Prirovia.Desktop.Host.Native;
namespace Prirovia.Desktop.Host.Input;
internal sealed class CompositionHelperClient : ICompositionHelper {
    private NativeHelperClient client;
    public CompositionHelperClient(NativeHelperClient client)=>this.client=client;
    public Task<JsonObject> Run(IReadOnlyList<string> arguments,Func<bool>?current=null)=>client.Run(arguments,current);
    public void Stop()=>client.Stop();
}
