/*
 * Revokes every controller's access tied to the host's account binding, step by step. It stops the
 * authorization coordinator, reads the active controller ids, and revokes their LAN and remote
 * runtimes. It then revokes all persisted authorizations, merging in any new ids, revokes matching
 * trusted paired devices, and runs three sync steps. Failures in the revoke and sync calls go to
 * Record and are collected, so later steps still run.
 */
using System.Text.Json.Nodes;

using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.Authorization;

/// <summary>
/// Kind tags which step failed; ControllerDeviceId is set for per-controller failures and Target
/// for sync failures.
/// </summary>
public sealed record AccountHostBindingInvalidationEvent(
    string Kind,
    Exception Error,
    string? ControllerDeviceId = null,
    string? Target = null);

public sealed class AccountHostBindingInvalidationDependencies
{
    public required Func<JsonObject> AuthorizationStatus { get; init; }
    public required Func<Task<IReadOnlyList<string>>> RevokeAllAuthorizations { get; init; }
    public required Func<IReadOnlyList<JsonObject>> PairedDevices { get; init; }
    public required Func<string, Task> RevokePairedDevice { get; init; }
    public required Action<string> RevokeLanRuntime { get; init; }
    public required Action<string> RevokeRemoteRuntime { get; init; }
    public required Action StopAuthorizationCoordinator { get; init; }
    public required Func<Task> SyncLanRemoteAccess { get; init; }
    public required Func<Task> SyncPublicRemoteAccess { get; init; }
    public required Func<Task> SyncLanDiscovery { get; init; }
    public required Action<AccountHostBindingInvalidationEvent> Record { get; init; }
}

public sealed record AccountHostBindingInvalidationResult(
    bool AuthorizationPersisted,
    IReadOnlyList<string> RevokedControllerDeviceIds,
    IReadOnlyList<string> PairedControllerRevocationFailures,
    IReadOnlyList<string> RuntimeSyncFailures);

public static class AccountHostBindingInvalidation
{
    public static async Task<AccountHostBindingInvalidationResult> InvalidateAccountHostBinding(
        AccountHostBindingInvalidationDependencies dependencies)
    {
        // Runs before the status snapshot and outside any try, so an exception here aborts the
        // whole invalidation.
        dependencies.StopAuthorizationCoordinator();
        var controllerDeviceIds = ActiveControllerDeviceIds(dependencies.AuthorizationStatus());
        // Ordinal set that stops an id listed both in the status and in the revoke result from
        // having its runtime revoked twice.
        var runtimeRevoked = new HashSet<string>(StringComparer.Ordinal);
        void RevokeRuntimeOnce(string controllerDeviceId)
        {
            if (!runtimeRevoked.Add(controllerDeviceId)) return;
            // LAN and remote revocations sit in separate try blocks, so a LAN failure still lets
            // the remote revocation run.
            try { dependencies.RevokeLanRuntime(controllerDeviceId); }
            catch (Exception error) { dependencies.Record(new AccountHostBindingInvalidationEvent("lan-runtime-revoke-failed", error, ControllerDeviceId: controllerDeviceId)); }
            try { dependencies.RevokeRemoteRuntime(controllerDeviceId); }
            catch (Exception error) { dependencies.Record(new AccountHostBindingInvalidationEvent("remote-runtime-revoke-failed", error, ControllerDeviceId: controllerDeviceId)); }
        }
        foreach (var controllerDeviceId in controllerDeviceIds.ToList()) RevokeRuntimeOnce(controllerDeviceId);

        // Becomes false only if RevokeAllAuthorizations or its loop throws; the result reports the
        // flag instead of rethrowing.
        var authorizationPersisted = true;
        try
        {
            foreach (var controllerDeviceId in await dependencies.RevokeAllAuthorizations())
            {
                // Example: the status gives A,B and the revoke returns B,C, so the ids become
                // A,B,C and only C gets a new runtime revocation here.
                if (!controllerDeviceIds.Contains(controllerDeviceId, StringComparer.Ordinal)) controllerDeviceIds.Add(controllerDeviceId);
                RevokeRuntimeOnce(controllerDeviceId);
            }
        }
        catch (Exception error)
        {
            authorizationPersisted = false;
            dependencies.Record(new AccountHostBindingInvalidationEvent("authorization-persist-failed", error));
        }

        var pairedControllerRevocationFailures = new List<string>();
        var pairedControllers = new List<string>();
        foreach (var row in dependencies.PairedDevices())
        {
            var deviceId = S(row["deviceId"]);
            // A row is kept only if its deviceId is among the collected ids, trustState is exactly
            // "trusted" and revokedAt passes JsJson.IsNullProperty.
            if (deviceId is null || !controllerDeviceIds.Contains(deviceId, StringComparer.Ordinal) || S(row["trustState"]) != "trusted" || !JsJson.IsNullProperty(row, "revokedAt")) continue;
            // Drops duplicate rows for one device, so RevokePairedDevice is called once per
            // controller.
            if (!pairedControllers.Contains(deviceId, StringComparer.Ordinal)) pairedControllers.Add(deviceId);
        }
        foreach (var controllerDeviceId in pairedControllers)
        {
            try { await dependencies.RevokePairedDevice(controllerDeviceId); }
            catch (Exception error)
            {
                pairedControllerRevocationFailures.Add(controllerDeviceId);
                dependencies.Record(new AccountHostBindingInvalidationEvent("paired-controller-revoke-failed", error, ControllerDeviceId: controllerDeviceId));
            }
        }

        var runtimeSyncFailures = new List<string>();
        // The three syncs run in this fixed order, and each runs even if an earlier one failed.
        foreach (var (target, sync) in new (string, Func<Task>)[]
        {
            ("lan-remote-access", dependencies.SyncLanRemoteAccess),
            ("public-remote-access", dependencies.SyncPublicRemoteAccess),
            ("lan-discovery", dependencies.SyncLanDiscovery),
        })
        {
            try { await sync(); }
            catch (Exception error)
            {
                runtimeSyncFailures.Add(target);
                dependencies.Record(new AccountHostBindingInvalidationEvent("runtime-sync-failed", error, Target: target));
            }
        }
        // Ordinal sorting makes the id lists deterministic; runtimeSyncFailures keeps the fixed
        // sync order instead.
        controllerDeviceIds.Sort(StringComparer.Ordinal);
        pairedControllerRevocationFailures.Sort(StringComparer.Ordinal);
        return new AccountHostBindingInvalidationResult(authorizationPersisted, controllerDeviceIds, pairedControllerRevocationFailures, runtimeSyncFailures);
    }

    /// <summary>
    /// Merges ids from "relationships" then "activeGrants", keeping first-seen order without
    /// duplicates; a missing or non-array field counts as empty, and non-object entries are
    /// skipped.
    /// </summary>
    private static List<string> ActiveControllerDeviceIds(JsonObject status)
    {
        var ids = new List<string>();
        void Add(string? id) { if (id is not null && !ids.Contains(id)) ids.Add(id); }
        foreach (var grant in status["relationships"] as JsonArray ?? [])
            if (grant is JsonObject grantObject && JsJson.IsNullProperty(grantObject, "revokedAt")) Add(S(grantObject["controllerDeviceId"]));
        foreach (var grant in status["activeGrants"] as JsonArray ?? [])
            if (grant is JsonObject grantObject && JsJson.IsNullProperty(grantObject, "revokedAt")) Add(S(grantObject["controllerDeviceId"]));
        return ids;
    }

    private static string? S(JsonNode? node) => JsJson.Str(node);
}
