/*
 * Wraps a native media transport, passing each asynchronous operation straight to the inner
 * transport. Close is intercepted so the owner's beforeClose hook runs once before the inner
 * transport closes.
 */
using Prirovia.Desktop.Media;

namespace Prirovia.Desktop.Kernel;

internal sealed class OwnerClosingTransport : INativeMediaTransport {
  private readonly INativeMediaTransport inner;
  private readonly Action beforeClose;
  private bool closed;
  public OwnerClosingTransport(INativeMediaTransport inner, Action beforeClose) { this.inner = inner; this.beforeClose = beforeClose; }
  public Task<long> SendAsync(int lane, long channel, byte[] bytes, bool binary) => inner.SendAsync(lane, channel, bytes, binary);
  public Task<long> BufferedAmountAsync(int lane, long channel) => inner.BufferedAmountAsync(lane, channel);
  public Task CloseServiceAsync(long channel) => inner.CloseServiceAsync(channel);
  public Task<long> OpenSoundAsync() => inner.OpenSoundAsync();
  public Task CloseSoundAsync(long channel) => inner.CloseSoundAsync(channel);
  public Task RequestKeyFrameAsync() => inner.RequestKeyFrameAsync();
  public Task AcknowledgeFrameAsync(long frame, bool accepted) => inner.AcknowledgeFrameAsync(frame, accepted);
  public void Close() {
    if (closed) return;
    // Set before the hook runs, so a Close reentered from beforeClose returns at once. The finally
    // closes the inner transport even if the hook throws.
    closed = true;
    try { beforeClose(); } finally { inner.Close(); }
  }
}
