/*
 * Prepares a native payment order for a channel and product under an idempotency key, and confirms
 * an order by its id. The purchase phases run from Idle to Completed, Expired or Failed.
 */
namespace Prirovia.Desktop.Account;

// One opaque native payment order.
public interface IDesktopPaymentGateway
{
    Task<DesktopNativeOrder> PrepareAsync(string channel, string providerProductId,string idempotencyKey, CancellationToken cancel);
    Task<string> ConfirmAsync(string channel, string orderId, CancellationToken cancel);
}

public enum DesktopPurchasePhase
{
    Idle,
    Creating,
    Showing,
    Completed,
    Expired,
    Failed
}
