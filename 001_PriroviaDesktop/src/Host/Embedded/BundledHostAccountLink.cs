/*
 * Connects a bundled host child process to account enrollment. AttachChild wraps the inherited
 * pipe pair in a channel client and registers it with the enrollment, first closing and detaching
 * any earlier channel. ChildEnded tears down the current channel, and SyncAccount passes sign-in
 * or session end to the enrollment. DesktopAccountOwnerAccount adapts the desktop account service
 * to the owner-account interface, and the records and options class carry values between these
 * calls.
 */
using System.Text.Json.Nodes;
using Prirovia.Desktop.Account;
using Prirovia.Desktop.Host.Authorization;
using Prirovia.Desktop.Host.Enrollment;
using Prirovia.Desktop.Kernel;
namespace Prirovia.Desktop.Host.Embedded;
public sealed class BundledHostAccountLink {
    private BundledHostAccountEnrollment enrollment;
    private System.Action<string> log;
    private HostAccountEnrollmentChannelClient channel;
    public BundledHostAccountLink(BundledHostAccountEnrollment enrollment, System.Action<string> log = null) {
        this.enrollment = enrollment;
        this.log = log;
    }
    public BundledHostAccountEnrollment Enrollment => enrollment;
    public HostAccountEnrollmentChannelClient Channel => channel;
    public void AttachChild(System.IO.Stream toHost, System.IO.Stream fromHost, System.Collections.Generic.IReadOnlyDictionary<string,double> timeouts = null) {
        // Missing or wrong-direction streams only log an event and return, so any channel already
        // attached stays in place.
        if (toHost is null || fromHost is null || !toHost.CanWrite || !fromHost.CanRead) {
            log?.Invoke("{\"event\":\"controller.bundled-host-account-channel.unavailable\",\"reason\":\"inherited-pipe-missing\"}");
            return;
        }
        var old = channel;
        // The field is cleared before Close, so if the old client's close callback runs, its
        // ReferenceEquals check fails and it does not detach a second time.
        if (old is not null) { channel = null; enrollment.DetachChannel(old); old.Close(); }
        // created is declared before construction so the callbacks can capture it. The close
        // callback compares it against the field, so a replaced client that ends late cannot
        // detach the newer one.
        HostAccountEnrollmentChannelClient created = null;
        created = new HostAccountEnrollmentChannelClient(fromHost, toHost, state => enrollment.HostStateChanged(created, state), () => { if (ReferenceEquals(channel, created)) { channel = null; enrollment.DetachChannel(created); } }, timeouts);
        channel = created;
        enrollment.AttachChannel(created);
    }
    public void ChildEnded() {
        var old = channel;
        if (old is null) return;
        channel = null;
        enrollment.DetachChannel(old);
        old.Close();
    }
    public void SyncAccount(string accountId) {
        // A null account id means the session ended. Local access is ended with that reason, and
        // the returned task goes to KernelLoop.Forget instead of being awaited. Any non-null id is
        // treated as a sign-in.
        if (accountId is null) { global::Prirovia.Desktop.Kernel.KernelLoop.Forget(enrollment.EndLocalAccess("session-ended")); return; }
        enrollment.SignedIn();
    }
}
public sealed record BundledHostOwnerSessionPin(System.Func<string> AccessToken, System.Func<bool> IsPinned);
public sealed class DesktopAccountOwnerAccount : IBundledHostOwnerAccount {
    private readonly DesktopAccountService account;
    private readonly System.Func<string> accountBaseUrl;
    private readonly DesktopDeviceClaim deviceClaim;
    private readonly System.Net.Http.HttpClient http;
    public DesktopAccountOwnerAccount(DesktopAccountService service, System.Func<string> accountBaseUrl, DesktopDeviceClaim deviceClaim, System.Net.Http.HttpClient http) {
        account = service; this.accountBaseUrl = accountBaseUrl; this.deviceClaim = deviceClaim; this.http = http;
    }
    /// <summary>
    /// A null base URL from the accessor throws the not-configured contract error instead of
    /// returning null.
    /// </summary>
    public string AccountBaseUrl() => accountBaseUrl() ?? throw new AccountDeviceContractException("account-provider-not-configured", "桌面账号服务尚未配置。");
    public DesktopDeviceClaim DeviceClaim => deviceClaim;
    public System.Net.Http.HttpClient Http => http;
    public bool IsSignedInTo(string accountId) {
        var view = account.View();
        // All three conditions must hold, so an account in the middle of signing out counts as not
        // signed in even while its status still reads signed-in.
        return view.Operation != "signing-out" && view.Status == "signed-in" && view.AccountId == accountId;
    }
    public async System.Threading.Tasks.Task<BundledHostOwnerSessionPin> PinSession() {
        // The service returns two accessors, which are wrapped unchanged in the pin record.
        var (tokenAccessor, pinnedAccessor) = await account.PinOwnerSession();
        return new BundledHostOwnerSessionPin(tokenAccessor, pinnedAccessor);
    }
}
public sealed record BundledHostAccountLogoutOutcome(string Outcome, JsonObject Receipt, int CancelledActivations);
public sealed class BundledHostAccountCallOptions {
    public required string AccountId { get; init; }
    public required JsonObject HostIdentity { get; init; }
    public System.Func<JsonObject, System.Threading.Tasks.Task<string>> SignHostProof { get; init; }
    public System.Func<bool> IsCurrent { get; init; }
    public System.Threading.CancellationToken Signal { get; init; }
}
