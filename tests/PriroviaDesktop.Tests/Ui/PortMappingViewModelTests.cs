using System.Text.Json.Nodes;
using Prirovia.Desktop.Kernel;
using Prirovia.Desktop.PortMapping;
using Prirovia.Desktop.Ui;
using Prirovia.Desktop.Ui.Contracts;
using Prirovia.Desktop.Ui.ViewModels;
using Xunit;

namespace Prirovia.Desktop.Tests.Ui;

/// <summary>The port mapping view model over preview sessions the test answers; local listeners take free ports.</summary>
public sealed class PortMappingViewModelTests : IDisposable
{
    private const string HostId = "device_host0001";
    private readonly string root = Directory.CreateTempSubdirectory("prirovia-ports-").FullName;
    private readonly Sessions host = new();
    private double now;

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>Dials preview sessions and plays the window: toasts and form answers.</summary>
    private sealed class Sessions : IKernelDataSessions, IPortMappingHost
    {
        public readonly List<Session> Dialed = [];
        public readonly List<string> Toasts = [];
        /// <summary>
        /// By default the host has mapping on and one listened port, 3000.
        /// </summary>
        public JsonObject List = Ports(true, 3000);
        /// <summary>
        /// By default the route is relay with nothing used of a 1_073_741_824-byte budget, which is
        /// 1 GiB (2^30).
        /// </summary>
        public JsonObject Status = Relay(0, 1_073_741_824);
        public bool Stall;
        public FormOptions? Form;
        public IReadOnlyList<string>? Answer;

        public IKernelDataSession Create(DataSessionOptions options) { var session = new Session(this, options); Dialed.Add(session); return session; }
        public void CopyText(string text) { }
        public void OpenExternal(string url) { }
        public void Toast(string text) => Toasts.Add(text);
        public Task<IReadOnlyList<string>> FormAsync(FormOptions options) { Form = options; return Task.FromResult(Answer!); }
    }

    private sealed class Session(Sessions host, DataSessionOptions options) : IKernelDataSession
    {
        public string RequestId => "request";
        public IReadOnlyList<string> Capabilities => [];
        public SessionKernelBinding Binding => null!;
        public JsonObject? Plan => new() { ["tier"] = "free" };
        public bool Open => true;
        /// <summary>
        /// While Stall is set, StartAsync never completes, so a redial stays pending and adds no
        /// further dials.
        /// </summary>
        public Task StartAsync(int timeoutMs) => host.Stall ? new TaskCompletionSource().Task : Task.CompletedTask;
        public Task<JsonObject?> RequestAsync(string lane, JsonObject payload, long? sourceEpoch, int timeoutMs)
            => Task.FromResult((JsonObject?)((string)payload["op"]! == "list" ? host.List : host.Status).DeepClone());
        public void Close(DataSessionCloseReason reason) { }
        /// <summary>
        /// Dropping reports the close through the dialer's OnClosed callback, as if the session had
        /// ended from the far side.
        /// </summary>
        public void Drop(DataSessionCloseReason reason) => options.OnClosed(reason, null);
    }

    private static JsonObject Ports(bool enabled, params int[] ports) => new()
    {
        ["enabled"] = enabled,
        ["ports"] = new JsonArray([.. ports.Select(port => (JsonNode)new JsonObject { ["port"] = port, ["process"] = "node" })]),
    };

    private static JsonObject Relay(long used, long budget, string route = "relay")
        => new() { ["enabled"] = true, ["route"] = route, ["relayUsedBytes"] = used, ["relayBudgetBytes"] = budget, ["streams"] = 0 };

    private PortMappingViewModel Start(FileSettingsStore store)
    {
        // Without a context, and with the session tasks already complete, the model's work
        // finishes inside each call, so asserts can follow directly.
        SynchronizationContext.SetSynchronizationContext(null);
        var model = new PortMappingViewModel(HostId, () => "Office", host, store, host, () => now)
        {
            PortBusy = _ => true, RetryDelaysMs = [0], StatusIntervalMs = 3_600_000,
        };
        model.Start();
        return model;
    }

    /// <summary>
    /// These are the remote ports switched on, across found and hand-added rows, sorted so the
    /// comparison ignores row order.
    /// </summary>
    private static int[] On(PortMappingViewModel model)
        => [.. model.FoundRows.Concat(model.ManualRows).Where(row => row.On).Select(row => row.RemotePort).Order()];

    [Fact]
    public void SavedPortsComeBackOnlyWhileListenedOrHandAddedAndTheSavedListFollowsToggles()
    {
        var store = new FileSettingsStore(root);
        PortMappingStore.Write(store, HostId, new PortMappingMemory([5173], new Dictionary<int, int>(), [3000, 4000, 5173]));
        host.List = Ports(true, 3000, 8080);
        using var model = Start(store);
        Assert.Equal(PortMappingPhase.Connected, model.Phase);
        // 8080 is listened but was never saved as on, so it starts off.
        Assert.Equal([3000, 5173], On(model));
        model.Toggle(8080);
        model.Toggle(3000);
        // The saved on list follows the toggles: 8080 is added, 3000 is removed and 5173 stays.
        Assert.Equal([5173, 8080], PortMappingStore.Read(store, HostId).On);
    }

    [Fact]
    public async Task MappingsStopAtEightAndHandAddedPortsKeepTheirLocalChoiceUntilRemoved()
    {
        var store = new FileSettingsStore(root);
        host.List = Ports(true, [.. Enumerable.Range(3001, 9)]);
        using var model = Start(store);
        foreach (var port in Enumerable.Range(3001, 9)) model.Toggle(port);
        // Nine toggles but only eight mappings. The ninth raises the single limit toast.
        Assert.Equal((8, "port_mapping.limit"), (model.ActiveCount, Assert.Single(host.Toasts)));
        // Switching 3001 off frees one of the eight slots for the hand-added port.
        model.Toggle(3001);

        // The form's answers are remote port 9000 and local port 9001.
        host.Answer = ["9000", "9001"];
        await model.AddPortAsync();
        // The form refuses a signed number and a port above 65535. It accepts a plain port with
        // the second field left empty.
        Assert.False(host.Form!.Accepts(["+80", ""]));
        Assert.False(host.Form.Accepts(["65536", ""]));
        Assert.True(host.Form.Accepts(["80", ""]));
        var saved = PortMappingStore.Read(store, HostId);
        Assert.Equal((9000, 9001), (Assert.Single(saved.Manual), saved.LocalPorts[9000]));
        Assert.Contains(9000, On(model));

        model.Remove(9000);
        saved = PortMappingStore.Read(store, HostId);
        // Removing 9000 clears it and its local choice from the store. The count goes 8 - 1 + 1 -
        // 1 = 7.
        Assert.Equal((0, 0, 7), (saved.Manual.Count, saved.LocalPorts.Count, model.ActiveCount));
    }

    [Fact]
    public void ADroppedSessionRedialsWithinItsWindowAndReplacedOrUnsupportedOnesStay()
    {
        using var model = Start(new FileSettingsStore(root));
        host.Stall = true;
        // The first drop happens at time 0, inside the redial window, so a second dial goes out
        // and stalls.
        host.Dialed[0].Drop(DataSessionCloseReason.Unavailable);
        Assert.Equal((PortMappingPhase.Reconnecting, 2), (model.Phase, host.Dialed.Count));
        // At 120 seconds the next drop falls outside the window. Nothing is redialled and the
        // disconnected banner shows.
        now = 120_000;
        host.Dialed[1].Drop(DataSessionCloseReason.Unavailable);
        Assert.Equal(("disconnected", 2), (model.Banner?.Kind, host.Dialed.Count));

        host.Stall = false;
        // Retry dials a third session. A late drop from the older session then changes nothing.
        model.Retry();
        host.Dialed[1].Drop(DataSessionCloseReason.Unavailable);
        Assert.Equal((PortMappingPhase.Connected, 3), (model.Phase, host.Dialed.Count));
        // A replaced session shows its banner and is never redialled.
        host.Dialed[2].Drop(DataSessionCloseReason.Replaced);
        Assert.Equal(("replaced", 3), (model.Banner?.Kind, host.Dialed.Count));

        model.Retry();
        host.Dialed[3].Drop(DataSessionCloseReason.Unsupported);
        model.Toggle(3000);
        // On the unsupported page a toggle switches nothing on.
        Assert.Equal(("unsupported", 0), (model.Page, model.ActiveCount));
    }

    [Fact]
    public void RelayStatusWarnsOnceStopsOnASpentQuotaAndAClosedHostShowsItsPage()
    {
        // 188_743_680 of 209_715_200 bytes is 180 of 200 MiB, 90% used, which is enough for the
        // one low-relay toast.
        host.Status = Relay(188_743_680, 209_715_200);
        using var model = Start(new FileSettingsStore(root));
        Assert.Equal(("relay", "port_mapping.relay_low"), (model.Route, Assert.Single(host.Toasts)));
        model.Toggle(3000);

        // With the budget fully spent, the redial shows the quota banner and pauses the mapping
        // without a second toast.
        host.Status = Relay(209_715_200, 209_715_200);
        host.Dialed[0].Drop(DataSessionCloseReason.Unavailable);
        Assert.Equal(("quota", "port_mapping.quota_pro"), (model.Banner?.Kind, model.Banner?.Extra));
        Assert.True(model.FoundRows.Single().Paused);
        Assert.Single(host.Toasts);

        // A direct route with a zero budget clears both the banner and the pause.
        host.Status = Relay(0, 0, "direct");
        model.Retry();
        Assert.Equal((null, false), (model.Banner, model.FoundRows.Single().Paused));

        // With mapping off on the host, the host-off page shows. A toggle there leaves the earlier
        // mapping counted.
        host.List = Ports(false);
        model.Retry();
        model.Toggle(3000);
        Assert.Equal(("host-off", 1), (model.Page, model.ActiveCount));
    }
}
