/*
 * Adapts kernel data sessions to the UI data-session interface. Create wraps each session so that
 * start, requests and close run on the surface loop, while close and control-message callbacks are
 * posted back to the context that was current at Create. The owner's live list holds sessions from
 * the start of StartAsync until they close, and CloseAll closes them on the loop. Payloads and
 * control messages are deep-cloned as they cross between contexts.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using global::Prirovia.Desktop.Kernel;
using global::Prirovia.Desktop.Media;
using global::Prirovia.Desktop.Ui.Contracts;
using SendOrPostCallback = System.Threading.SendOrPostCallback;
using SynchronizationContext = System.Threading.SynchronizationContext;

namespace Prirovia.Desktop.Processes;

/// Desktop binding from the UI data-session seam to the existing kernel/media lifecycle. Every
/// transport call is marshaled to the surface loop; application callbacks return to their caller.
public sealed class SurfaceKernelDataSessions(
    SynchronizationContext loop,
    IKernelDataApi api,
    KernelDataPeerFactory? peers = null
) : IKernelDataSessions
{
    readonly SynchronizationContext loop = loop;
    readonly IKernelDataApi api = api;
    /// <summary>
    /// Falls back to the native peer factory when none is supplied.
    /// </summary>
    readonly KernelDataPeerFactory peers = peers ?? NativeKernelDataPeer.CreateAsync;
    readonly List<KernelDataSession> live = [];
    public IKernelDataSession Create(DataSessionOptions options) =>
        new Session(this, options, SynchronizationContext.Current);
    public void CloseAll() => loop.Post(_ =>
    {
        // A snapshot is iterated because closing a session removes it from the live list through
        // OnClosed.
        foreach (var session in live.ToArray()) session.Close(DataSessionCloseReason.Closed);
    }, null);
    /// <summary>Runs one kernel-touching operation on the surface loop and completes the returned
    /// task with its result or failure.</summary>
    private Task<T> OnLoop<T>(Func<Task<T>> operation)
    {
        var result = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Both synchronous and awaited failures of the operation fault the returned task, and its
        // continuations run asynchronously rather than on the loop.
        loop.Post(async _ => { try { result.TrySetResult(await operation()); } catch (Exception exception) { result.TrySetException(exception); } }, null);
        return result.Task;
    }
    /// <summary>One UI-facing session. Kernel work crosses onto the surface loop and every callback
    /// returns on the creating context.</summary>
    private sealed class Session : IKernelDataSession
    {
        private readonly SurfaceKernelDataSessions owner;
        private readonly KernelDataSession core;
        /// <summary>
        /// Volatile because Close sets it on the caller's thread while loop-side callbacks and the
        /// start path read it.
        /// </summary>
        private volatile bool closing;
        public Session(SurfaceKernelDataSessions owner, DataSessionOptions options, SynchronizationContext? caller)
        {
            this.owner = owner;
            void PostToCaller(Action action)
            {
                // Without a captured context, callbacks run inline on whatever thread the core
                // raises them.
                if (caller is null) action();
                else caller.Post(_ => action(), null);
            }
            core = new KernelDataSession(options with
            {
                OnClosed = (reason, continuedOn) => { closing = true; owner.live.Remove(core); PostToCaller(() => options.OnClosed(reason, continuedOn)); },
                OnControlMessage = options.OnControlMessage is null ? null : value => { var copy = (JsonObject)value.DeepClone(); PostToCaller(() => options.OnControlMessage!(copy)); }
            }, owner.api, owner.peers);
        }
        public string RequestId => core.RequestId;
        public IReadOnlyList<string> Capabilities => core.Capabilities;
        public SessionKernelBinding Binding => core.Binding;
        public JsonObject Plan => core.Plan;
        public bool Open => !closing && core.Open;
        public PreviewAllowance Preview => core.Preview;
        /// <summary>
        /// Preview work is directed to the surface loop, not the creating context.
        /// </summary>
        public SynchronizationContext? PreviewLoop => owner.loop;
        public Task<IKernelPreviewChannel?> OpenPreviewChannelAsync(IKernelPreviewChannelEvents events) =>
            closing ? Task.FromResult<IKernelPreviewChannel?>(null) : core.OpenPreviewChannelAsync(events);
        public Task StartAsync(int timeoutMs = 45000) => owner.OnLoop(async () =>
        {
            // Adding before the start lets CloseAll reach a session that is still starting; one
            // closed meanwhile is removed in the finally.
            owner.live.Add(core);
            try { await core.StartAsync(timeoutMs); }
            finally { if (closing) owner.live.Remove(core); }
            // The value only satisfies the generic OnLoop signature.
            return true;
        });
        public Task<JsonObject> RequestAsync(string lane, JsonObject payload, long? sourceEpoch = null, int timeoutMs = 10000)
        {
            // Cloning on the caller's thread means later edits to the payload cannot race the
            // loop.
            var copy = (JsonObject)payload.DeepClone();
            return owner.OnLoop(() => core.RequestAsync(lane, copy, sourceEpoch, timeoutMs));
        }
        public void Close(DataSessionCloseReason reason = DataSessionCloseReason.Closed)
        {
            // Set at once so Open and OpenPreviewChannelAsync reflect the close before the loop
            // runs it.
            closing = true;
            owner.loop.Post(_ => core.Close(reason), null);
        }
    }
}
