/*
 * An authenticated session reads the latest login-screen frame. The formal add-on adds a contract
 * string and a session opener to the started add-on, which reads frames from an opaque session
 * object and closes it. All three zeroize pixel buffers.
 */
namespace Prirovia.Desktop.Host.LoginScreen;

public interface IAuthenticatedWindowsHostMediaSession
{
    Task<WindowsLoginScreenSourceRead> ReadLatestFrame();
    void ZeroizeFramePixels(byte[] pixels);
    void Close();
}

public interface IWindowsHostMediaFormalSessionAddon : IWindowsHostMediaStartedSessionAddon
{
    string Contract();
    Task<WindowsLoginScreenDiscoveredSession> OpenFormalServiceSessionAsync();
}

public interface IWindowsHostMediaStartedSessionAddon
{
    Task<WindowsHostMediaNativeRead> ReadFormalServiceSessionFrameAsync(object opaqueSession);
    void ZeroizeFramePixels(byte[] pixels);
    void CloseFormalServiceSession(object opaqueSession);
}
