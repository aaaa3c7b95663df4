using System.Text;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Host.Terminal;
using Prirovia.Desktop.Protocol;
using Xunit;

namespace Prirovia.Desktop.Tests.Terminal;

/// <summary>
/// Keeps only the latest data and exit listeners. The returned handle's Dispose does nothing, so
/// unsubscribing has no effect.
/// </summary>
internal sealed class FakePty : IRemoteTerminalPty, IDisposable
{
    public Action<string> Data = _ => { };
    public Action<double> Exit = _ => { };
    public readonly StringBuilder Written = new();
    public (int Cols, int Rows) Size;
    public bool Killed;
    public IDisposable OnData(Action<string> listener) { Data = listener; return this; }
    public IDisposable OnExit(Action<double> listener) { Exit = listener; return this; }
    public void Write(string data) => Written.Append(data);
    public void Resize(int cols, int rows) => Size = (cols, rows);
    public void Pause() { }
    public void Resume() { }
    public Task<bool> Kill() => Task.FromResult(Killed = true);
    public void Dispose() { }
}

/// <summary>
/// Probe always reports ready. Spawn records each pty in spawn order for the tests to drive.
/// </summary>
internal sealed class FakePtyFactory : IRemoteTerminalPtyFactory
{
    public readonly List<FakePty> Spawned = [];
    public Task<string> Probe() => Task.FromResult("ready");
    public IRemoteTerminalPty Spawn(RemoteTerminalSize size)
    {
        var pty = new FakePty { Size = (size.Cols, size.Rows) };
        Spawned.Add(pty);
        return pty;
    }
}

public class RemoteTerminalServiceTests
{
    /// <summary>
    /// A null limit leaves the opening count unbounded by the plan.
    /// </summary>
    internal static RemoteTerminalOwner Owner(string session, int? limit = null) =>
        new(session, "account", "device", "fingerprint", "Laptop", limit);

    /// <summary>
    /// Every relationship stands at Control and the second check always passes, so only request
    /// rules decide the outcome.
    /// </summary>
    internal static RemoteTerminalService Service(FakePtyFactory factory) => new(new RemoteTerminalServiceOptions
    {
        Factory = factory,
        Authority = new RemoteTerminalAuthority(_ => RemoteTerminalRelationshipStanding.Control, _ => true),
    });

    private static Task<JsonObject> Send(RemoteTerminalService service, RemoteTerminalOwner owner, RemoteTerminalRequest request) =>
        service.Handle(request.ToJson(), owner, () => true);

    private static Task<JsonObject> Open(RemoteTerminalService service, RemoteTerminalOwner owner) =>
        Send(service, owner, new("terminal.open", Guid.NewGuid().ToString(), Cols: 40, Rows: 10));

    /// <summary>
    /// An empty ack asks for a full frame. Every reply is also checked against the controller's
    /// result parser.
    /// </summary>
    private static async Task<JsonObject> Sync(RemoteTerminalService service, RemoteTerminalOwner owner, string id, string ack = "",
        RemoteTerminalSize? resize = null, params RemoteTerminalInputItem[] input)
    {
        var reply = await Send(service, owner, new("terminal.sync", TerminalId: id, Ack: ack, Input: input, Resize: resize));
        // Every reply keeps the wire contract the controller checks.
        Assert.NotNull(RemoteTerminalContract.ParseResult(reply));
        return reply;
    }

    /// <summary>
    /// Joins the text of each run (element 0) on row y. Single throws if the row is missing or
    /// repeated.
    /// </summary>
    private static string Text(JsonObject frame, int y) =>
        string.Concat(frame["lines"]!.AsArray().Single(line => JsJson.Num(line!["y"]) == y)!["runs"]!.AsArray().Select(run => JsJson.Str(run![0])));

    [Fact]
    public async Task TerminalRunsOpenFramesInputResizeAndClose()
    {
        var factory = new FakePtyFactory();
        var service = Service(factory);
        var owner = Owner("s1:1:n");
        var opened = await Open(service, owner);
        Assert.Equal("terminal.opened", JsJson.Str(opened["type"]));
        var id = JsJson.Str(opened["terminalId"])!;
        var pty = factory.Spawned.Single();

        // Colour escapes become run styles, so the row text holds only "red".
        pty.Data("PS C:\\Users\\me> \u001b[31mred\u001b[0m");
        var first = await Sync(service, owner, id);
        Assert.True(JsJson.Bool(first["full"]));
        Assert.Equal("PS C:\\Users\\me> red", Text(first, 0));

        // Only rows written since the echoed ack travel in the next frame.
        pty.Data("\r\nsecond");
        var next = await Sync(service, owner, id, JsJson.Str(first["ack"])!, null,
            new("text", "ls"), new("key", "enter"), new("ctrl", "c"));
        Assert.False(JsJson.Bool(next["full"]));
        // Only row 1 changed since the first ack, so the frame is partial and carries that row
        // alone.
        Assert.Equal([1.0], next["lines"]!.AsArray().Select(line => JsJson.Num(line!["y"])!.Value));
        // Text, enter and Ctrl+C are written in order as "ls", "\r" and 0x03.
        Assert.Equal("ls\r\u0003", pty.Written.ToString());

        // A resize reaches the pty and forces a full frame.
        var resized = await Sync(service, owner, id, JsJson.Str(next["ack"])!, new RemoteTerminalSize(60, 20));
        Assert.Equal((60, 20), pty.Size);
        Assert.True(JsJson.Bool(resized["full"]));

        var closed = await Send(service, owner, new("terminal.close", TerminalId: id));
        Assert.Equal("closed", JsJson.Str(closed["reason"]));
        Assert.True(pty.Killed);
        // Syncing a closed terminal returns a reason instead of throwing.
        Assert.Equal("closed", JsJson.Str((await Sync(service, owner, id))["reason"]));
    }

    [Fact]
    public async Task DetachKeepsTheShellAndAnotherAttachSupersedes()
    {
        var factory = new FakePtyFactory();
        var service = Service(factory);
        var first = Owner("s1:1:n");
        var second = Owner("s2:1:n");
        var id = JsJson.Str((await Open(service, first))["terminalId"])!;
        factory.Spawned[0].Data("kept");

        // Detach leaves the shell running. Another session still lists it, as unattached and with
        // its creator name.
        await Send(service, first, new("terminal.detach", TerminalId: id));
        var listed = (await Send(service, second, new("terminal.list")))["terminals"]!.AsArray().Single()!;
        Assert.False(JsJson.Bool(listed["attached"]));
        Assert.Equal("Laptop", JsJson.Str(listed["creatorName"]));

        // Both sessions attach, and the later attach wins. The earlier session then sees
        // "superseded", while the output and the shell remain.
        await Send(service, first, new("terminal.attach", Guid.NewGuid().ToString(), id, 40, 10));
        await Send(service, second, new("terminal.attach", Guid.NewGuid().ToString(), id, 40, 10));
        Assert.Equal("superseded", JsJson.Str((await Sync(service, first, id))["reason"]));
        Assert.Equal("kept", Text(await Sync(service, second, id), 0));
        Assert.False(factory.Spawned[0].Killed);
    }

    [Fact]
    public async Task OpeningPastThePlanLimitIsBlocked()
    {
        var factory = new FakePtyFactory();
        var service = Service(factory);
        var owner = Owner("s1:1:n", 2);
        await Open(service, owner);
        await Open(service, owner);
        // The third open is refused with the limit in the reply, no pty is spawned, and the reply
        // still parses.
        var blocked = await Open(service, owner);
        Assert.Equal("limit", JsJson.Str(blocked["reason"]));
        Assert.Equal(2, JsJson.Num(blocked["limit"]));
        Assert.Equal(2, factory.Spawned.Count);
        Assert.NotNull(RemoteTerminalContract.ParseResult(blocked));
    }

    [Fact]
    public async Task ControllersWithoutControlAreRefusedAndRetireEndsShells()
    {
        var factory = new FakePtyFactory();
        var standing = RemoteTerminalRelationshipStanding.Control;
        var service = new RemoteTerminalService(new RemoteTerminalServiceOptions
        {
            Factory = factory,
            Authority = new RemoteTerminalAuthority(_ => standing, _ => true),
        });
        var owner = Owner("s1:1:n");
        var id = JsJson.Str((await Open(service, owner))["terminalId"])!;
        // Returns true when a terminal matched and was retired.
        Assert.True(await service.RetireWhere(_ => true, "retired"));
        Assert.True(factory.Spawned[0].Killed);
        Assert.Equal("retired", JsJson.Str((await Sync(service, owner, id))["reason"]));

        // The authority reads standing on each call, so this change applies to the next request. A
        // blocked open returns a reason, while list throws.
        standing = RemoteTerminalRelationshipStanding.ViewOnly;
        Assert.Equal("not-authorized", JsJson.Str((await Open(service, owner))["reason"]));
        await Assert.ThrowsAsync<InvalidOperationException>(() => Send(service, owner, new("terminal.list")));
    }
}
