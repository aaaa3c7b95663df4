/*
 * Tracks the active capture source and its epoch for the current native kernel session, together
 * with the window catalog that sources are picked from. Every public call first runs Sync, which
 * resets everything to the primary screen at epoch 1 whenever the session string from the current
 * delegate changes. Select, SelectDisplay and ReplaceDesktop follow one pattern. Each refuses
 * while another switch is in flight, marks selecting, releases input, calls native code, and after
 * every await rechecks that the session and the allowed predicate still hold; only then does it
 * commit the new id and epoch. InputScope hands out predicates that stay true only while that
 * exact source and epoch remain active.
 */
using System.Linq;
using System.Numerics;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Session;
namespace Prirovia.Desktop.Host.Kernel;

/// <summary>Current capture epoch and desktop/window catalog owned by one native kernel session.</summary>
public sealed class KernelSourceSelection<T> where T : class {
    private readonly Func<string> current; private readonly Func<Task> releaseInput;
    private readonly Func<double, string, Task> selectNative;
    private readonly Func<T, string> idOf, nameOf;
    private bool selecting, closed; private string session = ""; private Dictionary<string, T> windows = new(StringComparer.Ordinal);
    private string id = "screen:primary"; private double epoch = 1;
    public KernelSourceSelection(Func<string> current, Func<Task> releaseInput, Func<double, string, Task> selectNative, Func<T, string> idOf, Func<T, string> nameOf) {
        this.current = current; this.releaseInput = releaseInput; this.selectNative = selectNative; this.idOf = idOf; this.nameOf = nameOf;
    }
    /// <summary>
    /// Returns false when the current session is null or empty, and every caller treats that as
    /// unavailable.
    /// </summary>
    private bool Sync() { var s = current(); if (s != session) { session = s ?? ""; windows.Clear(); id = "screen:primary"; epoch = 1; selecting = closed = false; } return !string.IsNullOrEmpty(s); }
    public JsonArray Catalog(IReadOnlyList<T> list) {
        if (!Sync()) throw new InvalidOperationException("kernel-source-retired");
        var sources = SessionKernelView.WindowSummaries(list.Select(item => (id: idOf(item), name: nameOf(item))));
        // Only ids that survive WindowSummaries are kept as selectable windows.
        var ids = sources.Select(item => JsJson.Str(item["id"])).ToHashSet(StringComparer.Ordinal);
        // The catalog is replaced, not merged, so a window missing from the latest list can no
        // longer be resolved or selected.
        windows = new Dictionary<string, T>(StringComparer.Ordinal);
        foreach (var item in list) if (ids.Contains(idOf(item))) windows[idOf(item)] = item;
        return sources;
    }
    public T? Resolve(string sourceId) { return Sync() && windows.TryGetValue(sourceId, out var item) ? item : null; }
    /// <summary>
    /// Returns null while a switch is in progress or after the active source was reported closed.
    /// </summary>
    public (string SourceId, double SourceEpoch)? CurrentSource() { return Sync() && !selecting && !closed ? (id, epoch) : null; }
    public Func<bool> InputScope(JsonNode? sourceId, JsonNode? sourceEpoch) {
        // The session is captured when the predicate is built, so the predicate tests against that
        // session and not whatever one is current later.
        Sync(); var scoped = session;
        // The epoch must match exactly, so input tied to an older epoch is rejected after any
        // switch.
        return () => Sync() && session == scoped && !selecting && !closed && JsJson.Str(sourceId) == id && JsJson.Num(sourceEpoch)==epoch;
    }
    public Func<bool> InputScope(string sourceId, double sourceEpoch) {
        return InputScope(JsonValue.Create(sourceId), JsonValue.Create(sourceEpoch));
    }
    /// <summary>
    /// Only a close for the current epoch counts; late notices for earlier epochs are ignored.
    /// </summary>
    public void SourceClosed(double closedEpoch) { if (Sync() && closedEpoch == epoch) closed = true; }
    /// <summary>Announce and stop the prior desktop stream, then reset native capture before exposing its new epoch.</summary>
    public async Task ReplaceDesktop(Func<double, Task> announce, Func<bool> allowed, Func<double, Task> resetNative) {
        if (!Sync() || !allowed() || selecting) throw new InvalidOperationException("kernel-desktop-source-busy");
        var scoped = session;
        var next = epoch + 1;
        // Refuses once the next epoch would no longer pass IsSafeInteger.
        if (!JsJson.IsSafeInteger(next)) throw new InvalidOperationException("kernel-desktop-source-exhausted");
        selecting = true;
        // Closed is set before the awaits, so CurrentSource and input scopes report nothing during
        // the replacement. If any step throws, the source stays closed.
        closed = true;
        try {
            await releaseInput();
            if (!Steady()) throw new InvalidOperationException("kernel-source-retired");
            await announce(next);
            if (!Steady()) throw new InvalidOperationException("kernel-source-retired");
            await resetNative(next);
            if (!Steady()) throw new InvalidOperationException("kernel-source-retired");
            id = "screen:primary";
            epoch = next;
            windows.Clear();
            closed = false;
        }
        finally { if (current() == scoped) selecting = false; }
        bool Steady() { return current() == scoped && allowed(); }
    }
    /// <summary>Release input and gate input/catalog on the exact requested epoch.</summary>
    public async Task<(string SourceId, double SourceEpoch)> Select(string sourceId, Func<bool> allowed) {
        if (!Sync() || !allowed() || selecting || (sourceId != "screen:primary" && !windows.ContainsKey(sourceId)))
            throw new InvalidOperationException("kernel-source-unavailable");
        var scoped = session;
        var next = epoch + 1; selecting = true;
        try {
            await releaseInput();
            if (!Steady()) throw new InvalidOperationException("kernel-source-retired");
            // A window id of the form prefix:decimal becomes lowercase hex without leading zeros.
            // For example, "x:255" gives "ff", while "x:0" trims to nothing and falls back to "0".
            var native = sourceId == "screen:primary" ? "0" : BigInteger.Parse(sourceId.Split(':')[1]).ToString("x").TrimStart('0') is { Length: > 0 } h ? h : "0";
            await selectNative(next, native);
            if (!Steady()) throw new InvalidOperationException("kernel-source-retired");
            // Unlike the other switches, this keeps the window catalog.
            id = sourceId; epoch = next; closed = false; return (sourceId, next);
        }
        finally { if (current() == scoped) selecting = false; }
        bool Steady() { return current() == scoped && allowed(); }
    }

    /// <summary>Release input and accept a monitor source only after the native sender is retargeted.</summary>
    public async Task<(string SourceId, long SourceEpoch)> SelectDisplay(string sourceId, Func<bool> allowed, Func<long, Task> selectMonitor) {
        if (!Sync() || !allowed() || selecting || !KernelDisplayContract.IsDisplaySourceId(sourceId)) throw new InvalidOperationException("kernel-display-unavailable");
        // Choosing the already-active open display returns the current epoch without bumping it or
        // touching native code.
        if (id == sourceId && !closed) return (sourceId, (long)epoch);
        var scoped = session;
        var next = epoch + 1;
        if (!JsJson.IsSafeInteger(next)) throw new InvalidOperationException("kernel-display-source-exhausted");
        selecting = true;
        try {
            await releaseInput();
            if (!Steady()) throw new InvalidOperationException("kernel-source-retired");
            await selectMonitor((long)next);
            if (!Steady()) throw new InvalidOperationException("kernel-source-retired");
            id = sourceId; epoch = next; windows.Clear(); closed = false; return (sourceId, (long)next);
        }
        finally { if (current() == scoped) selecting = false; }
        bool Steady() { return current() == scoped && allowed(); }
    }
}
