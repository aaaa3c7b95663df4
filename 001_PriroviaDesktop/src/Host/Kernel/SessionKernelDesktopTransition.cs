/*
 * Runs the desktop-change handshake for one input binding. The identity object from
 * Options.Boundary is compared by reference to tell whether the desktop has moved. Recover is
 * allowed only after a first DesktopReady frame with sourceEpoch 1. It then calls Replace, which
 * supplies an epoch, and sends DesktopChanged. It waits for a matching DesktopReady through
 * Receive or for a timeout, and stores the new boundary on success. Current reports false while a
 * transition is under way or after Retire.
 */
using System.Text.Json.Nodes;
using Prirovia.Desktop.Kernel;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.Kernel;

public sealed class SessionKernelDesktopTransition
{
    /// <summary>
    /// Replace receives the callback to run with the new epoch together with the aliveness check;
    /// TimeoutMs defaults to 8000 ms.
    /// </summary>
    public sealed class Options
    {
        public required Func<object> Boundary { get; init; }
        public required Func<bool> Live { get; init; }
        public required Func<Func<double, Task>, Func<bool>, Task> Replace { get; init; }
        public required Func<string, Task> Send { get; init; }
        public double? TimeoutMs { get; init; }
    }

    /// <summary>
    /// One Pending exists per attempt and is cleared when that attempt ends, whatever its outcome.
    /// </summary>
    private sealed class Pending
    {
        public required double Epoch;
        public required object Boundary;
        public bool Acknowledged;
        public required Action Wake;
    }

    private readonly SessionKernelInputBinding binding;
    private readonly Options options;
    private bool negotiated;
    /// <summary>
    /// Set when Recover starts and cleared only on success, so it stays true after a failed
    /// transition.
    /// </summary>
    private bool blocked;
    private bool retired;
    private Pending? pending;
    /// <summary>
    /// Shared by concurrent Recover calls, so they all await the same Run.
    /// </summary>
    private Task? work;
    private object? boundary;

    public SessionKernelDesktopTransition(SessionKernelInputBinding binding, Options options)
    {
        this.binding = binding;
        this.options = options;
        boundary = options.Boundary();
    }

    public bool Current()
    {
        // Any exception from the callbacks counts as not current.
        try { return !retired && !blocked && options.Live() && boundary == options.Boundary(); }
        catch { return false; }
    }

    public bool Receive(string payload)
    {
        // False means the payload is too large or not a DesktopReady frame; true means it was
        // claimed as DesktopReady even if its fields are then ignored.
        if (HostJs.ByteLength(payload) > 1024) return false;
        if (!HostJs.TryParse(payload, out var raw) || raw is not JsonObject frame || !HostJs.Is(frame["type"], "DesktopReady")) return false;
        // Any identity, version or epoch mismatch, or a retired or dead session, drops the frame.
        if (!HostJs.Exact(frame, ["generation", "nonce", "sessionId", "sourceEpoch", "type", "version"]) ||
            !HostJs.Is(frame["version"], 1d) || !HostJs.Is(frame["sessionId"], binding.SessionId) ||
            !HostJs.Is(frame["generation"], binding.Generation) || !HostJs.Is(frame["nonce"], binding.Nonce) ||
            !JsJson.IsSafeInteger(JsJson.Num(frame["sourceEpoch"])) || JsJson.Num(frame["sourceEpoch"])! < 1 ||
            retired || !options.Live()) return true;
        var epoch = JsJson.Num(frame["sourceEpoch"])!.Value;
        // Only epoch 1 while current sets negotiated; after that a frame acknowledges only a
        // pending attempt with the same epoch, so a frame with epoch 2 has no effect while epoch 3
        // is pending.
        if (!negotiated && epoch == 1 && Current()) negotiated = true;
        else if (pending is { } waiting && waiting.Epoch == epoch) { waiting.Acknowledged = true; waiting.Wake(); }
        return true;
    }

    public bool CanRecover() => negotiated && !retired && options.Live();

    public async Task Recover()
    {
        if (!CanRecover()) throw new InvalidOperationException("kernel-desktop-transition-unsupported");
        if (work is { } active)
        {
            // A joining caller that finds the boundary has moved wakes the waiting attempt, so Run
            // retries at once instead of waiting out the timeout.
            if (pending is { } waiting && waiting.Boundary != options.Boundary()) waiting.Wake();
            await active;
            return;
        }
        blocked = true;
        var current = Run();
        work = current;
        // Clears work only while it still points at this Run.
        try { await current; }
        finally { if (ReferenceEquals(work, current)) work = null; }
    }

    private async Task Run()
    {
        // Allows at most eight attempts; an attempt is retried when the boundary moves during
        // Replace or during the wait, for example attempt 0 sees a change and attempt 1 succeeds.
        for (var attempt = 0; attempt < 8 && Alive(); attempt++)
        {
            var target = options.Boundary();
            Action? cancelTimer = null;
            var acknowledged = KernelLoop.Deferred<bool>();
            try
            {
                await options.Replace(async epoch =>
                {
                    if (!Alive()) throw new InvalidOperationException("kernel-desktop-transition-retired");
                    // Pending is set before the frame is sent, so a fast reply reaching Receive
                    // finds it.
                    pending = new Pending { Epoch = epoch, Boundary = target, Wake = () => acknowledged.TrySetResult(true) };
                    // The timer completes the same deferred as a reply would, so the Acknowledged
                    // check below is what tells a timeout apart.
                    cancelTimer = KernelLoop.Timeout(() => acknowledged.TrySetResult(true), options.TimeoutMs ?? 8_000);
                    await options.Send(JsJson.Stringify(new JsonObject
                    {
                        ["version"] = 1, ["type"] = "DesktopChanged", ["sessionId"] = binding.SessionId,
                        ["generation"] = binding.Generation, ["nonce"] = binding.Nonce, ["sourceEpoch"] = epoch
                    }));
                }, Alive);
                if (!Alive()) throw new InvalidOperationException("kernel-desktop-transition-retired");
                if (target != options.Boundary()) continue;
                await acknowledged.Task;
                if (!Alive()) throw new InvalidOperationException("kernel-desktop-transition-retired");
                if (target != options.Boundary()) continue;
                // The wait ended by timeout with no matching DesktopReady.
                if (pending?.Acknowledged != true) throw new InvalidOperationException("kernel-desktop-transition-timeout");
                boundary = target; blocked = false;
                return;
            }
            finally { cancelTimer?.Invoke(); pending = null; }
        }
        throw new InvalidOperationException("kernel-desktop-transition-unstable");
    }

    public void Retire()
    {
        // Waking the pending attempt lets Run see that it is no longer alive and throw at once.
        retired = true; blocked = true; pending?.Wake();
    }

    private bool Alive() => !retired && options.Live();
}
