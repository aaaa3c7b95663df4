using System.Text.Json.Nodes;
using Prirovia.Desktop.Host.Native;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.Input;

/// <summary>
/// Input-method composition on the host: the controller's composing text goes to the foreground
/// window through a helper of its own, one composition at a time. Statuses: applied, unsupported,
/// stale, uncertain.
/// </summary>
public sealed class KernelCompositionInput
{
    private readonly Func<string> helperPath;
    private readonly object gate = new();
    private ICompositionHelper? helper;
    private (string Owner, string Source, string Id, double Revision)? active;
    private long generation;
    private bool secure;

    public KernelCompositionInput(Func<string> helperPath) => this.helperPath = helperPath;

    /// <summary>Compositions are not offered on the secure desktop; locking ends the open one.</summary>
    public void SetSecureDesktop(bool secureDesktop)
    {
        lock (gate) secure = secureDesktop;
        if (secureDesktop) Interrupt();
    }

    /// <summary>
    /// Ends the open composition. An update still with the helper is cut off by stopping the
    /// helper, which the next update starts again.
    /// </summary>
    public void Interrupt()
    {
        ICompositionHelper? running;
        lock (gate)
        {
            if (active is null) return;
            active = null;
            generation++;
            running = helper;
        }
        running?.Stop();
    }

    /// <summary>
    /// A composition goes on only with the next revision from the same owner, source and id; any
    /// other update must open a new one at revision 1.
    /// </summary>
    public async Task<string> Update(string owner, JsonNode? payload, Func<bool> allowed)
    {
        if (payload is not JsonObject value ||
            !value.HasExactKeys("sourceId", "compositionId", "revision", "text", "final") ||
            JsJson.Str(value["sourceId"]) is not { } sourceId || JsJson.Str(value["compositionId"]) is not { } compositionId ||
            JsJson.Num(value["revision"]) is not { } revision || !JsJson.IsSafeInteger(revision) ||
            JsJson.Str(value["text"]) is not { } text || JsJson.Bool(value["final"]) is not { } final)
            return "unsupported";
        var update = new CompositionUpdate(sourceId, compositionId, revision, text, final);
        ICompositionHelper run;
        long started;
        lock (gate)
        {
            if (secure) return "unsupported";
            var continues = active is { } open && open.Owner == owner && open.Source == update.SourceId && open.Id == update.CompositionId;
            if (update.Revision != (continues ? active!.Value.Revision + 1 : 1)) return "stale";
            active = (owner, update.SourceId, update.CompositionId, update.Revision);
            run = helper ??= new CompositionHelperClient(new NativeHelperClient(helperPath()));
            started = ++generation;
        }
        bool Current() => allowed() && Volatile.Read(ref generation) == started;
        JsonObject reply;
        try
        {
            reply = await run.Run(["composition", update.CompositionId, update.Text, update.Final ? "final" : "open"], Current);
        }
        catch
        {
            // Cut off or failed with the helper: whether the text reached the window is unknown.
            lock (gate)
            {
                if (generation != started) return "stale";
                active = null;
            }
            return "uncertain";
        }
        var ok = JsJson.Bool((reply["payload"] as JsonObject ?? reply)["ok"]) == true;
        lock (gate)
        {
            if (generation != started) return "stale";
            if (!ok || update.Final) active = null;
        }
        return ok ? "applied" : "unsupported";
    }
}
