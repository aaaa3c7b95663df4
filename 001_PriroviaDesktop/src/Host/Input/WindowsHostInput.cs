using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Host.LoginScreen;
using Prirovia.Desktop.Host.Native;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.Input;

public sealed class WindowsHostInputOptions
{
    public required Func<string> HelperPath { get; init; }
    public Action<string>? Log { get; init; }
    /// <summary>
    /// Whether this process composes the login screen's privileged input; only then is a locked
    /// desktop offered as a secure input context.
    /// </summary>
    public bool Privileged { get; init; }
    /// <summary>
    /// The login screen's privileged input: while the login screen is locked, keys and the pointer
    /// go through it instead of the helper.
    /// </summary>
    public IWindowsPrivilegedInput? PrivilegedInput { get; init; }
}

/// <summary>
/// Windows host input: keys, pointer, wheel, shortcuts and text are sent to the foreground desktop
/// by the native helper. Held keys and buttons are tracked per owner and released when their lease
/// lapses, and one remote controller at a time holds control.
/// </summary>
public sealed class WindowsHostInput
{
    /// <summary>
    /// Keys held this long without key input or a keyboard heartbeat are released.
    /// </summary>
    private const int KeyLeaseMs = 5_000;
    /// <summary>
    /// A controller silent this long may be replaced by another.
    /// </summary>
    private const int ControlLeaseMs = 30_000;
    private static readonly HashSet<string> Shortcuts = new(StringComparer.Ordinal)
    {
        "enter", "tab", "escape", "shift-enter", "ctrl-a", "backspace", "delete", "ctrl-v", "paste-auto",
    };

    private readonly WindowsHostInputOptions options;
    private readonly object gate = new();
    private readonly Dictionary<string, List<string>> pressed = new(StringComparer.Ordinal);
    private readonly Dictionary<string, object> keyTimers = new(StringComparer.Ordinal);
    private readonly HashSet<KernelCompositionInput> compositions = [];
    private readonly SerialWork keys = new();
    private readonly RemotePointerLease pointer;
    private readonly RemoteControllerControlLease control = new(ControlLeaseMs);
    private readonly FreshClickPacing pacing = new();
    private bool locked;

    public WindowsHostInput(WindowsHostInputOptions options)
    {
        this.options = options;
        Helper = new NativeHelperClient(options.HelperPath());
        InputContext = new KernelInputContextProvider(this, options.Privileged);
        FocusedInput = new KernelFocusedInputProbe(this);
        PointerButtonDiagnostics = new KernelPointerButtonDiagnostics((stage, code) => options.Log?.Invoke(stage + " " + code));
        // A lapsed button lease lets the button up wherever the cursor is.
        pointer = new RemotePointerLease(async button =>
            Response(await Helper.Run(["pointer-button", RemotePointerButtons.Name(button), "up"])).Ok);
    }

    public NativeHelperClient Helper { get; }
    public Func<string> HelperPath => options.HelperPath;
    public IDisplayGeometry Display { get; } = new PrimaryDisplay();
    public KernelDesktopInputBoundary DesktopBoundary { get; } = new();
    public KernelInputContextProvider InputContext { get; }
    public KernelFocusedInputProbe FocusedInput { get; }
    public KernelPointerButtonDiagnostics PointerButtonDiagnostics { get; }

    public bool LocalDesktopLocked() => Volatile.Read(ref locked);

    private IWindowsPrivilegedInput? Secure() => options.PrivilegedInput is { LoginScreenLocked: true } secure ? secure : null;

    /// <summary>
    /// Sends one command through the helper, or while the login screen is locked through its
    /// privileged paths under the owner's name: keys, shortcuts and text to the login-screen
    /// input, the pointer to the admin pointer. A command they do not take is not applied.
    /// </summary>
    private async Task<JsonObject> Run(string owner, string[] command, Func<bool>? allowed)
    {
        if (Secure() is not { } secure) return await Helper.Run(command, allowed);
        allowed ??= static () => true;
        var result = command[0].StartsWith("foreground-", StringComparison.Ordinal)
            ? await secure.SubmitLoginScreen(owner, command, allowed)
            : await secure.SubmitAdminPointer(owner, command, allowed);
        return result as JsonObject ?? new JsonObject();
    }

    /// <summary>
    /// A lock or unlock moves the desktop boundary and tells every attached composition whether it
    /// now faces the secure desktop.
    /// </summary>
    public void ObserveDesktopLocked(bool value)
    {
        KernelCompositionInput[] attached;
        lock (gate)
        {
            if (locked == value) return;
            locked = value;
            attached = [.. compositions];
        }
        DesktopBoundary.Advance();
        foreach (var composition in attached) composition.SetSecureDesktop(value);
    }

    public void Attach(KernelCompositionInput composition)
    {
        lock (gate) compositions.Add(composition);
    }

    public void Detach(KernelCompositionInput composition)
    {
        lock (gate) compositions.Remove(composition);
    }

    public void RecordInputRefused(string kind, string reason, long elapsedMs) =>
        options.Log?.Invoke($"host.input-refused {kind} {reason} {elapsedMs}ms");

    /// <summary>
    /// Control held by another controller passes only once its lease has lapsed, and only after
    /// its keys and buttons are up; otherwise the claim throws.
    /// </summary>
    public async Task EnsureRemoteControllerControl(string peerDeviceId)
    {
        if (control.Current() is { Expired: true } stale && stale.Binding.OwnerId != peerDeviceId)
        {
            await ReleaseHeldInput();
            control.Release(stale.Binding);
        }
        control.Claim(peerDeviceId);
    }

    public async Task<bool> ReleaseRemoteControllerControlIfPeerUnused(string peerDeviceId)
    {
        if (control.BindingFor(peerDeviceId) is not { } binding) return false;
        await ReleaseHeldInput();
        return control.Release(binding);
    }

    private async Task ReleaseHeldInput()
    {
        await pointer.Release();
        string[] owners;
        lock (gate) owners = [.. pressed.Keys];
        foreach (var owner in owners) await ReleasePressedKeysForOwner(owner);
    }

    /// <summary>
    /// Lets up every key the owner holds, last pressed first. A release is sent whatever the
    /// owner's authority, so no key stays down; a key whose release fails stays tracked.
    /// </summary>
    public Task<RemoteActionResponse> ReleasePressedKeysForOwner(string owner) => keys.Run(async () =>
    {
        string[] held;
        lock (gate) held = pressed.TryGetValue(owner, out var codes) ? [.. codes] : [];
        var ok = true;
        foreach (var code in held.Reverse())
            ok &= (await Key(owner, code, "up", null)).Ok;
        // The login screen's modifiers and sessions held for the owner go with its keys.
        options.PrivilegedInput?.Revoke(owner);
        return new RemoteActionResponse(ok);
    });

    private async Task<RemoteActionResponse> Key(string owner, string code, string action, Func<bool>? allowed)
    {
        RemoteActionResponse response;
        try { response = Response(await Run(owner, ["foreground-key", code, action], allowed)); }
        catch when (action == "up") { response = new RemoteActionResponse(false); }
        lock (gate)
        {
            var codes = pressed.TryGetValue(owner, out var list) ? list : pressed[owner] = [];
            if (response.Ok && action == "down" && !codes.Contains(code)) codes.Add(code);
            if (response.Ok && action == "up") codes.Remove(code);
            if (codes.Count == 0) pressed.Remove(owner);
        }
        ArmKeys(owner);
        return response;
    }

    private void ArmKeys(string owner)
    {
        lock (gate)
        {
            if (keyTimers.Remove(owner, out var timer)) SystemInputTimers.Instance.Cancel(timer);
            if (pressed.ContainsKey(owner))
                keyTimers[owner] = SystemInputTimers.Instance.Schedule(() => _ = ReleasePressedKeysForOwner(owner), KeyLeaseMs);
        }
    }

    private static RemoteActionResponse Response(JsonObject reply)
    {
        var payload = reply["payload"] as JsonObject ?? reply;
        return new RemoteActionResponse(JsJson.Bool(payload["ok"]) == true, JsJson.Bool(payload["focused"]), JsJson.Str(payload["reason"]));
    }

    public InputHandlers Handlers(string owner, Func<bool> stillAllowed, Func<string, Task<InputSource>> resolveWindowSource,
        bool wiredForDispatch, Action<string, object?>? recordButtonStep = null) =>
        new(this, owner, stillAllowed, resolveWindowSource, wiredForDispatch, recordButtonStep);

    /// <summary>
    /// One owner's input for one request. Nothing is dispatched when the handlers are not wired
    /// for dispatch, when authority has lapsed, or while the desktop is locked and the login
    /// screen takes no privileged input.
    /// </summary>
    public sealed class InputHandlers
    {
        private static readonly RemoteActionResponse Refused = new(false);
        private readonly WindowsHostInput host;
        private readonly string owner;
        private readonly Func<bool> allowed;
        private readonly Func<string, Task<InputSource>> resolve;
        private readonly bool wired;
        private readonly Action<string, object?>? step;

        internal InputHandlers(WindowsHostInput host, string owner, Func<bool> allowed, Func<string, Task<InputSource>> resolve,
            bool wired, Action<string, object?>? step)
        {
            this.host = host;
            this.owner = owner;
            this.allowed = allowed;
            this.resolve = resolve;
            this.wired = wired;
            this.step = step;
        }

        private bool Ready() => wired && allowed() && (!host.LocalDesktopLocked() || host.Secure() is not null);

        private async Task<RemoteActionResponse> Send(params string[] command) => Response(await host.Run(owner, command, allowed));

        private static string Number(double value) => value.ToString(CultureInfo.InvariantCulture);

        private static double? Unit(JsonNode? value) => JsJson.Num(value) is double number && number is >= 0 and <= 1 ? number : null;

        /// <summary>
        /// Maps a normalized point into its source: a display by its bounds, the primary screen by
        /// the display geometry.
        /// </summary>
        private async Task<(string Source, string X, string Y)?> Point(JsonObject body, string xKey = "normalizedX", string yKey = "normalizedY")
        {
            if (JsJson.Str(body["sourceId"]) is not { } sourceId || Unit(body[xKey]) is not { } x || Unit(body[yKey]) is not { } y) return null;
            var source = await resolve(sourceId);
            var point = source.Bounds is { } bounds
                ? new DisplayPoint(bounds.X + (int)Math.Round(x * (bounds.Width - 1)), bounds.Y + (int)Math.Round(y * (bounds.Height - 1)))
                : host.Display.MapScreenPoint(source.DisplayId ?? host.Display.PrimaryDisplayId, x, y);
            return (sourceId, Number(point.X), Number(point.Y));
        }

        public async Task<RemoteActionResponse> PhysicalKey(JsonObject body)
        {
            var code = JsJson.Str(body["code"]);
            var action = JsJson.Str(body["action"]);
            if (code is null || PrivilegedInputEncoding.KeyValue(code) is null || action is not ("down" or "up")) return Refused;
            // A key may always go up; only a press needs the desktop.
            if (action == "down" && !Ready()) return Refused;
            return await host.keys.Run(() => host.Key(owner, code, action, action == "down" ? allowed : null));
        }

        public Task<RemoteActionResponse> KeyboardHeartbeat(JsonObject body)
        {
            if (!Ready()) return Task.FromResult(Refused);
            host.ArmKeys(owner);
            return Task.FromResult(new RemoteActionResponse(true));
        }

        public Task<RemoteActionResponse> ReleaseKeys(JsonObject body) => host.ReleasePressedKeysForOwner(owner);

        public async Task<RemoteActionResponse> PointerMove(JsonObject body)
        {
            if (!Ready() || await Point(body) is not var (source, x, y)) return Refused;
            return new(await host.pointer.Move(owner, source, allowed, async () => (await Send("pointer-move", x, y)).Ok));
        }

        /// <summary>Relative motion: dx and dy in whole pixels.</summary>
        public async Task<RemoteActionResponse> PointerDelta(JsonObject body)
        {
            if (!Ready() || JsJson.Str(body["sourceId"]) is not { } source ||
                JsJson.Num(body["dx"]) is not { } dx || JsJson.Num(body["dy"]) is not { } dy ||
                !JsJson.IsSafeInteger(dx) || !JsJson.IsSafeInteger(dy)) return Refused;
            return new(await host.pointer.Move(owner, source, allowed, async () => (await Send("pointer-delta", Number(dx), Number(dy))).Ok));
        }

        /// <summary>
        /// A single click at a point. It waits out the double-click time of an earlier press, so
        /// two separate clicks never pair into a double click.
        /// </summary>
        public async Task<RemoteActionResponse> Pointer(JsonObject body)
        {
            var click = (JsonObject)body.DeepClone();
            click["button"] ??= "left";
            if (JsJson.Str(click["button"]) == "left" && !await host.pacing.Wait(allowed)) return Refused;
            click["action"] = "down";
            var down = await PointerButton(click);
            if (!down.Ok) return down;
            click["action"] = "up";
            return await PointerButton(click);
        }

        public async Task<RemoteActionResponse> PointerButton(JsonObject body)
        {
            var button = RemotePointerButtons.Parse(JsJson.Str(body["button"]));
            var action = JsJson.Str(body["action"]);
            var sourceId = JsJson.Str(body["sourceId"]);
            if (button is not { } pressedButton || action is not ("down" or "up") || sourceId is null)
            {
                step?.Invoke("invalid", null);
                return Refused;
            }
            // On the login screen a button goes up and down with its point, outside the lease.
            if (action == "up" && host.Secure() is null)
                return new(await host.pointer.Button(owner, sourceId, pressedButton, "up", allowed, () => Task.FromResult(false)));
            if (!Ready())
            {
                step?.Invoke("authority-retired", null);
                return Refused;
            }
            if (await Point(body) is not var (source, x, y))
            {
                step?.Invoke("invalid", null);
                return Refused;
            }
            var name = RemotePointerButtons.Name(pressedButton);
            if (host.Secure() is not null)
            {
                var sent = await Stage("press-failed", "press-rejected", "pointer-button", name, action, x, y);
                if (sent.Ok) step?.Invoke("submitted", null);
                return sent;
            }
            return new(await host.pointer.Button(owner, source, pressedButton, "down", allowed, async () =>
            {
                // The cursor is moved onto the point first, so the press lands where it was aimed.
                if (!(await Stage("premove-failed", "premove-rejected", "pointer-move", x, y)).Ok) return false;
                if (!(await Stage("press-failed", "press-rejected", "pointer-button", name, "down")).Ok) return false;
                if (pressedButton == RemotePointerButton.Left) host.pacing.RecordLeftPress();
                step?.Invoke("submitted", null);
                return true;
            }));
        }

        private async Task<RemoteActionResponse> Stage(string failed, string rejected, params string[] command)
        {
            RemoteActionResponse response;
            try { response = await Send(command); }
            catch (Exception error)
            {
                step?.Invoke(failed, error);
                throw;
            }
            if (!response.Ok) step?.Invoke(rejected, response.Reason);
            return response;
        }

        /// <summary>
        /// Presses at the start point, moves to targetX and targetY, and lets go there.
        /// </summary>
        public async Task<RemoteActionResponse> Drag(JsonObject body)
        {
            if (!Ready() || await Point(body, "targetX", "targetY") is not var (_, x, y)) return Refused;
            var press = (JsonObject)body.DeepClone();
            press["button"] ??= "left";
            press["action"] = "down";
            var down = await PointerButton(press);
            if (!down.Ok) return down;
            var moved = await host.pointer.Move(owner, JsJson.Str(body["sourceId"])!, allowed, async () => (await Send("pointer-move", x, y)).Ok);
            press["action"] = "up";
            var up = await PointerButton(press);
            return new(moved && up.Ok);
        }

        /// <summary>Wheel notches at a point: delta in multiples of 120, within ±1200.</summary>
        public async Task<RemoteActionResponse> Wheel(JsonObject body)
        {
            if (!Ready() || JsJson.Num(body["delta"]) is not { } delta || !JsJson.IsSafeInteger(delta) || Math.Abs(delta) > 1200 ||
                await Point(body) is not var (source, x, y)) return Refused;
            return new(await host.pointer.Move(owner, source, allowed, async () =>
                (await Send("pointer-move", x, y)).Ok &&
                (await Send(host.Secure() is null ? ["wheel", Number(delta)] : ["wheel", x, y, Number(delta)])).Ok));
        }

        public async Task<RemoteActionResponse> Shortcut(JsonObject body)
        {
            if (!Ready() || JsJson.Str(body["action"]) is not { } action || !Shortcuts.Contains(action)) return Refused;
            return await Send("foreground-shortcut", action);
        }

        public async Task<RemoteActionResponse> Text(JsonObject body)
        {
            if (!Ready() || JsJson.Str(body["text"]) is not { Length: > 0 } text) return Refused;
            return await Send("foreground-text", text);
        }
    }

    /// <summary>
    /// The primary display, whose top-left corner is the origin of the virtual screen.
    /// </summary>
    private sealed class PrimaryDisplay : IDisplayGeometry
    {
        private const int ScreenWidth = 0, ScreenHeight = 1;

        [DllImport("user32.dll")]
        private static extern int GetSystemMetrics(int index);

        public string PrimaryDisplayId => "primary";

        public DisplayPoint MapScreenPoint(string displayId, double normalizedX, double normalizedY)
        {
            if (displayId != PrimaryDisplayId) throw new InvalidOperationException("kernel-display-unavailable");
            return new((int)Math.Round(normalizedX * (GetSystemMetrics(ScreenWidth) - 1)),
                (int)Math.Round(normalizedY * (GetSystemMetrics(ScreenHeight) - 1)));
        }
    }
}
