namespace Prirovia.Desktop.Ui;

/// <summary>
/// A plan offer: its name, whether it is recommended, its amount and
/// billing unit, and an optional tag and note.
/// </summary>
public sealed record PlansOffer(
    string Name,
    bool Recommended,
    string Amount,
    string Unit,
    string? Tag = null,
    string? Note = null);

/// <summary>
/// One authorizer's line: its name, plan state, how long it is valid, a
/// detail line, and whether a payment is due.
/// </summary>
public sealed record PlansMembership(
    string Name,
    string State,
    string ValidUntil,
    string Detail,
    bool Due = false);
