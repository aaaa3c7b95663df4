using System.Collections.Generic;

namespace Prirovia.Desktop.Account;

/// <summary>One tier row from <c>account-plan-catalogue.v3.json</c>.</summary>
/// <param name="Tier">Desktop plan tier key (<c>free</c>, <c>light</c>, <c>pro</c>, …).</param>
/// <param name="Offers">Sellable variants at this tier.</param>
public sealed record AccountPlanCatalogEntry(string Tier, IReadOnlyList<AccountPlanOffer> Offers);

/// <summary>Account plan catalogue mirror (<c>account-plan-catalogue.v3.json</c>).</summary>
public sealed record AccountPlanCatalog(
    int SchemaVersion,
    string Currency,
    IReadOnlyList<AccountPlanCatalogEntry> Plans);

/// <summary>Published-free caps from catalogue v3.</summary>
public sealed record AccountPlanPublishedFree(
    int MaxHosts,
    int MaxVideoHeight,
    int MaxFps,
    int TerminalsPerHost,
    bool TaskNotifications);
