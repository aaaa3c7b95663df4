using System.Text.Json.Nodes;
using Prirovia.Desktop.Crypto;
using Prirovia.Desktop.Processes;
using Prirovia.Desktop.Resident;
using Prirovia.Desktop.Ui;
using Prirovia.Desktop.Ui.Contracts;
using Prirovia.Desktop.Ui.Remote;
using Xunit;

namespace Prirovia.Desktop.Tests.Ui;

/// <summary>The resident's <c>ui.*</c> server driven with the services the resident composes, no pipe.</summary>
public sealed class UiServiceServerTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("prirovia-ui-").FullName;
    private readonly HeldLoop loop = new();
    /// <summary>
    /// The link counts the message types it sends, which the push test reads.
    /// </summary>
    private readonly SurfaceLink link = new(new SurfaceChannel(new MemoryStream(), 2), new SynchronizationContext());
    private readonly ResidentServices resident;
    private readonly UiServiceServer server;

    public UiServiceServerTests()
    {
        // Account-backed requests from this resident answer with not-configured errors, and the
        // tests expect those.
        resident = new ResidentServices(null, null, new FileSettingsStore(root), () => null, new HttpClient(), null,
            new AboutIdentity("1.2.3", null, "Windows"), () => { });
        server = new UiServiceServer(link, resident.Contracts(), loop);
    }

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>Holds posted work until the test runs it, as the resident's loop would.</summary>
    private sealed class HeldLoop : SynchronizationContext
    {
        private readonly Queue<(SendOrPostCallback Work, object? State)> posted = new();
        /// <summary>
        /// Posted work waits for Run, so the test sees how many pushes the changes produced.
        /// </summary>
        public override void Post(SendOrPostCallback d, object? state) => posted.Enqueue((d, state));
        /// <summary>
        /// Work posted while running is drained in the same call.
        /// </summary>
        public void Run() { while (posted.TryDequeue(out var item)) item.Work(item.State); }
    }

    [Theory]
    [InlineData("ui.device-delete", "{}", "surface-broker-invalid")]
    [InlineData("ui.purchase", "{\"action\":\"99\"}", "surface-broker-invalid")]
    [InlineData("ui.purchase", "{\"action\":\"Start\",\"productId\":\"p\",\"channel\":\"paypal\"}", "surface-broker-invalid")]
    [InlineData("ui.update-prompt", "{\"op\":\"later\"}", "surface-broker-invalid")]
    [InlineData("ui.login-device-remove", "{\"deviceId\":\"d\",\"origin\":\"tray\"}", "surface-broker-invalid")]
    [InlineData("ui.account-security", "{\"op\":\"revoke\"}", "surface-broker-invalid")]
    [InlineData("ui.feedback", "{\"action\":\"submit\"}", "surface-broker-invalid")]
    [InlineData("ui.power", "{\"deviceId\":\"d\",\"shutdown\":\"yes\"}", "surface-broker-invalid")]
    [InlineData("ui.open-window", "{}", "surface-broker-unsupported")]
    public async Task MalformedOrUnknownRequestsAreRefused(string type, string body, string code)
    {
        // Requests with a missing or malformed field are refused as invalid. An unknown type is
        // refused as unsupported.
        var error = await Assert.ThrowsAsync<SurfaceBrokerException>(() => server.Request(type, (JsonObject)JsonNode.Parse(body)!));
        Assert.Equal(code, error.Message);
    }

    [Fact]
    public async Task RequestsReachTheResidentServicesAndAnswerInTheirShape()
    {
        var state = (await server.Request("ui.hello", new JsonObject()))["state"]!;
        Assert.Equal(("SignedOut", false), ((string)state["account"]!["status"]!, (bool)state["account"]!["configured"]!));
        Assert.Equal("1.2.3", (string)state["about"]!["version"]!);
        // With no QR sign-in running, the hello state has no qrLogin entry.
        Assert.Null(state["qrLogin"]);

        Assert.Equal("account-provider-not-configured", (string)(await server.Request("ui.sign-in", new JsonObject { ["code"] = "123456" }))["errorCode"]!);
        var deleted = await server.Request("ui.device-delete", new JsonObject { ["deviceId"] = "device_1" });
        Assert.Equal(("Failed", "account-provider-not-configured"), ((string)deleted["outcome"]!, (string)deleted["errorCode"]!));
        Assert.NotNull(deleted["state"]);
        Assert.Equal("unavailable", (string)(await server.Request("ui.qr-create", new JsonObject()))["failure"]!);
        Assert.Equal("login-device-unavailable", (string)(await server.Request("ui.account-security", new JsonObject { ["op"] = "records" }))["result"]!["code"]!);
        Assert.Equal("unset", (string)(await server.Request("ui.agent-reminders", new JsonObject { ["enabled"] = true }))["view"]!["consent"]!);

        const string host = "device_host0001";
        // The media preference reads 30 fps by default, and a written 60 reads back.
        Assert.Equal(30, (int)(await server.Request("ui.media-read", new JsonObject { ["hostDeviceId"] = host }))["maxFps"]!);
        await server.Request("ui.media-write", new JsonObject { ["hostDeviceId"] = host, ["quality"] = "1080p", ["maxFps"] = 60 });
        Assert.Equal(60, (int)(await server.Request("ui.media-read", new JsonObject { ["hostDeviceId"] = host }))["maxFps"]!);
    }

    [Fact]
    public void SettingsWritesAckOnlyForwardAndChangesPushOneState()
    {
        string? other = null;
        server.OnOther = (type, _) => other = type;
        // Notify answers true for a settings write it handles. The ack follows the write's seq,
        // here 9.
        Assert.True(server.Notify("ui.settings", new JsonObject { ["op"] = "robot", ["value"] = false, ["seq"] = 9 }));
        // A lower seq cannot move the ack back from 9.
        server.Notify("ui.settings", new JsonObject { ["op"] = "reminders", ["value"] = false, ["seq"] = 7 });
        // With a fractional seq and a zero width, no window state is stored and the ack stays at
        // 9.
        server.Notify("ui.settings", new JsonObject { ["op"] = "window", ["x"] = 0, ["y"] = 0, ["width"] = 0, ["height"] = 5, ["seq"] = 10.5 });
        Assert.Equal(9, (long)server.Snapshot()["settingsAck"]!);
        // The store refuses the unknown renderer key, yet seq 11 is still acknowledged.
        server.Notify("ui.settings", new JsonObject { ["op"] = "renderer", ["key"] = "unknown.key", ["value"] = "x", ["seq"] = 11 });
        var settings = resident.Settings;
        Assert.Equal((false, false), (settings.ReadRobotIdleMotion(), settings.ReadDesktopReminders()));
        Assert.Null(settings.ReadWindowState());
        Assert.Equal(11, (long)server.Snapshot()["settingsAck"]!);
        Assert.False((bool)server.Snapshot()["settings"]!["robotIdleMotion"]!);

        // Messages that are not ui.* go unhandled. ui.quit is handed to OnOther.
        Assert.True(server.Notify("ui.quit", new JsonObject()));
        Assert.False(server.Notify("surface.focus", new JsonObject()));
        Assert.Equal("ui.quit", other);
        // All the changes above and the raised local host come out as one ui.state push, while
        // each toast is sent on its own.
        resident.RaiseLocalHost();
        resident.Notifications.Toast("one");
        resident.Notifications.Toast("two");
        loop.Run();
        Assert.Equal((1, 2), (link.SentTypes["ui.state"], link.SentTypes["ui.toast"]));
    }

    [Fact]
    public async Task PurchaseStartCarriesItsProductAndCancelCarriesNone()
    {
        // Cancel needs no product, but Start without a productId is refused.
        Assert.NotNull((await server.Request("ui.purchase", new JsonObject { ["action"] = "Cancel" }))["state"]);
        var error = await Assert.ThrowsAsync<SurfaceBrokerException>(() => server.Request("ui.purchase", new JsonObject { ["action"] = "Start", ["channel"] = "wechat-native-pay" }));
        Assert.Equal("surface-broker-invalid", error.Message);
    }

    [Fact]
    public async Task TheCodexNotificationSwitchReRunsTheReminderReconcile()
    {
        using var signer = new Ed25519DeviceSigner(new JsonObject { ["deviceId"] = "device_controller1" }, new byte[32]);
        var observed = new ResidentServices(null, null, new FileSettingsStore(root), () => null, new HttpClient(), null,
            new AboutIdentity("1.2.3", null, "Windows"), () => { })
        {
            Environment = new ResidentEnvironment { UserDataRoot = root, ExecutablePath = "Prirovia Remote.exe", ControllerIdentity = () => signer, SignalOrigin = "http://127.0.0.1:9" },
        };
        var diagnostics = new List<string>();
        observed.OnDiagnostic = diagnostics.Add;
        // Turning notifications on for an account re-runs the reminder reconcile. Its diagnostic
        // line is checked after StopAsync completes.
        new UiServiceServer(link, observed.Contracts(), loop).Notify("ui.settings", new JsonObject { ["op"] = "notifications", ["accountId"] = "account_test0001", ["value"] = true, ["seq"] = 1 });
        await observed.StopAsync();
        Assert.Contains(diagnostics, row => row.StartsWith("reminders: claude-code"));
    }
}
