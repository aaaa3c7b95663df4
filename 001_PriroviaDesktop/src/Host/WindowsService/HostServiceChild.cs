namespace Prirovia.Desktop.Host.WindowsService;

// Native process boundary.
public interface IHostServiceNetworkClient
{
    Task Start();
    Task Stop();
    (string SessionId, long Generation, string ControllerDeviceId)? CurrentSession();
    Task<bool> DesktopChanged();
}

// Private local pipe roles of a child process.
public interface IPrivateChild
{
    Stream Stdin { get; }
    Stream Stdout { get; }
    Stream Stderr { get; }
    /// <summary>
    /// Completes with the exit code.
    /// </summary>
    Task<int> Exited { get; }
    void Kill();
}
