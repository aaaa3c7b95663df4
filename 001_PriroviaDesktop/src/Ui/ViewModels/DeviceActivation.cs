/*
 * Enumerates three device activation results: connected, offline or ignored.
 */
namespace Prirovia.Desktop.Ui.ViewModels;

public enum DeviceActivation
{
    Connected,
    Offline,
    Ignored
}
