/*
 * Two immutable records: requests returned by an authorization wait with an event-wait support
 * flag, and a coordinator status snapshot.
 */
using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.Authorization;

public sealed record AccountHostAuthorizationWaitResult(JsonArray Requests, bool EventWaitSupported);
public sealed record AccountHostAuthorizationCoordinatorStatus(
    bool Running,
    int QueuedDecisions,
    string? LastSyncAt,
    string? LastErrorCode);
