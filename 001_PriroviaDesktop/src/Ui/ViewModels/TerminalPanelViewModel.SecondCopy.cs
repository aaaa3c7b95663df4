using System.Text.Json.Nodes;
using Prirovia.Desktop.Account;
using Prirovia.Desktop.Host.Terminal;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Terminal;
using Prirovia.Desktop.Ui.Contracts;

namespace Prirovia.Desktop.Ui.ViewModels;

/// <summary>
/// Being a record, two hosts with the same device id and display name compare equal.
/// </summary>
public sealed record TerminalPanelHost(string DeviceId, string DisplayName);

public interface ITerminalPanelSurface
{
    Task<string> ShowAsync();
    Task HideAsync();
    FxemTerminalViewport Viewport();
    void FocusInput();
}
