/*
 * Wraps another ISettingsStore and passes every read and write straight through. Only two writes
 * get a side effect: the desktop-reminders switch and the per-account program-notifications
 * switch. The callback fires on every such write, even when the stored value does not change. It
 * receives no arguments, so listeners must re-read whatever they need.
 */
using System;
using Prirovia.Desktop.Session;
using Prirovia.Desktop.Ui.Contracts;

namespace Prirovia.Desktop.Resident;

/// <summary>
/// Decorator over another settings store that calls the callback after each reminder- or notification-switch write,
/// so listeners can react to the change. Every other member forwards unchanged.
/// </summary>
internal sealed class ObservedSettingsStore(ISettingsStore inner, Action remindersWritten) : ISettingsStore
{
    public StartupPreferences ReadStartup() => inner.ReadStartup();

    public void WriteStartup(StartupPreferences value) => inner.WriteStartup(value);

    public bool ReadRobotIdleMotion() => inner.ReadRobotIdleMotion();

    public void WriteRobotIdleMotion(bool idleMotion) => inner.WriteRobotIdleMotion(idleMotion);

    public bool ReadRobotEnabled() => inner.ReadRobotEnabled();

    public void WriteRobotEnabled(bool enabled) => inner.WriteRobotEnabled(enabled);

    public bool ReadDesktopReminders() => inner.ReadDesktopReminders();

    public void WriteDesktopReminders(bool enabled)
    {
        inner.WriteDesktopReminders(enabled);
        // This runs only after the inner write returns, so a listener reading back through this
        // store sees the new value; if the inner write throws, the callback is skipped.
        remindersWritten();
    }

    public bool ReadProgramNotifications(string accountId) => inner.ReadProgramNotifications(accountId);

    public void WriteProgramNotifications(string accountId, bool codex)
    {
        inner.WriteProgramNotifications(accountId, codex);
        // The account id is not passed on, so a listener cannot tell which account changed without
        // re-reading.
        remindersWritten();
    }

    public bool ReadBypassVpn() => inner.ReadBypassVpn();

    public void WriteBypassVpn(bool enabled) => inner.WriteBypassVpn(enabled);

    public bool ReadWebPreview() => inner.ReadWebPreview();

    public void WriteWebPreview(bool enabled) => inner.WriteWebPreview(enabled);

    public DiagnosticOptIn ReadDiagnostic(DiagnosticSwitch which) => inner.ReadDiagnostic(which);

    /// <summary>
    /// Returns the inner store's result unchanged and raises no callback.
    /// </summary>
    public DiagnosticOptIn WriteDiagnostic(DiagnosticSwitch which, bool enabled) => inner.WriteDiagnostic(which, enabled);

    public WindowBounds? ReadWindowState() => inner.ReadWindowState();

    public void WriteWindowState(WindowBounds bounds) => inner.WriteWindowState(bounds);

    public string? ReadRendererValue(string key) => inner.ReadRendererValue(key);

    public void WriteRendererValue(string key, string value) => inner.WriteRendererValue(key, value);

    public KernelMediaProfile? ReadRemoteMediaProfile(string hostDeviceId) => inner.ReadRemoteMediaProfile(hostDeviceId);

    public KernelMediaProfile WriteRemoteMediaProfile(string hostDeviceId, KernelMediaProfile profile) => inner.WriteRemoteMediaProfile(hostDeviceId, profile);
}
