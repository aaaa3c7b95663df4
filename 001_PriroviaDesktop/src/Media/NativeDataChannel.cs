/*
 * Presents one lane of a native kernel connection as a data channel with readyState strings,
 * handlers and events. The lane index, 0 to 2, picks the label and the rules. Lane 2 is unordered
 * with no retransmits and is the only lane that may send binary. Closing lane 1 or 2 releases just
 * that channel, while closing lane 0 closes the connection. A transport failure while sending or
 * refreshing fails the whole connection.
 */
namespace Prirovia.Desktop.Media;

public sealed class NativeDataChannel : IKernelSoundChannel
{
    private static readonly string[] States = ["connecting", "open", "closing", "closed"];
    private static readonly string[] Labels =
    [
        "prirovia-kernel-control-v1",
        "prirovia-kernel-service-v1",
        "prirovia-desktop-sound-v1"
    ];

    private readonly KernelNativeConnection connection;
    private long pendingBytes;
    private long buffered;
    private bool checking;
    private string state = "connecting";

    internal NativeDataChannel(KernelNativeConnection connection, int lane)
    {
        this.connection = connection;
        Lane = lane;
        Label = Labels[lane];
    }

    public int Lane { get; }
    public string Label { get; }
    public bool Ordered => Lane != 2;
    public int? MaxRetransmits => Lane == 2 ? 0 : null;
    public string BinaryType { get; set; } = "arraybuffer";
    public Action? OnOpen { get; set; }
    public Action? OnClose { get; set; }
    public Action<object>? OnMessage { get; set; }
    public long? Token { get; internal set; }
    public bool NativeRetired { get; internal set; }
    public string ReadyState => state;
    public long BufferedAmount => pendingBytes + buffered;
    public long BufferedAmountLowThreshold { get; set; }
    public event Action? Open;
    public event Action? Closing;
    public event Action? Closed;
    public event Action? BufferedAmountLow;
    public event Action<object>? Message;

    internal void SetState(long token, int value)
    {
        // The first token seen binds the channel; updates carrying any other token are ignored.
        if (Token is not null && Token != token) return;
        Token = token;
        // Once closed the state never changes again; a late report on lane 1 only repeats the
        // service close.
        if (state == "closed")
        {
            if (Lane == 1) connection.CloseService(this);
            return;
        }
        // Values 0 to 3 index States; a repeated state fires nothing.
        if (value is < 0 or > 3) throw NativeMediaException.InvalidError();
        var next = States[value];
        if (next == state) return;
        state = next;
        if (next == "open") FireOpen();
        else if (next == "closing") Closing?.Invoke();
        else if (next == "closed")
        {
            FireClose();
            if (Lane == 2) connection.CloseSound(this);
            else if (Lane == 1) connection.CloseService(this);
        }
    }

    internal void Deliver(byte[] bytes, bool binary)
    {
        if (state != "open") return;
        // Binary payloads are handed out as a copy; text is decoded as strict UTF-8, so invalid
        // bytes throw instead of being replaced.
        object value = binary ? bytes.ToArray() : new System.Text.UTF8Encoding(false, true).GetString(bytes);
        OnMessage?.Invoke(value);
        Message?.Invoke(value);
    }

    public void Send(string text) => Send(System.Text.Encoding.UTF8.GetBytes(text), false);

    public void Send(byte[] bytes, bool binary)
    {
        if (state != "open" || Token is null) throw NativeMediaException.InvalidError();
        // Transfer bound: a single frame is bounded per lane before any buffering can happen, so an
        // oversized send fails before it consumes the buffer or drives a runaway native message.
        if (bytes.Length == 0 || bytes.Length > (Lane == 1 ? 64 * 1024 : 16 * 1024) || binary && Lane != 2 || BufferedAmount + bytes.Length > 256 * 1024) throw NativeMediaException.InvalidError();
        // Counted before the async send so BufferedAmount already includes it: with 200 KiB
        // buffered and 50 KiB pending, a further 10 KiB send exceeds 256 KiB and is refused.
        pendingBytes += bytes.Length;
        _ = RunSend(bytes, binary);
    }

    private async Task RunSend(byte[] bytes, bool binary)
    {
        // Invariant: every outcome — delivered, downstream failure, or cancellation — is accounted
        // exactly once: pendingBytes is restored, and a server failure retires the whole connection
        // (fail-closed) rather than letting a partial send linger.
        try
        {
            // The reply, checked by JsonShape.Integer against 256 KiB, replaces buffered rather
            // than adding to it.
            buffered = JsonShape.Integer(await connection.Transport.SendAsync(Lane, Token!.Value, bytes, binary), NativeMediaException.InvalidError, 256 * 1024);
        }
        catch
        {
            connection.Fail();
        }
        finally
        {
            pendingBytes -= bytes.Length;
        }
    }

    internal void RefreshBuffered()
    {
        // The checking flag keeps at most one refresh in flight, and nothing is polled while
        // buffered is zero.
        if (checking || buffered == 0 || Token is null || state != "open") return;
        checking = true;
        var before = BufferedAmount;
        _ = RunRefresh(before);
    }

    private async Task RunRefresh(long before)
    {
        // Invariant: the `checking` flag is always cleared, and a buffer-state failure retires the
        // connection rather than exposing a half-refreshed byte count to the kernel.
        try
        {
            buffered = JsonShape.Integer(await connection.Transport.BufferedAmountAsync(Lane, Token!.Value), NativeMediaException.InvalidError, 256 * 1024);
            // Fires only on a downward crossing: with a 64 KiB threshold, 100 KiB before and 40
            // KiB after fires, but 50 KiB before does not.
            if (before > BufferedAmountLowThreshold && BufferedAmount <= BufferedAmountLowThreshold) BufferedAmountLow?.Invoke();
        }
        catch
        {
            connection.Fail();
        }
        finally
        {
            checking = false;
        }
    }

    public void Close()
    {
        if (state == "closed") return;
        // Marked closed before the handlers run, so a re-entrant Close returns early; the finally
        // still routes the close even if a handler throws.
        state = "closed";
        try { FireClose(); }
        finally
        {
            if (Lane == 2) connection.CloseSound(this);
            else if (Lane == 1) connection.CloseService(this);
            else connection.Close();
        }
    }

    /// <summary>
    /// Closes locally and runs the close handlers but, unlike Close, does not call back into the
    /// connection.
    /// </summary>
    internal void Retire()
    {
        if (state != "closed")
        {
            state = "closed";
            FireClose();
        }
    }

    private void FireOpen()
    {
        OnOpen?.Invoke();
        Open?.Invoke();
    }

    private void FireClose()
    {
        OnClose?.Invoke();
        Closed?.Invoke();
    }
}
