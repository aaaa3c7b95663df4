using System;
using System.Threading.Tasks;

namespace Prirovia.Desktop.Reminders;

/// <summary>
/// Asynchronous start and stop of a relay runtime; neither takes a cancellation token.
/// </summary>
public interface IReminderRelayRuntime
{
    Task StartAsync();
    Task StopAsync();
}
