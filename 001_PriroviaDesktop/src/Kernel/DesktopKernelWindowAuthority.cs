/*
 * Admits a desktop kernel window only while the signed-in account view still agrees with what was
 * captured at construction. The constructor checks the view against an account id, a cloned local
 * identity and a chosen host device, snapshots the account and host, and throws on any mismatch.
 * IsCurrent compares each later view against those snapshots and lets a refresh run for a bounded
 * time on an injected monotonic clock. Once IsCurrent returns false, the instance stays retired.
 * CompletedHostAuthorities separately lists the unrevoked host devices of a settled view.
 */
using System.Text.Json.Nodes;
using Prirovia.Desktop.Account;
using Prirovia.Desktop.Media;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Kernel;

/// <summary>Long-lived kernel admission authority bound to the identity loaded at startup. It validates a public owner and completed host only; callers must still request explicit connection/stream grants and treat false as terminal either here or there.</summary>
public sealed class DesktopKernelWindowAuthority
{
  /// <summary>
  /// A refresh may stay in progress this many milliseconds before IsCurrent retires; a refresh
  /// first seen at 1000 is accepted at 45999 but not at 46000.
  /// </summary>
  public const double RefreshLimitMs = 45_000;
  private readonly JsonObject identity;
  private readonly Func<double> monotonic;
  /// <summary>
  /// Clock reading from the first "refreshing" view, which is kept until a non-refreshing view
  /// clears it together with refreshObservedAt.
  /// </summary>
  private double? refreshStartedAt;
  /// <summary>
  /// Latest refreshing reading, used to reject a clock that moves backwards.
  /// </summary>
  private double? refreshObservedAt;
  /// <summary>
  /// Once set, every later IsCurrent call returns false; nothing clears it.
  /// </summary>
  private bool retired;
  public JsonObject Account { get; }
  public JsonObject Host { get; }
  /// <summary>
  /// Returns null while an operation is in flight and an empty map when signed out. Otherwise it
  /// maps each unrevoked host id to its fingerprint and SPKI joined by a NUL character. Duplicate
  /// device ids make ToDictionary throw.
  /// </summary>
  public static Dictionary<string, string>? CompletedHostAuthorities(DesktopAccountView view)
  {
    if (!Equals(view.Operation, "idle")) return null;
    if (!Equals(view.Status, "signed-in"))
      return [];
    return Devices(view.Directory)
      .Where(device => JsJson.IsNullProperty(device, "revokedAt") && IsHost(device))
      .ToDictionary(device => JsJson.Str(device["deviceId"]), device =>
        JsJson.Str(device["publicKeyFingerprintSha256"]) + "\0" + JsJson.Str(device["publicKeySpkiBase64"]));
  }
  public DesktopKernelWindowAuthority(DesktopAccountView view, string accountId, JsonObject identity,
    string hostDeviceId, Func<double>? monotonicMilliseconds = null)
  {
    // Cloned so later edits to the caller's object cannot change the identity that SameIdentity
    // compares against.
    this.identity = (JsonObject)identity.DeepClone();
    // Keep time injectable without exposing the production peer/runtime clock
    // beyond the kernel authority boundary itself.
    monotonic = monotonicMilliseconds ?? (() => MonoClock.NowMs);
    // Also rejects a host whose deviceId equals the local identity's, so a device cannot admit
    // itself as host.
    if (!(view.Snapshot["account"] is JsonObject account) ||
      Devices(view.Directory).FirstOrDefault(device => JsJson.Str(device["deviceId"]) == hostDeviceId) is not { } host ||
      !Equals(view.Configuration, "ready") ||
      !Equals(view.Operation, "idle") || view.ErrorCode is not null ||
      !Equals(view.Status, "signed-in") || !Equals(JsJson.Str(account["accountId"]), accountId) ||
      !Equals(JsJson.Str(view.Directory?["accountId"]), accountId) || !JsJson.IsNullProperty(host, "revokedAt") ||
      !IsHost(host) || Equals(JsJson.Str(host["deviceId"]), JsJson.Str(identity["deviceId"])))
      throw Blocked();
    Account = (JsonObject)account.DeepClone();
    Host = (JsonObject)host.DeepClone();
    // ClaimMatches reads Account, so it must run after Account is assigned.
    if (!ClaimMatches(view)) throw Blocked();
  }
  private bool ClaimMatches(DesktopAccountView view)
  {
    var claim = view.LocalDeviceRegistration;
    return claim is not null && JsJson.Str(claim["service"]) == "prirovia-account-device-self-registration" &&
      JsJson.Str(claim["status"]) == "active" &&
      JsJson.Str(claim["accountId"]) == JsJson.Str(Account["accountId"]) && SameIdentity(claim, identity);
  }
  private bool DirectoryMatches(DesktopAccountView view)
  {
    // The host must keep the same SPKI and fingerprint, so a re-keyed host fails even if it is
    // still listed.
    if (JsJson.Str(view.Directory?["accountId"]) != JsJson.Str(Account["accountId"])) return false;
    var device = Devices(view.Directory).FirstOrDefault(device => JsJson.Str(device["deviceId"]) == JsJson.Str(Host["deviceId"]));
    return device is not null && JsJson.IsNullProperty(device, "revokedAt") && IsHost(device) &&
      JsJson.Str(device["publicKeySpkiBase64"]) == JsJson.Str(Host["publicKeySpkiBase64"]) &&
      JsJson.Str(device["publicKeyFingerprintSha256"]) == JsJson.Str(Host["publicKeyFingerprintSha256"]);
  }
  public bool IsCurrent(DesktopAccountView view, JsonObject currentIdentity)
  {
    // Every daemon-facing admission re-checks this watchdog before a claim or
    // grant. Any absent/disagreeing directory or claim retires the bridge even
    // if its credential still exists: view lag cannot make a revocation live.
    bool Retire() { retired = true; return false; }
    if (retired || !Equals(view.Configuration, "ready") ||
      !Equals(view.Status, "signed-in") ||
      !Equals(JsJson.Str((view.Snapshot["account"] as JsonObject)?["accountId"]), JsJson.Str(Account["accountId"])) ||
      !SameIdentity(currentIdentity, identity)) return Retire();
    if (Equals(view.Operation, "refreshing"))
    {
      var now = monotonic();
      // The first reading passes because refreshObservedAt defaults to now; non-finite, negative
      // or earlier readings retire.
      if (!double.IsFinite(now) || now < 0 || now < (refreshObservedAt ?? now)) return Retire();
      refreshObservedAt = now;
      var started = refreshStartedAt ??= now;
      // During a refresh, an absent directory or claim is tolerated but a present one must match.
      // && binds tighter than ||, so Retire runs only when the conjunction is false.
      return (now - started) < RefreshLimitMs && (view.Directory is null || DirectoryMatches(view)) &&
        (view.LocalDeviceRegistration is null || ClaimMatches(view)) || Retire();
    }
    if (refreshStartedAt is not null)
    {
      // A changed observation is distinct from still observing the same
      // snapshot forever. Completion must carry a fresh account/claim update.
      refreshStartedAt = refreshObservedAt = null;
      // A refresh that settles with an error code retires instead of falling through to the match
      // checks.
      if (view.ErrorCode is not null) return Retire();
    }
    // Outside a refresh, the claim and the directory must both be present and match.
    return !Equals(view.Operation, "authenticating") &&
      !Equals(view.Operation, "signing-out") && ClaimMatches(view) && DirectoryMatches(view) || Retire();
  }
  private static InvalidOperationException Blocked() => new("desktop-kernel-directory-blocked");
  /// <summary>
  /// Role lists are compared by count and membership, so order does not matter, and both must
  /// contain "controller".
  /// </summary>
  private static bool SameIdentity(JsonObject a, JsonObject b)
  {
    var rolesA = a["roles"] as JsonArray;
    var rolesB = b["roles"] as JsonArray;
    return JsJson.Str(a["deviceId"]) == JsJson.Str(b["deviceId"]) && JsJson.Str(a["platform"]) == JsJson.Str(b["platform"]) &&
      rolesA is not null && rolesB is not null && rolesA.Any(role => JsJson.Str(role) == "controller") &&
      rolesB.Any(role => JsJson.Str(role) == "controller") && rolesA.Count == rolesB.Count &&
      rolesA.All(role => rolesB.Any(other => JsJson.Str(other) == JsJson.Str(role))) &&
      JsJson.Str(a["publicKeySpkiBase64"]) == JsJson.Str(b["publicKeySpkiBase64"]) &&
      JsJson.Str(a["publicKeyFingerprintSha256"]) == JsJson.Str(b["publicKeyFingerprintSha256"]);
  }
  /// <summary>
  /// A missing or non-array "devices" yields nothing, and non-object entries are skipped.
  /// </summary>
  private static IEnumerable<JsonObject> Devices(JsonObject? directory) =>
    directory?["devices"] is JsonArray devices ? devices.OfType<JsonObject>() : [];
  private static bool IsHost(JsonObject device) =>
    device["roles"] is JsonArray roles && roles.Any(role => JsJson.Str(role) == "host");
}
