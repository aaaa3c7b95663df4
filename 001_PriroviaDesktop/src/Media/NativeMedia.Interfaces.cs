/*
 * A child process takes written bytes, takes final bytes through End, reports stdin and exit
 * state, and starts with data, end, error and exit callbacks. A handoff detaches it. The transport
 * sends and measures buffers per lane and channel, opens and closes sound channels, requests key
 * frames and acknowledges frames.
 */
using System;
using System.Text.Json.Nodes;

namespace Prirovia.Desktop.Media;

// Adapter contracts implemented by the Windows package.
public interface INativeMediaChild
{
    void Write(byte[] bytes);
    void End(byte[] bytes);
    bool StdinOpen { get; }
    bool Exited { get; }
    void Kill();
    void Start(Action<byte[]> onData, Action onEnd, Action onError, Action onExit);
}

public interface INativeMediaChildHandoff
{
    NativeMediaDetached Detach();
}

// Opaque native DTLS transport selected by the host peer-connection adapter.
public interface INativeMediaTransport
{
    Task<long> SendAsync(int lane, long channel, byte[] bytes, bool binary);
    Task<long> BufferedAmountAsync(int lane, long channel);
    Task CloseServiceAsync(long channel);
    Task<long> OpenSoundAsync();
    Task CloseSoundAsync(long channel);
    Task RequestKeyFrameAsync();
    Task AcknowledgeFrameAsync(long frame, bool accepted);
    void Close();
}

public interface INativeStandbyHelper
{
    bool Standby { get; }
    bool Closed { get; }
    void Close();
}
