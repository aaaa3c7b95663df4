/*
 * Adapts a NativeMediaProcess to INativeMediaTransport by forwarding every call, with the same
 * arguments and returned task, to the process given at construction.
 */
namespace Prirovia.Desktop.Media;

public sealed class NativeMediaProcessTransport(NativeMediaProcess process) : INativeMediaTransport
{
    /// <summary>
    /// NativeDataChannel stores the returned long as its buffered count after checking it.
    /// </summary>
    public Task<long> SendAsync(int lane, long channel, byte[] bytes, bool binary) =>
        process.SendAsync(lane, channel, bytes, binary);

    public Task<long> BufferedAmountAsync(int lane, long channel) =>
        process.BufferedAmountAsync(lane, channel);

    public Task CloseServiceAsync(long channel) => process.CloseServiceAsync(channel);
    public Task<long> OpenSoundAsync() => process.OpenSoundAsync();
    public Task CloseSoundAsync(long channel) => process.CloseSoundAsync(channel);

    public Task RequestKeyFrameAsync() => process.RequestKeyFrameAsync();

    public Task AcknowledgeFrameAsync(long frame, bool accepted) => process.AcknowledgeFrameAsync(frame, accepted);

    public void Close() => process.Close();
}
