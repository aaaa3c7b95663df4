namespace Prirovia.Desktop.App.Resident;

/// <summary>
/// The one quit sequence behind the tray, the UI and maintenance requests. A started bundled host
/// is retired first; only once it confirms is the resident marked as shutting down, the host
/// channels closed and <see cref="Ports.Finish"/> run, once. A retirement the host did not confirm
/// leaves the resident running and <see cref="Unconfirmed"/> set, so a later request drives the
/// sequence again.
/// </summary>
internal sealed class ResidentQuit(ResidentQuit.Ports ports)
{
    public sealed class Ports
    {
        public required Func<bool> HostStarted { get; init; }
        public required Func<Task<string>> RetireHost { get; init; }
        public required Action CloseHost { get; init; }
        public required Action MarkShuttingDown { get; init; }
        public required Func<bool> ShuttingDown { get; init; }
        public required Action Finish { get; init; }
        public required Action<string> Log { get; init; }
    }

    bool running;
    bool finished;

    /// <summary>The last retirement ended without the host's receipt.</summary>
    public bool Unconfirmed { get; private set; }

    /// <summary>Starts the sequence unless it is already running or done.</summary>
    public void Request()
    {
        if (running || finished || ports.ShuttingDown()) return;
        _ = RunAsync();
    }

    async Task RunAsync()
    {
        running = true;
        try
        {
            if (ports.HostStarted())
            {
                string result;
                try { result = await ports.RetireHost(); }
                catch (Exception error) when (error is not OutOfMemoryException) { result = "failed " + error.GetType().Name; }
                Unconfirmed = result != "retired";
                ports.Log("quit host " + result);
                if (Unconfirmed) return;
            }
            finished = true;
            ports.MarkShuttingDown();
            ports.CloseHost();
            ports.Finish();
        }
        finally { running = false; }
    }
}
