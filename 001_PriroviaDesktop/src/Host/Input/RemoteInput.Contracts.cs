/*
 * Timers schedule a callback after a delay and cancel it through the opaque handle that Schedule
 * returns. Privileged Windows input submits login-screen or admin pointer commands for an owner
 * under an allowed check and revokes them by owner. Pointer buttons are left, right and middle.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Text.Json.Nodes;

namespace Prirovia.Desktop.Host.Input;

// The callback/polling timer.
public interface IInputTimers
{
    object Schedule(System.Action callback, int delayMs);
    void Cancel(object handle);
}

public interface IWindowsPrivilegedInput
{
    bool LoginScreenLocked { get; }

    Task<JsonNode> SubmitLoginScreen(
        string owner, IReadOnlyList<string> command, System.Func<bool> allowed);
    Task<JsonNode> SubmitAdminPointer(
        string owner, IReadOnlyList<string> command, System.Func<bool> allowed);

    void Revoke(string owner);
}

public enum RemotePointerButton
{
    Left,
    Right,
    Middle
}
