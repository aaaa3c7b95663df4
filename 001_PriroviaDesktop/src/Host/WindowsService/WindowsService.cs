/*
 * Enrolls and retires a Windows host service through a native bootstrap executable, and maps
 * startup failure reasons to process exit codes. Enable and Disable both require a packaged win32
 * build that is still current. They query the bootstrap one command at a time, open a journal
 * keyed by account, device id and key fingerprint, and then drive a sequenced request/reply
 * machine. Enable either recovers a journaled enrollment or runs a fresh one, while Disable needs
 * a journaled enrollment and must see recovery come back "fresh". EmbeddedHostRecoveryExit turns
 * failure strings into kind names and those kinds into the fixed exit codes 75 to 84.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.WindowsService;

public static class WindowsHostServiceEnrollment {
    /// <summary>
    /// Resolves to an absolute path under the "native" folder of resourcesPath.
    /// </summary>
    public static string BootstrapExecutable(string resourcesPath) => Path.GetFullPath(
        Path.Combine(resourcesPath, "native", "prirovia-windows-installer-bootstrap.exe"));

    /// <summary>
    /// Runs the executable with a single argument and returns its stdout as UTF-8. A shared
    /// 8-second budget covers waiting for exit and both stream copies.
    /// </summary>
    public static async Task<string> ExecFile(string executable, string command) {
        var child = new ProcessPrivateChild(executable, [command]);
        // Closing stdin straight away gives the child end-of-input; errors from closing are
        // ignored.
        try { child.Stdin.Dispose(); } catch { }
        using var timeout = new CancellationTokenSource(8000);
        try {
            var stdout = new MemoryStream();
            var copy = child.Stdout.CopyToAsync(stdout, timeout.Token);
            // Stderr is read into Stream.Null so the child cannot stall on a full stderr pipe.
            var drain = child.Stderr.CopyToAsync(Stream.Null, timeout.Token);
            var code = await child.Exited.WaitAsync(timeout.Token);
            await Task.WhenAll([copy, drain]).WaitAsync(timeout.Token);
            // This throw is also caught below, so a nonzero exit, more than 4096 bytes of output,
            // a timeout or any other failure all kill the child and end up as the same
            // "enrollment-native-unavailable" error.
            if (code != 0 || stdout.Length > 4096) throw new InvalidOperationException("enrollment-native-unavailable");
            return Encoding.UTF8.GetString(stdout.ToArray());
        } catch {
            child.Kill();
            throw new InvalidOperationException("enrollment-native-unavailable");
        }
    }

    /// <summary>
    /// Accepts only the installer contract type whose payload flag hostServiceEnrollmentEnabled
    /// reads as true.
    /// </summary>
    static bool Contract(JsonNode? contract) =>
        HostJs.Is(contract?["type"], "prirovia.windows-installer-transaction.contract") &&
        JsJson.Bool(contract?["payload"]?["hostServiceEnrollmentEnabled"]) == true;
    /// <summary>
    /// Yields the generation string only when the type matches, systemMutation is false and
    /// generation is a JSON value rather than an object or array. Otherwise it yields null, which
    /// callers treat as not-started.
    /// </summary>
    static string? Snapshot(JsonNode? snapshot) =>
        HostJs.Is(snapshot?["type"], "prirovia.generation-snapshot") &&
        JsJson.Bool(snapshot?["systemMutation"]) == false && snapshot?["generation"] is JsonValue
            ? JsJson.Str(snapshot["generation"]) : null;

    public static async Task<string> Enable(WindowsHostServiceEnrollmentOptions options) {
        if (!options.Packaged || options.Platform != "win32" || !options.IsCurrent()) return "not-started";
        var executable = BootstrapExecutable(options.ResourcesPath);
        // An injected RunQuery replaces the real process launch.
        var run = options.RunQuery ?? ExecFile;
        async Task<JsonNode?> Native(string command) {
            string text;
            // Runner failures become one fixed error, but JSON parse errors pass through
            // unwrapped. Both happen before the try below, so they propagate out of Enable.
            try { text = await run(executable, command); } catch { throw new InvalidOperationException("enrollment-native-unavailable"); }
            return JsJson.Parse(text);
        }
        if (!Contract(await Native("contract"))) return "not-started";
        var generation = Snapshot(await Native("generation-snapshot"));
        if (generation is null) return "not-started";
        // The deep clone gives the enrollment its own identity, so later changes to
        // options.Identity do not reach it.
        var identity = (JsonObject)options.Identity.DeepClone();
        var journal = await HostServiceEnrollmentJournal.Open(options.UserData, options.AccountId,
            JsJson.Str(identity["deviceId"])!, JsJson.Str(identity["publicKeyFingerprintSha256"])!);
        // Currency is checked again because the journal open above is asynchronous.
        if (!options.IsCurrent()) return "not-started";
        WindowsHostServiceEnrollmentMachine? machine = null;
        int machineSequence = 0;
        // The machine is created on the first request, not before. Every request gets the next
        // sequence number starting at 1, and ParseReply checks the reply against that number.
        async Task<JsonObject?> Request(string operation, JsonNode? payload) {
            if (!options.IsCurrent()) throw new InvalidOperationException("enrollment-retired");
            machine ??= (options.CreateMachine ?? ((exe, build) => new WindowsHostServiceEnrollmentMachine(exe, build, null)))(executable, generation);
            var current = ++machineSequence;
            var reply = await machine.Request(JsJson.Stringify(new JsonObject { ["operation"] = operation, ["payload"] = payload?.DeepClone(), ["sequence"] = current }));
            return HostServiceEnrollment.ParseReply(reply, current);
        }
        // Relays a logical message from HostServiceEnrollment through Request. The machine sees
        // the local sequence, and the reply is relabelled with the caller's sequence. For example,
        // if three machine requests were already made, a logical sequence 1 goes out as 4 and
        // comes back marked 1.
        async Task<JsonNode?> NativeRecovery(string text) {
            var logical = (JsonObject)JsJson.Parse(text)!;
            var reply = (JsonObject)(await Request(JsJson.Str(logical["operation"])!, logical["payload"]))!.DeepClone();
            reply["sequence"] = logical["sequence"]!.DeepClone();
            return reply;
        }
        Task<JsonObject> Register(JsonObject certificate) => options.Register(identity, certificate);
        Task Cancel(JsonObject certificate) => options.Cancel(identity, certificate);
        var ports = new HostServiceEnrollmentPorts {
            IsCurrent = options.IsCurrent, SignOwnerPayload = options.Sign,
            PersistRecovery = journal.Persist, Clock = options.Clock, Wait = options.Wait,
            Machine = NativeRecovery, Register = Register, Cancel = Cancel
        };
        var now = options.Clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        string result;
        try {
            if (journal.Recovery() is { } recovery) {
                // The instance is discarded; if the constructor rejects the journaled recovery,
                // the throw lands in the catch below.
                new HostServiceEnrollment(identity, options.AccountId, options.SignalOrigin, ports, recovery); // revalidate
                // Retires the certificate when a renewal window is set and the expiry is no
                // further away than that window. For example, with an expiry 10 minutes ahead and
                // a 900000 ms window, 600000 <= 900000, so renew is true.
                var renew = options.RenewWithinMs > 0 &&
                    JsJson.Str(recovery["certificate"]?["payload"]?["expiresAt"]) is { } expires &&
                    JsDate.Parse(expires) - now() <= options.RenewWithinMs;
                // When recovery reports "enabled", the machine session is finished. Otherwise a
                // fresh enrollment runs from journal.Recovery() read again, so it sees whatever
                // Recover left behind, including a reset.
                if (await HostServiceEnrollmentRecovery.Recover(new HostServiceEnrollmentRecovery.Options {
                    Recovery = recovery, Identity = identity, AccountId = options.AccountId, SignalOrigin = options.SignalOrigin,
                    NowMs = now(), IsCurrent = options.IsCurrent, Retire = renew, Request = Request, Cancel = ports.Cancel,
                    Reset = journal.ResetAfterRetirement
                }) == "enabled") {
                    await Request("finish", null);
                    result = "enabled";
                } else {
                    result = await new HostServiceEnrollment(identity, options.AccountId, options.SignalOrigin, ports, journal.Recovery()).Run();
                }
            } else {
                result = await new HostServiceEnrollment(identity, options.AccountId, options.SignalOrigin, ports, null).Run();
            }
        } catch {
            result = "recovery-required";
        }
        // A failed Close overrides any result, including "enabled".
        try { if (machine is not null) await machine.Close(); } catch { return "recovery-required"; }
        return result;
    }

    /// <summary>
    /// Retires an existing enrollment. With no journaled recovery there is nothing to retire, and
    /// it returns "not-started".
    /// </summary>
    public static async Task<string> Disable(WindowsHostServiceEnrollmentOptions options) {
        if (!options.Packaged || options.Platform != "win32" || !options.IsCurrent()) return "not-started";
        var executable = BootstrapExecutable(options.ResourcesPath);
        var journal = await HostServiceEnrollmentJournal.Open(options.UserData, options.AccountId,
            JsJson.Str(options.Identity["deviceId"])!, JsJson.Str(options.Identity["publicKeyFingerprintSha256"])!);
        if (journal.Recovery() is not { } recovery || !options.IsCurrent()) return "not-started";
        var run = options.RunQuery ?? ExecFile;
        // Unlike Enable, this step neither checks the contract nor wraps runner or parse errors,
        // which therefore propagate to the caller.
        var staleGeneration = Snapshot(JsJson.Parse(await run(executable, "generation-snapshot")));
        if (staleGeneration is null) return "not-started";
        // Here the machine is created eagerly, because a recovery is known to exist.
        var machine = (options.CreateMachine ?? ((exe, build) => new WindowsHostServiceEnrollmentMachine(exe, build, null)))(executable, staleGeneration);
        var sequence = 0;
        async Task<JsonObject?> Request(string operation, JsonNode? payload) {
            if (!options.IsCurrent()) throw new InvalidOperationException("enrollment-retired");
            var current = ++sequence;
            var reply = await machine.Request(JsJson.Stringify(new JsonObject {
                ["operation"] = operation, ["payload"] = payload?.DeepClone(), ["sequence"] = current
            }));
            return HostServiceEnrollment.ParseReply(reply, current);
        }
        var now = options.Clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        try {
            // Retirement counts only when Recover returns "fresh"; any other outcome is treated as
            // unconfirmed.
            if (await HostServiceEnrollmentRecovery.Recover(new HostServiceEnrollmentRecovery.Options {
                Recovery = recovery, Identity = options.Identity, AccountId = options.AccountId, SignalOrigin = options.SignalOrigin,
                NowMs = now(), IsCurrent = options.IsCurrent, Retire = true, Request = Request,
                Cancel = certificate => options.Cancel(options.Identity, certificate), Reset = journal.ResetAfterRetirement
            }) != "fresh") throw new InvalidOperationException("enrollment-retirement-unconfirmed");
            await Request("finish", null);
            // A failed Close here makes the result "recovery-required". The finally block closes
            // again with errors ignored, which also covers the paths that never reach this line.
            await machine.Close();
            return "disabled";
        } catch {
            return "recovery-required";
        } finally {
            try { await machine.Close(); } catch { }
        }
    }
}

/// <summary>
/// Fixed process exit codes for each recovery kind. ByKind maps the kind names produced by
/// PackageKind and StartupKind to these codes.
/// </summary>
public static class EmbeddedHostRecoveryExit {
    public const int IdentityRetired = 75;
    public const int ServiceNotReadyRetired = 76;
    public const int OwnershipLostRetired = 77;
    public const int RetirementUnconfirmed = 78;
    public const int StartupComponentRetired = 79;
    public const int StartupTimeoutRetired = 80;
    public const int StartupRefusedRetired = 81;
    public const int StartupFilesRetired = 82;
    public const int StartupPermissionsRetired = 83;
    public const int StartupSecurityRetired = 84;
    public static readonly IReadOnlyDictionary<string, int> ByKind = new Dictionary<string, int>(StringComparer.Ordinal) {
        ["identityRetired"] = IdentityRetired, ["serviceNotReadyRetired"] = ServiceNotReadyRetired,
        ["ownershipLostRetired"] = OwnershipLostRetired, ["retirementUnconfirmed"] = RetirementUnconfirmed,
        ["startupComponentRetired"] = StartupComponentRetired, ["startupTimeoutRetired"] = StartupTimeoutRetired,
        ["startupFilesRetired"] = StartupFilesRetired, ["startupPermissionsRetired"] = StartupPermissionsRetired,
        ["startupSecurityRetired"] = StartupSecurityRetired, ["startupRefusedRetired"] = StartupRefusedRetired
    };
    /// <summary>
    /// Sorts the bootstrap's package failure reasons into permissions, files, security or component
    /// kinds; any other reason yields null.
    /// </summary>
    internal static string? PackageKind(string reason) => reason switch {
        "service-owner-package-access-denied" or "service-owner-package-local-fixed-drive-required" or
        "service-owner-package-acl-invalid" or "service-owner-package-acl-unavailable" or
        "service-owner-package-acl-unsupported" or "service-owner-package-writable" or
        "service-owner-package-registry-acl-unavailable" => "startupPermissionsRetired",
        "service-owner-package-embedded-signature-invalid" or "service-owner-package-entry-limit" or
        "service-owner-package-host-fuses-unsafe" or "service-owner-package-host-missing" or
        "service-owner-package-host-too-large" or "service-owner-package-layout-invalid" or
        "service-owner-package-reparse-denied" or "service-owner-package-native-host-unsafe" or
        "service-owner-package-missing" or "service-owner-package-packaged-path-unavailable" or
        "service-owner-package-exact-file-identity-mismatch" or "service-owner-package-expected-image-path-invalid" or
        "service-owner-package-publisher-certificate-not-allowed" => "startupFilesRetired",
        "service-owner-package-security-blocked" => "startupSecurityRetired",
        "service-owner-package-file-identity-query-failed" or "service-owner-package-process-image-query-failed" or
        "service-owner-package-wintrust-state-unavailable" or "service-owner-package-read-failed" or
        "service-owner-package-invalid-process" or "service-owner-package-image-open-failed" or
        "service-owner-package-signer-provider-unavailable" or "service-owner-package-wintrust-state-close-failed" or
        "service-owner-package-host-read-failed" or "service-owner-package-process-open-failed" or
        "service-owner-package-publisher-allowlist-not-configured" or "service-owner-package-signer-certificate-hash-failed" or
        "service-owner-package-signer-certificate-unavailable" or "service-owner-package-unsupported-platform" or
        "service-owner-package-wintrust-unavailable" => "startupComponentRetired",
        _ => null
    };
    /// <summary>
    /// Checks run in order: a not-ready service wins, no failure gives null, then the security
    /// block, then a known package reason after "owner-exit ", then component, then timeout, and
    /// anything else counts as refused. For example, "owner-exit service-owner-package-writable"
    /// becomes startupPermissionsRetired, which is exit code 83.
    /// </summary>
    public static string? StartupKind(bool serviceNotReady, string? failure) {
        if (serviceNotReady) return "serviceNotReadyRetired";
        if (failure is null) return null;
        if (failure == "owner-launch-security-blocked") return "startupSecurityRetired";
        const string prefix = "owner-exit ";
        // A suffix that PackageKind does not know, such as "service-owner-read-timeout", falls
        // through to the later checks; that one reaches startupTimeoutRetired, which is 80.
        if (failure.StartsWith(prefix, StringComparison.Ordinal) && PackageKind(failure[prefix.Length..]) is { } packageKind) return packageKind;
        // The bare "owner-exit service-owner-package" has no match in PackageKind, so it is caught
        // here as a component failure.
        if (failure is "contract-unavailable" or "contract-invalid" or "owner-launch-failed" or
            "owner-exit service-owner-package") return "startupComponentRetired";
        if (failure == "owner-exit other") return "startupComponentRetired";
        if (failure is "owner-timeout" or "owner-exit service-owner-read-timeout") return "startupTimeoutRetired";
        return "startupRefusedRetired";
    }
}
