using System.Text.Json.Nodes;

namespace Prirovia.Desktop.Host.Authorization;

/// <summary>The materialized authorization outcome.</summary>
public sealed record AccountHostAuthorizationDecisionPlan(
  JsonObject Request,
  string Kind,
  string DecidedAt,
  IReadOnlyList<string> GrantedCapabilities,
  bool PersistRelationship,
  string RelationshipMode,
  string GrantExpiresAt);
