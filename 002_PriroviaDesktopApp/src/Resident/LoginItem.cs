using Microsoft.Win32;
using Prirovia.Desktop.Resident;

namespace Prirovia.Desktop.App.Resident;

/// <summary>
/// The Windows login item of the packaged controller: the per-user Run entry that starts the
/// resident with <see cref="ProductIdentity.BackgroundControllerArgument"/>. Development builds
/// leave the user's login items alone.
/// </summary>
internal sealed class LoginItem(string? name, string command)
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public static LoginItem ForBuild(DesktopDataLocation location, string executable) =>
        new(location.Release ? ProductIdentity.ProductName : null,
            $"\"{Path.GetFullPath(executable)}\" {ProductIdentity.BackgroundControllerArgument}");

    /// <summary>Writes or removes the entry so it matches the setting; an entry already right is not rewritten.</summary>
    public void Apply(bool launchAtLogin)
    {
        if (name is null) return;
        using var key = Registry.CurrentUser.CreateSubKey(RunKey, writable: true);
        if (!launchAtLogin) key.DeleteValue(name, throwOnMissingValue: false);
        else if (key.GetValue(name) as string != command) key.SetValue(name, command);
    }
}
