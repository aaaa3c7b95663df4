/*
 * Runs at most one host-side TV display at a time and drives it through a remote service using
 * authenticated JSON posts. Receive, ParentEnded and Stop each hold one semaphore, so starting,
 * stopping and listing never overlap. Starting a display stops any earlier one, posts "start",
 * records the new Display as current and launches Pump under the state lock. Pump then polls the
 * service, answers the offer once through media, confirms routes to renew the grant, and in its
 * finally block tears down media, posts "end" and clears current. StopCurrent cancels the pump's
 * token and waits for that finally block to finish.
 */
using System.Text.Json.Nodes;
using Prirovia.Desktop.Host.WindowsService;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Signal;

namespace Prirovia.Desktop.Host.Kernel;

/// <summary>Host-side lifecycle of a public end's TV request. It only presents the existing LAN receiver; TV never signals directly.</summary>
internal sealed class SessionKernelTvDisplay(SessionKernelProcessMedia media, HttpClient http, string origin,
    Func<Task<PublicDeviceAccessGrant>> access, Func<double> now)
{
    /// <summary>
    /// Serializes every start and stop sequence; unlike a lock, it can stay held across the awaits
    /// on network calls and on the pump.
    /// </summary>
    private readonly SemaphoreSlim change = new(1);
    /// <summary>
    /// Guards current and Display.Displaying, which the pump also reads and writes from its own
    /// task.
    /// </summary>
    private readonly Lock state = new();
    private Display? current;

    /// <summary>
    /// allowed() is checked again after awaits because it can change while a network call is
    /// pending. Any failed check throws the same Denied error.
    /// </summary>
    internal async Task<JsonObject> Receive(
        string command, string? device, SessionKernelInputBinding parent,
        Func<(string SourceId, double SourceEpoch)?> source, Func<bool> allowed)
    {
        await change.WaitAsync();
        try
        {
            if (!allowed()) throw Denied();
            if (command == "tv-list")
            {
                var listed = await Post("list", new JsonObject { ["parent"] = Parent(parent) });
                if (!allowed() || listed["devices"] is not JsonArray devices) throw Denied();
                // The state comes from current: null gives "idle", otherwise Displaying chooses
                // between "displaying" and "connecting".
                lock (state) return new()
                {
                    ["devices"] = devices.DeepClone(), ["activeDeviceId"] = current?.DeviceId,
                    ["state"] = current is null ? "idle" : current.Displaying ? "displaying" : "connecting"
                };
            }
            if (command == "tv-stop") { await StopCurrent(); return new() { ["state"] = "idle" }; }
            // Example: ("screen:primary", 3) passes, while ("window:1:2", 3), epoch 0 or epoch 2.5
            // each give Denied.
            if (device == null || source() is not { SourceId: var sourceId, SourceEpoch: var epoch } selected
                || !sourceId.StartsWith("screen:", StringComparison.Ordinal) || !JsJson.IsSafeInteger(epoch) || epoch < 1)
                throw Denied();
            // A repeat request for the device that is already active reports its state without
            // restarting it.
            lock (state) if (current?.DeviceId is string active && active == device)
                    return new() { ["state"] = current.Displaying ? "displaying" : "connecting" };
            await StopCurrent();
            // StopCurrent awaited the old pump, so permission and source are checked again. Tuple
            // inequality compares both SourceId and SourceEpoch.
            if (!allowed() || source() != selected) throw Denied();
            var created = await Post("start", new JsonObject
            {
                ["parent"] = Parent(parent), ["deviceId"] = device, ["source"] = Screen(selected)
            });
            // expiresAtMs becomes the pump's first deadline; without it or a string id, no display
            // is recorded.
            if (JsJson.Str(created["id"]) is not { } id || JsJson.Num(created["expiresAtMs"]) is not { } expires)
                throw Denied();
            var display = new Display(id, device, parent.Generation, selected);
            lock (state)
            {
                current = display;
                // Work is set under the same lock StopCurrent reads, so a stop always sees the
                // display together with its task.
                display.Work = Pump(display, display.Stop.Token, expires, allowed, source);
            }
            return new() { ["state"] = "connecting" };
        }
        finally { change.Release(); }
    }

    /// <summary>
    /// An abnormal end stops at once. A normal disconnect for the current generation keeps an
    /// established display if media.KeepTvDisplay succeeds; a mismatched generation leaves
    /// everything as it is.
    /// </summary>
    internal async Task ParentEnded(long generation, bool normalDisconnect)
    {
        await change.WaitAsync();
        try
        {
            if (!normalDisconnect) { await StopCurrent(); return; }
            bool displaying;
            lock (state)
            {
                if (current is not { } display || display.Generation != generation) return;
                displaying = display.Displaying;
            }
            if (displaying)
            {
                // The mediator grant is connection-bound, so a harmless handoff drop must not make
                // an established remote display disappear. The Native kernel still stops on a real
                // capture/input failure through TvDisplayAlive.
                try { await media.KeepTvDisplay(generation); return; } catch { }
            }
            await StopCurrent();
        }
        finally { change.Release(); }
    }
    internal async Task Stop() { await change.WaitAsync(); try { await StopCurrent(); } finally { change.Release(); } }
    /// <summary>
    /// Callers must hold the semaphore. After the await, the pump's finally block has already
    /// cleared current.
    /// </summary>
    private async Task StopCurrent()
    {
        Task? work;
        lock (state) { if (current is not { } display) return; display.Stop.Cancel(); work = display.Work; }
        if (work is not null) await work;
    }

    /// <summary>
    /// Each loop pass polls once, then waits 1 s. The loop ends on cancellation, on passing the
    /// deadline, on a refused confirm, or on 4 s without renewal.
    /// </summary>
    private async Task Pump(
        Display display, CancellationToken token, double deadline, Func<bool> parentCurrent,
        Func<(string SourceId, double SourceEpoch)?> currentSource)
    {
        try
        {
            bool answered = false;
            long? lostSince = null;
            while (!token.IsCancellationRequested && now() < deadline)
            {
                // Before the first successful renewal, losing the parent or a change of source
                // aborts. After it, only the renewal timer below ends the display.
                if (!display.Displaying
                    && (!parentCurrent() || currentSource() != display.Source)) break;
                var poll = await Post("poll", WithId(display), token);
                // The answered flag ensures only the first offer is answered.
                if (!answered && JsJson.Str(poll["offer"]) is { } offer)
                {
                    var answer = await media.StartTvDisplay(
                        display.Generation, (long)display.Source.SourceEpoch, display.Id, offer, token);
                    var answerBody = WithId(display);
                    answerBody["sdp"] = answer;
                    await Post("answer", answerBody, token);
                    answered = true;
                }
                if (answered && !media.TvDisplayAlive) break;
                var route = answered && JsJson.Bool(poll["viewerObserved"]) == true
                    ? await media.ReadTvDisplayRoute() : null;
                var routeSource = JsJson.Num(route?["sourceEpoch"]);
                // Example: display epoch 3, route epoch 4, current source ("screen:primary", 4).
                // The display keeps nothing from epoch 3; the current source is selected and
                // confirmed with epoch 4.
                var selected = routeSource == display.Source.SourceEpoch
                    ? display.Source
                    : parentCurrent() ? currentSource() : null;
                var renewed = false;
                if (route is not null && JsJson.Num(route["revision"]) is { } routeRevision
                    && JsJson.IsSafeInteger(routeRevision) && routeRevision > 0
                    && selected is { } routeSelected
                    && routeSelected.SourceId.StartsWith("screen:", StringComparison.Ordinal)
                    && routeSource == routeSelected.SourceEpoch
                    && JsJson.IsSafeInteger(routeSelected.SourceEpoch))
                {
                    var confirm = WithId(display);
                    confirm["source"] = Screen(routeSelected);
                    confirm["local"] = route["local"]?.DeepClone();
                    confirm["remote"] = route["remote"]?.DeepClone();
                    var confirmed = await Post("confirm", confirm, token);
                    if (JsJson.Str(confirmed["state"]) is not "displaying"
                        || JsJson.Num(confirmed["expiresAtMs"]) is not { } actual) break;
                    // Example: if actual is now+10000, remaining is 4500; if actual is now+200,
                    // remaining is 200, below 250, so the pump ends.
                    var remaining = (int)Math.Clamp(actual - now(), 0, 4500);
                    if (remaining < 250) break;
                    display.Source = routeSelected;
                    deadline = actual;
                    // An InvalidOperationException is ignored only while media is still alive.
                    // renewed then stays false, so the loss timer keeps running.
                    try { await media.AuthorizeTvDisplay((long)routeRevision, (long)routeSelected.SourceEpoch, remaining);
                        lock (state) display.Displaying = true; renewed = true; }
                    catch (InvalidOperationException) when (media.TvDisplayAlive) { }
                }
                // A stable local mediator/WebRTC object is not enough proof that the TV can still be compared to the
                // Host controls. Once the grant has been issued, only a current host-published receiver revision may
                // expire it, and quitting the app or returning to pairing then stops the complete session.
                if (renewed) lostSince = null;
                else if (display.Displaying)
                {
                    // The first pass without renewal records the tick. Passes keep counting from
                    // that tick until 4000 ms elapse, about four 1 s delays later.
                    var since = lostSince ?? Environment.TickCount64;
                    lostSince = since;
                    if (Environment.TickCount64 - since >= 4000) break;
                }
                // Cancellation during the delay throws and lands in the empty catch, which leads
                // straight to cleanup.
                await Task.Delay(1000, token);
            }
        }
        catch { }
        finally
        {
            // Never close the mediator's local TV source directly. Remote input is gated by the TV grant, but
            // this pump has no TV control plane; a private active-display wrapper would remain unreachable after
            // waiting out its own receiver observation deadline. Let mediator revoke its exact grant and close its
            // unique local handler with the publisher scope.
            try { await media.StopTvDisplay(); } catch { }
            // This call takes no token because the display's token is already cancelled; Post's
            // own 3 s timeout still bounds it.
            try { await Post("end", WithId(display)); } catch { }
            lock (state)
            {
                // Clears current only if it still points at this display.
                if (ReferenceEquals(current, display)) current = null;
                display.Stop.Dispose();
            }
        }
    }
    private static JsonObject Parent(SessionKernelInputBinding binding) => new()
    { ["sessionId"] = binding.SessionId, ["generation"] = binding.Generation, ["nonce"] = binding.Nonce };
    private static JsonObject WithId(Display display) => new() { ["id"] = display.Id };
    private static JsonObject Screen((string SourceId, double SourceEpoch) selected) => new()
    { ["sourceId"] = selected.SourceId, ["sourceEpoch"] = selected.SourceEpoch };
    /// <summary>
    /// Every refusal, whether local, network or parse, surfaces as this one message.
    /// </summary>
    private static InvalidOperationException Denied() => new("tv-display-unavailable");
    /// <summary>
    /// One linked token with a 3 s limit covers both obtaining the grant and the HTTP call. A
    /// response counts only with status 200 or 201, a body of at most 52 KiB, and a JSON object
    /// with schemaVersion 1.
    /// </summary>
    private async Task<JsonObject> Post(string action, JsonObject body, CancellationToken cancellation = default)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromSeconds(3));
        PublicDeviceAccessGrant grant = await access().WaitAsync(timeout.Token);
        body["schemaVersion"] = 1;
        HostServiceHttp.Result response = await HostServiceHttp.Post(http, origin + "/v1/tv-display/host/" + action,
            new() { ["Authorization"] = "Bearer " + grant.AccessToken }, body, 52 * 1024, timeout.Token);
        if (response.Status is not (200 or 201) || response.Body is null || response.Body.Length > 52 * 1024
            || JsJson.Parse(response.Body) is not JsonObject result || !HostJs.Is(result["schemaVersion"], 1)) throw Denied();
        return result;
    }
    /// <summary>
    /// The pump updates Source when a confirm succeeds and sets Displaying under the state lock.
    /// </summary>
    private sealed class Display(string id, string deviceId, long generation, (string SourceId, double SourceEpoch) source)
    {
        public readonly string Id = id, DeviceId = deviceId;
        public readonly long Generation = generation;
        public (string SourceId, double SourceEpoch) Source = source;
        public readonly CancellationTokenSource Stop = new();
        public Task? Work;
        public bool Displaying;
    }
}
