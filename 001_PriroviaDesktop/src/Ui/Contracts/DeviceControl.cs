/*
 * Declares three UI-facing services: agent reminder settings with a change event, a notification
 * center that exposes hosted-control state and raises toast requests, and a launcher for remote
 * sessions, terminals and power requests.
 */
using System.Threading.Tasks;

namespace Prirovia.Desktop.Ui.Contracts;

public interface IAgentReminders
{
    AgentRemindersView View { get; }

    event EventHandler Changed;

    Task<AgentRemindersView> ChooseAsync(bool enabled);
}

public interface INotificationCenter
{
    HostedControlView HostedControl { get; }

    event EventHandler HostedControlChanged;

    event EventHandler<string> ToastRequested;

    Task<bool> DisconnectHostedControlAsync(string token);
}

public interface ISessionLauncher
{
    void OpenRemoteSession(string hostDeviceId);

    void OpenTerminal(string hostDeviceId);

    Task<PowerResult> RequestPowerAsync(string hostDeviceId, bool shutdown);
}
