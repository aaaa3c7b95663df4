using System.Text.Json.Nodes;
using Prirovia.Desktop.Media;
using Prirovia.Desktop.Session;

namespace Prirovia.Desktop.Ui.Session;

/// <summary>
/// The controller side of media v2: whether the host runs it (V2) or owns media itself (Released),
/// the query that reads the host's state, the spaced refresh, and the serialised profile send.
/// </summary>
public sealed class ControllerMediaLane
{
    public enum LaneMode { Probing, Released, V2, Fallback }

    public sealed class Options
    {
        public required IKernelCommandRequester Broker { get; init; }
        public required Func<KernelCommandSource> Source { get; init; }
        public required Func<bool> IsCurrent { get; init; }
        public Func<double>? Now { get; init; }
        public Func<int, Task>? Wait { get; init; }
        /// <summary>How long a profile send waits for acknowledgement; null keeps the sender's default.</summary>
        public int? ProfileTimeoutMs { get; init; }
    }

    private readonly Options options;
    private readonly Func<double> now;
    private readonly Func<int, Task> wait;
    private readonly Func<KernelMediaProfile, Task<string>> send;
    private bool probed;
    private bool querying;
    private bool refreshAgain;
    private double lastQueryAt = double.NegativeInfinity;
    private Task<string>? sending;

    /// <summary>A tick may come this much before the refresh window ends and still refresh.</summary>
    public const double TickSlackMs = 200;
    /// <summary>Wait before retrying a probe query that never reached the host.</summary>
    public const int ProbeRetryMs = 500;

    public ControllerMediaLane(Options options)
    {
        this.options = options;
        now = options.Now ?? (() => MonoClock.NowMs);
        wait = options.Wait ?? (ms => Task.Delay(ms));
        // A fresh sender is built for each send so the current Source is used every time.
        send = profile => KernelMediaProfileSender.Create(options.Broker, options.Source(), options.ProfileTimeoutMs)(profile);
    }

    public LaneMode Mode { get; private set; }
    public bool V2 => Mode == LaneMode.V2;
    public MediaState? State { get; private set; }
    public bool HostPasteAuto => State?.Caps.PasteAuto ?? false;
    public MediaProfileV2? LastSent { get; private set; }
    public int Queries { get; private set; }
    public bool Sending => sending != null;
    public event Action? Changed;

    private bool Current()
    {
        // A throwing IsCurrent counts as not current, so work stops instead of failing.
        try { return options.IsCurrent(); }
        catch { return false; }
    }

    // A query that was not received (send failed, backpressure, unavailable) says nothing about the host.
    private static bool NotSent(Exception error) => error is KernelCommandException { Code: "send-failed" or "backpressure" or "unavailable" };

    private Task<MediaState?> QueryAsync(double timeoutMs = 3000) => QueryAsync(timeoutMs, null);

    private async Task<MediaState?> QueryAsync(double timeoutMs, Action? notSent)
    {
        querying = true;
        lastQueryAt = now();
        ++Queries;
        try
        {
            var reply = await options.Broker.RequestAsync(
                new JsonObject { ["type"] = "ViewCommand", ["command"] = "media-state" },
                options.Source(),
                new KernelCommandRequestOptions { TimeoutMs = Math.Max(1, Math.Round(timeoutMs)) });
            // A reply that is not ok or has no parsable state yields null, which the probe treats
            // as Released.
            return reply.Ok == true ? MediaPolicy.ParseMediaState(reply.Result?["state"]) : null;
        }
        catch (Exception error)
        {
            if (NotSent(error)) notSent?.Invoke();
            return null;
        }
        finally { querying = false; }
    }

    /// <summary>Resolves v2 — the only answer is V2 (policy-zero) or Released (host-owned).</summary>
    public async Task<bool> ProbeAsync()
    {
        if (probed) return V2;
        probed = true;
        var started = now();
        var unsent = false;
        // Only a query that never reached the host marks unsent; a reply or timeout counts as an
        // answer and is not retried.
        var state = await QueryAsync(3000, () => unsent = true);
        if (state == null && unsent && Current())
        {
            await wait(ProbeRetryMs);
            // The retry only gets what is left of the original 3000ms budget; e.g. a first query
            // failing at 700ms plus the 500ms wait leaves 1800ms.
            var remaining = 3000 - (now() - started);
            if (remaining > 0 && Current())
                state = await QueryAsync(remaining, null);
        }
        // A probe that lost the race to a later mode change or a stale session leaves Mode
        // untouched and reports false.
        if (!Current() || Mode != LaneMode.Probing) return false;
        if (state == null)
            Mode = LaneMode.Released;
        else
        {
            Mode = LaneMode.V2;
            State = state;
        }
        Changed?.Invoke();
        return V2;
    }

    /// <summary>Once per render loop tick; early ticks return without timer or random work.</summary>
    public void Tick(bool panelOpen)
    {
        // Ticks skip while a query or profile send is in flight, so the refresh never overlaps
        // them.
        if (!V2 || querying || sending != null) return;
        var window = panelOpen ? 1000.0 : 5000.0;
        // With the panel open a tick refreshes once 800ms have passed since the last query start,
        // otherwise after 4800ms.
        if (now() - lastQueryAt < window - TickSlackMs) return;
        _ = RefreshAsync();
    }

    /// <summary>
    /// Reads the host now, at most once per 500ms. A refresh during a query parks one
    /// trailing query.
    /// </summary>
    public async Task RefreshAsync()
    {
        if (!V2) return;
        if (querying)
        {
            refreshAgain = true;
            return;
        }
        // Spacing is measured from the start of the last query, so a query begun 350ms ago makes
        // this wait 150ms.
        var wait = 500 - (now() - lastQueryAt);
        if (wait > 0)
        {
            // The wait counts as querying so a refresh arriving meanwhile parks as refreshAgain
            // instead of starting a second query.
            querying = true;
            try { await this.wait((int)Math.Ceiling(wait)); }
            finally { querying = false; }
            if (!V2 || !Current()) return;
        }
        var refreshed = await QueryAsync(3000);
        if (refreshed != null && V2 && Current())
        {
            State = refreshed;
            Changed?.Invoke();
        }
        // Only one trailing refresh runs, however many refreshes arrived during the query.
        if (refreshAgain)
        {
            refreshAgain = false;
            if (V2 && Current()) await RefreshAsync();
        }
    }

    private async Task<string> SendAsync(MediaProfileV2 profile)
    {
        // LastSent is set before the send, so a failed or denied profile still suppresses an
        // identical unforced retry.
        LastSent = profile;
        var kernelProfile = new KernelMediaProfile(profile.Quality, profile.MaxFps) { V2 = profile };
        var result = await send(kernelProfile);
        // A denied profile is sent once more after a second.
        if (result == "denied" && Current())
        {
            await wait(1000);
            if (Current())
                result = await send(kernelProfile);
        }
        // A session that is no longer current gets the result but no refresh or mode change.
        if (!Current()) return result;
        if (result == "ok")
        {
            // A refresh after acknowledgement picks up the host state the new profile produced.
            _ = RefreshAsync();
            return result;
        }
        // Without an acknowledgement the host's media v2 is not relied on: fall back.
        if ((result is "no-reply" or "denied") && V2)
        {
            Mode = LaneMode.Fallback;
            Changed?.Invoke();
        }
        return result;
    }

    /// <summary>Serialised: one profile send at a time, in order.</summary>
    public async Task<string> ApplyAsync(Func<MediaState, MediaProfileV2> build, bool force = false)
    {
        // Loops rather than awaiting once because another caller may have started a send while
        // this one waited; their failures are ignored here.
        while (sending is { } pending)
        {
            try { await pending; } catch { }
        }
        if (!V2 || State == null || !Current()) return "released";
        var profile = build(State);
        // An unchanged profile is reported as ok without sending unless force is set; record
        // equality decides what counts as unchanged.
        if (!force && profile == LastSent) return "ok";
        var task = SendAsync(profile);
        sending = task;
        try { return await task; }
        finally { if (ReferenceEquals(sending, task)) sending = null; }
    }
}
