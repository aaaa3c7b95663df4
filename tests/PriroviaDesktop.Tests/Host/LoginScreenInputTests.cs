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
        var router = new WindowsLoginScreenInputRouter(() => port, () => now += step, diagnostics.Add);
        await router.Prepare("kernel:s:1", () => true);

        // A held modifier is folded into the next key press: shift is bit 1, A is virtual key 0x41.
        await router.Submit("kernel:s:1", ["foreground-key", "ShiftLeft", "down"], () => true);
        await router.Submit("kernel:s:1", ["foreground-key", "KeyA", "down"], () => true);
        await router.Submit("kernel:s:1", ["foreground-text", "é😀"], () => true);
        Assert.Equal([[1, 2, 0x41, 0, 1, 0], [1, 1, 0xE9, 0, 0, 0], [1, 1, 0x00, 0xF6, 0x01, 0]], sent);

        // Input that waited past its deadline is dropped unsent, and the session stays open.
        step = 300;
        await Assert.ThrowsAsync<WindowsInputExpiredBeforeDispatch>(() => router.Submit("kernel:s:1", ["foreground-shortcut", "enter"], () => true));
        Assert.Equal((3, 0), (sent.Count, closed));

        step = 0;
        reply = """{"type":"input.result","payload":{"ok":false,"reason":"secure-desktop-denied"}}""";
        var denied = await Assert.ThrowsAsync<InvalidOperationException>(() => router.Submit("kernel:s:1", ["foreground-shortcut", "enter"], () => true));
        Assert.Equal("login-input-secure-desktop-denied", denied.Message);
        Assert.Equal(1, closed);
        Assert.Equal(["login-input-ready", "login-input-applied", "login-input-queue-expired", "login-input-secure-desktop-denied"], diagnostics);
    }
}
