namespace Prirovia.Desktop.Ui;

/// <summary>What the membership offer shows.</summary>
public sealed record MembershipPromo(
    bool Visible,
    string Headline,
    string? Saving,
    string? Comparison,
    string Boundary,
    string Action)
{
    /// <summary>No membership offer is shown.</summary>
    public static readonly MembershipPromo Hidden = new(
        false, "", null, null, "", "");
}
