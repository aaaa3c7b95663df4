/*
 * Defines what a desktop kernel session hands around: the prepared result with its lease and
 * picture views, signalling events, and per-phase timing diagnostics. DesktopKernelContract checks
 * handles and builds refusal errors that carry a few encoded occupant names. It also times async
 * phases for an optional observer. It runs the directory and channel prerequisites concurrently,
 * confirming ownership is still current before, during and after. NativeKernelMedia forwards
 * media, candidate, relay-credential and stats calls to a NativeMediaProcess.
 */
using System.Text;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Media;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Session;

namespace Prirovia.Desktop.Kernel;

public sealed record DesktopKernelPrepared(
    string Handle,
    string ExpiresAt,
    double RemainingLeaseMs,
    SessionKernelBinding Binding,
    string FrameBindingTag,
    IReadOnlyList<string> Capabilities,
    IReadOnlyList<NativeIceServer> IceServers,
    JsonObject Plan)
{
    /// <summary>
    /// Lease and Picture are built anew from the record's fields on every read, so a copy made with
    /// a with-expression reports its own updated values.
    /// </summary>
    public DesktopKernelLease Lease => new(Handle, ExpiresAt, RemainingLeaseMs);
    public SessionMediaPolicy Media { get; init; } = SessionMediaPolicy.Default;
    public SessionMediaPerf Perf { get; init; } = SessionMediaPerf.Default;
    public PreviewAllowance Preview { get; init; }
    public KernelPreparedPicture Picture => new(
        Handle,
        Binding.SessionId,
        Binding.Generation,
        Binding.Nonce,
        FrameBindingTag,
        Capabilities,
        ExpiresAt,
        RemainingLeaseMs);
}

public sealed record DesktopKernelEvent(string Type, string Handle)
{
    public string? Sdp { get; init; }
    public JsonObject? Candidate { get; init; }
    public string? ExpiresAt { get; init; }
    public double RemainingLeaseMs { get; init; }
    public string? Reason { get; init; }
    public string? ContinuedOn { get; init; }
}

public sealed record KernelPreparationDiagnostic(string Phase, string State, long DurationMs)
{
    public const string Event = "controller.kernel-preparation";
    public static readonly string[] Phases = ["directory", "runtime", "session", "channel", "device-access", "relay-credential"];
    public string ToJson() => new JsonObject
    {
        ["event"] = Event,
        ["phase"] = Phase,
        ["state"] = State,
        ["durationMs"] = DurationMs
    }.ToJsonString();
}

public sealed class DesktopKernelException(string message) : Exception(message);

public static partial class DesktopKernelContract
{
    public static DesktopKernelException Unavailable() => new("desktop-kernel-session-unavailable");

    /// <summary>
    /// Accepts only lowercase version-4 UUID text; \z anchors at the true end, so a trailing
    /// newline fails where $ would let it pass.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^[a-f0-9]{8}-[a-f0-9]{4}-4[a-f0-9]{3}-[89ab][a-f0-9]{3}-[a-f0-9]{12}\\z")]
    private static partial System.Text.RegularExpressions.Regex HandlePattern();
    public static string Handle(string? value) =>
        value is not null && HandlePattern().IsMatch(value)
            ? value
            : throw new DesktopKernelException("desktop-kernel-handle-invalid");

    public static DesktopKernelException RefusalError(string kind, IEnumerable<string> occupants)
    {
        // Keeps only names of 1 to 64 characters, at most four of them. For example, ["", "ana", a
        // 65-character name] keeps just ["ana"].
        var names = occupants.Where(name => name is { Length: >= 1 and <= 64 }).Take(4).ToArray();
        if (names.Length == 0) return new DesktopKernelException("desktop-kernel-" + kind);
        // The kept names become a JSON array, encoded as UTF-8 and then as URL-safe base64 after a
        // colon, so the message stays a single token.
        var payload = Encoding.UTF8.GetBytes(JsJson.Stringify(new JsonArray(names.Select(name => JsonValue.Create(name)).ToArray())));
        return new DesktopKernelException("desktop-kernel-" + kind + ":" + NodeBase64.EncodeUrl(payload));
    }

    public static async Task<T> Measure<T>(string phase, Func<Task<T>> operation, Action<KernelPreparationDiagnostic>? observer, Func<double> now)
    {
        var start = now();
        // The started event is sent after start is read, so its duration is close to zero.
        Observe();
        try
        {
            var result = await operation();
            Observe("ready");
            return result;
        }
        catch
        {
            Observe("failed");
            throw;
        }

        void Observe(string state = "started")
        {
            var duration = now() - start;
            // Durations that are not finite, are negative or exceed two minutes are silently not
            // reported.
            if (!double.IsFinite(duration) || duration < 0 || duration > 120_000) return;
            // Adding 0.5 before flooring rounds half up, so 12.5 ms becomes 13. Observer
            // exceptions are swallowed, so diagnostics never change the operation's outcome.
            try { observer?.Invoke(new(phase, state, (long)Math.Floor(duration + 0.5))); } catch { }
        }
    }

    public static Task Measure(string phase, Func<Task> operation, Action<KernelPreparationDiagnostic>? observer, Func<double> now) =>
        Measure(phase, async () => { await operation(); return true; }, observer, now);

    public static async Task<(TDirectory Directory, TController Controller)> PreparePrerequisites<TDirectory, TController>(
        Func<Task<TDirectory>> refreshDirectory,
        Func<Task<TController>> prepareChannel,
        Func<bool> isCurrent)
    {
        if (!isCurrent()) throw new DesktopKernelException("desktop-kernel-owner-changed");
        // Both tasks are created before either is awaited, so the directory refresh and the
        // channel preparation run concurrently.
        var directory = RunWhenCurrent(refreshDirectory);
        var controller = RunWhenCurrent(prepareChannel);
        try { await Task.WhenAll(directory, controller); }
        catch
        {
            // The sibling task may still be running when one fails; both are passed to
            // KernelLoop.Forget before the error is rethrown.
            KernelLoop.Forget(directory);
            KernelLoop.Forget(controller);
            // Rethrows the unwrapped inner exception, preferring the directory's when that task
            // faulted.
            throw (directory.IsFaulted ? directory.Exception! : controller.Exception!).InnerException!;
        }
        // Ownership is checked again after both finish, so a change during the awaits discards
        // both results.
        return isCurrent() ? (directory.Result, controller.Result) : throw new DesktopKernelException("desktop-kernel-owner-changed");

        async Task<T> RunWhenCurrent<T>(Func<Task<T>> operation)
        {
            // Yielding first lets the caller start the second task before either operation does
            // any synchronous work.
            await Task.Yield();
            if (!isCurrent()) throw new DesktopKernelException("desktop-kernel-owner-changed");
            return await operation();
        }
    }

    public static double Monotonic() => MonoClock.NowMs;
}

public sealed class NativeKernelMedia(NativeMediaProcess process) : IDesktopKernelNativeMedia, IDesktopKernelMediaStats
{
    public NativeMediaProcess Process { get; } = process;
    public bool Closed => Process.Closed;
    public bool FromStandby => Process.FromStandby;
    public INativeMediaTransport Transport { get; } = new NativeMediaProcessTransport(process);
    public Task OfferAsync() => Process.OfferAsync();
    public Task AnswerAsync(string sdp) => Process.AnswerAsync(sdp);
    public Task CandidateAsync(string? candidate, string? mid, int? mline, string? usernameFragment) =>
        Process.CandidateAsync(candidate, mid, mline, usernameFragment);
    public Func<string, string, Task> RefreshRelayCredential => Process.RefreshRelayCredentialAsync;
    /// <summary>
    /// Returns null rather than a task once the process is closed, so callers must check for null
    /// before awaiting.
    /// </summary>
    public Task<IReadOnlyList<IReadOnlyDictionary<string, object?>>>? GetStatsAsync() => Process.Closed ? null : Process.GetStatsAsync();
    public void Close() => Process.Close();
}
