using System.Text;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Host.Authorization;
using Prirovia.Desktop.Host.Enrollment;
using Prirovia.Desktop.Media;
using Prirovia.Desktop.Protocol;
using Xunit;
using Prirovia.Desktop.Crypto;
using static Prirovia.Desktop.Tests.Host.HostTestData;

namespace Prirovia.Desktop.Tests.Host.Enrollment;

public sealed class HostAccountEnrollmentChannelTests
{
    /// <summary>
    /// The server instance is not kept; the test talks to it only through the client over the two
    /// pipes.
    /// </summary>
    private static HostAccountEnrollmentChannelClient Connect(MediaLoop loop, HostAccountEnrollmentChannelHandler handler)
    {
        var (toHost, hostIn, toController, controllerIn) = Pipes();
        _ = new HostAccountEnrollmentChannelServer(hostIn, toController, handler, owner: loop);
        return new HostAccountEnrollmentChannelClient(controllerIn, toHost, owner: loop);
    }

    [Fact]
    public async Task ControllerReadsSignsAndActivatesThroughTheHostRuntime()
    {
        using var loop = new MediaLoop("enrollment-test");
        var activated = new List<HostAccountEnrollmentAuthority>();
        var runtime = new HostAccountEnrollmentRuntime(new HostAccountEnrollmentStore(), new HostAccountEnrollmentRuntimePorts
        {
            Identity = () => HostIdentity,
            Sign = text => Convert.ToBase64String(Curve25519Ct.Ed25519Sign(HostSeed, Encoding.UTF8.GetBytes(text))),
            Verify = (_, _) => Task.FromResult("active"),
            ActivateRuntime = (authority, _) => { activated.Add(authority); return Task.CompletedTask; },
            SuspendRuntime = _ => Task.CompletedTask,
        });
        var client = Connect(loop, runtime.Handler());

        var read = await loop.On(client.Read);
        Assert.Equal(HostDeviceId, JsJson.Str(read.Identity["deviceId"]));
        Assert.Equal("inactive", read.State.Phase);

        var signature = await loop.On(() => client.SignProof(AccountId, Challenge(AccountId)));
        // The signature covers the serialized host proof built from the challenge and the
        // identity, not the raw challenge.
        var proof = HostAccountEnrollmentContract.SerializeHostProof(Challenge(AccountId), HostIdentity);
        Assert.True(HostAccountEnrollmentContract.VerifySignature(JsJson.Str(HostIdentity["publicKeySpkiBase64"])!, proof, signature));

        var state = await loop.On(() => client.Activate(AccountId, Receipt(AccountId)));
        Assert.Equal(new HostAccountEnrollmentLocalState("active", AccountId, null), state);
        // The enrollment id comes from the receipt passed to Activate.
        Assert.Equal("hostenroll_" + new string('e', 43), Assert.Single(activated).EnrollmentId);

        // Another account may not take over the active binding.
        var refused = await Assert.ThrowsAsync<HostAccountEnrollmentChannelException>(
            () => loop.On(() => client.SignProof("account_other0001", Challenge("account_other0001"))));
        Assert.Equal("host-account-other-account-active", refused.Code);
    }

    [Fact]
    public async Task ChannelRefusesProofsBeyondTheRateAndCallsBeyondFourInFlight()
    {
        using var loop = new MediaLoop("enrollment-test");
        var never = new TaskCompletionSource<HostAccountEnrollmentRead>();
        var client = Connect(loop, new HostAccountEnrollmentChannelHandler
        {
            Read = _ => never.Task,
            SignProof = (_, _, _) => Task.FromResult(Convert.ToBase64String(new byte[64])),
            Activate = (_, _, _) => throw new InvalidOperationException(),
            Suspend = (_, _) => throw new InvalidOperationException(),
            RetireAccount = (_, _) => throw new InvalidOperationException(),
        });

        // Twelve proofs pass; the next one is refused.
        for (var proof = 0; proof < 12; proof++)
            await loop.On(() => client.SignProof(AccountId, Challenge(AccountId)));
        var limited = await Assert.ThrowsAsync<HostAccountEnrollmentChannelException>(
            () => loop.On(() => client.SignProof(AccountId, Challenge(AccountId))));
        Assert.Equal("host-account-proof-rate-limited", limited.Code);

        // These reads are deliberately not awaited. Four stay pending, the fifth is refused as
        // busy, and the first four are still pending afterwards.
        var reads = Enumerable.Range(0, 4).Select(_ => loop.On(client.Read)).ToList();
        var busy = await Assert.ThrowsAsync<HostAccountEnrollmentChannelException>(() => loop.On(client.Read));
        Assert.Equal("host-account-channel-busy", busy.Code);
        Assert.All(reads, read => Assert.False(read.IsCompleted));
    }

    [Fact]
    public async Task HostHandlesManyWholeRequestsThatArriveInOneRead()
    {
        using var loop = new MediaLoop("enrollment-test");
        var (toHost, hostIn, toController, _) = Pipes();
        // 150 newline-terminated read requests, with ids zero-padded to 16 digits.
        var burst = string.Concat(Enumerable.Range(0, 150).Select(index => JsJson.Stringify(new JsonObject
        {
            ["schemaVersion"] = 1, ["service"] = "prirovia-embedded-host-account-request",
            ["requestId"] = $"request-{index:D16}", ["operation"] = "read"
        }) + "\n"));
        // The burst is written and the write end is closed before the server exists, so the
        // requests and the end of stream are already waiting together.
        toHost.Write(Encoding.UTF8.GetBytes(burst));
        toHost.Dispose();
        // Continuations run asynchronously so the awaiting test does not resume inline on the loop
        // thread inside the handler.
        var outcome = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var reads = 0;
        var never = new TaskCompletionSource<HostAccountEnrollmentRead>();
        await loop.On(() => Task.FromResult(new HostAccountEnrollmentChannelServer(hostIn, toController, new HostAccountEnrollmentChannelHandler
        {
            Read = _ => { if (++reads == 4) outcome.TrySetResult("read"); return never.Task; },
            SignProof = (_, _, _) => throw new InvalidOperationException(),
            Activate = (_, _, _) => throw new InvalidOperationException(),
            Suspend = (_, _) => throw new InvalidOperationException(),
            RetireAccount = (_, _) => throw new InvalidOperationException(),
        }, onClosed: () => outcome.TrySetResult("closed"), owner: loop)));

        // The requests are handled before the end of the stream closes the channel.
        Assert.Equal("read", await outcome.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task RetirementLogsTheHostOutBeforeItsRuntimeStops()
    {
        using var loop = new MediaLoop("enrollment-test");
        var steps = new List<string>();
        var runtime = new HostAccountEnrollmentRuntime(new HostAccountEnrollmentStore(), new HostAccountEnrollmentRuntimePorts
        {
            Identity = () => HostIdentity,
            Sign = _ => throw new InvalidOperationException(),
            Verify = (_, _) => Task.FromResult("active"),
            ActivateRuntime = (_, _) => Task.CompletedTask,
            SuspendRuntime = _ => { steps.Add("runtime-stopped"); return Task.CompletedTask; },
            Self = new HostAccountEnrollmentSelfPort
            {
                Logout = (_, _, _) => { steps.Add("logged-out"); return Task.FromResult("deactivated"); },
                Status = (_, _, _) => throw new InvalidOperationException(),
            },
        }, postLogoutReconcileDelaysMs: []);
        var client = Connect(loop, runtime.Handler());

        var retirement = await loop.On(() => client.RetireAccount(AccountId));

        Assert.Equal("deactivated", retirement.Outcome);
        // The order is checked: logout is recorded before the runtime stops.
        Assert.Equal(["logged-out", "runtime-stopped"], steps);
    }
}
