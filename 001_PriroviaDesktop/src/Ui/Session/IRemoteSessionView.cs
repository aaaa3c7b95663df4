using Prirovia.Desktop.Session;

namespace Prirovia.Desktop.Ui.Session;

/// <summary>
/// What the shared <see cref="Prirovia.Desktop.Ui.RemoteSession"/> control loop needs from a platform
/// window — page swaps, toasts, lag hints, network badges, pointer/keyboard capture, frame size;
/// nothing that touches rendering or decode.
/// </summary>
public interface IRemoteSessionView
{
    /// <summary>
    /// Page swaps the whole visible page to the given bootstrap view.
    /// </summary>
    void Page(SessionBootstrapView page);
    void Toast(string text);
    void LagHint(string text);
    void Sound(SessionSoundPresentation presentation);
    void Network(ConnectionNetworkSnapshot snapshot, SessionKernelNetworkStatus host);
    void KeyboardCapture(bool captured);
    void PictureSize(int width, int height);
    void PointerCapture(bool captured);
    /// <summary>
    /// By default a performance hint is shown as a lag hint and its action is dropped.
    /// </summary>
    void PerfHint(string text, string? action) => LagHint(text);
    /// <summary>
    /// Platforms without a media panel can leave this as a no-op.
    /// </summary>
    void Media(SessionMediaPanel panel) { }
}
