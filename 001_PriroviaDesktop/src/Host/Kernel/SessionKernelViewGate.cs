/*
 * Checks and dispatches JSON view commands for one bound session and returns a ViewReply with a
 * size cap. Receive parses the payload and returns null for anything malformed. It then requires a
 * strictly rising sequence number and routes each command to its delegate in Options, passing the
 * `allowed` check down so that work can stop once it turns false. Per-command busy flags and
 * timestamps turn away overlapping or too-frequent requests. A shared `busy` flag keeps the
 * general commands and media-profile changes from running at the same time, and ReleaseBusy wakes
 * the profile requests queued behind it. Every reply starts with ok false and becomes true only on
 * a successful path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Prirovia.Desktop.Kernel;
using Prirovia.Desktop.Media;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Session;

namespace Prirovia.Desktop.Host.Kernel;

public sealed partial class SessionKernelViewGate(
    SessionKernelInputBinding binding, Func<bool> allowed, SessionKernelViewGate.Options options)
{
    /// <summary>
    /// Holds the delegates behind each command; every delegate that takes a Func&lt;bool&gt;
    /// receives the gate's `allowed` check. A null delegate makes its command fail with ok false,
    /// except for TvDisplay and Displays, whose absence makes Receive return null for those
    /// commands, and PrivacyScreen, which falls back to a fixed status.
    /// </summary>
    public sealed class Options
    {
        /// <summary>
        /// The only required delegate, used by "sources"; Receive turns away a result with more
        /// than 32 entries.
        /// </summary>
        public required Func<Func<bool>, Task<JsonArray>> List { get; init; }
        public Func<string, Func<bool>, Task<(string SourceId, double Epoch)>> Select { get; init; }
        /// <summary>
        /// Both halves are set together or not at all; when the tuple is null, "displays" and
        /// "select-display" are treated as malformed.
        /// </summary>
        public (Func<Func<bool>, Task<IReadOnlyList<KernelDisplay>>> List,
            Func<string, Func<bool>, Task<(string Id, long Revision)>> Select)? Displays { get; init; }
        public Func<string, Func<bool>, Task<JsonObject>> Thumbnail { get; init; }
        public Func<KernelMediaProfile, Func<bool>, Task> Profile { get; init; }
        public Func<string, Func<bool>, Task<JsonObject>> FocusedInput { get; init; }
        public Func<string, Func<bool>, Task<JsonObject>> MagicButtonFocus { get; init; }
        public IKernelApplications Applications { get; init; }
        public Func<string, Func<bool>, Task<JsonObject>> InputContext { get; init; }
        public Func<KernelApplicationScope, Func<bool>, Task<JsonObject>> Wallpaper { get; init; }
        public Func<Func<bool>, Task<IReadOnlyList<KernelHostTimingEntry>>> HostTiming { get; init; }
        /// <summary>
        /// Optional clock in milliseconds and matching delay, used by Now() and Sleep(); when
        /// unset, the wall clock and KernelLoop timers are used.
        /// </summary>
        public Func<double> Now { get; init; }
        public Func<double, Task> Sleep { get; init; }
        public Func<Func<bool>, Task<JsonNode>> NetworkStatus { get; init; }
        public Func<Func<bool>, Task> CodecFallback { get; init; }
        public Func<bool, Func<bool>, Task> CaptureCursor { get; init; }
        public Func<KernelCommandSource, Func<bool>, Task<KernelCursorSnapshot>> CursorState { get; init; }
        public Func<bool, Func<bool>, Task<string>> PrivacyScreen { get; init; }
        public Func<Func<bool>, JsonObject> MediaState { get; init; }
        public Action<MediaReceiverFeedback> MediaFeedback { get; init; }
        public Func<string, string, Func<bool>, Task<JsonObject>> TvDisplay { get; init; }
    }

    /// <summary>
    /// Allowed command names; the three tv-* commands are checked separately and appear only when
    /// TvDisplay is set.
    /// </summary>
    private static readonly string[] Commands =
    [
        "sources", "select-source", "thumbnail", "media-profile", "focused-input",
        "magic-button-focus", "input-context", "applications", "frame-application",
        "fit-application", "wallpaper", "host-timing", "network-status", "codec-h264", "capture-cursor",
        "cursor-state", "privacy-screen", "media-state", "media-feedback", "displays", "select-display"
    ];
    public const string CaptureCursorCommand = "capture-cursor";
    public const string FitApplicationCommand = "fit-application";
    public const string PrivacyScreenCommand = "privacy-screen";

    [GeneratedRegex("^app:[0-9a-f-]{36}\\z")]
    private static partial Regex ApplicationId();
    [GeneratedRegex("^device_tv_[0-9a-f]{64}\\z")]
    private static partial Regex TvDeviceId();

    /// <summary>
    /// Highest sequence number accepted so far; it starts at 0, and since sequence must also be at
    /// least 1, the first accepted request needs 1 or more.
    /// </summary>
    private double highest;
    /// <summary>
    /// Shared by the general command block and MediaProfile, so a list or select call and a profile
    /// change never overlap.
    /// </summary>
    private bool busy;
    private bool wallpaperBusy;
    private bool hostTimingBusy;
    private bool networkStatusBusy;
    private bool cursorBusy;
    private bool cursorStateBusy;
    /// <summary>
    /// These timestamps start at negative infinity so that the first request of each kind is never
    /// throttled.
    /// </summary>
    private double cursorStateAt = double.NegativeInfinity;
    private double networkStatusAt = double.NegativeInfinity;
    private double mediaStateAt = double.NegativeInfinity;
    private bool privacyBusy;
    /// <summary>
    /// Increments with each accepted profile request; a waiting request compares its token against
    /// it and gives up once a newer one has arrived.
    /// </summary>
    private long profileLatest;
    /// <summary>
    /// Codec fallback is tried at most once: after that, a success is replayed to later requests
    /// and a failure makes them fail.
    /// </summary>
    private bool codecFallbackAttempted;
    private bool codecFallbackApplied;
    private double profileAppliedAt = double.NegativeInfinity;
    /// <summary>
    /// Arrival times of recent media-profile requests, pruned to a 5000 ms window on each request.
    /// </summary>
    private List<double> profileRequests = [];
    /// <summary>
    /// Continuations of profile requests waiting for `busy` to clear; ReleaseBusy runs and empties
    /// them.
    /// </summary>
    private readonly List<Action> idleWaiters = [];

    private double Now() => options.Now?.Invoke() ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// Without an injected Sleep, this completes a KernelLoop deferred from a KernelLoop timeout
    /// after `ms` milliseconds.
    /// </summary>
    private Task Sleep(double ms)
    {
        if (options.Sleep != null) return options.Sleep(ms);
        var done = KernelLoop.Deferred<bool>();
        KernelLoop.Timeout(() => done.TrySetResult(true), ms);
        return done.Task;
    }

    /// <summary>
    /// Measures the reply as the byte length of its JSON text, which is compared against the 16384
    /// byte cap.
    /// </summary>
    private static int Size(JsonObject reply) => HostJs.ByteLength(JsJson.Stringify(reply));

    /// <summary>
    /// Keeps the envelope, including the echoed sequence, but reports failure with an empty result;
    /// it is used when a reply is over the size cap.
    /// </summary>
    private static JsonObject Failed(JsonObject reply)
    {
        var failed = (JsonObject)reply.DeepClone();
        failed["ok"] = false; failed["result"] = new JsonObject();
        return failed;
    }

    public async Task<JsonObject> Receive(string payload)
    {
        // Payloads over 2048 bytes or that fail to parse get no reply at all.
        if (HostJs.ByteLength(payload) > 2048) return null;
        if (!HostJs.TryParse(payload, out JsonNode parsed)) return null;
        JsonObject source = parsed as JsonObject;
        string command = source == null ? null : JsJson.Str(source["command"]);
        // TV commands are not in Commands; they are only accepted when a TvDisplay delegate
        // exists.
        bool tv = command is "tv-list" or "tv-start" or "tv-stop";
        if (tv && options.TvDisplay == null) return null;
        bool picture = command == FitApplicationCommand;
        bool application = command is "applications" or "frame-application" || picture;
        bool wallpaper = command == "wallpaper";
        bool host = command == "host-timing" || command == "network-status";
        bool cursor = command == CaptureCursorCommand;
        bool cursorState = command == "cursor-state";
        bool privacy = command == PrivacyScreenCommand;
        bool media = command == "media-state";
        bool feedback = command == "media-feedback";
        bool displays = command == "displays";
        bool selectDisplay = command == "select-display";
        if ((displays || selectDisplay) && options.Displays == null) return null;
        // "Narrow" commands carry no sourceId field, so sourceId is neither required nor
        // length-checked for them.
        bool narrow = (host || command == "codec-h264") | cursor | media | feedback | displays;
        if (source == null) return null;
        narrow |= tv;
        // This builds the exact field set each command may carry for HostJs.Exact; the additions
        // below depend on the command.
        var keys = new List<string>
            { "version", "type", "sessionId", "generation", "nonce", "sequence", "command" };
        if (command == "media-profile") keys.Add("profile");
        else if (command != "sources" && !narrow) keys.Add("sourceId");
        if (cursor) keys.Add("captureCursor");
        if (feedback) keys.Add("receiver");
        if (command == "tv-start") keys.Add("deviceId");
        // The receiver is parsed before validation; a null result fails the check below.
        MediaReceiverFeedback receiverFeedback = feedback
            ? MediaPerf.ParseReceiver(source["receiver"]) : null;
        if (cursorState) { keys.Add("sourceEpoch"); keys.Add("after"); }
        if (application || wallpaper) keys.Add("sourceEpoch");
        if (privacy) { keys.Add("sourceEpoch"); keys.Add("enabled"); }
        if (command == "frame-application" || picture) keys.Add("applicationId");
        // FitView turns viewWidth and viewHeight into a framing pair; a null framing fails
        // validation.
        if (picture) { keys.Add("viewWidth"); keys.Add("viewHeight"); }
        (int Width, int Height)? framing = picture
            ? KernelApplicationFraming.FitView(source["viewWidth"], source["viewHeight"]) : null;
        // Any failed check returns null, so a malformed request gets no reply, while a well-formed
        // one that is later declined gets a reply with ok false. application, wallpaper,
        // privacy-screen and cursor-state only accept sourceId "screen:primary" with a
        // safe-integer sourceEpoch of at least 1. The other commands that carry a sourceId need a
        // string of at most 80 characters.
        if (!HostJs.Is(source["version"], 1) || !HostJs.Is(source["type"], "ViewCommand")
            || !HostJs.Exact(source, keys) || !HostJs.Is(source["sessionId"], binding.SessionId)
            || !HostJs.Is(source["generation"], binding.Generation) || !HostJs.Is(source["nonce"], binding.Nonce)
            || !JsJson.IsSafeInteger(JsJson.Num(source["sequence"])) || JsJson.Num(source["sequence"]) < 1
            || (!tv && !System.Array.Exists(Commands, value => value == JsJson.JsString(source["command"])))
            || (selectDisplay
                && !KernelDisplayContract.IsDisplaySourceId(JsJson.Str(source["sourceId"])))
            || ((application || wallpaper)
                && (!HostJs.Is(source["sourceId"], "screen:primary")
                    || !JsJson.IsSafeInteger(JsJson.Num(source["sourceEpoch"]))
                    || JsJson.Num(source["sourceEpoch"]) < 1))
            || ((command == "frame-application" || picture)
                && !ApplicationId().IsMatch(JsJson.Str(source["applicationId"]) ?? ""))
            || (picture && framing == null)
            || (cursor && JsJson.Bool(source["captureCursor"]) == null)
            || (feedback && receiverFeedback == null)
            || (command == "tv-start" && !TvDeviceId().IsMatch(JsJson.Str(source["deviceId"]) ?? ""))
            || (privacy && (!HostJs.Is(source["sourceId"], "screen:primary")
                || !JsJson.IsSafeInteger(JsJson.Num(source["sourceEpoch"]))
                || JsJson.Num(source["sourceEpoch"]) < 1
                || JsJson.Bool(source["enabled"]) == null))
            || (cursorState && (!HostJs.Is(source["sourceId"], "screen:primary")
                || !JsJson.IsSafeInteger(JsJson.Num(source["sourceEpoch"]))
                || JsJson.Num(source["sourceEpoch"]) < 1
                || !KernelCursorState.ValidId(JsJson.Str(source["after"]), true)))
            || (command != "media-profile" && !(command is "sources" or "tv-list" or "tv-stop"
                || narrow) && (JsJson.Str(source["sourceId"]) is not { Length: <= 80 }))
            || (command == "media-profile" && SessionKernelView.AnyMediaProfile(source["profile"]) == null))
            return null;
        // The envelope echoes the bound session values and the request's own sequence node, and it
        // starts out as a failure.
        var reply = new JsonObject { ["version"] = 1, ["type"] = "ViewReply", ["sessionId"] = binding.SessionId,
            ["generation"] = binding.Generation, ["nonce"] = binding.Nonce, ["sequence"] = source["sequence"].DeepClone(),
            ["ok"] = false, ["result"] = new JsonObject() };
        double sequence = JsJson.Num(source["sequence"]).Value;
        // Replays and out-of-order requests get a failed reply. For example, with highest 7, a
        // repeated 7 fails, and after 9 is accepted a late 8 also fails. highest only advances
        // past the `allowed` check, so a refused request does not use up its number.
        if (sequence <= highest || !allowed()) return reply;
        highest = sequence;
        if (tv)
        {
            try
            {
                var result = await options.TvDisplay(
                    command, JsJson.Str(source["deviceId"]), allowed);
                if (allowed())
                {
                    reply["result"] = result;
                    reply["ok"] = true;
                }
            }
            catch { }
            // Any exception from TvDisplay leaves ok false; the result is still held to the 16384
            // byte cap.
            return Size(reply) <= 16384 ? reply : Failed(reply);
        }
        // The sequence number is consumed even when MediaState then returns null because of its
        // throttle.
        if (media) return MediaState(reply);
        if (feedback)
        {
            try { options.MediaFeedback?.Invoke(receiverFeedback); }
            catch { }
            // Feedback is sent on with no reply, even when the delegate throws.
            return null;
        }
        if (cursorState)
        {
            // Only one long poll runs at a time, and a new one may start at most every 35 ms.
            if (cursorStateBusy || options.CursorState == null || Now() - cursorStateAt < 35) return reply;
            cursorStateBusy = true; cursorStateAt = Now();
            var cursorSource = new KernelCommandSource(
                "screen:primary", (long)JsJson.Num(source["sourceEpoch"]).Value);
            string after = JsJson.Str(source["after"]);
            try
            {
                // This long poll asks up to 24 times, 35 ms apart, and answers as soon as the
                // state id differs from `after`. On the 24th attempt it answers anyway, after
                // about 23 × 35 = 805 ms of sleeps plus call time.
                for (int i = 0; i < 24 && allowed(); i++)
                {
                    KernelCursorSnapshot snapshot = await options.CursorState(cursorSource, allowed);
                    if (!allowed()) return reply;
                    if (snapshot.StateId != after || i == 23)
                    {
                        JsonObject replyState = KernelCursorState.Reply(cursorSource, after, snapshot);
                        // The built reply is parsed back; if it does not parse, ok stays false.
                        if (KernelCursorState.Parse(replyState, cursorSource, after) == null) break;
                        reply["ok"] = true; reply["result"] = replyState;
                        break;
                    }
                    await Sleep(35);
                }
            }
            catch { }
            finally { cursorStateBusy = false; }
            return Size(reply) <= 16384 ? reply : Failed(reply);
        }
        if (privacy)
        {
            return await PrivacyScreen(JsJson.Bool(source["enabled"]).Value, reply);
        }
        if (command == "codec-h264")
        {
            // A fallback that already succeeded is reported again with no further call.
            if (codecFallbackApplied)
            {
                reply["ok"] = true;
                reply["result"] = new JsonObject { ["codec"] = "H264" };
                return reply;
            }
            if (options.CodecFallback == null || codecFallbackAttempted) return reply;
            // This is set before the call, so a failed or refused fallback is never retried and
            // later requests fail.
            codecFallbackAttempted = true;
            try
            {
                await options.CodecFallback(allowed);
                if (allowed())
                {
                    codecFallbackApplied = true;
                    reply["ok"] = true;
                    reply["result"] = new JsonObject { ["codec"] = "H264" };
                }
            }
            catch { }
            return reply;
        }
        if (cursor)
        {
            // Overlapping capture-cursor requests are turned away rather than queued.
            if (cursorBusy || options.CaptureCursor == null) return reply;
            bool captureCursor = JsJson.Bool(source["captureCursor"]).Value;
            cursorBusy = true;
            try
            {
                await options.CaptureCursor(captureCursor, allowed);
                if (allowed())
                {
                    reply["result"] = new JsonObject { ["captureCursor"] = captureCursor };
                    reply["ok"] = true;
                }
            }
            catch { }
            finally { cursorBusy = false; }
            return reply;
        }
        if (command == "network-status")
        {
            // At most one status request per 1000 ms. The timestamp is set before the call, so a
            // request that fails still starts the interval.
            if (networkStatusBusy || options.NetworkStatus == null || Now() - networkStatusAt < 1000) return reply;
            networkStatusAt = Now(); networkStatusBusy = true;
            try
            {
                if (!allowed()) return reply;
                // The raw status is passed through SessionKernelNetworkStatus.Parse, and a null
                // result leaves ok false.
                SessionKernelNetworkStatus status = SessionKernelNetworkStatus.Parse(
                    await options.NetworkStatus(allowed)
                );
                if (allowed() && status != null)
                {
                    reply["result"] = status.Value.DeepClone();
                    reply["ok"] = true;
                }
            }
            catch { }
            finally { networkStatusBusy = false; }
            return reply;
        }
        if (host)
        {
            if (hostTimingBusy || options.HostTiming == null) return reply;
            hostTimingBusy = true;
            try
            {
                IReadOnlyList<KernelHostTimingEntry> entries = await options.HostTiming(allowed);
                if (allowed())
                {
                    reply["result"] = new JsonObject
                    {
                        ["events"] = new JsonArray(entries.Select(entry => (JsonNode)new JsonObject
                        {
                            ["hostEvent"] = entry.HostEvent,
                            ["ageMs"] = entry.AgeMs
                        }).ToArray())
                    };
                    reply["ok"] = true;
                }
            }
            catch { }
            finally { hostTimingBusy = false; }
            return Size(reply) <= 16384 ? reply : Failed(reply);
        }
        if (wallpaper)
        {
            if (wallpaperBusy || options.Wallpaper == null) return reply;
            wallpaperBusy = true;
            try
            {
                JsonObject result = await options.Wallpaper(
                    new KernelApplicationScope(JsJson.JsString(source["sourceId"]),
                        JsJson.Num(source["sourceEpoch"]).Value), allowed);
                // The result only counts if it echoes the requested sourceId and sourceEpoch, so a
                // reply meant for a different source generation is dropped.
                if (allowed() && JsJson.Str(result["sourceId"]) == JsJson.Str(source["sourceId"])
                    && JsJson.Num(result["sourceEpoch"]) == JsJson.Num(source["sourceEpoch"]))
                {
                    reply["result"] = result.DeepClone();
                    reply["ok"] = true;
                }
            }
            catch { }
            finally { wallpaperBusy = false; }
            return Size(reply) <= 16384 ? reply : Failed(reply);
        }
        if (command == "media-profile")
        {
            // AnyMediaProfile was checked non-null during validation, so .Value is safe to read
            // here.
            return await MediaProfile(SessionKernelView.AnyMediaProfile(source["profile"]).Value, reply);
        }
        // General commands share `busy`; a request arriving while another, or a profile change, is
        // in flight fails at once.
        if (busy) return reply;
        busy = true;
        try
        {
            if (application)
            {
                IKernelApplications applications = options.Applications;
                if (applications != null)
                {
                    var applicationScope = new KernelApplicationScope(
                        JsJson.JsString(source["sourceId"]),
                        JsJson.Num(source["sourceEpoch"]).Value
                    );
                    JsonObject response =
                        command == "applications"
                            ? await applications.List(applicationScope, allowed)
                            : await (picture
                                ? applications.Fit(applicationScope, JsJson.JsString(source["applicationId"]),
                                    framing.Value.Width, framing.Value.Height, allowed)
                                : applications.Frame(applicationScope, JsJson.JsString(source["applicationId"]), allowed));
                    // If `allowed` turned false during the await, the reply stays failed and the
                    // response is discarded.
                    if (!allowed()) return reply;
                    reply["result"] = response.DeepClone(); reply["ok"] = true;
                    return Size(reply) <= 16384 ? reply : Failed(reply);
                }
            }
            if (command == "sources")
            {
                JsonArray sources = await options.List(allowed);
                if (!allowed() || sources.Count > 32) return reply;
                reply["result"] = new JsonObject { ["sources"] = sources.DeepClone() }; reply["ok"] = true;
                return Size(reply) <= 16384 ? reply : Failed(reply);
            }
            if (command == "displays" && options.Displays is (var list, _))
            {
                IReadOnlyList<KernelDisplay> values = await list(allowed);
                if (!allowed()) return reply;
                int count = values.Count;
                // An empty display list or one with more than 32 entries fails, as does one that
                // KernelDisplayContract.ReadList rejects.
                if (count is < 1 or > 32) return reply;
                var add = new JsonObject { ["displays"] = new JsonArray(
                    values.Select(display => (JsonNode)display.ToJson()).ToArray()) };
                if (KernelDisplayContract.ReadList(add) == null) return reply;
                reply["result"] = add; reply["ok"] = true;
                return Size(reply) <= 16384 ? reply : Failed(reply);
            }
            if (command == "select-display" && options.Displays is (_, var write))
            {
                string selected = JsJson.Str(source["sourceId"]);
                (string id, long revision) = await write(selected, allowed);
                var added = new JsonObject { ["sourceId"] = id, ["sourceEpoch"] = revision };
                // The returned id and revision are read back through ReadSelection against the
                // requested id; a null result fails.
                if (!allowed() || KernelDisplayContract.ReadSelection(
                        added, selected, 1L) == null) return reply;
                reply["result"] = added; reply["ok"] = true;
                return Size(reply) <= 16384 ? reply : Failed(reply);
            }
            if (command == "input-context" && options.InputContext != null)
            {
                JsonObject target = await options.InputContext(
                    JsJson.JsString(source["sourceId"]), allowed);
                if (!allowed()) return reply;
                reply["result"] = target.DeepClone(); reply["ok"] = true;
                return Size(reply) <= 16384 ? reply : Failed(reply);
            }
            // focused-input and magic-button-focus share one path and differ only in the delegate
            // they call.
            Func<string, Func<bool>, Task<JsonObject>> inputCommand =
                command == "focused-input" ? options.FocusedInput
                : command == "magic-button-focus" ? options.MagicButtonFocus : null;
            if (inputCommand != null)
            {
                JsonObject result = await inputCommand(
                    JsJson.JsString(source["sourceId"]), allowed);
                if (!allowed()) return reply;
                reply["result"] = result.DeepClone(); reply["ok"] = true;
                return Size(reply) <= 16384 ? reply : Failed(reply);
            }
            if (command == "thumbnail" && options.Thumbnail != null)
            {
                JsonObject result = await options.Thumbnail(
                    JsJson.JsString(source["sourceId"]), allowed);
                if (!allowed()) return reply;
                reply["result"] = result.DeepClone(); reply["ok"] = true;
                return Size(reply) <= 16384 ? reply : Failed(reply);
            }
            // When select-source has no delegate, or any command here finds its delegate missing,
            // the reply leaves the block still failed.
            if (command == "select-source" && options.Select != null)
            {
                (string selected, double epoch) = await options.Select(
                    JsJson.JsString(source["sourceId"]), allowed);
                if (!allowed()) return reply;
                reply["result"] = new JsonObject { ["sourceId"] = selected, ["sourceEpoch"] = epoch };
                reply["ok"] = true;
            }
        }
        catch { }
        finally { ReleaseBusy(); }
        return Size(reply) <= 16384 ? reply : Failed(reply);
    }

    /// <summary>
    /// Has its own busy flag, so it does not block or wait on the general commands.
    /// </summary>
    private async Task<JsonObject> PrivacyScreen(bool enabled, JsonObject reply)
    {
        if (privacyBusy) return reply;
        privacyBusy = true;
        string observed;
        try
        {
            // With no delegate, enabling reports "unsupported" and disabling reports "off"; a
            // throw reports "failed".
            observed = options.PrivacyScreen == null ? (enabled ? "unsupported" : "off")
                : await options.PrivacyScreen(enabled, allowed);
        }
        catch { observed = "failed"; }
        finally { privacyBusy = false; }
        string status = PrivacyStatus(enabled, observed);
        // The reply is ok whenever the check still holds, even when the status is "failed"; the
        // outcome is carried in status.
        if (allowed())
        {
            reply["result"] = new JsonObject
            {
                ["enabled"] = SessionKernelPrivacyScreen.ReplyEnabled(enabled, status),
                ["status"] = status
            };
            reply["ok"] = true;
        }
        return reply;
    }

    /// <summary>
    /// Returns null, not a failed reply, when there is no provider or when called within 500 ms of
    /// the last accepted request.
    /// </summary>
    private JsonObject MediaState(JsonObject reply)
    {
        if (options.MediaState is not { } provider) return null;
        double now = Now();
        if (now - mediaStateAt < 500) return null;
        mediaStateAt = now;
        try
        {
            var state = provider(allowed);
            if (state != null && allowed())
            {
                // When a MagicButtonFocus delegate exists, magicButtons is set true on the state's
                // caps object before it is sent.
                if (options.MagicButtonFocus != null
                    && state["caps"] is JsonObject magicCaps) magicCaps["magicButtons"] = true;
                reply["result"] = new JsonObject { ["state"] = state };
                reply["ok"] = true;
            }
        }
        catch { }
        return Size(reply) <= 16384 ? reply : Failed(reply);
    }

    /// <summary>
    /// Maps the observed status against the request. Enabling keeps "on" or "unsupported", and
    /// disabling keeps "off"; anything else becomes "failed". For example, enabled false with
    /// "unsupported" gives "failed".
    /// </summary>
    public static string PrivacyStatus(bool enabled, string status)
        => enabled ? (status is "on" or "unsupported") ? status : "failed" : status == "off" ? "off" : "failed";

    private async Task<JsonObject> MediaProfile(KernelMediaProfile profile, JsonObject reply)
    {
        if (options.Profile == null) return reply;
        double arrived = Now();
        // The pruning keeps only times within 5000 ms before now; times later than now are dropped
        // too.
        profileRequests = [.. profileRequests
            .Where(at => at <= arrived && arrived - at < 5000)];
        // A fifth request within the window fails and is not recorded, so it does not extend the
        // limit.
        if (profileRequests.Count >= 4) return reply;
        profileRequests.Add(arrived);
        long token = ++profileLatest;
        // The loop waits until 1000 ms have passed since the last apply. For example, with the
        // last apply at t=1000 and arrival at t=1400, the wait is 1000+1000−1400 = 600 ms. It then
        // waits for `busy` to clear and re-checks its token after each wake.
        while (true)
        {
            // A newer profile request or a refused `allowed` check ends this one with a failed
            // reply, so only the latest waiting profile is applied.
            if (token != profileLatest || !allowed()) return reply;
            double wait = profileAppliedAt + 1000 - Now();
            if (wait <= 0) { if (!busy) break; var idle = KernelLoop.Deferred<bool>();
                idleWaiters.Add(() => idle.TrySetResult(true)); await idle.Task; continue; }
            await Sleep(wait);
        }
        // This takes the shared flag, so general commands fail while a profile is being applied.
        busy = true;
        try { await options.Profile(profile, allowed);
            if (allowed()) { reply["result"] = new JsonObject {
                ["profile"] = SessionKernelView.ProfileJson(profile) }; reply["ok"] = true; }
        }
        catch { }
        finally { profileAppliedAt = Now(); ReleaseBusy(); }
        return reply;
    }

    private void ReleaseBusy()
    {
        busy = false;
        // The waiters are copied and the list cleared before any of them runs, so a waiter that
        // queues itself again goes into a fresh list.
        Action[] waiters = [.. idleWaiters];
        idleWaiters.Clear();
        foreach (Action release in waiters) release();
    }
}
