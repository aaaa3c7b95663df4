/*
 * Runs one host-service settings operation on a packaged Windows install. "read" returns the
 * current service state once the basic checks pass. Any other operation first takes host network
 * ownership and authorizes the host identity, then enables (for "enable") or disables, and finally
 * polls the service state until it matches the status the enrollment returned. Between steps, the
 * local Attached check confirms the context, epoch, trust object and identity are unchanged, and
 * any drift yields "unavailable".
 */
using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.WindowsService;

public sealed class HostServiceSettingsPerformer
{
	public sealed class Options
	{
		public required bool Packaged { get; init; }
		public bool Windows { get; init; } = OperatingSystem.IsWindows();
		public required Func<bool> ShutdownStarted { get; init; }
		public required Func<IHostServiceTrust?> Trust { get; init; }
		public required Func<long> Epoch { get; init; }
		public required Func<string> ServiceState { get; init; }
		public required Func<Task> RequireHostNetworkOwnership { get; init; }
		public required string ResourcesPath { get; init; }
		public required string UserData { get; init; }
		public string SignalOrigin { get; init; } = "https://signal.example";
		public Func<WindowsHostServiceEnrollmentOptions, Task<string>>? Enable { get; init; }
		public Func<WindowsHostServiceEnrollmentOptions, Task<string>>? Disable { get; init; }
		public Func<int, Task>? Delay { get; init; }
		public double? RenewWithinMs { get; init; }
	}
	private readonly Options options;
	public HostServiceSettingsPerformer(Options options) { this.options = options; }
	public async Task<string> Perform(string operation, HostServiceSettingsContext context)
	{
		if (!options.Windows || !options.Packaged) return "unsupported";
		if (options.ShutdownStarted() || !context.IsCurrent()) return "unavailable";
		var trust = options.Trust(); var identity = trust?.Identity;
		if (trust is null || identity is null) return "unavailable";
		var accountId = context.AccountId;
		var epoch = options.Epoch();
		// The trust must be the very same instance captured at the start, not just an equal one,
		// and its device id and fingerprint must still match the captured identity.
		bool Attached() => context.IsCurrent() && !options.ShutdownStarted() && options.Epoch() == epoch &&
			ReferenceEquals(options.Trust(), trust) &&
			JsJson.Str(trust.Identity?["deviceId"]) == JsJson.Str(identity["deviceId"]) &&
			JsJson.Str(trust.Identity?["publicKeyFingerprintSha256"]) == JsJson.Str(identity["publicKeyFingerprintSha256"]);
		if (operation == "read") return options.ServiceState();
		await options.RequireHostNetworkOwnership();
		if (!Attached()) return "unavailable";
		await context.Authorize(identity);
		if (!Attached()) return "unavailable";
		// RenewWithinMs defaults to 30 days in milliseconds: 30 × 24 × 60 × 60 × 1000 =
		// 2,592,000,000.
		var enrollmentOptions = new WindowsHostServiceEnrollmentOptions
		{
			Packaged = options.Packaged,
			ResourcesPath = options.ResourcesPath,
			UserData = options.UserData,
			Identity = identity,
			AccountId = accountId,
			SignalOrigin = options.SignalOrigin,
			Register = (host, certificate) => context.RegisterHostServiceDelegation(host, certificate),
			Cancel = (host, certificate) => context.CancelHostServiceEnrollment(host, certificate),
			Sign = trust.SignDevicePayload,
			IsCurrent = Attached,
			RenewWithinMs = options.RenewWithinMs ?? 30.0 * 24 * 60 * 60 * 1000
		};
		// Every operation other than "enable" that reaches this point is treated as a disable.
		Func<WindowsHostServiceEnrollmentOptions, Task<string>> perform = operation == "enable"
			? options.Enable ?? WindowsHostServiceEnrollment.Enable
			: options.Disable ?? WindowsHostServiceEnrollment.Disable;
		// A status of "recovery-required" is passed through unchanged. "not-started" maps to
		// "unavailable". Any other status is awaited in the service state.
		var status = await perform(enrollmentOptions);
		if (!Attached()) return "unavailable";
		if (status == "recovery-required") return "recovery-required";
		if (status == "not-started") return "unavailable";
		// Polls up to 20 times at 250 ms, about 5 seconds in total, and stops early if Attached
		// turns false; a state that never matches ends as "unavailable".
		for (var attempt = 0; attempt < 20 && Attached(); ++attempt)
		{
			if (options.ServiceState() == status) return status;
			await (options.Delay?.Invoke(250) ?? Task.Delay(250));
		}
		return "unavailable";
	}
}
