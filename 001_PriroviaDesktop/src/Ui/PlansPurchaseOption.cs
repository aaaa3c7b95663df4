namespace Prirovia.Desktop.Ui;

/// <summary>一条购买选项。</summary>
public sealed record PlansPurchaseOption(string ProductId, string Name, bool Recommended,
    string Amount, string Unit, long AmountMinor, string Rule, string PayLabel,
    string Period = "", string Cycle = "", string Price = "", string PriceUnit = "",
    string? PriceNote = null, int Months = 0, string? Tag = null,
    IReadOnlyList<PlansPayChoice>? Choices = null)
{
    /// <summary><see cref="Choices"/> 的空安全访问。</summary>
    public IReadOnlyList<PlansPayChoice> PayChoices => Choices ?? Array.Empty<PlansPayChoice>();

    /// <summary>是否有多种支付方式待选。</summary>
    public bool Chooser => PayChoices.Count > 1;
}
