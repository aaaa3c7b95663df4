using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Host.WindowsService;
using Prirovia.Desktop.Protocol;
using Xunit;

namespace Prirovia.Desktop.Tests.Host;

/// <summary>The test plays the Windows service supervisor on the far side of the worker's two pipes.</summary>
public class HostServiceWorkerTests
{
    /// <summary>
    /// The start delegate lets a test fail the first start; Stops counts every stop.
    /// </summary>
    sealed class Client(Func<Task> start) : IHostServiceNetworkClient
    {
        public int Stops;
        public Task Start() => start();
        public Task Stop() { Stops++; return Task.CompletedTask; }
        public (string SessionId, long Generation, string ControllerDeviceId)? CurrentSession() => null;
        public Task<bool> DesktopChanged() => Task.FromResult(true);
    }

    sealed class Supervisor : IDisposable
    {
        readonly AnonymousPipeServerStream toWorker = new(PipeDirection.Out);
        readonly AnonymousPipeServerStream fromWorker = new(PipeDirection.In);
        public readonly Stream Input, Output;

        public Supervisor()
        {
            Input = new AnonymousPipeClientStream(PipeDirection.In, toWorker.ClientSafePipeHandle);
            Output = new AnonymousPipeClientStream(PipeDirection.Out, fromWorker.ClientSafePipeHandle);
        }

        /// <summary>
        /// Each frame is a 4-byte length in machine byte order, then the body. Passing a length
        /// lets a test declare a size without sending that many bytes.
        /// </summary>
        public void Send(byte[] body, uint? length = null)
        {
            toWorker.Write(BitConverter.GetBytes(length ?? (uint)body.Length));
            toWorker.Write(body);
        }

        public void Send(JsonObject frame) => Send(Encoding.UTF8.GetBytes(frame.ToJsonString()));

        /// <summary>The next frame the worker wrote, or null once it closed its end.</summary>
        public async Task<JsonObject?> Next()
        {
            var head = new byte[4];
            // With throwOnEndOfStream false, a closed pipe gives fewer than 4 bytes, which maps to
            // null. The 10 s wait keeps a stuck worker from hanging the test.
            if (await fromWorker.ReadAtLeastAsync(head, 4, false).AsTask().WaitAsync(TimeSpan.FromSeconds(10)) < 4) return null;
            var body = new byte[BitConverter.ToUInt32(head)];
            await fromWorker.ReadExactlyAsync(body);
            return (JsonObject)JsJson.Parse(Encoding.UTF8.GetString(body))!;
        }

        public void Dispose()
        {
            toWorker.Dispose();
            fromWorker.Dispose();
        }
    }

    static JsonObject Bootstrap() => new()
    {
        ["version"] = 1, ["type"] = "Bootstrap", ["baseUrl"] = "https://127.0.0.1:9", ["identity"] = new JsonObject(), ["certificate"] = new JsonObject()
    };

    [Fact]
    public async Task BootstrapStartsTheNetworkAndRequestsAreAnsweredOrTimeOut()
    {
        using var supervisor = new Supervisor();
        HostServiceNetworkOptions? network = null;
        var starts = 0;
        // The first start fails with access denied wrapping a 401; the second succeeds.
        var client = new Client(() => ++starts == 1
            ? throw new InvalidOperationException("host-service-access-denied", new HostServiceHttpStatusException(401))
            : Task.CompletedTask);
        var run = HostServiceWorker.Run(supervisor.Input, supervisor.Output, options =>
        {
            network = options;
            return Task.FromResult<IHostServiceNetworkClient>(client);
        });
        supervisor.Send(Bootstrap());
        var waiting = await supervisor.Next();
        Assert.Equal("State", (string?)waiting!["type"]);
        // The waiting state names both the denial and the HTTP status.
        Assert.Equal("waiting-network-access-denied-http-unauthorized", (string?)waiting["state"]);
        Assert.Equal("https://127.0.0.1:9", network!.BaseUrl);

        var signature = Convert.ToBase64String(new byte[64]);
        // Signing is forwarded to the supervisor as a request. A Reply with the same id and ok
        // true resolves it with value.
        var signed = network.SignAccess("transcript", CancellationToken.None);
        var request = await supervisor.Next();
        Assert.Equal("sign-access", (string?)request!["operation"]);
        Assert.Equal("transcript", (string?)request["value"]!["transcript"]);
        supervisor.Send(new JsonObject { ["version"] = 1, ["type"] = "Reply", ["id"] = request["id"]!.DeepClone(), ["ok"] = true, ["value"] = signature });
        Assert.Equal(signature, await signed);

        // This request is never answered; it must fail with this message within 10 s.
        var unanswered = network.SignSession("transcript");
        Assert.Equal("sign-session", (string?)(await supervisor.Next())!["operation"]);
        Assert.Equal("host-service-supervisor-operation-failed",
            (await Assert.ThrowsAsync<InvalidOperationException>(() => unanswered.WaitAsync(TimeSpan.FromSeconds(10)))).Message);

        supervisor.Send(new JsonObject { ["version"] = 1, ["type"] = "Stop" });
        await run.WaitAsync(TimeSpan.FromSeconds(10));
        // After Stop the network options are no longer current, and the client was stopped at
        // least twice.
        Assert.True(network.IsCurrent() is false && client.Stops >= 2);
    }

    [Fact]
    public async Task MalformedOrOversizedFramesCloseThePipe()
    {
        // The cases are: Stop before Bootstrap, truncated JSON, a length one over MaxFrame, and an
        // Event after Bootstrap. Only the last one reaches the factory; every case ends with the
        // worker closing its pipe.
        foreach (var (send, bootstrapped) in new (Action<Supervisor>, bool)[]
        {
            (supervisor => supervisor.Send(new JsonObject { ["version"] = 1, ["type"] = "Stop" }), false),
            (supervisor => supervisor.Send(Encoding.UTF8.GetBytes("{\"version\":1,")), false),
            (supervisor => supervisor.Send([], HostServiceSupervisorPipe.MaxFrame + 1), false),
            (supervisor => { supervisor.Send(Bootstrap()); supervisor.Send(new JsonObject { ["version"] = 1, ["type"] = "Event", ["generation"] = 0, ["event"] = "ready", ["value"] = null }); }, true),
        })
        {
            using var supervisor = new Supervisor();
            var created = false;
            var run = HostServiceWorker.Run(supervisor.Input, supervisor.Output, _ =>
            {
                created = true;
                return Task.FromResult<IHostServiceNetworkClient>(new Client(() => Task.CompletedTask));
            });
            send(supervisor);
            // The run may fault; only whether the factory ran and the pipe closed is checked.
            try { await run.WaitAsync(TimeSpan.FromSeconds(10)); } catch (InvalidOperationException) { }
            Assert.Equal(bootstrapped, created);
            Assert.Null(await supervisor.Next());
        }
    }
}
