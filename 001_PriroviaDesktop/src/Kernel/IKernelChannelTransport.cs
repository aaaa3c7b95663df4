namespace Prirovia.Desktop.Kernel;

// Opaque byte transport supplied by the data-peer adapter (WebRTC data
// channel).
public interface IKernelChannelTransport
{
    /// <summary>
    /// This is a double, in keeping with the data-channel API.
    /// </summary>
    double BufferedAmount { get; }
    void Send(string text);
    void Close();
}
