// Keeps the Desktop reminder relay registration alive with a periodic
// heartbeat scheduled through IReminderTimers.

namespace Prirovia.Desktop.Reminders;

/// <summary>
/// A Desktop reminder lifecycle adapter. StartAsync announces availability
/// only after every request-authority prerequisite has been prepared.
/// </summary>
public sealed class DesktopReminderRelayRuntime : IReminderRelayRuntime
{
  private readonly System.Func<
    System.Threading.Tasks.Task<IDesktopReminderRelayClient>
  > client;
  private readonly IReminderTimers timers;
  private readonly System.Func<System.Threading.Tasks.Task>? beforeStart;
  private readonly System.Func<System.Threading.Tasks.Task>? afterStop;
  private readonly double heartbeatMs;

  private System.IDisposable? heartbeatTimer;
  private bool running;
  private int runGeneration;

  /// <param name="client">Supplies the relay client transport.</param>
  public DesktopReminderRelayRuntime(
    System.Func<System.Threading.Tasks.Task<IDesktopReminderRelayClient>> client,
    IReminderTimers timers,
    System.Func<System.Threading.Tasks.Task>? beforeStart = null,
    System.Func<System.Threading.Tasks.Task>? afterStop = null,
    double heartbeatMs = 20000d
  )
  {
    this.client = client;
    this.timers = timers;
    this.beforeStart = beforeStart;
    this.afterStop = afterStop;
    this.heartbeatMs = heartbeatMs;
  }

  public async System.Threading.Tasks.Task StartAsync()
  {
    if (running)
    {
      return;
    }
    // The prepared flag limits cleanup to failures after beforeStart has succeeded, such as a
    // failing client or first heartbeat.
    var prepared = false;
    try
    {
      // A start that fails after preparation releases the prepared material.
      if (beforeStart != null)
      {
        await beforeStart();
      }
      prepared = true;
      var connection = await client();
      await connection.HeartbeatDesktopReminder();
      // Running is set only after the first heartbeat succeeds, so a failed start leaves the
      // runtime stopped and retryable.
      running = true;
      // Each start gets a new generation, so timers left over from an earlier run do nothing.
      var generation = ++runGeneration;
      Arm(generation);
    }
    catch (System.Exception)
    {
      if (prepared && afterStop != null)
      {
        try { await afterStop(); }
        catch (System.Exception) { }
      }
      throw;
    }
  }

  private void Arm(int generation)
  {
    heartbeatTimer = timers.After(
      heartbeatMs,
      () =>
      {
        if (!running || generation != runGeneration)
        {
          return;
        }
        // Arm the cancellable host timer before awaiting the connection.
        Arm(generation);
        _ = Heartbeat(generation);
      }
    );
  }

  private async System.Threading.Tasks.Task Heartbeat(int generation)
  {
    try
    {
      if (!running || generation != runGeneration)
      {
        return;
      }
      var connection = await client();
      // Checked again after the await, because StopAsync may have run while the client was being
      // resolved.
      if (!running || generation != runGeneration)
      {
        return;
      }
      await connection.HeartbeatDesktopReminder();
    }
    catch (System.Exception)
    {
      // A control revocation or account switch is an expected transition.
    }
  }

  public async System.Threading.Tasks.Task StopAsync()
  {
    // A second stop is a no-op, so afterStop runs only once per run.
    if (!running && heartbeatTimer == null)
    {
      return;
    }
    running = false;
    // Bumping the generation cancels any timer callback or heartbeat already in flight.
    runGeneration++;
    heartbeatTimer?.Dispose();
    heartbeatTimer = null;
    try
    {
      var connection = await client();
      await connection.DisconnectDesktopReminder();
    }
    catch (System.Exception)
    {
    }
    // afterStop runs even when the disconnect failed, so the key is always released on stop.
    if (afterStop != null)
    {
      await afterStop();
    }
  }
}
