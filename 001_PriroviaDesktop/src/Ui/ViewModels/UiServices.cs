using Prirovia.Desktop.Ui.Contracts;
using Prirovia.Desktop.Ui.QrLogin;

namespace Prirovia.Desktop.Ui.ViewModels;

/// <summary>
/// Explicit dependency aggregate for view models. This keeps constructors
/// readable as seams grow without adding service-locator style lookups.
/// </summary>
public sealed record UiServices(
    IAccountState Account,
    IDeviceDirectory Devices,
    ISessionLauncher Launcher,
    INotificationCenter Notifications,
    IAppServices App,
    ISettingsStore Settings,
    ILoginDevices LoginDevices,
    IPlanSource Plans,
    Func<DateTimeOffset>? Clock = null,
    IKernelDataSessions? DataSessions = null,
    IQrLoginClient? QrLogin = null,
    Func<ThisComputerFacts>? ComputerFacts = null,
    IAgentReminders? AgentReminders = null,
    IAccountSecurity? AccountSecurity = null)
{
    /// <summary>
    /// Reads the clock on every access, so two reads can differ; capture once when a single instant
    /// is needed. Without a Clock the local system time is used, keeping its offset.
    /// </summary>
    public DateTimeOffset Now => Clock?.Invoke() ?? DateTimeOffset.Now;
}
