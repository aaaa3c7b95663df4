using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Kernel;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.Input;

/// <summary>Windows implementation of the host-input seam. Keyboard,
/// pointer, wheel, shortcut and text dispatch run through WindowsHostInput
/// after remote controller control is taken. Composition updates are handed
/// to the attached composition input.</summary>
public sealed class WindowsKernelInput
{
    /// <summary>Kernel source id of the primary screen.</summary>
    public const string PrimarySourceId = "screen:primary";

    /// <summary>
    /// Every handler built in Apply wraps this host, so held keys and controller control are
    /// tracked per host instance.
    /// </summary>
    private readonly WindowsHostInput host;
    private readonly Func<string, InputSource?> resolveWindow;
    private string? keyboardOwner;
    private string? controllerOwner;
    private readonly object gate = new();

    public WindowsKernelInput(
        WindowsHostInput host,
        Func<string, InputSource?>? resolveWindow = null,
        KernelCompositionInput? composition = null)
    {
        this.host = host;
        // Without a window resolver, any source id other than the primary screen fails resolution
        // with "kernel-source-unavailable".
        this.resolveWindow = resolveWindow ?? (_ => null);
        Composition = composition ?? new KernelCompositionInput(host.HelperPath);
        bool securePreview;
        // Initial secure-desktop flag for composition; a throwing lock probe counts as unlocked
        // rather than aborting construction.
        try { securePreview = host.LocalDesktopLocked(); }
        catch { securePreview = false; } // UI status must never block input attach.
        Composition.SetSecureDesktop(securePreview);
        host.Attach(Composition);
    }

    public WindowsHostInput Host => host;
    public KernelCompositionInput Composition { get; }
    public KernelFocusedInputProbe KernelFocusedInputProbe => host.FocusedInput;
    public KernelDesktopInputBoundary KernelDesktopInputBoundary => host.DesktopBoundary;
    public KernelInputContextProvider KernelInputContext => host.InputContext;

    /// <summary>
    /// Interrupts first so no pending composition outlives its detach from the host.
    /// </summary>
    public void Retire()
    {
        Composition.Interrupt();
        host.Detach(Composition);
    }

    /// <summary>Input kinds that must not clear the focused remote
    /// composition.</summary>
    private static readonly HashSet<string> CompositionPreservingKinds = new(StringComparer.Ordinal)
    {
        "keyboard-heartbeat",
        "release-keys",
        "pointer-move",
        "pointer-delta",
        "wheel",
    };

    /// <summary>
    /// Returns false when authority is retired before or after taking controller control; throws
    /// when control cannot be taken or the kind is unknown.
    /// </summary>
    public async Task<bool> Apply(
        string kind, JsonObject body, string owner, string controllerDeviceId, Func<bool> stillAllowed)
    {
        // Only pointer-button input records diagnostics; any action other than "up" is treated as
        // "down".
        string? buttonAction = kind == "pointer-button"
            ? (JsJson.Str(body["action"]) == "up" ? "up" : "down")
            : null;
        (string, object?)? buttonStep = null;
        void RecordButtonOutcome(string code)
        {
            if (buttonAction is null) return;
            host.PointerButtonDiagnostics.Record(owner, buttonAction, code);
        }
        if (!stillAllowed())
        {
            RecordButtonOutcome("pointer-button-authority-retired");
            return false;
        }
        // Heartbeats, key release, pointer moves and wheel leave an in-progress composition
        // intact; every other kind interrupts it first.
        if (!CompositionPreservingKinds.Contains(kind))
            Composition.Interrupt(); // retire pending composition before input
        try { await host.EnsureRemoteControllerControl(controllerDeviceId); }
        catch
        {
            RecordButtonOutcome("pointer-button-controller-busy");
            throw;
        }
        // Taking control awaits, so authority is checked again before owners are recorded.
        if (!stillAllowed())
        {
            RecordButtonOutcome("pointer-button-authority-retired");
            return false;
        }
        // Owners are recorded under the gate because session and source close read and clear them
        // from other threads.
        lock (gate)
        {
            keyboardOwner = owner;
            controllerOwner = controllerDeviceId;
        }
        string? sourceId = JsJson.Str(body["sourceId"]);
        Task<InputSource> Resolver(string requested)
        {
            // The resolver only serves the source id named in this request, and only while
            // authority still holds.
            if (!stillAllowed() || requested != sourceId)
                throw new InvalidOperationException("session-kernel-input-authority-unavailable");

            if (requested != PrimarySourceId)
            {
                var windowSource = resolveWindow(requested)
                    ?? throw new InvalidOperationException("kernel-source-unavailable");
                return Task.FromResult(windowSource);
            }
            return Task.FromResult(new InputSource(
                PrimarySourceId,
                "Primary screen",
                host.Display.PrimaryDisplayId));
        }
        var h = host.Handlers(
            owner,
            stillAllowed: stillAllowed,
            resolveWindowSource: Resolver,
            wiredForDispatch: true,
            recordButtonStep: buttonAction is null ? null : (step, detail) => buttonStep = (step, detail));
        var response = kind switch
        {
            "physical-key" => await h.PhysicalKey(body),
            "keyboard-heartbeat" => await h.KeyboardHeartbeat(body),
            "release-keys" => await h.ReleaseKeys(body),
            "pointer-move" => await h.PointerMove(body),
            "pointer-delta" => await h.PointerDelta(body),
            "pointer" => await h.Pointer(body),
            "pointer-button" => await button(),
            "drag" => await h.Drag(body),
            "wheel" => await h.Wheel(body),
            "shortcut" => await h.Shortcut(body),
            "text" => await h.Text(body),
            _ => throw new InvalidOperationException("Cannot read properties of undefined (reading 'ok')"),
        };
        // Unlike the other kinds, pointer-button also records an outcome code before returning.
        return response.Ok;

        async Task<RemoteActionResponse> button()
        {
            RemoteActionResponse response;
            try
            {
                response = await h.PointerButton(body);
            }
            catch
            {
                RecordButtonOutcome(buttonStep is { } diagnostic
                    ? KernelPointerButtonDiagnostics.Code(diagnostic.Item1, diagnostic.Item2)
                    : "pointer-button-unclassified");
                throw;
            }
            // Down succeeded after "submitted" means a new press; success on any other step means
            // the button was already held. A failed down with no step recorded is a lease
            // rejection.
            RecordButtonOutcome(buttonAction == "up"
                ? (response.Ok ? "pointer-button-up-accepted" : "pointer-button-release-failed")
                : response.Ok
                    ? (buttonStep?.Item1 == "submitted"
                        ? "pointer-button-submitted"
                        : "pointer-button-already-held")
                    : buttonStep is null
                        ? "pointer-button-lease-rejected"
                        : (buttonStep.Value.Item1 == "submitted"
                            ? "pointer-button-retired-after-submit"
                            : KernelPointerButtonDiagnostics.Code(
                                buttonStep.Value.Item1, buttonStep.Value.Item2)));
            return response;
        }
    }

    public async Task<string> ApplyComposition(
        string owner, string controllerDeviceId, JsonNode? payload, Func<bool> stillAllowed)
    {
        // Narrows the caller's check to the ordinary input context; it is rechecked after the
        // await.
        var allowed = host.InputContext.Ordinary(stillAllowed);
        if (!allowed()) return "stale";
        await host.EnsureRemoteControllerControl(controllerDeviceId);
        if (!allowed()) return "stale";
        // Only the controller is recorded here; composition does not change the keyboard owner.
        lock (gate) controllerOwner = controllerDeviceId;
        return await Composition.Update(owner, payload, allowed);
    }

    public void CloseComposition() => Composition.Interrupt();

    /// <summary>Source close: interrupts the composition and releases the
    /// keys held for the current keyboard owner.</summary>
    public void OnSourceClosed()
    {
        Composition.Interrupt();
        string? owner;
        lock (gate) owner = keyboardOwner;
        if (owner is not null)
            _ = host.ReleasePressedKeysForOwner(owner).ContinueWith(
                _ => { }, TaskScheduler.Default);
    }

    /// <summary>Session close: kernel owner release plus the
    /// controller-reference release.</summary>
    public Task OnSessionClosed()
    {
        Composition.Interrupt();
        string? owner, peer;
        // Owners are snapshotted and cleared together so a concurrent Apply cannot be
        // half-released.
        lock (gate)
        {
            owner = keyboardOwner;
            peer = controllerOwner;
            keyboardOwner = controllerOwner = null;
        }
        return Task.Run(async () =>
        {
            try
            {
                // Keys are released before controller control, and failures are swallowed so
                // session close always completes.
                if (owner is not null)
                    await host.ReleasePressedKeysForOwner(owner);
                if (peer is not null)
                    await host.ReleaseRemoteControllerControlIfPeerUnused(peer);
            }
            catch { }
        });
    }

    /// <summary>Releases the keys held for the given owner.</summary>
    public Task<RemoteActionResponse> ReleasePressedKeysForOwner(string owner) =>
        host.ReleasePressedKeysForOwner(owner);

    public Task EnsureRemoteControllerControl(string peerDeviceId) =>
        host.EnsureRemoteControllerControl(peerDeviceId);

    public Task<bool> ReleaseRemoteControllerControlIfPeerUnused(string peerDeviceId) =>
        host.ReleaseRemoteControllerControlIfPeerUnused(peerDeviceId);
}
