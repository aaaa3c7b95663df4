using Prirovia.Desktop.Host.LoginScreen;

namespace Prirovia.Desktop.Host.Native;

/// <summary>
/// The lock-screen composition of the packaged host. The native media addon that opens the
/// service's login-screen session and submits its input is a separate Windows component that this
/// build does not carry, so the composition has no addon ports: lock-screen frames and input report
/// their endpoint unavailable through the diagnostics. Development hosts compose nothing.
/// </summary>
public static class NativeHostMediaAddon
{
    public static HostLoginScreen? CreateComposition(bool packaged, string resourcesPath,
        Action<string> onInputDiagnostic, Action<string, string> onMediaDiagnostic) =>
        packaged
            ? new HostLoginScreen(new HostLoginScreenOptions
            {
                OnInputDiagnostic = onInputDiagnostic,
                OnMediaDiagnostic = onMediaDiagnostic,
            })
            : null;
}
