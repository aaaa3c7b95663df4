/*
 * Shows a privacy screen, returning a string, and hides it.
 */
namespace Prirovia.Desktop.Host.Privacy;

public interface IPrivacyScreenSurface
{
    Task<string> Show();
    Task Hide();
}
