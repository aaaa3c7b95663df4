/*
 * Declares typed read and write access to stored desktop settings: startup preferences, robot and
 * reminder toggles, per-account program notifications, network and preview switches, diagnostic
 * opt-ins, window bounds, free-form renderer values and per-host media profiles.
 */
using Prirovia.Desktop.Session;

namespace Prirovia.Desktop.Ui.Contracts;

public interface ISettingsStore
{
    StartupPreferences ReadStartup();

    void WriteStartup(StartupPreferences value);

    bool ReadRobotIdleMotion();

    void WriteRobotIdleMotion(bool idleMotion);

    bool ReadRobotEnabled();

    void WriteRobotEnabled(bool enabled);

    bool ReadDesktopReminders();

    void WriteDesktopReminders(bool enabled);

    bool ReadProgramNotifications(string accountId);

    void WriteProgramNotifications(string accountId, bool codex);

    bool ReadBypassVpn();

    void WriteBypassVpn(bool enabled);

    bool ReadWebPreview();

    void WriteWebPreview(bool enabled);

    DiagnosticOptIn ReadDiagnostic(DiagnosticSwitch which);

    /// <summary>
    /// WriteDiagnostic and WriteRemoteMediaProfile return the type they store, unlike the void
    /// writers, so callers get the resulting setting back.
    /// </summary>
    DiagnosticOptIn WriteDiagnostic(DiagnosticSwitch which, bool enabled);

    WindowBounds ReadWindowState();

    void WriteWindowState(WindowBounds bounds);

    string? ReadRendererValue(string key);

    void WriteRendererValue(string key, string value);

    KernelMediaProfile? ReadRemoteMediaProfile(string hostDeviceId);

    KernelMediaProfile WriteRemoteMediaProfile(string hostDeviceId, KernelMediaProfile profile);
}
