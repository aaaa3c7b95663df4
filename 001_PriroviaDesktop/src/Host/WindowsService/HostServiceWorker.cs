/*
 * Runs the host service side of a session over a supervisor pipe. It reads a bootstrap frame,
 * builds a network client whose callbacks go back through the pipe, and retries the client's start
 * with doubling backoff until the pipe aborts. PipeMedia turns the kernel's media calls into pipe
 * calls tagged with a native generation. Pipe events reach the active media's event sink only when
 * their generation matches. Run's captured locals (the active media, the generation counter and
 * the input boundary) are shared by PipeMedia, the event handler and the client callbacks. Start
 * failures are reported as "waiting-network-..." state tokens.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Text.RegularExpressions;
using Prirovia.Desktop.Host.Kernel;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Session;

namespace Prirovia.Desktop.Host.WindowsService;

public static partial class HostServiceWorker
{
    /// <summary>
    /// Accepts exactly 88 base64 characters ending in "==", the encoded length of 64 bytes. The \z
    /// anchor rejects a trailing newline, which $ would let through.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9+/]{86}==\\z")]
    private static partial Regex Signature();
    /// <summary>
    /// Validates boundary values from "desktop" events and "input-boundary" replies: 1 to 128
    /// letters, digits, colons, underscores or hyphens.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9:_-]{1,128}\\z")]
    private static partial Regex Boundary();
    /// <summary>
    /// Lowercase letters and hyphens only, starting with a letter, at most 64 characters, with no
    /// digits. It filters exception messages and also checks the final state string.
    /// </summary>
    [GeneratedRegex("^[a-z][a-z-]{0,63}\\z")]
    private static partial Regex StateToken();

    /// <summary>
    /// Only a message that already matches the token shape is used as the reason, and its known
    /// prefix is shortened. For example "host-service-access-denied" with no inner exception gives
    /// "waiting-network-access-denied". A connection failure whose message is free text gives
    /// reason null, and Cause then yields "waiting-network-connection".
    /// </summary>
    internal static string WaitingState(Exception error)
    {
        // Stable semantic subreason only; never expose the raw
        // exception text, endpoint, invite token, or inner error text.
        var reason = StateToken().IsMatch(error.Message) ? error.Message : null;
        // Order matters: "host-service-access-" must be tried before "host-service-". Otherwise
        // "host-service-access-x" would become "service-access-x".
        foreach (var encoding in new[] { ("host-service-access-", "access-"), ("session-kernel-host-", "kernel-"), ("host-service-", "service-") })
        {
            if (reason?.StartsWith(encoding.Item1, StringComparison.Ordinal) == true)
            {
                reason = encoding.Item2 + reason[encoding.Item1.Length..];
                break;
            }
        }
        // With a recognized reason, the cause comes from the inner exception and may be absent.
        // Without one, the outer exception is classified, so at least one part is always present.
        var cause = reason is not null
            ? error.InnerException is { } inner ? Cause(inner) : null
            : Cause(error);
        var state = "waiting-network-" + string.Join("-", new[] { reason, cause }.Where(part => part is not null));
        // Falls back when the joined token is too long or breaks the token shape.
        return state.Length > 64 || !StateToken().IsMatch(state) ? "waiting-network-unclassified" : state;
    }

    /// <summary>
    /// Arms are tried in order. So a status exception with 400, 402 or 405 to 499 reaches
    /// "http-rejected", and TaskCanceledException, being an OperationCanceledException, maps to
    /// "timeout".
    /// </summary>
    private static string Cause(Exception error) => error switch
    {
        HostServiceHttpStatusException { Status: < 400 } => "http-unexpected",
        HostServiceHttpStatusException { Status: >= 500 } => "http-server-error",
        HostServiceHttpStatusException { Status: 401 } => "http-unauthorized",
        HostServiceHttpStatusException { Status: 403 } => "http-forbidden",
        HostServiceHttpStatusException { Status: 404 } => "http-not-found",
        HostServiceHttpStatusException => "http-rejected",
        HttpRequestException { HttpRequestError: HttpRequestError.NameResolutionError } => "name-resolution",
        HttpRequestException { HttpRequestError: HttpRequestError.ConnectionError } => "connection",
        HttpRequestException { HttpRequestError: HttpRequestError.SecureConnectionError } => "secure-connection",
        HttpRequestException { HttpRequestError: HttpRequestError.ProxyTunnelError } => "proxy",
        HttpRequestException => "http-request",
        OperationCanceledException => "timeout",
        JsonException => "response-invalid",
        _ => "other",
    };

    /// <summary>
    /// Pairs the kernel's session generation with the pipe-side native generation and the event
    /// sink for that session.
    /// </summary>
    private sealed class ActiveMedia(long generation, long nativeGeneration, SessionKernelNativeEvents events)
    {
        public long Generation => generation;
        public long NativeGeneration => nativeGeneration;
        public SessionKernelNativeEvents Events => events;
    }

    /// <summary>
    /// The active slot lives in Run and is reached through these delegates, so the pipe event
    /// handler and the input callbacks see the same value. assertGeneration maps a kernel
    /// generation to its native one, or throws "host-service-media-retired".
    /// </summary>
    private sealed class PipeMedia(HostServiceSupervisorPipe pipe, Func<ActiveMedia?> active, Action<ActiveMedia?> setActive, Func<long> nextGeneration, Func<long> lastGeneration, Func<long, long> assertGeneration) : ISessionKernelNativeMedia
    {
        private SessionMediaPolicy policy = SessionMediaPolicy.Default;
        private HostMediaState state = new();

        /// <summary>
        /// Allows one active media at a time and throws "host-service-media-busy" while another is
        /// active.
        /// </summary>
        public async Task Start(SessionKernelNativeSession session, SessionKernelNativeEvents events)
        {
            if (active() is not null) throw new InvalidOperationException("host-service-media-busy");
            // Native generations travel as JSON numbers. 2^53−1 is the largest integer a double
            // holds exactly, so the counter stops before it.
            if (lastGeneration() >= 9007199254740991L) throw new InvalidOperationException("host-service-generation-exhausted");
            var current = new ActiveMedia(session.Generation, nextGeneration(), events);
            // Set before the pipe call, so events for the new native generation that arrive during
            // "media-start" are routed, not dropped.
            setActive(current);
            policy = session.MediaPolicy ?? SessionMediaPolicy.Default;
            state = new HostMediaState();
            try
            {
                await pipe.Call("media-start", new JsonObject {
                    ["generation"] = current.NativeGeneration,
                    ["binding"] = session.Binding,
                    ["capabilities"] = session.Capabilities,
                    ["ttlMs"] = session.TtlMs,
                    ["iceServers"] = session.IceServers.DeepClone()
                });
                // If the session was retired while the call was awaited, this throws, and the
                // catch below undoes the registration.
                assertGeneration(session.Generation);
            }
            catch
            {
                // Clears the slot only if it still holds this attempt, so a newer session set
                // during the await is kept.
                if (ReferenceEquals(active(), current)) setActive(null);
                throw;
            }
        }
        /// <summary>
        /// Ignores a generation that is not active. The slot is cleared before the call, so
        /// in-flight events for this native generation are dropped and later calls are rejected.
        /// </summary>
        public async Task Stop(long generation)
        {
            var current = active();
            if (current?.Generation != generation) return;
            setActive(null);
            await pipe.Call("media-stop", new JsonObject { ["generation"] = current.NativeGeneration });
        }
        /// <summary>
        /// Like the calls below, this throws through assertGeneration before sending anything when
        /// the generation is not active.
        /// </summary>
        public async Task Offer(long generation, string sdp) => await pipe.Call("media-offer", new JsonObject { ["generation"] = assertGeneration(generation), ["sdp"] = sdp });
        public async Task Ice(long generation, JsonObject candidate) => await pipe.Call("media-ice", new JsonObject { ["generation"] = assertGeneration(generation), ["candidate"] = candidate.DeepClone() });
        public async Task ControlReply(long generation, string payload) => await pipe.Call("media-reply", new JsonObject { ["generation"] = assertGeneration(generation), ["payload"] = payload });
        public async Task Renew(long generation, string binding, double sequence, double ttlMs) => await pipe.Call("media-renew", new JsonObject { ["generation"] = assertGeneration(generation), ["binding"] = binding, ["sequence"] = sequence, ["ttlMs"] = ttlMs });
        public async Task RefreshRelayCredential(long generation, string username, string credential)
            => await pipe.Call("media-relay-credential", new JsonObject { ["generation"] = assertGeneration(generation), ["username"] = username, ["credential"] = credential });
        /// <summary>
        /// A V2 profile is resolved into a request, with an adaptive start level when quality is
        /// "adaptive", and its fps, cap, limits and relay flag are recorded. Other profiles are
        /// sent as a fixed profile and recorded with cap 0 and no limits.
        /// </summary>
        public async Task SetMediaProfile(long generation, KernelMediaProfile profile)
        {
            if (profile.V2 is { } host)
            {
                var adaptive = host.Quality == "adaptive"
                    ? (AdaptiveMediaLevel?)AdaptiveMediaQuality.Start(
                        profile.AdaptiveMaxHeight,
                        MediaPolicy.ResolveMediaFps(host.MaxFps, profile.PlanMaxFps, false, null, policy).Fps)
                    : null;
                var request = HostMediaRequest.Resolve(
                    profile, adaptive, false, null, null, policy);
                await pipe.Call("media-profile", new JsonObject
                {
                    ["generation"] = assertGeneration(generation),
                    ["profile"] = request.ProfileJson(),
                });
                state.Asked(request.Fps, request.CapKbps,
                    request.Limits, request.RelayBound);
                state.Applied(HostMediaState.RequestedOf(profile));
                return;
            }
            var fixedProfile = AdaptiveMediaQuality.Fixed(profile);
            await pipe.Call("media-profile", new JsonObject { ["generation"] = assertGeneration(generation), ["profile"] = SessionKernelView.ProfileJson(fixedProfile) });
            state.Asked(fixedProfile.MaxFps, 0, [], false); state.Applied(HostMediaState.RequestedOf(profile));
        }

        /// <summary>
        /// Returns null for any generation other than the active one, so a stale caller never reads
        /// the new session's state.
        /// </summary>
        public JsonObject? MediaState(long generation) => active()?.Generation == generation
            ? state.State().ToJson() : null;

        /// <summary>
        /// The fixed profile is round-tripped through JSON to check it parses back. A null parse
        /// throws "host-service-profile-invalid" before anything is sent.
        /// </summary>
        public async Task SetInitialMediaProfile(long generation, KernelMediaProfile profile)
        {
            var fixedProfile = SessionKernelView.MediaProfile(SessionKernelView.ProfileJson(AdaptiveMediaQuality.Fixed(profile)))
                               ?? throw new InvalidOperationException("host-service-profile-invalid");
            await pipe.Call("media-profile", new JsonObject { ["generation"] = assertGeneration(generation), ["profile"] = SessionKernelView.ProfileJson(fixedProfile) });
            state.Asked(fixedProfile.MaxFps, 0, [], false);
            state.Applied(HostMediaState.RequestedOf(profile));
        }

        /// <summary>
        /// These features are not available over the pipe. ServiceReply quietly completes,
        /// SelectSource and ResetDesktop throw synchronously, and RequestH264Fallback returns a
        /// faulted task.
        /// </summary>
        public Task ServiceReply(long generation, string payload) => Task.CompletedTask;
        public Task SelectSource(long generation, double sourceEpoch, string windowHex)
            => throw new NotSupportedException("host-service-media-select-unavailable");
        public Task ResetDesktop(long generation, double sourceEpoch)
            => throw new NotSupportedException("host-service-media-reset-unavailable");
        public Task RequestH264Fallback(long generation) => Task.FromException(new InvalidOperationException("kernel-codec-fallback-unavailable"));
        public void SetPlanRelayCeiling(long generation, int? relayMaxBitrateKbps) { }
        public KernelHostTimingLedger? HostTiming(long generation) => null;
        public JsonObject? NetworkStatus(long generation) => null;
        public bool SupportsNativeVoice() => false;
    }

    public static async Task Run(Stream input, Stream output, Func<HostServiceNetworkOptions, Task<IHostServiceNetworkClient>>? createClient = null, bool allowLoopbackTestTransport = false)
    {
        createClient ??= HostServiceNetwork.CreateClient;
        var pipe = new HostServiceSupervisorPipe(input, output);
        IHostServiceNetworkClient? client = null;
        ActiveMedia? active = null;
        // Pre-incremented by PipeMedia, so the first native generation is 1.
        long nextNativeGeneration = 0;
        const string unobserved = "unobserved";
        // Stays "unobserved" until a "desktop" event or PrepareInputBoundary supplies a validated
        // value.
        string boundary = unobserved;

        // Also rejects every generation once the pipe has aborted, so nothing is sent after
        // shutdown begins.
        Func<long, long> nativeGenerationOf = generation =>
            !pipe.Aborted && active is { } current && current.Generation == generation ? current.NativeGeneration
            : throw new InvalidOperationException("host-service-media-retired");
        var media = new PipeMedia(pipe, () => active, value => active = value, () => ++nextNativeGeneration, () => nextNativeGeneration, nativeGenerationOf);
        // Frames for other generations are silently dropped. A frame for the current generation
        // with an unknown event name, or a value of the wrong shape, closes the pipe. For example,
        // an "answer" whose value is an object falls to the default arm.
        pipe.OnEvent = frame =>
        {
            if (active is not { } current || JsJson.Num(frame["generation"]) != current.NativeGeneration || pipe.Aborted) return;
            JsonNode? value = frame["value"];
            var events = current.Events;
            switch (JsJson.Str(frame["event"]))
            {
                case "answer" when JsJson.Str(value) is { } answer && value is JsonValue:
                    events.Answer(answer); return;
                // A null value is forwarded to the event sink unchanged.
                case "ice" when value is null or JsonObject:
                    events.Ice((JsonObject?)value); return;
                case "control" when JsJson.Str(value) is { } control && value is JsonValue:
                    events.Control(control); return;
                case "ready" when value is null:
                    events.TransportReady?.Invoke(); return;
                case "failed" when value is null:
                    events.Failed(); return;
                case "desktop" when value is JsonValue && JsJson.Str(value) is { } desktop && Boundary().IsMatch(desktop):
                    // The boundary is updated before the client is notified, so InputBoundary
                    // already returns the new value.
                    boundary = string.Intern(desktop);
                    // The pipe callback is synchronous; failures are observed
                    // asynchronously so no event turn can hold the reader.
                    if (client is IHostServiceNetworkClient network) network.DesktopChanged().ContinueWith(task =>
                    {
                        // A failed desktop-change notification closes the pipe, which ends Run's
                        // wait below.
                        if (task.IsFaulted) pipe.Close();
                    }, CancellationToken.None, TaskContinuationOptions.None,
                        SynchronizationContext.Current is null
                            ? TaskScheduler.Default
                            : TaskScheduler.FromCurrentSynchronizationContext());
                    return;
                default:
                    pipe.Close(); return;
            }
        };
        try
        {
            // Everything after this depends on the bootstrap, including the client's base URL,
            // identity and certificate.
            var bootstrap = await pipe.Bootstrap;
            client = await createClient(new()
            {
                BaseUrl = JsJson.Str(bootstrap["baseUrl"]),
                Identity = bootstrap["identity"]?.DeepClone(),
                Certificate = bootstrap["certificate"]?.DeepClone(),
                IsCurrent = () => !pipe.Aborted,
                Media = media,
                SignAccess = async (text, signal) => await Sign("sign-access", text, signal),
                SignSession = text => Sign("sign-session", text),
                InputBoundary = () => boundary,
                PrepareInputBoundary = async () => {
                    // The reply must be a JSON string matching the boundary pattern. Otherwise the
                    // current boundary is kept and the call throws.
                    if (await pipe.Call("input-boundary", null) is not JsonValue boundaryNode
                        || JsJson.Str(boundaryNode) is not { } nextBoundary || !Boundary().IsMatch(nextBoundary))
                        throw new InvalidOperationException("host-service-boundary-invalid");
                    boundary = string.Intern(nextBoundary);
                },
                InputContext = async (sourceId, allowed) => {
                    // allowed is checked before and after the pipe call, so a retirement during
                    // the await rejects the reply. The reply must have exactly the three keys,
                    // echo sourceId, carry a safe integer epoch of at least 1, and name a "secure"
                    // or "standard" mode.
                    if (!allowed()) throw new InvalidOperationException("host-service-input-retired");
                    var node = await pipe.Call("input-context", new JsonObject { ["sourceId"] = sourceId, ["boundary"] = boundary });
                    if (allowed() && node is JsonObject raw
                        && JsJson.HasExactKeys(raw, ["sourceId", "sourceEpoch", "inputMode"])
                        && JsJson.Str(raw["sourceId"]) == sourceId
                        && JsJson.Num(raw["sourceEpoch"]) is { } epoch && JsJson.IsSafeInteger(epoch) && epoch >= 1
                        && JsJson.JsString(raw["inputMode"]) is "secure" or "standard")
                        return raw;
                    throw new InvalidOperationException("host-service-input-context-invalid");
                },
                ApplyInput = async (operation, allowed) => allowed()
                    && client?.CurrentSession() is { } session
                    && JsJson.Bool(await pipe.Call("input", new JsonObject { ["generation"] = nativeGenerationOf(session.Item2), ["boundary"] = boundary, ["operation"] = new JsonObject { ["kind"] = operation.Kind, ["body"] = operation.Body.DeepClone() } })) is true && allowed(),
                OnState = state => { if (!pipe.Aborted) pipe.Send(new JsonObject { ["version"] = 1, ["type"] = "State", ["state"] = state }); },
                AllowLoopbackTestTransport = allowLoopbackTestTransport
            });
            // The result must be a JSON string in the 88-character signature shape, or the call
            // throws "host-service-signature-invalid". SignSession passes no cancellation token.
            async Task<string?> Sign(string operation, string text, CancellationToken signal = default)
            {
                var node = await pipe.Call(operation, new JsonObject { ["transcript"] = text }, signal);
                var result = JsJson.Str(node);
                return result is not null && node is JsonValue && Signature().IsMatch(result)
                    ? result : throw new InvalidOperationException("host-service-signature-invalid");
            }
            // Backoff runs 250, 500, 1000, 2000 and 4000 ms, then stays at 5000.
            var retryMs = 250;
            while (!pipe.Aborted)
            {
                try { await client.Start(); break; }
                catch (Exception error)
                {
                    // The client is stopped after each failed start, so every retry begins from a
                    // stopped client.
                    await client.Stop();
                    if (pipe.Aborted) break;
                    pipe.Send(new JsonObject { ["version"] = 1, ["type"] = "State", ["state"] = WaitingState(error) });
                    // An abort cancels the wait. The cancellation is swallowed only in that case,
                    // and the loop then exits.
                    try { await Task.Delay(retryMs, pipe.Signal); }
                    catch (OperationCanceledException) when (pipe.Aborted) { }
                    retryMs = Math.Min(5000, retryMs * 2);
                }
            }
            if (!pipe.Aborted)
            {
                // After a successful start, Run parks here until the pipe signal fires.
                // Asynchronous continuations keep the rest of Run from running inside the signal's
                // callback.
                var stopped = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                using var registration = pipe.Signal.Register(() => stopped.TrySetResult());
                await stopped.Task;
            }
        }
        finally
        {
            // The pipe is closed first, so IsCurrent reports false and callbacks stop sending. The
            // client is then stopped, and its errors are swallowed.
            pipe.Close();
            if (client is not null) { try { await client.Stop(); } catch { } }
        }
    }
}
