/*
 * Declares the host actions a port mapping view needs (copy, open externally, toast and form
 * input) plus its connection phases.
 */
namespace Prirovia.Desktop.Ui.ViewModels;

public interface IPortMappingHost
{
    void CopyText(string text);

    void OpenExternal(string url);

    void Toast(string text);

    Task<IReadOnlyList<string>> FormAsync(FormOptions options);
}

public enum PortMappingPhase
{
    Connecting,
    Connected,
    Reconnecting,
    Disconnected,
    Replaced,
    HostOff,
    Unsupported
}
