/*
 * A pty adds data and exit listeners, each returning an IDisposable, and can be written to,
 * resized, paused, resumed and killed. The factory probes and spawns at a size. Three enums grade
 * standing, authority decisions and relationship standing.
 */
namespace Prirovia.Desktop.Host.Terminal;

public interface IRemoteTerminalPty
{
    IDisposable OnData(Action<string> listener);
    IDisposable OnExit(Action<double> listener);
    void Write(string data);
    void Resize(int cols, int rows);
    void Pause();
    void Resume();
    Task<bool> Kill();
}

public interface IRemoteTerminalPtyFactory
{
    Task<string> Probe();
    IRemoteTerminalPty Spawn(RemoteTerminalSize size);
}

public enum RemoteTerminalStanding
{
    Current,
    Revoked,
    Unknown
}
public enum RemoteTerminalAuthorityDecision
{
    Approved,
    Pending,
    Denied,
    NotAuthorized
}
public enum RemoteTerminalRelationshipStanding
{
    Control,
    ViewOnly,
    Absent
}
