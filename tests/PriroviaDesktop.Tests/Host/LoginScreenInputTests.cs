using System.Drawing;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Host.Input;
using Prirovia.Desktop.Host.LoginScreen;
using Xunit;

namespace Prirovia.Desktop.Tests.Host;

public class LoginScreenInputTests
{
    [Fact]
    public async Task LoginScreenInputIsEncodedForTheExtensionAndFailuresCloseTheSession()
    {
        var sent = new List<byte[]>();
        var reply = """{"type":"input.result","payload":{"ok":true}}""";
        var closed = 0;
        var now = 0.0;
        var step = 0.0;
        var diagnostics = new List<string>();
        var port = new LoginScreenInputAddonPort
        {
            OpenLoginScreenInputSessionAsync = () => Task.FromResult<object>("session"),
            SendLoginScreenInputAsync = (_, operation) => { sent.Add(operation.ToArray()); return Task.FromResult(reply); },
            CloseLoginScreenInputSession = _ => closed++,
            ProbeLoginScreenInputSessionAsync = _ => Task.FromResult(true),
        };
        // The clock advances by `step` on every read, so a nonzero step ages queued input.
        var router = new WindowsLoginScreenInputRouter(() => port, () => now += step, diagnostics.Add);
        await router.Prepare("kernel:s:1", () => true);

        // A held modifier is folded into the next key press: shift is bit 1, A is virtual key 0x41.
        await router.Submit("kernel:s:1", ["foreground-key", "ShiftLeft", "down"], () => true);
        await router.Submit("kernel:s:1", ["foreground-key", "KeyA", "down"], () => true);
        await router.Submit("kernel:s:1", ["foreground-text", "é😀"], () => true);
        // The shift press sends nothing on its own. It becomes bit 1 on the A press. Code points
        // go out low byte first: é is E9 00 00, and U+1F600 is 00 F6 01.
        Assert.Equal([[1, 2, 0x41, 0, 1, 0], [1, 1, 0xE9, 0, 0, 0], [1, 1, 0x00, 0xF6, 0x01, 0]], sent);

        // Input that waited past its deadline is dropped unsent, and the session stays open.
        step = 300;
        await Assert.ThrowsAsync<WindowsInputExpiredBeforeDispatch>(() => router.Submit("kernel:s:1", ["foreground-shortcut", "enter"], () => true));
        // The send count stays at 3 and nothing is closed.
        Assert.Equal((3, 0), (sent.Count, closed));

        step = 0;
        // A refusal from the extension becomes the error "login-input-" plus its reason, and the
        // session closes.
        reply = """{"type":"input.result","payload":{"ok":false,"reason":"secure-desktop-denied"}}""";
        var denied = await Assert.ThrowsAsync<InvalidOperationException>(() => router.Submit("kernel:s:1", ["foreground-shortcut", "enter"], () => true));
        Assert.Equal("login-input-secure-desktop-denied", denied.Message);
        Assert.Equal(1, closed);
        Assert.Equal(["login-input-ready", "login-input-applied", "login-input-queue-expired", "login-input-secure-desktop-denied"], diagnostics);
    }

    private sealed class LockedScreen : IWindowsPrivilegedInput
    {
        /// <summary>
        /// Records each privileged call as path, owner and command.
        /// </summary>
        public readonly List<string> Calls = [];
        public bool LoginScreenLocked => true;
        public Task<JsonNode> SubmitLoginScreen(string owner, IReadOnlyList<string> command, Func<bool> allowed) => Submit("login", owner, command);
        public Task<JsonNode> SubmitAdminPointer(string owner, IReadOnlyList<string> command, Func<bool> allowed) => Submit("pointer", owner, command);
        public void Revoke(string owner) => Calls.Add("revoke " + owner);

        private Task<JsonNode> Submit(string path, string owner, IReadOnlyList<string> command)
        {
            Calls.Add($"{path} {owner} {string.Join(' ', command)}");
            return Task.FromResult<JsonNode>(new JsonObject { ["type"] = "input.result", ["payload"] = new JsonObject { ["ok"] = true } });
        }
    }

    [Fact]
    public async Task OnTheLockedLoginScreenKeysAndPointerTakeThePrivilegedPathsUnderTheOwnersName()
    {
        var screen = new LockedScreen();
        var host = new WindowsHostInput(new WindowsHostInputOptions { HelperPath = () => "helper", PrivilegedInput = screen, Privileged = true });
        // A locked desktop sends keys and pointer through the privileged input.
        host.ObserveDesktopLocked(true);
        // The source is 1001 by 501, so normalized 0.5, 1 maps to 1000 × 0.5 = 500 and 500 × 1 =
        // 500.
        var input = new WindowsKernelInput(host, id => new InputSource(id, "Screen", null, new Rectangle(0, 0, 1001, 501)));
        Task<bool> Apply(string kind, JsonObject body) => input.Apply(kind, body, "kernel:s:1", "controller", () => true);

        Assert.True(await Apply("physical-key", new() { ["code"] = "KeyA", ["action"] = "down" }));
        Assert.True(await Apply("pointer-button", new() { ["sourceId"] = "screen:2", ["button"] = "left", ["action"] = "down", ["normalizedX"] = 0.5, ["normalizedY"] = 1 }));
        Assert.True(await Apply("wheel", new() { ["sourceId"] = "screen:2", ["delta"] = -120, ["normalizedX"] = 0, ["normalizedY"] = 0 }));
        Assert.True(await Apply("release-keys", new()));
        // The wheel first moves the pointer to its point. Releasing keys sends up for the held A,
        // then revokes the owner.
        Assert.Equal([
            "login kernel:s:1 foreground-key KeyA down", "pointer kernel:s:1 pointer-button left down 500 500",
            "pointer kernel:s:1 pointer-move 0 0", "pointer kernel:s:1 wheel 0 0 -120",
            "login kernel:s:1 foreground-key KeyA up", "revoke kernel:s:1",
        ], screen.Calls);
    }
}
