namespace Prirovia.Desktop.Account;

/// <summary>一次结账的界面状态：阶段、商品、金额、付款码、到期时间、提示、核查中标志、错误码与渠道。</summary>
public sealed record DesktopPurchaseState(
    DesktopPurchasePhase Phase,
    string? ProductId = null,
    long? AmountMinor = null,
    string? CodeUrl = null,
    string? ExpiresAt = null,
    string? Notice = null,
    bool Checking = false,
    string? ErrorCode = null,
    string? Channel = null,
    string? HeldChannel = null)
{
    /// <summary>空闲状态。</summary>
    public static readonly DesktopPurchaseState Idle = new(DesktopPurchasePhase.Idle);
}
