/*
 * Creates a settings owner bound to one account and a controller identity. It must be authorized
 * for a single Windows host device before it can register or cancel a host-service delegation.
 * Authorize refreshes the account directory and fixes a window authority for that host. After
 * that, Register and Cancel check the identity against the authority both before and after the
 * account call, so a sign-out or directory change during the request raises the same unavailable
 * error.
 */
using System.Text.Json.Nodes;
using Prirovia.Desktop.Account;
using Prirovia.Desktop.Kernel;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.WindowsService;

public static class HostServiceSettingsOwner
{
	/// <summary>
	/// The controller identity is deep-cloned so later changes by the caller do not reach the
	/// owner.
	/// </summary>
	public static IHostServiceSettingsOwner Create(IHostServiceSettingsAccount account, string accountId,
		JsonObject controllerIdentity, Func<bool> isCurrent, Action<string>? onDiagnostic = null) =>
		new Owner(account, accountId, (JsonObject)controllerIdentity.DeepClone(), isCurrent, onDiagnostic);
	/// <summary>
	/// Requires a roles array with exactly one entry equal to "host"; ["host","controller"] or a
	/// missing array fails.
	/// </summary>
	private static bool SingleHostRole(JsonObject identity) =>
		identity["roles"] is JsonArray roles && roles.Count == 1 && JsJson.Str(roles[0]) == "host";

	private sealed class Owner : IHostServiceSettingsOwner
	{
		private readonly IHostServiceSettingsAccount account;
		private readonly string id;
		private readonly JsonObject controller;
		private readonly Func<bool> isCurrent;
		private readonly Action<string>? onDiagnostic;
		/// <summary>
		/// Null until Authorize succeeds; Authorize refuses to run when it is already set, so it is
		/// assigned at most once.
		/// </summary>
		private DesktopKernelWindowAuthority? authority;

		public Owner(IHostServiceSettingsAccount account, string accountId, JsonObject controllerIdentity,
			Func<bool> isCurrent, Action<string>? onDiagnostic)
		{
			this.account = account;
			id = accountId;
			controller = controllerIdentity;
			this.isCurrent = isCurrent;
			this.onDiagnostic = onDiagnostic;
		}
		public string AccountId => id;
		public bool IsCurrent()
		{
			var view = account.View();
			// Before authorization only the caller's check and the sign-in are needed. After it,
			// an error code is tolerated only while the view is "refreshing", and the authority
			// must still accept the view and the controller.
			return isCurrent() && view.Status == "signed-in" && view.AccountId == id &&
				(authority is null || ((view.Operation == "refreshing" || view.ErrorCode is null) && authority.IsCurrent(view, controller)));
		}
		private static InvalidOperationException Unavailable() => new("host-service-settings-owner-unavailable");
		private void RequireHost(JsonObject identity)
		{
			if (!IsCurrent() || authority is null ||
				JsJson.Str(identity["platform"]) != "windows" || !SingleHostRole(identity) ||
				JsJson.Str(authority.Host["deviceId"]) != JsJson.Str(identity["deviceId"]) ||
				JsJson.Str(authority.Host["publicKeySpkiBase64"]) != JsJson.Str(identity["publicKeySpkiBase64"]) ||
				JsJson.Str(authority.Host["publicKeyFingerprintSha256"]) != JsJson.Str(identity["publicKeyFingerprintSha256"]))
				throw Unavailable();
		}
		public async Task Authorize(JsonObject identity)
		{
			if (!IsCurrent() || authority is not null || JsJson.Str(identity["platform"]) != "windows" ||
				!SingleHostRole(identity)) throw Unavailable();
			// IsCurrent is checked again after the await because the sign-in may have changed
			// while the directory refreshed.
			var view = await DesktopKernelDirectoryRefresh.RefreshAsync(account);
			if (!IsCurrent()) throw Unavailable();
			var attempt = new DesktopKernelWindowAuthority(view, id, controller, JsJson.Str(identity["deviceId"]));
			if (JsJson.Str(attempt.Host["platform"]) != "windows" || !SingleHostRole(attempt.Host) ||
				JsJson.Str(attempt.Host["publicKeySpkiBase64"]) != JsJson.Str(identity["publicKeySpkiBase64"]) ||
				JsJson.Str(attempt.Host["publicKeyFingerprintSha256"]) != JsJson.Str(identity["publicKeyFingerprintSha256"]))
				throw Unavailable();
			// Stored only after the directory's host record matches the platform, single host role
			// and both key fields; RequireHost then also compares the device id.
			authority = attempt;
			RequireHost(identity);
		}
		public async Task<JsonObject> Register(JsonObject identity, JsonObject certificate,
			CancellationToken signal) { RequireHost(identity); var result = await account.RegisterHostServiceDelegation(identity, certificate, signal, onDiagnostic); RequireHost(identity); return result; }
		public async Task Cancel(JsonObject identity, JsonObject certificate, CancellationToken signal)
		{ RequireHost(identity); await account.CancelHostServiceEnrollment(identity, certificate, signal, onDiagnostic); RequireHost(identity); }
	}
}
