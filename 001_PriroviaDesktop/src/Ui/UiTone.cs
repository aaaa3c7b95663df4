/*
 * Enumerates the visual tones the UI uses to mark a status.
 */
namespace Prirovia.Desktop.Ui;

public enum UiTone
{
    Ready,
    Progress,
    Attention,
    Blocked,
    Idle
}
