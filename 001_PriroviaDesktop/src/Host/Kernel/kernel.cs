/*
 * Lists application windows through an external helper process and fetches the screen region of a
 * chosen one, checking every JSON reply against an exact shape. KernelApplicationFraming maps
 * random "app:" ids to helper handles, ties that catalog to the scope string current() returned at
 * list time, and keeps it valid for five minutes. A busy flag turns away any List or Frame call
 * that overlaps another. HostKernelApplications builds the allowed predicate for a requested
 * source and, before framing, interrupts composition and releases pressed keys. Allowed predicates
 * are polled while the helper runs and checked again after it returns, so a retired scope either
 * aborts the helper or discards its result.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Prirovia.Desktop.Host.Native;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.Kernel;

public sealed record KernelHostTimingEntry(string HostEvent, double AgeMs);

public sealed partial class KernelApplicationFraming
{
    /// <summary>
    /// Receives the helper command, its arguments and a predicate to poll while the helper runs,
    /// and returns the helper's raw text output.
    /// </summary>
    public delegate Task<string> Runner(string command, IReadOnlyList<string> arguments, Func<bool> allowed);

    /// <summary>
    /// Frame compares entries by reference, so an entry from an earlier listing never matches one
    /// from a later listing, even when every field is equal.
    /// </summary>
    private sealed record Entry(string Handle, string Identity, string Title);

    /// <summary>
    /// Frame passes only these statuses through from a non-ready payload; it reports any other
    /// status as "unavailable".
    /// </summary>
    private static readonly string[] FailureStatuses = ["unavailable", "outside-screen", "activation-failed", "blocked"];
    private readonly Func<double> now;
    private readonly Runner run;
    private readonly Func<string> current;
    /// <summary>
    /// List swaps in a new dictionary instead of mutating this one, so a failed listing leaves the
    /// catalog empty, never half filled.
    /// </summary>
    private Dictionary<string, Entry> catalog = new(StringComparer.Ordinal);
    private List<string> order = new();
    private bool busy;
    /// <summary>
    /// Unix milliseconds from now(); Frame refuses every id once now() reaches this value.
    /// </summary>
    private double expires;
    /// <summary>
    /// The scope string current() returned when the catalog was built; Frame requires current() to
    /// still equal it.
    /// </summary>
    private string binding = "";

    public KernelApplicationFraming(Func<string> executable, Func<string> current,
        Runner? run = null, Func<double>? now = null)
    {
        this.current = current;
        // executable() is called on each run, not once here, so its value is read anew for every
        // helper call.
        this.run = run ?? ((command, arguments, allowed)
            => RunHelper(executable(), command, arguments, allowed));
        this.now = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    public static async Task<string> RunHelper(string executable, string command,
        IReadOnlyList<string> arguments, Func<bool> allowed)
    {
        // A retired caller fails before any helper process starts.
        if (!allowed()) throw new InvalidOperationException("applications-retired");
        using var abort = new CancellationTokenSource();
        var task = NativeHelperOneShot.Text(
            executable, new[] { command }.Concat(arguments).ToArray(), 1500, 32 * 1024, abort.Token);
        // Polls every 25 ms and cancels the helper as soon as allowed() turns false; awaiting the
        // task afterwards surfaces its result or its failure to the caller.
        while (!task.IsCompleted)
        {
            await Task.WhenAny(task, Task.Delay(25));
            if (!task.IsCompleted && !allowed()) abort.Cancel();
        }
        return await task;
    }

    /// <summary>
    /// Lowercase hex of 1 to 16 digits with no leading zero; \z, unlike $, also rejects a trailing
    /// newline.
    /// </summary>
    [GeneratedRegex("^[1-9a-f][0-9a-f]{0,15}\\z")]
    private static partial Regex HandlePattern();

    [GeneratedRegex("^[0-9a-f]{1,8}-[0-9a-f]{1,8}-[0-9a-f]{16}-[0-9a-f]{16}\\z")]
    private static partial Regex IdentityPattern();

    /// <summary>
    /// Sorted, comma-joined key names used as an exact-shape test: {"y":1,"x":2} yields "x,y", so
    /// any missing or extra key makes the comparison fail.
    /// </summary>
    private static string Keys(JsonObject value) => string.Join(",",
        value.Select(pair => pair.Key).Order(StringComparer.Ordinal));

    /// <summary>
    /// Needs exactly these seven keys, status "ready" and six integer values, and the rectangle
    /// must fit on the screen. With x=100 and screenWidth=150, a width of 50 passes (150 ≤ 150) but
    /// a width of 51 fails. The returned object is new and has no status key.
    /// </summary>
    public static JsonObject? ApplicationRegion(JsonObject v)
    {
        if (Keys(v) != "height,screenHeight,screenWidth,status,width,x,y" ||
            !HostJs.Is(v["status"], "ready")) return null;
        var values = new[] { Integer(v["x"]), Integer(v["y"]), Integer(v["width"]),
            Integer(v["height"]), Integer(v["screenWidth"]), Integer(v["screenHeight"]) };
        if (values.Any(value => value is null)) return null;
        var (x, y, width, height, screenWidth, screenHeight) =
            (values[0]!.Value, values[1]!.Value, values[2]!.Value,
             values[3]!.Value, values[4]!.Value, values[5]!.Value);
        if (x < 0 || y < 0 || width < 1 || height < 1 || screenWidth < 1 ||
            screenHeight < 1 || screenWidth > 32768 || screenHeight > 32768 ||
            x + width > screenWidth || y + height > screenHeight) return null;
        var region = new JsonObject();
        region["x"] = x; region["y"] = y; region["width"] = width;
        region["height"] = height; region["screenWidth"] = screenWidth;
        region["screenHeight"] = screenHeight;
        return region;
    }

    /// <summary>
    /// Only JSON number nodes qualify, so the string "5" is rejected; the value must also pass
    /// IsSafeInteger.
    /// </summary>
    private static double? Integer(JsonNode? node) =>
        node is JsonValue value && value.GetValueKind() == JsonValueKind.Number &&
        JsJson.Num(node) is { } number && JsJson.IsSafeInteger(number) ? number : null;

    /// <summary>
    /// The byte size is checked before parsing. The envelope must hold exactly payload,
    /// protocolVersion 1 and the expected type, and only the inner payload object is returned.
    /// </summary>
    private static JsonObject Payload(string raw, string type)
    {
        if (HostJs.ByteLength(raw) > 32768)
            throw new InvalidOperationException("applications-response-size");
        if (!HostJs.TryParse(raw, out JsonNode? parsed) ||
            parsed is not JsonObject value || Keys(value) != "payload,protocolVersion,type" ||
            Integer(value["protocolVersion"]) != 1 || !HostJs.Is(value["type"], type) ||
            value["payload"] is not JsonObject payload)
            throw new InvalidOperationException("applications-response");
        return payload;
    }

    public async Task<JsonArray> List(Func<bool> allowed)
    {
        string scoped = current();
        // The busy check also rejects a List that overlaps a running Frame.
        if (string.IsNullOrEmpty(scoped) || !allowed() || busy)
            throw new InvalidOperationException("applications-unavailable");
        busy = true;
        // The old catalog is cleared before the helper runs, so earlier ids are dead even if this
        // listing then fails.
        catalog.Clear(); order.Clear(); binding = scoped; expires = 0;
        try
        {
            // The helper is cancelled if current() changes while it runs, as well as when
            // allowed() turns false.
            var payload = Payload(await run("applications-list", Array.Empty<string>(), () => allowed() && current() == scoped), "applications.list");
            if (!allowed() || current() != scoped || Keys(payload) != "applications" ||
                payload["applications"] is not JsonArray rows || rows.Count > 31)
                throw new InvalidOperationException("applications-retired");
            var next = new Dictionary<string, Entry>(StringComparer.Ordinal);
            var ordered = new List<string>();
            var handles = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in rows)
            {
                // A single malformed row, a blank title, a title over 96 code points or a repeated
                // handle rejects the whole listing.
                if (item is not JsonObject app || Keys(app) != "handle,identity,title" ||
                    JsJson.Str(app["handle"]) is not { } handle || !HandlePattern().IsMatch(handle) ||
                    JsJson.Str(app["identity"]) is not { } identity || !IdentityPattern().IsMatch(identity) ||
                    JsJson.Str(app["title"]) is not { } title || HostJs.Trim(title).Length == 0 ||
                    CodePoints(title) > 96 || !handles.Add(handle)) throw new InvalidOperationException("applications-entry");
                // Ids are fresh random GUIDs on each listing, so an id never carries the helper
                // handle and never survives a relisting.
                string id = "app:" + Guid.NewGuid().ToString("D", CultureInfo.InvariantCulture);
                next[id] = new(handle, identity, title);
                ordered.Add(id);
            }
            // 300000 ms gives the catalog a five-minute lifetime; the result keeps the helper's
            // row order.
            catalog = next; order = ordered; expires = now() + 300000;
            return new JsonArray(order.Select(id => (JsonNode?)new JsonObject {
                ["id"] = id, ["name"] = catalog[id].Title }).ToArray());
        }
        finally { busy = false; }
    }

    public static (int Width, int Height)? FitView(JsonNode? width, JsonNode? height)
    {
        if (JsJson.Num(width) is not { } w || JsJson.Num(height) is not { } h ||
            !ValidView(w, h)) return null;
        return ((int)w, (int)h);
    }

    /// <summary>
    /// Both sides must be integers from 1 to 32768 with an aspect ratio of at most 4:1. For
    /// example, 400×100 passes and 401×100 fails.
    /// </summary>
    private static bool ValidView(double w, double h) => JsJson.IsSafeInteger(w) &&
        JsJson.IsSafeInteger(h) && w >= 1 && h >= 1 && w <= 32768 && h <= 32768 &&
        Math.Max(w, h) <= 4 * Math.Min(w, h);

    public async Task<JsonObject> Frame(string id, Func<bool> allowed, (int Width, int Height)? view = null)
    {
        string scoped = current();
        if (!catalog.TryGetValue(id, out Entry? entry) || string.IsNullOrEmpty(scoped) ||
            scoped != binding || now() >= expires || !allowed() || busy) return Status("unavailable");
        busy = true;
        try
        {
            var arguments = view is { } dimensions
                ? new[] { entry.Handle, entry.Identity, dimensions.Width.ToString(CultureInfo.InvariantCulture),
                    dimensions.Height.ToString(CultureInfo.InvariantCulture) }
                : new[] { entry.Handle, entry.Identity };
            // This check sits inside the try block, so its early return still passes through
            // finally and clears busy.
            if (view is { } checkedView && !ValidView(checkedView.Width, checkedView.Height))
                return Status("unavailable");
            var payload = Payload(await run("application-frame", arguments,
                () => allowed() && current() == scoped && catalog.TryGetValue(id, out var live) && ReferenceEquals(live, entry)), "applications.frame");
            if (!allowed() || current() != scoped || !catalog.TryGetValue(id, out var liveAfter) ||
                !ReferenceEquals(liveAfter, entry)) return Status("unavailable");
            if (HostJs.Is(payload["status"], "ready"))
            {
                var region = ApplicationRegion(payload);
                return region is null ? Status("unavailable") : new JsonObject {
                    ["status"] = "ready", ["region"] = region };
            }
            // A non-ready payload must be exactly {status} holding one of the known failure
            // statuses.
            return Keys(payload) == "status" && JsJson.Str(payload["status"]) is { } status &&
                FailureStatuses.Contains(status) ? Status(status) : Status("unavailable");
        }
        catch { return Status("unavailable"); }
        finally { busy = false; }
    }

    private static JsonObject Status(string status) => new() { ["status"] = status };

    /// <summary>
    /// A surrogate pair counts as one code point and a lone surrogate counts as one, so "a😀"
    /// (length 3) gives 2.
    /// </summary>
    private static int CodePoints(string text)
    {
        int value = 0;
        for (int index = 0; index < text.Length; index++)
        {
            if (char.IsHighSurrogate(text[index]) && index + 1 < text.Length && char.IsLowSurrogate(text[index + 1])) index++;
            value++;
        }
        return value;
    }
}

public sealed class HostKernelApplications : IKernelApplications
{
    private readonly KernelApplicationFraming framing;
    private readonly Func<string, double, Func<bool>> sourceScope;
    private readonly Func<Func<bool>, Func<bool>> ordinary;
    private readonly Action interrupt;
    private readonly Func<Task<bool>> release;

    public HostKernelApplications(KernelApplicationFraming framing, Func<string, double, Func<bool>> sourceScope,
        Func<Func<bool>, Func<bool>> ordinary, Action interruptComposition, Func<Task<bool>> releasePressedKeys)
    {
        this.framing = framing; this.sourceScope = sourceScope;
        this.ordinary = ordinary; interrupt = interruptComposition; release = releasePressedKeys;
    }

    /// <summary>
    /// sourceScope runs once, here, to obtain its predicate. Each later call of the combined
    /// predicate also requires the source to be "screen:primary", and ordinary wraps the whole
    /// test.
    /// </summary>
    private Func<bool> Allowed(KernelApplicationScope requested, Func<bool> stillAllowed)
    {
        var sourceAllowed = sourceScope(requested.SourceId, requested.SourceEpoch);
        return ordinary(() => requested.SourceId == "screen:primary" &&
            stillAllowed() && sourceAllowed());
    }

    public async Task<JsonObject> List(KernelApplicationScope requested, Func<bool> stillAllowed)
    {
        var allowed = Allowed(requested, stillAllowed);
        var applications = await framing.List(allowed);
        // A scope that retires after listing makes this call throw, even though the helper
        // succeeded.
        if (!allowed()) throw new InvalidOperationException("applications-retired");
        return new JsonObject { ["sourceId"] = requested.SourceId,
            ["sourceEpoch"] = requested.SourceEpoch, ["applications"] = applications };
    }

    public Task<JsonObject> Frame(KernelApplicationScope requested, string id, Func<bool> stillAllowed)
        => Activate(requested, id, null, stillAllowed);

    public Task<JsonObject> Fit(KernelApplicationScope requested, string id, int viewWidth,
        int viewHeight, Func<bool> stillAllowed) => Activate(requested, id, (viewWidth, viewHeight), stillAllowed);

    private async Task<JsonObject> Activate(KernelApplicationScope requested, string id,
        (int Width, int Height)? view, Func<bool> stillAllowed)
    {
        // Composition is interrupted before any scope check, so it happens even when activation is
        // then rejected.
        interrupt();
        var allowed = Allowed(requested, stillAllowed);
        if (!allowed()) throw new InvalidOperationException("applications-retired");
        // Pressed keys must be released successfully before the helper is asked to frame the
        // application.
        if (!await release()) throw new InvalidOperationException("applications-input-release");
        var result = await framing.Frame(id, allowed, view);
        if (!allowed()) throw new InvalidOperationException("applications-retired");
        return new JsonObject { ["sourceId"] = requested.SourceId,
            ["sourceEpoch"] = requested.SourceEpoch, ["applicationId"] = id, ["frame"] = result };
    }
}
