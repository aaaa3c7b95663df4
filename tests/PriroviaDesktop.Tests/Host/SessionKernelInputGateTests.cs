using System.Text.Json.Nodes;
using Prirovia.Desktop.Host.Kernel;
using Prirovia.Desktop.Media;
using Prirovia.Desktop.Protocol;
using Xunit;

namespace Prirovia.Desktop.Tests.Host;

public class SessionKernelInputGateTests
{
    /// <summary>
    /// The frame carries session "s" and generation 1, and its default nonce matches the gate's
    /// binding.
    /// </summary>
    private static string Frame(double sequence, string kind, JsonObject? body = null, string nonce = "n") => JsJson.Stringify(new JsonObject
    {
        ["version"] = 1, ["type"] = "Input", ["sessionId"] = "s", ["generation"] = 1, ["nonce"] = nonce, ["sequence"] = sequence,
        ["operation"] = new JsonObject { ["kind"] = kind, ["body"] = body ?? new JsonObject() },
    });

    private static JsonObject Move(double x) => new() { ["sourceId"] = "screen:primary", ["sourceEpoch"] = 1, ["normalizedX"] = x, ["normalizedY"] = 0.5 };

    [Fact]
    public async Task FramesAreValidatedAppliedOnceAndMotionKeepsOnlyTheLatestPose()
    {
        var applied = new List<SessionKernelInputOperation>();
        var gate = new SessionKernelInputGate(new SessionKernelInputBinding("s", 1, "n"), () => true,
            (operation, _) => { applied.Add(operation); return Task.FromResult(true); });

        // Null means the frame is dropped without an ack: a wrong nonce, the unknown kind
        // "scroll", or a text of 16384 characters.
        Assert.Null(await gate.Receive(Frame(1, "text", nonce: "other")));
        Assert.Null(await gate.Receive(Frame(1, "scroll")));
        Assert.Null(await gate.Receive(Frame(1, "text", new JsonObject { ["text"] = new string('x', 16384) })));
        var ack = (await gate.Receive(Frame(1, "text", new JsonObject { ["text"] = "hi" })))!;
        Assert.True(JsJson.Bool(ack["applied"]));
        // A sequence already seen is acknowledged but never applied again.
        Assert.False(JsJson.Bool((await gate.Receive(Frame(1, "text", new JsonObject { ["text"] = "hi" })))!["applied"]));

        // On the loop, as in the host, a pose received in the same turn replaces the one queued.
        using var loop = new MediaLoop();
        // Both receives start in one loop turn, so the pose at sequence 2 is still queued when
        // sequence 3 arrives.
        var (replaced, latest) = await loop.On(() => Task.FromResult(
            (gate.Receive(Frame(2, "pointer-move", Move(0.1))), gate.Receive(Frame(3, "pointer-move", Move(0.9))))));
        Assert.Equal((2.0, false), (JsJson.Num((await replaced)!["sequence"]), JsJson.Bool((await replaced)!["applied"])));
        Assert.True(JsJson.Bool((await latest)!["applied"]));
        // Only the text and the last pose reach the apply callback, and text has no normalizedX.
        Assert.Equal([("text", null), ("pointer-move", 0.9)], applied.Select(operation => (operation.Kind, JsJson.Num(operation.Body["normalizedX"]))));
    }

    [Fact]
    public async Task RefusedOrderedInputHoldsBackOrderedInputUntilKeysAreReleased()
    {
        var allowed = false;
        var now = 1000.0;
        var gate = new SessionKernelInputGate(new SessionKernelInputBinding("s", 1, "n"), () => allowed,
            (_, _) => Task.FromResult(true), null, () => now);
        // This key is refused while input is not allowed, which raises the barrier.
        Assert.False(JsJson.Bool((await gate.Receive(Frame(1, "physical-key")))!["applied"]));
        allowed = true;
        Assert.True(gate.OrderedInputBlocked);
        Assert.False(JsJson.Bool((await gate.Receive(Frame(2, "shortcut")))!["applied"]));
        // Wheel input is not held back by the barrier.
        Assert.True(JsJson.Bool((await gate.Receive(Frame(3, "wheel")))!["applied"]));
        // Releasing keys lifts the barrier, so the next shortcut applies.
        Assert.True(JsJson.Bool((await gate.Receive(Frame(4, "release-keys")))!["applied"]));
        Assert.True(JsJson.Bool((await gate.Receive(Frame(5, "shortcut")))!["applied"]));

        allowed = false;
        // A refused text raises the barrier again. Here it is lifted by time passing, after
        // BarrierMs.
        await gate.Receive(Frame(6, "text"));
        allowed = true;
        now += SessionKernelInputGate.BarrierMs;
        Assert.False(gate.OrderedInputBlocked);
    }
}
