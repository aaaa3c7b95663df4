/*
 * Declares a terminal panel surface and a bit-flag enum of the panel parts that changed.
 */
using System.Threading.Tasks;
using Prirovia.Desktop.Terminal;

namespace Prirovia.Desktop.Ui.ViewModels;

public interface ITerminalPanelSurface
{
    Task<string> ShowAsync();

    Task HideAsync();

    TerminalSize Viewport();

    void FocusInput();
}

/// <summary>
/// The members are distinct bits: State | Screen equals 9, and None (0) means nothing changed.
/// </summary>
[Flags]
public enum TerminalPanelChange
{
    None = 0,
    State = 1,
    Tabs = 2,
    Menu = 4,
    Screen = 8,
    Head = 16,
    Hint = 32
}
