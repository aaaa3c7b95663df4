/*
 * Enumerates the actions a purchase flow accepts and the membership states it can show.
 */
namespace Prirovia.Desktop.Ui.Contracts;

public enum PurchaseAction
{
    Start,
    ConfirmPaid,
    Cancel,
    Regenerate,
    Retry,
    StartTrial,
    ReopenPage
}

public enum MembershipKind
{
    Standard,
    Vip,
    Pending,
    Attention,
    Failed,
    Unavailable
}
