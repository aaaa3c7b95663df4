/*
 * Checks whether the hold is current, sends button actions and moves at a pointer point, and
 * reports failures.
 */
using System.Text.Json.Nodes;
using Prirovia.Desktop.Host.Input;

namespace Prirovia.Desktop.Session;

// Hold adapter boundary.
public interface IPointerHoldPort
{
    bool Current();
    Task Button(string action, RemotePointerPoint point);
    Task Move(RemotePointerPoint point);
    void Failed(System.Exception error);
}
