using Prirovia.Desktop.Account;

namespace Prirovia.Desktop.Ui;

/// <summary>
/// 购买面板的显示状态。
/// </summary>
public sealed record PlansPurchasePanel(DesktopPurchasePhase Phase, string Title, string Plan,
    string Amount, string CodeUrl, DateTimeOffset? ExpiresAt, string Instruction, string Notice,
    bool NoticeError, string Overlay, string QrName, string Primary, string Secondary, bool Checking,
    string? Footnote = null, bool PagePay = false, string? Reopen = null);
