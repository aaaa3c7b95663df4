/*
 * Resolves a leftover service enrollment intent after the process that wrote it has gone,
 * returning "enabled", "continue" or "fresh". Recover binds the intent, and its certificate if one
 * was saved, to the local identity, then reads the service status and rejects state tied to any
 * other intent. Without Retire, an unexpired committed install is kept and an unexpired
 * uncommitted one is left running. Otherwise it disables, cancels the certificate, retires and
 * resets, in that order.
 */
using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Signal;

namespace Prirovia.Desktop.Host.WindowsService;

/// <summary>
/// Recovers an authenticated service disable marker after its original process dies.
/// </summary>
/// <remarks>
/// The marker intent and its matching enrollment certificate are the recovery key.
/// Retirement disables and clears the machine before the caller erases root state.
/// </remarks>
public static class HostServiceEnrollmentRecovery
{
    public sealed class Options
    {
        public required JsonObject Recovery { get; init; }
        public required JsonObject Identity { get; init; }
        public required string AccountId { get; init; }
        public required string SignalOrigin { get; init; }
        public required double NowMs { get; init; }
        /// <summary>
        /// Checked before and after each awaited step in Recover; once it returns false, Recover
        /// throws enrollment-retired instead of acting further.
        /// </summary>
        public required Func<bool> IsCurrent { get; init; }
        /// <summary>Try to retire even an enabled same-root install, for a fresh enrollment recovery.</summary>
        public bool Retire { get; init; }
        /// <summary>
        /// Sends a named service command ("status", "disable" or "retire") with an optional payload
        /// and returns the reply object.
        /// </summary>
        public required Func<string, JsonNode?, Task<JsonObject>> Request { get; init; }
        public required Func<JsonObject, Task> Cancel { get; init; }
        public required Func<string, Task> Reset { get; init; }
    }

    public static async Task<string> Recover(Options options)
    {
        // Hands control back to the caller before the synchronous verification below runs.
        await Task.Yield();
        JsonObject recovery = options.Recovery;
        var identity = options.Identity;
        var intent = (JsonObject)recovery["intent"]!;
        // The digest identifies this intent in every status reply and is the key passed to retire
        // and Reset.
        var digest = HostServiceEnrollment.IntentDigest(intent);
        // The intent must name this device and this root key fingerprint, or recovery refuses to
        // act on it.
        if (JsJson.Str(intent["hostDeviceId"]) != JsJson.Str(identity["deviceId"])
            || JsJson.Str(intent["rootFingerprint"]) != JsJson.Str(identity["publicKeyFingerprintSha256"]))
        {
            throw new InvalidOperationException("enrollment-recovery-subject");
        }
        JsonObject? certificate = recovery["certificate"] as JsonObject;
        if (recovery["certificate"] is not null)
        {
            // Verified at the certificate's own issuedAt time, not NowMs; its expiry is compared
            // with NowMs only in the enabled check below.
            certificate = HostServiceDelegation.VerifyCertificate(
                recovery["certificate"]!,
                new HostServiceDelegation.HostRoot(
                    options.AccountId,
                    JsJson.Str(identity["deviceId"])!,
                    JsJson.Str(identity["publicKeySpkiBase64"])),
                JsDate.Parse(JsJson.Str(recovery["certificate"]!["payload"]?["issuedAt"])));
            if (JsJson.Str(certificate["payload"]!["delegationId"]) != JsJson.Str(intent["delegationId"]))
                throw new InvalidOperationException("enrollment-recovery-subject");
        }
        CurrentOrThrow();
        var status = await options.Request("status", null);
        CurrentOrThrow();
        // A different intent digest, or an installed digest with no intent at all, means the
        // service holds another enrollment, which recovery must not touch.
        if (status["intentDigestSha256"] != null && JsJson.Str(status["intentDigestSha256"]) != digest)
            throw new InvalidOperationException("enrollment-foreign-intent");
        if (status["intentDigestSha256"] == null && status["installedDigestSha256"] != null)
            throw new InvalidOperationException("enrollment-foreign-state");
        var disabled = JsJson.Bool(status["disabled"]) == true;
        var committed = JsJson.Bool(status["committed"]) == true;
        if (!options.Retire && !disabled && committed
            && certificate is not null
            && JsDate.Parse(JsJson.Str(certificate["payload"]!["expiresAt"])) > options.NowMs)
        {
            // The installed digest must equal the SHA-256 of the enrollment this process would
            // serialize now, tying the committed install to this certificate.
            var installedJson = HostServiceOwnerClient.SerializeMachineEnrollment(
                options.SignalOrigin,
                identity,
                certificate,
                options.AccountId,
                options.NowMs);
            if (JsJson.Str(status["installedDigestSha256"]) != HostServiceEnrollment.Sha256Hex(installedJson))
                throw new InvalidOperationException("enrollment-recovery-commit-mismatch");
            return "enabled";
        }
        if (!options.Retire && !disabled && !committed
            && JsJson.Num(intent["expiresAtMs"]) > options.NowMs)
        {
            return "continue";
        }
        // Disable only when the service still holds this intent enabled; an already disabled or
        // empty service goes straight to cancel and retire.
        if (JsJson.Str(status["intentDigestSha256"]) == digest && !disabled)
        {
            var stopped = await options.Request("disable", null);
            if (JsJson.Bool(stopped["disabled"]) != true || JsJson.Str(stopped["intentDigestSha256"]) != digest)
                throw new InvalidOperationException("enrollment-stop-unconfirmed");
        }
        CurrentOrThrow();
        if (certificate is not null)
            await options.Cancel(certificate);
        CurrentOrThrow();
        var retired = await options.Request("retire", new JsonObject { ["intentDigestSha256"] = digest });
        CurrentOrThrow();
        // Retirement counts only when the reply shows no intent, install or receipt and both flags
        // false.
        if (retired["intentDigestSha256"] != null || retired["installedDigestSha256"] != null
            || retired["receipt"] != null || JsJson.Bool(retired["disabled"]) != false
            || JsJson.Bool(retired["committed"]) != false)
        {
            throw new InvalidOperationException("enrollment-retirement-unconfirmed");
        }
        // Local state is reset only after the service has confirmed retirement.
        await options.Reset(digest);
        CurrentOrThrow();
        return "fresh";

        void CurrentOrThrow()
        {
            if (!options.IsCurrent()) throw new InvalidOperationException("enrollment-retired");
        }
    }
}
