/*
 * Adapts the desktop account service into the host-service settings account and the kernel
 * directory interfaces. View and directory refresh pass straight through to the service.
 * Registration and cancellation each build a fresh owner client through Client, which requires the
 * account to be signed in as the certificate payload's account before any request is made.
 */
using System.Net.Http;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Account;
using Prirovia.Desktop.Kernel;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.WindowsService;

public sealed class DesktopHostServiceSettingsAccount : IHostServiceSettingsAccount, IDesktopKernelDirectoryService
{
	private readonly DesktopAccountService service;
	/// <summary>
	/// Invoked on each client build rather than read once, so the origin reflects the current
	/// setting at the time of the operation.
	/// </summary>
	private readonly Func<string?> accountBaseUrl;
	private readonly HttpMessageHandler? fetch;
	public DesktopHostServiceSettingsAccount(DesktopAccountService service, Func<string?> accountBaseUrl, HttpMessageHandler? fetch = null)
	{ this.service = service; this.accountBaseUrl = accountBaseUrl; this.fetch = fetch; }
	public DesktopAccountView View() => service.View();
	public Task<DesktopAccountView> RefreshDirectory() => service.RefreshDirectory();
	public async Task<JsonObject> RegisterHostServiceDelegation(JsonObject identity, JsonObject certificate, CancellationToken signal, Action<string>? onDiagnostic)
	{ var client = await Client(identity, certificate, onDiagnostic); return await client.Enroll(certificate, signal); }
	public async Task CancelHostServiceEnrollment(JsonObject identity, JsonObject certificate, CancellationToken signal, Action<string>? onDiagnostic)
	{ var client = await Client(identity, certificate, onDiagnostic); await client.Cancel(certificate, signal); }
	/// <summary>
	/// True only when the view reports "signed-in" and its account id equals a non-null accountId;
	/// a certificate whose payload has no account id never matches.
	/// </summary>
	private bool SignedInTo(string? accountId)
	{ var view = service.View(); return view is not null && view.Status == "signed-in" && accountId is not null && view.AccountId == accountId; }
	private async Task<HostServiceOwnerClient> Client(JsonObject identity, JsonObject certificate, Action<string>? onDiagnostic)
	{
		var accountId = JsJson.Str(certificate["payload"]?["accountId"]);
		var origin = SignedInTo(accountId) ? accountBaseUrl() : null;
		if (origin is null) throw new InvalidOperationException("host-service-owner-operation-failed");
		// The pinned session yields two delegates, the access token and whether the pin still
		// holds. The client's IsCurrent combines that pin with a fresh sign-in check, so a
		// sign-out or account switch during the operation makes the client stale.
		var (accessToken, isPinned) = await service.PinOwnerSession();
		return new HostServiceOwnerClient(new HostServiceOwnerClient.Options
		{
			AccountOrigin = origin, Identity = identity, AccountId = accountId,
			AccessToken = () => Task.FromResult(accessToken()), IsCurrent = () => isPinned() && SignedInTo(accountId),
			Fetch = fetch, OnDiagnostic = onDiagnostic
		});
	}
}
