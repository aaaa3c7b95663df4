/*
 * Describes a device with an optional alias and displays the alias when one is set, else the host
 * name.
 */
namespace Prirovia.Desktop.Account;

public sealed record DeviceAliasEntry(string DeviceId, string ControllerDeviceId, string? Alias, string HostName)
{
    public string DisplayName => Alias ?? HostName;
}
