/*
 * Enumerates shell navigation targets: top-level pages, settings sections, settings child pages
 * and login tabs.
 */
namespace Prirovia.Desktop.Ui.ViewModels;

public enum ShellPage
{
    Devices,
    Local,
    Settings,
    Login,
    QuickReplies
}

public enum SettingsSection
{
    Account,
    General,
    About
}

public enum SettingsChild
{
    None,
    LoginDevices,
    Licenses,
    Feedback,
    Referral,
    ConnectionRecords
}

public enum LoginTab
{
    Qr,
    Code
}
