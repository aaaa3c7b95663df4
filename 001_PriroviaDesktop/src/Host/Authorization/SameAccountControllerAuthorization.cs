/*
 * Decides whether a controller device may act for this host by checking JSON account directories,
 * stored controller records and incoming requests. HostIsCurrent first confirms that the host's
 * own directory entry matches its identity. ResolveSameAccountController then builds a trusted,
 * relay-only controller record from a directory entry. The other public methods build on that
 * result: they scan the directory, reconcile a stored record with the live directory, or validate
 * request shapes. The class holds no state beyond a fixed platform list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.Authorization;

/// <summary>
/// Pure account-membership authorization. A non-host device is eligible only while it is a current
/// non-revoked member of this host's exact <see cref="AccountHostSnapshot.AccountId"/>, and the
/// request must carry that device's current host-local protocol identity.
/// </summary>
public static class SameAccountControllerAuthorization
{
    /// <summary>
    /// A controller's platform must appear here; the host's own platform is never checked against
    /// this list.
    /// </summary>
    private static readonly string[] ControllerPlatforms = ["android", "ios", "windows", "macos", "harmonyos"];

    /// <summary>
    /// Results are compared with ==, so two null results count as a match.
    /// </summary>
    private static string? S(JsonNode? node) => JsJson.Str(node);

    /// <summary>
    /// Needs exactly one entry: ["host","controller"], an empty array or a non-array all fail.
    /// </summary>
    private static bool ExactRole(JsonNode? roles, string role) =>
        roles is JsonArray a && a.Count == 1 && S(a[0]) == role;

    private static bool Includes(JsonNode? array, string value) =>
        AccountHostAuthorizationHostProtocol.Includes(array, value);

    /// <summary>
    /// A missing or non-array "devices" gives an empty sequence, and non-object entries are
    /// skipped, so later lookups simply find nothing.
    /// </summary>
    private static IEnumerable<JsonObject> Devices(JsonObject directory) =>
        directory["devices"] is JsonArray a ? a.OfType<JsonObject>() : [];

    /// <summary>
    /// The host is current only if the directory belongs to the context account and the host
    /// identity's sole role is host. Its directory entry, found by deviceId, must also be unrevoked
    /// and host-only, use ed25519, and match the identity's platform, key and fingerprint.
    /// </summary>
    private static bool HostIsCurrent(SameAccountControllerContext context)
    {
        if (S(context.Directory["accountId"]) != context.AccountId)
            return false;
        JsonObject host = context.HostIdentity;
        if (!ExactRole(host["roles"], "host"))
            return false;
        // Only the first entry with a matching deviceId is considered; any later duplicates are
        // ignored.
        JsonObject? member = Devices(context.Directory)
            .FirstOrDefault(device => S(device["deviceId"]) == S(host["deviceId"]));
        return member is not null && JsJson.IsNullProperty(member, "revokedAt") &&
               ExactRole(member["roles"], "host") && S(member["platform"]) == S(host["platform"]) &&
               S(member["publicKeyAlgorithm"]) == "ed25519" &&
               S(member["publicKeySpkiBase64"]) == S(host["publicKeySpkiBase64"]) &&
               S(member["publicKeyFingerprintSha256"]) == S(host["publicKeyFingerprintSha256"]);
    }

    public static JsonObject? ResolveSameAccountController(
        SameAccountControllerContext context,
        string controllerDeviceId,
        IReadOnlyList<string>? grantedCapabilities = null
    )
    {
        // With no grant passed, the host's default product remote capabilities are used.
        IReadOnlyList<string> grant = grantedCapabilities ??
                                      HostProductRemoteCapabilityPolicy.HostDefaultProductRemoteCapabilities;
        // No controller resolves while the host is not current, and the host's own deviceId is
        // never accepted as a controller.
        if (!HostIsCurrent(context) || controllerDeviceId == S(context.HostIdentity["deviceId"]))
            return null;
        // The grant must be non-empty, include visual.view, hold no ordinal duplicates and list
        // only host-active capabilities. For example, ["visual.view","visual.view"] has one
        // distinct item against a count of 2, so it is rejected.
        if (grant.Count < 1 || !grant.Contains("visual.view") || grant.Distinct(StringComparer.Ordinal).Count() != grant.Count ||
            !grant.All(HostProductRemoteCapabilityPolicy.IsHostActive))
            return null;
        JsonObject? controller = Devices(context.Directory)
            .FirstOrDefault(device => S(device["deviceId"]) == controllerDeviceId);
        // The directory entry is itself the source of the key, so only revocation, platform, sole
        // controller role and the ed25519 algorithm are checked here.
        if (controller is null || !JsJson.IsNullProperty(controller, "revokedAt") ||
            S(controller["platform"]) is not { } platform || !ControllerPlatforms.Contains(platform) ||
            !ExactRole(controller["roles"], "controller") || S(controller["publicKeyAlgorithm"]) != "ed25519")
            return null;
        JsonArray granted = [];
        foreach (string capability in grant)
            granted.Add(capability);
        // Values are deep-cloned because a JsonNode can have only one parent; the result never
        // shares nodes with the directory. pairedAt comes from claimedAt, and lastConnectedAt and
        // revokedAt start as null.
        return new JsonObject
        {
            ["deviceId"] = controller["deviceId"]?.DeepClone(),
            ["ownerAccountId"] = context.AccountId,
            ["displayName"] = controller["displayName"]?.DeepClone(),
            ["platform"] = controller["platform"]?.DeepClone(),
            ["publicKeySpkiBase64"] = controller["publicKeySpkiBase64"]?.DeepClone(),
            ["publicKeyFingerprintSha256"] = controller["publicKeyFingerprintSha256"]?.DeepClone(),
            ["trustState"] = "trusted",
            ["allowedTransports"] = new JsonArray("relay"),
            ["grantedCapabilities"] = granted,
            ["pairedAt"] = controller["claimedAt"]?.DeepClone(),
            ["lastConnectedAt"] = null,
            ["revokedAt"] = null,
        };
    }

    /// <summary>
    /// Every directory entry with a deviceId is tried using the default grant. The host's own entry
    /// never resolves, so the result is true only when some other device qualifies as a controller.
    /// </summary>
    public static bool HasSameAccountController(SameAccountControllerContext context) =>
        Devices(context.Directory).Any(device =>
        {
            string? controllerDeviceId = S(device["deviceId"]);
            return controllerDeviceId is not null &&
                   ResolveSameAccountController(context, controllerDeviceId) is not null;
        });

    public static JsonObject? ResolveAccountControllerAuthority(
        SameAccountControllerContext? context,
        string accountId,
        string controllerDeviceId,
        JsonObject? durableController
    )
    {
        // A stored record, when supplied, must match the device and account, be trusted and
        // unrevoked, allow relay, and grant visual.view with every capability host-active.
        // Otherwise the result is null whatever the context.
        if (durableController is not null && (
            S(durableController["deviceId"]) != controllerDeviceId ||
            S(durableController["ownerAccountId"]) != accountId ||
            S(durableController["trustState"]) != "trusted" ||
            !JsJson.IsNullProperty(durableController, "revokedAt") ||
            !Includes(durableController["allowedTransports"], "relay") ||
            !Includes(durableController["grantedCapabilities"], "visual.view") ||
            durableController["grantedCapabilities"] is not JsonArray storedGrant ||
            !storedGrant.All(HostProductRemoteCapabilityPolicy.IsHostActive)))
            return null;

        // With no live context, a clone of the validated stored record is returned, or null if
        // there is none.
        if (context is null)
            return (JsonObject?)durableController?.DeepClone();
        if (context.AccountId != accountId)
            return null;
        JsonObject? sameAccount = ResolveSameAccountController(context, controllerDeviceId);
        if (sameAccount is null)
            return null;
        // Without a stored record, the live directory resolution is the authority.
        if (durableController is null)
            return sameAccount;
        // When both exist, their keys must agree. The stored record is then returned, keeping its
        // own grant and fields rather than the default grant.
        if (S(durableController["publicKeySpkiBase64"]) != S(sameAccount["publicKeySpkiBase64"]) ||
            S(durableController["publicKeyFingerprintSha256"]) != S(sameAccount["publicKeyFingerprintSha256"]))
            return null;
        return (JsonObject?)durableController.DeepClone();
    }

    /// <summary>
    /// Checks request shape against the bound account only. The controller's key is checked for
    /// algorithm, but no directory lookup compares it to a known device.
    /// </summary>
    public static bool MatchesStableBindingAccountAuthorizationRequest(
        string? boundAccountId,
        string? authenticatedAccountId,
        JsonObject hostIdentity,
        JsonObject request
    )
    {
        if (boundAccountId is null || authenticatedAccountId != boundAccountId ||
            S(request["account"]?["accountId"]) != boundAccountId ||
            S(request["hostDeviceId"]) != S(hostIdentity["deviceId"]) ||
            !ExactRole(hostIdentity["roles"], "host") ||
            request["controllerIdentity"] is not JsonObject controller ||
            S(controller["deviceId"]) == S(hostIdentity["deviceId"]) ||
            !ExactRole(controller["roles"], "controller") ||
            S(controller["platform"]) is not { } platform || !ControllerPlatforms.Contains(platform) ||
            S(controller["publicKeyAlgorithm"]) != "ed25519" ||
            !Includes(request["requestedCapabilities"], "visual.view") ||
            request["requestedCapabilities"] is not JsonArray requested ||
            !requested.All(HostProductRemoteCapabilityPolicy.IsHostActive))
            return false;
        return true;
    }

    /// <summary>
    /// Enrolled hosts use exactly the same rules as a stable binding.
    /// </summary>
    public static bool MatchesEnrolledHostAccountAuthorizationRequest(
        string? enrolledAccountId,
        string? authenticatedAccountId,
        JsonObject hostIdentity,
        JsonObject request
    ) => MatchesStableBindingAccountAuthorizationRequest(
        enrolledAccountId,
        authenticatedAccountId,
        hostIdentity,
        request);

    /// <summary>
    /// Yields "absent", "control" or "view-only". Any unrevoked, matching relationship whose mode
    /// is not "control", such as "observe", becomes "view-only".
    /// </summary>
    public static string SameAccountTerminalStanding(
        string? admittedAccountId,
        JsonObject? relationship,
        string accountId,
        string controllerDeviceId,
        string controllerFingerprint
    )
    {
        if (admittedAccountId is null || admittedAccountId != accountId || relationship is null ||
            !JsJson.IsNullProperty(relationship, "revokedAt") ||
            S(relationship["accountId"]) != accountId ||
            S(relationship["controllerDeviceId"]) != controllerDeviceId ||
            S(relationship["controllerPublicKeyFingerprintSha256"]) != controllerFingerprint)
            return "absent";
        return S(relationship["mode"]) == "control" ? "control" : "view-only";
    }

    /// <summary>
    /// The request must name the context account and host, and request a non-empty, host-active set
    /// that includes visual.view. The controller is then resolved from the directory with the
    /// default grant, not the requested one. The request's identity must match that resolution's
    /// role, algorithm, platform, key and fingerprint.
    /// </summary>
    public static bool MatchesSameAccountAuthorizationRequest(
        SameAccountControllerContext context,
        JsonObject request
    )
    {
        if (S(request["account"]?["accountId"]) != context.AccountId ||
            S(request["hostDeviceId"]) != S(context.HostIdentity["deviceId"]) ||
            request["requestedCapabilities"] is not JsonArray requested ||
            requested.Count < 1 || !Includes(requested, "visual.view") ||
            !requested.All(HostProductRemoteCapabilityPolicy.IsHostActive) ||
            request["controllerIdentity"] is not JsonObject controller)
            return false;
        JsonObject? sameAccount =
            S(controller["deviceId"]) is { } deviceId ? ResolveSameAccountController(context, deviceId) : null;
        return sameAccount is not null &&
               ExactRole(controller["roles"], "controller") &&
               S(controller["publicKeyAlgorithm"]) == "ed25519" &&
               S(controller["platform"]) == S(sameAccount["platform"]) &&
               S(controller["publicKeySpkiBase64"]) == S(sameAccount["publicKeySpkiBase64"]) &&
               S(controller["publicKeyFingerprintSha256"]) == S(sameAccount["publicKeyFingerprintSha256"]);
    }
}
