/*
 * Runs the host side of remote desktop sessions on a session kernel. It launches a media-lane
 * kernel process with its host client, can add a terminal lane and a background preview lane, and
 * wires each client's callbacks to local input, display and source selection, power, privacy
 * screen, clipboard and terminal services. Start claims a recovery ticket keyed by account epoch,
 * device id and key fingerprint. After each asynchronous step it rechecks the ticket and retires
 * what that ticket owns once the ticket is no longer valid. Retire detaches every lane's client
 * and media from the fields and chains their teardown onto the previous retirement, which the next
 * Start waits on. The callbacks built in ClientOptions share mutable fields such as selection,
 * selectedDisplay, keyboardOwner and controllerOwner, so they read whatever the latest Start
 * installed.
 */
namespace Prirovia.Desktop.Host;

using System.Text.Json.Nodes;
using System.Threading;
using Prirovia.Desktop.Account;
using Prirovia.Desktop.Host.Authorization;
using Prirovia.Desktop.Host.Input;
using Prirovia.Desktop.Host.Kernel;
using Prirovia.Desktop.Host.Lan;
using Prirovia.Desktop.Host.LoginScreen;
using Prirovia.Desktop.Host.Power;
using Prirovia.Desktop.Host.Privacy;
using Prirovia.Desktop.Host.Service;
using Prirovia.Desktop.Host.Preview;
using Prirovia.Desktop.Host.Signaling;
using Prirovia.Desktop.Host.Terminal;
using Prirovia.Desktop.Host.Trust;
using Prirovia.Desktop.Kernel;
using Prirovia.Desktop.Media;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Session;
using Prirovia.Desktop.Signal;

public sealed class HostRuntime : IAsyncDisposable
{
	/// <summary>
	/// Bounds every wait on retirement. Start awaits the pending retirement through WaitAsync with
	/// this limit, so a teardown that faults or runs longer than seven seconds makes Start throw
	/// before it claims a ticket.
	/// </summary>
	private static readonly TimeSpan RetirementWait = TimeSpan.FromSeconds(7);

	private readonly HostRuntimeOptions options;
	/// <summary>
	/// Read only by the CursorState callback of the media lane, after the requested source id and
	/// epoch have been checked against the current selection.
	/// </summary>
	private readonly WindowsCursorState cursorState = new();
	/// <summary>
	/// Holds the recovery ticket lifecycle; its restart callback re-runs Start with whatever epoch
	/// and scope the latest Start stored.
	/// </summary>
	private readonly SessionKernelHostRecovery recovery;
	private readonly WindowsHostInput input;
	private readonly HostRemotePower power;
	private readonly HostPrivacyScreen privacy;
	private readonly PublicSignalAuthenticatedClient signal;
	private HostLanDiscovery? lan;
	/// <summary>
	/// Lane media objects are stored through OwnBeforeLaunch before the process launches, so Retire
	/// can reach them even when a start fails partway; Retire sets all three back to null.
	/// </summary>
	private SessionKernelProcessMedia? media;
	private SessionKernelProcessMedia? terminalMedia;
	private SessionKernelProcessMedia? previewMedia;
	/// <summary>
	/// Host clients per lane; the public Client, TerminalClient and PreviewClient getters and the
	/// Started flag read these fields directly.
	/// </summary>
	private SessionKernelHostClient? client;
	private SessionKernelHostClient? terminalClient;
	private SessionKernelHostClient? previewClient;
	private PreviewPortCatalog? previewCatalog;
	private WindowsKernelInput? kernelInput;
	private RemoteTerminalService? terminals;
	/// <summary>
	/// Rebuilt on each Start; many callbacks dereference it with the null-forgiving operator, so
	/// they assume Start has got past its construction.
	/// </summary>
	private KernelSourceSelection<InputSource>? selection;
	private WindowsDisplayCatalog? displayCatalog;
	/// <summary>
	/// Monitor chosen through SelectDisplay. It is cleared on a new Start, a desktop replacement
	/// and session close, and input resolution and ApplyInput consult it.
	/// </summary>
	private WindowsDisplayCatalog.Choice? selectedDisplay;
	private KernelApplicationFraming? applications;
	private ISessionKernelRecoveryTicket? ticket;
	/// <summary>
	/// Owner string "kernel:id:generation" of the last session that applied input; its pressed keys
	/// are released on source change, source close and session close.
	/// </summary>
	private string? keyboardOwner;
	/// <summary>
	/// Device id of the last controller that applied input, composition or clipboard; session close
	/// releases remote controller control for it.
	/// </summary>
	private string? controllerOwner;
	private long epoch = 1;
	/// <summary>
	/// Stored by Start together with epoch so the recovery restart callback reuses the same scope
	/// predicate.
	/// </summary>
	private Func<bool> scopeCurrent = () => true;
	/// <summary>
	/// Chain of pending teardowns built by Retire; starts completed so the first Start does not
	/// wait.
	/// </summary>
	private Task retirement = Task.CompletedTask;

	/// <summary>
	/// Media is the full desktop lane; Terminal and Preview are treated as auxiliary in
	/// ClientOptions and get only a subset of handlers.
	/// </summary>
	private enum Lane
	{
		Media,
		Terminal,
		Preview
	}

	public HostRuntime(HostRuntimeOptions options)
	{
		this.options = options;
		// The lambda reads epoch and scopeCurrent when recovery fires, not when the constructor
		// runs, so a restart always uses the values from the most recent Start.
		recovery = new SessionKernelHostRecovery(() => Start(epoch, scopeCurrent),
			null,
			options.OnDiagnostic);
		// Unless a caller supplies input, the default runs privileged exactly when a login screen
		// is configured, and resolves the helper path lazily on each use.
		input = options.Input ?? new WindowsHostInput(new WindowsHostInputOptions
		{
			HelperPath = () => options.HelperPath,
			Log = options.Log,
			PrivilegedInput = options.LoginScreen,
			Privileged = options.LoginScreen != null
		});
		privacy = new HostPrivacyScreen(
			options.PrivacyScreen ?? new WindowsPrivacyScreen(), null);
		// Power commands run through the input helper, and the last callback closes any open
		// composition on the kernel input current at that moment.
		power = new HostRemotePower(
			(args, allowed) => input.Helper.Run(args, allowed),
			options.UserDataRoot,
			() => kernelInput?.CloseComposition());
		HttpClient fetchClient;
		// A caller-provided handler is not disposed with the client, and the infinite timeout
		// means the HttpClient adds no request timeout of its own.
		if (options.Fetch != null) {
			fetchClient = new HttpClient(options.Fetch, false)
			{
				Timeout = Timeout.InfiniteTimeSpan
			};
		} else {
			fetchClient = AccountFetch.CreateClient();
		}
		HttpClient http = fetchClient;
		signal = new PublicSignalAuthenticatedClient(
			options.BaseUrl,
			HostDeviceId,
			options.Trust.SignDevicePayload,
			http);
	}

	public SessionKernelHostClient? Client => client;

	public SessionKernelHostClient? TerminalClient => terminalClient;

	public SessionKernelHostClient? PreviewClient => previewClient;

	public SessionKernelProcessMedia? Media => media;

	public HostLanDiscovery? Lan => lan;

	/// <summary>
	/// Read from the trust identity on every access rather than cached.
	/// </summary>
	public string HostDeviceId => JsJson.Str(options.Trust.Identity["deviceId"]);

	/// <summary>
	/// Fixed capability flags advertised to LAN discovery; closeWindow and workspace are always
	/// false.
	/// </summary>
	public JsonObject RemoteHostCapabilities() => new()
	{
		["desktop"] = true,
		["windows"] = true,
		["pointer"] = true,
		["keyboard"] = true,
		["physicalKeyboard"] = true,
		["inputMethod"] = true,
		["synchronizedText"] = true,
		["closeWindow"] = false,
		["workspace"] = false,
		["deviceTrust"] = true
	};

	/// <summary>
	/// View and control are always offered; the rest depend on settings and power support. For
	/// example, with clipboard enabled and restart/shutdown advertised but neither sleep nor wake,
	/// the list has six entries.
	/// </summary>
	public IReadOnlyList<string> AvailableCapabilities()
	{
		var list = new List<string> { "visual.view", "input.control" };
		if (JsJson.Bool(options.Trust.Settings["remote"]?["clipboardEnabled"]) == true) {
			list.AddRange(new[] { "clipboard.read", "clipboard.write" });
		}

		if (power.AdvertisesPowerCapabilities(true)) {
			list.AddRange(new[] { "system.restart", "system.shutdown" });
		}

		if (power.AdvertisesSleep(true)) {
			list.Add("system.sleep");
		}

		if (power.AdvertisesWake()) {
			list.Add("system.wake");
		}

		return list;
	}

	/// <summary>
	/// A request passes only when its requested capabilities fit the currently available list and
	/// the account check also succeeds; the list is recomputed on every call.
	/// </summary>
	public bool AuthorizeKernelRequest(JsonObject request)
	{
		return options.OptionalCapabilitiesAvailable(
				(JsonArray?)request["requestedCapabilities"], AvailableCapabilities(), false) &&
			options.Authority.AccountMatches(request);
	}

	/// <summary>
	/// Returns "id:generation" for the media client's current session, or null when there is no
	/// client or session; for session "abc" at generation 3 it yields "abc:3".
	/// </summary>
	private string? SessionKey()
	{
		(string Id, long Generation, string Device)? current = client?.CurrentSession();
		return current == null
			? null
			: $"{current.Value.Id}:{current.Value.Generation}";
	}

	public async Task Start(long accountEpoch = 1, Func<bool>? isCurrent = null)
	{
		// Waits for earlier teardowns first, so a new lane never launches while the previous one's
		// processes are still retiring.
		await retirement.WaitAsync(RetirementWait);
		epoch = accountEpoch;
		scopeCurrent = isCurrent ?? (() => true);
		Func<bool> current = scopeCurrent;
		ISessionKernelRecoveryTicket? claimed = null;
		// The retire callback runs only if the ticket it retires is still the runtime's current
		// ticket. It refers to claimed, which is assigned only when Claim returns, hence the
		// null-forgiving operator.
		claimed = recovery.Claim(
			$"{epoch}:{HostDeviceId}:{JsJson.Str(options.Trust.Identity["publicKeyFingerprintSha256"])}",
			current,
			() => RetireOwned(claimed!));
		ticket = claimed;
		try {
			// Power state is refreshed before any kernel launches; the Valid predicate lets the
			// refresh notice that the claim has gone stale.
			await power.Provider.Refresh(() => claimed.Valid());
			await Task.Run(power.AdvertisesWake);
			// The same validity check follows every awaited step below, so a superseded start
			// tears down what it built and returns quietly instead of publishing stale objects.
			if (!claimed.Valid()) {
				await RetireOwned(claimed);
				return;
			}

			// The media lane is the only one that asks for login-screen frames and hardware HEVC;
			// login frames are requested only when a login screen is configured.
			SessionKernelProcessMedia startedMedia = await SessionKernelProcessMedia.Create(new SessionKernelProcessMedia.CreateOptions
				{
					Executable = options.KernelExecutable,
					Sha256 = options.KernelSha256,
					ExcludeVpnAdapters = JsJson.Bool(options.Trust.Settings["connection"]?["bypassVpnForRemoteTraffic"]) == true,
					LoginScreenFrames = options.LoginScreen != null,
					HardwareHevc = true,
					OnFatal = claimed.Fatal,
					OnDiagnostic = options.OnDiagnostic,
					OwnBeforeLaunch = value => {
						// Throwing here stops the launch when the claim has gone stale; the catch
						// at the end of Start then marks the ticket fatal.
						if (!claimed.Valid()) {
							throw new OperationCanceledException(
								"session-kernel-start-retired");
						}

						media = value;
					},
					OnQuality = KernelMediaQuality.Recorder(options.UserDataRoot),
					OnEncoderRetirement = options.Log,
					MediaFallback = KernelMediaFallbackCache.Load(
						options.UserDataRoot,
						DateTimeOffset.UtcNow),
					OnMediaFallback = (kind, remembered, reason) => _ = Task.Run(() =>
						KernelMediaFallbackCache.Record(
							options.UserDataRoot,
							kind,
							remembered,
							reason,
							DateTimeOffset.UtcNow))
				});
			if (!claimed.Valid()) {
				await RetireOwned(claimed);
				return;
			}

			KernelCompositionInput composition = new(
				() => options.HelperPath);
			// Composition starts in secure-desktop mode when the local desktop is already locked.
			composition.SetSecureDesktop(input.LocalDesktopLocked());
			// Before a switch, the selection releases any keys still held by the last keyboard
			// owner; if that release fails, the switch is refused. The apply step then selects the
			// source in the media process for the current session generation.
			selection = new KernelSourceSelection<InputSource>(
				SessionKey,
				async () => {
					string? owner = keyboardOwner;
					if (owner != null && !(await input.ReleasePressedKeysForOwner(
							owner)).Ok) {
						throw new InvalidOperationException(
							"kernel-source-input-release-failed");
					}
				},
				async (sourceEpoch, handle) => {
					(string Id, long Generation, string Device)? session = client?.CurrentSession();
					if (!session.HasValue || media == null) {
						throw new InvalidOperationException("kernel-source-retired");
					}

					await media.SelectSource(
						session.Value.Generation,
						sourceEpoch,
						handle);
				},
				source => source.Id,
				source => source.Name);
			displayCatalog = new WindowsDisplayCatalog(SessionKey);
			// A fresh start forgets any monitor chosen in an earlier session.
			selectedDisplay = null;
			// Input for the selected monitor's id resolves to that display's bounds while the
			// display is still current; all other ids, and a stale display, fall back to the
			// source selection.
			kernelInput = new WindowsKernelInput(
				input,
				id => selectedDisplay is { } display &&
						id == display.Id &&
						display.Current()
					? new InputSource(
						id,
						"Screen",
						null,
						display.Bounds)
					: selection.Resolve(id),
				composition);
			// The framing key exists only while a session is active and the current source is
			// "screen:primary"; it combines session id, generation and source epoch, and is null
			// otherwise.
			applications = new KernelApplicationFraming(
				() => options.HelperPath,
				() => client?.CurrentSession() is { } active &&
						selection.CurrentSource() is { Item1: "screen:primary" } source
					? $"{active.Item1}:{JsJson.NumberToString(active.Item2)}:{JsJson.NumberToString(source.Item2)}"
					: null);
			// The media client is created before ConfigureLoginScreen because the login-screen
			// providers read this.client.
			client = SessionKernelHostClient.Create(ClientOptions(startedMedia, claimed, Lane.Media));
			ConfigureLoginScreen();
			// The terminal lane gets its own kernel process without login frames or hardware HEVC.
			if (options.TerminalLane) {
				SessionKernelProcessMedia terminalMedia = await SessionKernelProcessMedia.Create(new SessionKernelProcessMedia.CreateOptions
					{
						Executable = options.KernelExecutable,
						Sha256 = options.KernelSha256,
						ExcludeVpnAdapters = JsJson.Bool(options.Trust.Settings["connection"]?["bypassVpnForRemoteTraffic"]) == true,
						OnFatal = claimed.Fatal,
						OnDiagnostic = options.OnDiagnostic,
						OwnBeforeLaunch = value => {
							if (!claimed.Valid()) {
								throw new OperationCanceledException(
									"session-kernel-start-retired");
							}

							this.terminalMedia = value;
						}
					});
				if (!claimed.Valid()) {
					await RetireOwned(claimed);
					return;
				}

				terminalClient = SessionKernelHostClient.Create(
					ClientOptions(terminalMedia, claimed, Lane.Terminal));
			}
			// The media client starts before the terminal client; the validity check between them
			// stops a stale start from bringing up the terminal lane.
			await client.Start();
			if (!claimed.Valid()) {
				await RetireOwned(claimed);
				return;
			}
			if (terminalClient != null) {
				await terminalClient.Start();
			}
			if (!claimed.Valid()) {
				await RetireOwned(claimed);
				return;
			}
			if (options.PreviewLane) {
				// The preview lane starts in the background and is not awaited, so Start can
				// finish while preview launch and its retries continue.
				KernelLoop.Forget(StartPreviewLane(claimed));
			}
			if (options.LanDiscovery) {
				await StartLanDiscovery();
			}
		} catch {
			claimed.Fatal();
			throw;
		}
	}

	/// <summary>
	/// Retries preview startup while the claim is valid, still current, and no preview client
	/// exists. The delay starts at 30 seconds and doubles up to 10 minutes: 30, 60, 120, 240, 480,
	/// then 600 seconds.
	/// </summary>
	private async Task StartPreviewLane(ISessionKernelRecoveryTicket claimed)
	{
		double delayMilliseconds = 30000;
		while (claimed.Valid() && ticket == claimed && previewClient == null) {
			SessionKernelProcessMedia? startedMedia = null;
			// This local shadows the field; the field is written only through this.previewClient.
			SessionKernelHostClient? previewClient = null;
			try {
				startedMedia = await SessionKernelProcessMedia.Create(new SessionKernelProcessMedia.CreateOptions
					{
						Executable = options.KernelExecutable,
						Sha256 = options.KernelSha256,
						ExcludeVpnAdapters = JsJson.Bool(options.Trust.Settings["connection"]?["bypassVpnForRemoteTraffic"]) == true,
						OnFatal = () => {
							// A fatal preview process triggers a restart only while this claim is
							// current, and only for the media object stored in previewMedia at
							// that moment.
							if (ticket == claimed) {
								SessionKernelProcessMedia? failedMedia = previewMedia;
								if (failedMedia != null) {
									KernelLoop.Forget(RestartPreviewLane(claimed, failedMedia));
								}
							}
						},
						OnDiagnostic = options.OnDiagnostic,
						OwnBeforeLaunch = value => {
							if (!claimed.Valid()) {
								throw new OperationCanceledException(
									"session-kernel-start-retired");
							}

							previewMedia = value;
						}
					});
				if (!claimed.Valid() || ticket != claimed) {
					throw new OperationCanceledException(
						"session-kernel-start-retired");
				}

				previewClient = SessionKernelHostClient.Create(
					ClientOptions(startedMedia, claimed, Lane.Preview));
				// Published before Start so that RestartPreviewLane and Retire can find and stop
				// it while it is still starting.
				this.previewClient = previewClient;
				await previewClient.Start();
				if (!claimed.Valid() || ticket != claimed) {
					throw new OperationCanceledException(
						"session-kernel-start-retired");
				}
				return;
			} catch {
				// Fields are cleared only if they still point at this attempt's objects, so a
				// concurrent replacement is not wiped out.
				if (this.previewClient == previewClient) {
					this.previewClient = null;
				}
				if (startedMedia != null && previewMedia == startedMedia) {
					previewMedia = null;
				}
				await RetirePreviewLane(previewClient, startedMedia);
			}
			if (!claimed.Valid() || ticket != claimed) {
				return;
			}
			await Task.Delay(TimeSpan.FromMilliseconds(delayMilliseconds));
			delayMilliseconds = Math.Min(delayMilliseconds * 2, 600000);
		}
	}

	/// <summary>
	/// Stops a preview client and its media process while swallowing every failure, so callers can
	/// always continue with a retry or restart.
	/// </summary>
	private static async Task RetirePreviewLane(
		SessionKernelHostClient? client,
		SessionKernelProcessMedia? media)
	{
		try {
			await HostRuntimeRetirement.RetireNetworkAndMedia(
				() => client?.Stop() ?? Task.CompletedTask,
				() => media?.WaitForRetirement() ?? Task.CompletedTask,
				() => media == null || media.RetirementConfirmed);
		} catch {
		}
	}

	private async Task RestartPreviewLane(
		ISessionKernelRecoveryTicket claimed,
		SessionKernelProcessMedia failed)
	{
		// Does nothing when the failed media has already been replaced or retired. The fields are
		// cleared before teardown so the retry loop's previewClient == null condition lets a new
		// attempt start.
		if (previewMedia != failed) {
			return;
		}
		SessionKernelHostClient? failedClient = previewClient;
		previewClient = null;
		previewMedia = null;
		await RetirePreviewLane(failedClient, failed);
		if (claimed.Valid() && ticket == claimed) {
			await StartPreviewLane(claimed);
		}
	}

	private HostPreviewOptions PreviewOptions()
	{
		// A caller-supplied preview configuration is used as-is; otherwise a default port catalog
		// is created once and reused for every preview client.
		HostPreviewOptions? preview = options.Preview;
		if (preview != null) {
			return preview;
		}

		previewCatalog ??= PreviewPortCatalog.CreateDefault();
		PreviewPortCatalog catalog = previewCatalog;
		return new HostPreviewOptions
		{
			Enabled = () => HostWebPreviewSetting.Read(options.UserDataRoot),
			List = async allowed => await Task.Run(
				() => catalog.List(allowed, CancellationToken.None)),
			OwnPorts = () => catalog.OwnPorts()
		};
	}

	private void ConfigureLoginScreen()
	{
		HostLoginScreen? loginScreen = options.LoginScreen;
		if (loginScreen == null) {
			return;
		}

		// Installs two providers: one for login-screen input ownership and one for login-screen
		// frames. Both capture the client and session at call time.
		loginScreen.Configure(
			SynchronizationContext.Current ?? new SynchronizationContext(),
			() => {
				// The returned predicate stays true only while the desktop is locked, the same
				// client object is still current, and that session generation keeps input
				// authority.
				SessionKernelHostClient? client = this.client;
				(string Id, long Generation, string Device)? active =
					client?.CurrentSession();
				return client == null || !active.HasValue
					? null
					: (
						$"kernel:{active.Value.Id}:{active.Value.Generation}",
						() => loginScreen.Locked &&
							ReferenceEquals(this.client, client) &&
							client.InputAuthorityActive(
								active.Value.Id,
								active.Value.Generation));
			},
			() => {
				SessionKernelHostClient? client = this.client;
				SessionKernelProcessMedia? nativeMedia = media;
				(string Id, long Generation, string Device)? active =
					client?.CurrentSession();
				// No frame target is offered when the media process cannot produce login-screen
				// frames or no session is active.
				if (client == null ||
					nativeMedia == null ||
					!nativeMedia.SupportsLoginScreenFrames() ||
					!active.HasValue) {
					return null;
				}

				// Available re-verifies lock state, client and media identity, and view authority
				// each time; the frame-ready check adds a per-generation readiness test on top.
				bool Available() => loginScreen.Locked &&
					ReferenceEquals(this.client, client) &&
					ReferenceEquals(media, nativeMedia) &&
					client.ViewAuthorityActive(
						active.Value.Id,
						active.Value.Generation);
				return Available()
					? new KernelLoginScreenTarget(
						nativeMedia,
						$"{active.Value.Id}:{active.Value.Generation}",
						Available,
						() => Available() && nativeMedia.LoginScreenFrameReady(
							active.Value.Generation))
					: null;
			});
	}

	private async Task StartLanDiscovery()
	{
		// The discovery object is created once and reused across starts, with each Start resyncing
		// it. Network ownership is a no-op here and local pairing always reports the same fixed
		// inactive status.
		lan ??= new HostLanDiscovery(new HostLanDiscovery.Dependencies
		{
			RequireHostNetworkOwnership =
				() => Task.CompletedTask,
			Trust = () => new LanTrust(options.Trust),
			RemoteHostCapabilities = RemoteHostCapabilities,
			LocalPairingStatus = () => new LocalPairingServerStatus(
				false, null, null, Array.Empty<JsonObject>(), null)
		});
		await lan.Sync();
	}

	/// <summary>
	/// Adapts the trust store for LAN discovery; discovery counts as enabled only when settings
	/// connection.lanDiscovery is exactly true.
	/// </summary>
	private sealed class LanTrust : IHostLanDiscoveryTrust
	{
		private readonly HostDeviceTrustStore trust;

		public LanTrust(HostDeviceTrustStore trust)
		{
			this.trust = trust;
		}

		public JsonObject Identity() => trust.Identity;

		public bool LanDiscoveryEnabled() =>
			JsJson.Bool(trust.Settings["connection"]?["lanDiscovery"]) == true;

		public string SignLanDiscoveryPayload(string payload) =>
			trust.SignLanDiscoveryPayload(payload);
	}

	private SessionKernelHostClient.Options ClientOptions(
		SessionKernelProcessMedia nativeMedia,
		ISessionKernelRecoveryTicket claimed,
		Lane lane)
	{
		// Auxiliary lanes get no signaling route, session callback, input, display or source
		// handlers; only the media lane observes network changes.
		bool auxiliary = lane != Lane.Media;
		HostSignalingRoute? observed = auxiliary
			? null
			: options.SignalingRoute;
		SessionKernelHostClient.Options result = new() {
			Now = ServerClock.NowMs,
			BaseUrl = options.BaseUrl,
			Identity = options.Trust.Identity,
			AllowLoopbackTestTransport = options.AllowLoopbackTestTransport,
			Fetch = options.Fetch,
			CreateTransport = observed != null
				? observed.KernelTransport(
					options.CreateTransport ?? HostKernelSocket.CreateFactory(),
					options.OnDiagnostic)
				: options.CreateTransport,
			ObserveNetwork = observed == null
				? null
				: changed => KernelNetworkWatch.Watch(() => {
					observed.Invalidate();
					changed();
				}),
			Lane = lane switch
			{
				Lane.Terminal => "terminal",
				Lane.Preview => "preview",
				_ => null
			},
			Preview = lane == Lane.Preview ? PreviewOptions() : null,
			Store = options.AuthorizationStore,
			RenewLocalGrant = options.RenewLocalGrant,
			OnPermissionRequired = (request, token) => {
				if (!claimed.Valid() || token.IsCancellationRequested) {
					return;
				}
				SessionKernelHostClient? owner = lane switch {
					Lane.Terminal => terminalClient,
					Lane.Preview => previewClient,
					_ => client
				};
				KernelLoop.Forget(owner?.DecidePendingPermission(
						JsJson.Str(request["requestId"]),
						AuthorizeKernelRequest(request) ? "always-allow" : "reject") ??
					Task.CompletedTask);
			},
			OnDiagnostic = options.OnDiagnostic,
			OnSession = auxiliary
				? null
				: (session, state) => {
					// The login screen learns about each media session change, keyed
					// "kernel:id:generation", with a predicate requiring a valid claim and active
					// input authority.
					options.LoginScreen?.SessionChanged(
						$"kernel:{session.SessionId}:{session.Generation}",
						state,
						session.Controlling,
						input.LocalDesktopLocked(),
						() => claimed.Valid() && (client?.InputAuthorityActive(
								session.SessionId,
								session.Generation) ??
							false));
					options.OnSession?.Invoke(session, state);
				},
			SignSerializedPayload = payload => claimed.Valid()
				? options.Trust.SignDevicePayload(payload)
				: throw new InvalidOperationException(
					"session-kernel-native-owner-invalid"),
			IsCurrent = claimed.Valid,
			RefreshSameAccountAuthority =
				options.Authority.Refresh,
			RefreshSameAccountAuthorityForAdmission =
				options.Authority.Admission,
			AuthorizeSameAccountRequest = request =>
				AuthorizeKernelRequest(request),
			RequestTurnCredential = async sessionId =>
				await (await signal.Client())
					.RequestTurnCredential(
						sessionId,
						CancellationToken.None),
			Media = nativeMedia,
			ServiceProtocol = new HostServiceProtocol
			{
				TerminalParser = payload =>
					RemoteTerminalContract.ParseRequest(payload) != null
						? (JsonObject)payload.DeepClone()
						: null
			},
			Services = lane == Lane.Preview
				? new KernelServiceHandlers()
				: auxiliary
					? new KernelServiceHandlers
					{
						Terminal = async (request, owner, stillAllowed) => {
							// Checked before the lazy terminal service is created; the handler
							// also passes a combined predicate, so the service can stop once
							// either permission or the claim lapses.
							if (!stillAllowed() || !claimed.Valid()) {
								throw new InvalidOperationException(
									"terminal-unavailable");
							}
							RemoteTerminalService service = EnsureTerminals() ??
								throw new InvalidOperationException(
									"terminal-unavailable");
							return await service.Handle(
									request,
									new RemoteTerminalOwner(
										owner.SessionKey,
										owner.AccountId,
										owner.ControllerDeviceId,
										owner.ControllerFingerprint,
										owner.ControllerName,
										owner.TerminalLimit),
									() => stillAllowed() && claimed.Valid());
						},
						DetachTerminals = value => terminals?.DetachSession(value)
					}
					: MediaServices(claimed),
			ApplyInput = auxiliary
				? (_, _) => Task.FromResult(false)
				: ApplyInput,
			PrivacyScreen = auxiliary
				? null
				: async (binding, enabled, live) =>
					await privacy.Set(
						$"kernel:{binding.SessionId}:{binding.Generation}",
						enabled,
						() => claimed.Valid() && live()),
			InputBoundary = auxiliary
				? null
				: () => input.DesktopBoundary.Current(),
			WasSecondaryDisplay = auxiliary
				? null
				: sourceEpoch =>
					(selection?.CurrentSource() is { } capture &&
						capture.Item2 == sourceEpoch &&
						capture.Item1.StartsWith("screen:", StringComparison.Ordinal) &&
						capture.Item1 != "screen:primary"),
			OnSourceClosed = auxiliary
				? null
				: sourceEpoch => {
					// When a source closes, composition is closed, the selection is told, and the
					// last keyboard owner's pressed keys are released in the background.
					kernelInput?.CloseComposition();
					selection?.SourceClosed(sourceEpoch);
					if (keyboardOwner is { } owner) {
						KernelLoop.Forget(input.ReleasePressedKeysForOwner(owner));
					}
				},
			ListDisplays = auxiliary
				? null
				: allowed => allowed() && !input.LocalDesktopLocked() &&
					selection?.CurrentSource() is { } current
					? displayCatalog?.List(current.Item1) ??
						[]
					: [],
			SelectDisplay = auxiliary
				? null
				: async (sourceId, allowed) => {
					(string Id, long Generation, string Device)? active =
						client?.CurrentSession();
					// Requires an active session, permission, an unlocked desktop and a known
					// display id before any state changes.
					if (!active.HasValue || !allowed() || input.LocalDesktopLocked() ||
						displayCatalog?.Find(sourceId) is not { } target) {
						throw new InvalidOperationException("kernel-display-unavailable");
					}
					kernelInput?.CloseComposition();
					// The inner step rechecks that the target is still current and the desktop
					// unlocked, switches the monitor in the media process, and records
					// selectedDisplay only after that succeeds.
					return await selection!.SelectDisplay(sourceId, allowed, async epoch => {
						if (!target.Current() || input.LocalDesktopLocked()) {
							throw new InvalidOperationException("kernel-display-retired");
						}
						await nativeMedia.SelectMonitor(
							active.Value.Generation,
							epoch,
							target.Handle);
						selectedDisplay = target;
					});
				},
			ListSources = auxiliary
				? null
				: _ => Task.FromResult(new JsonArray(SessionKernelView.PrimarySource())),
			CurrentDisplaySource = auxiliary || lane == Lane.Preview
				? null
				: () => selection?.CurrentSource(),
			CursorState = auxiliary
				? null
				: (source, stillAllowed) => {
					// Both source id and epoch must match the current selection, and permission is
					// checked again after reading the snapshot, so a stale cursor is never
					// returned.
					var capture = selection!.CurrentSource();
					if (!stillAllowed() || capture == null ||
						!string.Equals(source.SourceId, capture.Value.Item1, StringComparison.Ordinal) ||
						source.SourceEpoch != capture.Value.Item2) {
						throw new InvalidOperationException("kernel-cursor-retired");
					}
					KernelCursorSnapshot snapshot = cursorState.Read();
					return stillAllowed()
						? Task.FromResult(snapshot)
						: throw new InvalidOperationException("kernel-cursor-retired");
				},
			SelectSource = auxiliary
				? null
				: (sourceId, stillAllowed) => {
					// Composition is closed before switching so partial text is not committed into
					// the new source.
					kernelInput?.CloseComposition();
					return selection!.Select(sourceId, stillAllowed);
				},
			FocusedInput = auxiliary
				? null
				: (sourceId, allowed) => ReadFocus(
					sourceId,
					allowed,
					false),
			MagicButtonFocus = auxiliary
				? null
				: (sourceId, allowed) => ReadFocus(
					sourceId,
					allowed,
					true),
			Applications = auxiliary
				? null
				: new HostKernelApplications(applications!,
					(sourceId, epoch) => selection!.InputScope(sourceId, epoch),
					stillAllowed => input.InputContext.Ordinary(stillAllowed),
					() => kernelInput?.CloseComposition(),
					async () => {
						string? owner = keyboardOwner;
						return owner == null ||
							(await input.ReleasePressedKeysForOwner(owner)).Ok;
					}),
			InputContext = auxiliary
				? null
				: async (sourceId, stillAllowed) => {
					// The context is read only for the currently selected source, and stays valid
					// while both the caller's permission and that source's epoch scope hold.
					var capture = selection!.CurrentSource();
					if (capture == null || sourceId != capture.Value.Item1) {
						throw new InvalidOperationException("kernel-context-retired");
					}
					Func<bool> sourceAllowed = selection.InputScope(
						capture.Value.Item1,
						capture.Value.Item2);
					KernelInputContext snapshot = await input.InputContext.ReadReady(
						capture.Value.Item1,
						capture.Value.Item2,
						() => stillAllowed() && sourceAllowed(),
						async current => {
							// Login-screen input preparation needs a configured login screen and a
							// still-current session; either missing aborts the context read.
							HostLoginScreen? screen = options.LoginScreen;
							if (screen == null) {
								throw new InvalidOperationException("login-input-unavailable");
							}
							(string Id, long Generation, string Device)? active = client?.CurrentSession();
							if (!active.HasValue ||
								!current()) {
								throw new InvalidOperationException("kernel-context-retired");
							}
							await screen.LoginInput.Prepare(
									$"kernel:{active.Value.Id}:{active.Value.Generation}",
									current);
						});
					return new JsonObject
					{
						["sourceId"] = snapshot.SourceId,
						["sourceEpoch"] = snapshot.SourceEpoch,
						["inputMode"] = snapshot.InputMode
					};
				},
			ReplaceDesktop = auxiliary
				? null
				: async (announce, allowed) => {
					(string Id, long Generation, string Device)? active = client?.CurrentSession();
					// Revokes the session's login-screen ownership and captures the desktop
					// boundary before replacing. Inside, it re-prepares login input only if input
					// authority is still active, with a predicate valid only while the boundary is
					// unchanged. It then resets the desktop in media and forgets the selected
					// monitor.
					if (active == null || media == null) {
						throw new InvalidOperationException("kernel-desktop-retired");
					}
					kernelInput?.CloseComposition();
					string owner =
						$"kernel:{active.Value.Id}:{active.Value.Generation}";
					object boundary = input.DesktopBoundary.Current();
					options.LoginScreen?.Revoke(owner);
					await selection!.ReplaceDesktop(announce, allowed, async sourceEpoch => {
						if (client?.InputAuthorityActive(
								active.Value.Id,
								active.Value.Generation) == true) {
							options.LoginScreen?.Prepare(
								owner,
								input.LocalDesktopLocked(),
								() => allowed() &&
									input.DesktopBoundary.Current() == boundary);
						}
						await media.ResetDesktop(
							active.Value.Generation,
							sourceEpoch);
						selectedDisplay = null;
					});
				},
			OnState = auxiliary
				? null
				: state => {
					// Only "session-closed" has an effect. The owner fields are cleared at once so
					// new input sets them fresh; the releases run in the background and their
					// failures are ignored.
					if (state != "session-closed") {
						return;
					}
					kernelInput?.CloseComposition();
					selectedDisplay = null;
					string? owner = keyboardOwner;
					string? peer = controllerOwner;
					keyboardOwner = controllerOwner = null;
					async Task ReleaseOwners()
					{
						try {
							if (owner != null) {
								await input.ReleasePressedKeysForOwner(
									owner);
							}
							if (peer != null) {
								await input.ReleaseRemoteControllerControlIfPeerUnused(
									peer);
							}
						} catch {
						}
					}
					KernelLoop.Forget(ReleaseOwners());
				}
		};
		return result;
	}

	/// <summary>
	/// Creates the terminal service on first use and reuses it. Relationship standing maps
	/// "control" and "view-only" and treats any other value as absent. An owner counts as live only
	/// when its device matches the terminal session's controller, its session key starts with
	/// "id:generation:" (for example "abc:3:" for session abc at generation 3), and input authority
	/// is active.
	/// </summary>
	private RemoteTerminalService? EnsureTerminals()
	{
		if (terminals != null) {
			return terminals;
		}

		var authority = new RemoteTerminalAuthority(controller => {
			string standing =
				SameAccountControllerAuthorization.SameAccountTerminalStanding(
					options.AdmittedAccountId(),
					options.AuthorizationStore.FindEffectiveRelationship(
						controller.AccountId,
						controller.ControllerDeviceId,
						controller.ControllerFingerprint),
					controller.AccountId,
					controller.ControllerDeviceId,
					controller.ControllerFingerprint);
			return standing switch {
				"control" => RemoteTerminalRelationshipStanding.Control,
				"view-only" => RemoteTerminalRelationshipStanding.ViewOnly,
				_ => RemoteTerminalRelationshipStanding.Absent
			};
		}, owner => {
			(string Id, long Generation, string Device)? active = terminalClient?.CurrentSession();
			return terminalClient != null &&
				active.HasValue &&
				active.Value.Device == owner.ControllerDeviceId &&
				owner.SessionKey.StartsWith(
					$"{active.Value.Id}:{active.Value.Generation}:",
					StringComparison.Ordinal) &&
				terminalClient.InputAuthorityActive(
					active.Value.Id,
					active.Value.Generation);
		});
		RemoteTerminalService service = new(new RemoteTerminalServiceOptions
		{
			Factory = options.TerminalFactory ?? new ConPtyRemoteTerminalFactory(),
			Authority = authority
		});
		terminals = service;
		return service;
	}

	public RemoteTerminalService? Terminals => terminals;

	/// <summary>
	/// Every scope callback delegates to the selection's input scope for the given source id and
	/// epoch; power handlers also receive the claim's validity so they stop once the ticket
	/// retires.
	/// </summary>
	private KernelServiceHandlers MediaServices(
		ISessionKernelRecoveryTicket claimed) => new() {
		PowerScope = (sourceId, sourceEpoch) =>
			selection!.InputScope(sourceId, sourceEpoch),
		PowerAvailable = stillAllowed =>
			power.Availability(stillAllowed, claimed.Valid),
		PowerExtras = stillAllowed => power.Extras(stillAllowed, claimed.Valid),
		WakeSend = (request, stillAllowed) =>
			power.WakeSend(request, stillAllowed, claimed.Valid),
		Power = (request, stillAllowed, binding, sourceEpoch, owner) =>
			power.Power(
				request,
				stillAllowed,
				new KernelCommandBinding(
					binding.SessionId,
					binding.Generation,
					binding.Nonce),
				(long)sourceEpoch,
				new Prirovia.Desktop.Host.Power.KernelPowerOwner(owner.AccountId, owner.ControllerFingerprint),
				claimed.Valid,
				selection!.CurrentSource()?.Item1,
				JsJson.Str(
					options.Trust.Identity["publicKeyFingerprintSha256"])),
		CompositionScope = (sourceId, sourceEpoch) =>
			selection!.InputScope(sourceId, sourceEpoch),
		CloseComposition = () => kernelInput?.CloseComposition(),
		Composition = async (payload, stillAllowed) => {
			// The permission predicate is narrowed to the ordinary input context; without an
			// active session or permission the result is a "stale" status.
			stillAllowed = input.InputContext.Ordinary(stillAllowed);
			(string Id, long Generation, string Device)? active =
				client?.CurrentSession();
			if (!active.HasValue || !stillAllowed()) {
				return new JsonObject {
					["status"] = "stale"
				};
			}

			// Recorded before applying so a later session close releases this controller even if
			// composition fails.
			controllerOwner = active.Value.Device;
			string status = await kernelInput!.ApplyComposition(
					$"{active.Value.Id}:{active.Value.Generation}",
					active.Value.Device,
					payload,
					stillAllowed);
			return new JsonObject {
				["status"] = status
			};
		},
		ClipboardScope = (sourceId, sourceEpoch) =>
			selection!.InputScope(sourceId, sourceEpoch),
		Clipboard = async (png, stillAllowed) => {
			// Control is taken for the controller before writing, with permission rechecked after
			// each await; the result is true only when the write reports "written" and permission
			// still holds.
			stillAllowed = input.InputContext.Ordinary(stillAllowed);
			(string Id, long Generation, string Device)? active =
				client?.CurrentSession();
			if (!active.HasValue || !stillAllowed()) {
				return false;
			}
			await input.EnsureRemoteControllerControl(active.Value.Device);
			if (!stillAllowed()) {
				return false;
			}
			controllerOwner = active.Value.Device;
			return RemoteClipboardImage.WriteWindowsClipboardPng(
					png,
					stillAllowed) ==
				"written" &&
				stillAllowed();
		}
	};

	/// <summary>
	/// Input is accepted only while permission, the source epoch scope and, for most kinds, the
	/// selected monitor remain current; the owner fields are updated before the operation is
	/// applied.
	/// </summary>
	private async Task<bool> ApplyInput(
		SessionKernelInputOperation operation,
		Func<bool> stillAllowed)
	{
		(string Id, long Generation, string Device)? active =
			client?.CurrentSession();
		Func<bool> sourceAllowed = selection!.InputScope(
			operation.Body["sourceId"],
			operation.Body["sourceEpoch"]);
		WindowsDisplayCatalog.Choice? display = selectedDisplay;
		// Releases do not need the selected monitor to be current, so stuck keys and buttons can
		// still be freed after the display goes away. A pointer-button with action "up" gives
		// false, while "down" gives true.
		bool needsCurrentDisplay = operation.Kind
			is not "release-keys"
			and not "keyboard-heartbeat" &&
			(operation.Kind != "pointer-button" ||
				JsJson.Str(operation.Body["action"]) != "up");
		bool Current() => stillAllowed() &&
			sourceAllowed() &&
			(!needsCurrentDisplay ||
				display == null ||
				display.Current());
		if (!active.HasValue || !Current()) {
			return false;
		}

		string owner = $"kernel:{active.Value.Id}:{active.Value.Generation}";
		keyboardOwner = owner;
		controllerOwner = active.Value.Device;
		// Elapsed milliseconds are recorded with each refusal or exception.
		long started = Environment.TickCount64;
		try {
			bool accepted = await kernelInput!.Apply(
					operation.Kind,
					operation.Body,
					owner,
					active.Value.Device,
					Current);
			if (!accepted) {
				input.RecordInputRefused(
					operation.Kind,
					"not-applied",
					Environment.TickCount64 - started);
			}
			return accepted;
		} catch (Exception problem) {
			input.RecordInputRefused(
				operation.Kind,
				problem.Message,
				Environment.TickCount64 - started);
			throw;
		}
	}

	/// <summary>
	/// Queries whether the focused element is editable for the selected source and throws if the
	/// source, its epoch or permission changes before the answer returns.
	/// </summary>
	private async Task<JsonObject> ReadFocus(
		string sourceId,
		Func<bool> stillAllowed,
		bool forMagicButtons)
	{
		(string, double)? selected = selection!.CurrentSource();
		if (!selected.HasValue ||
			selected.Value.Item1 != sourceId ||
			!stillAllowed()) {
			throw new InvalidOperationException("kernel-focus-retired");
		}

		Func<bool> sourceAllowed = selection.InputScope(
			selected.Value.Item1,
			selected.Value.Item2);
		bool Current() => stillAllowed() && sourceAllowed();
		bool editable = await input.FocusedInput.Query(Current, forMagicButtons);
		if (!Current()) {
			throw new InvalidOperationException("kernel-focus-retired");
		}
		return new JsonObject {
			["sourceId"] = selected.Value.Item1,
			["sourceEpoch"] = selected.Value.Item2,
			["editable"] = editable
		};
	}

	/// <summary>
	/// Retires only when the given ticket is still current, so a stale start cannot tear down a
	/// newer start's lanes.
	/// </summary>
	private Task RetireOwned(ISessionKernelRecoveryTicket owner) =>
		ticket == owner ? Retire() : Task.CompletedTask;
	/// <summary>
	/// Releases the privacy screen without waiting and retires login-screen and kernel input. All
	/// lane fields are snapshotted and set to null before any teardown, so a following Start sees a
	/// clean runtime.
	/// </summary>
	private Task Retire()
	{
		KernelLoop.Forget(privacy.Release());
		options.LoginScreen?.Retire();
		kernelInput?.Retire();
		SessionKernelHostClient? client = this.client;
		SessionKernelHostClient? terminalClient = this.terminalClient;
		SessionKernelProcessMedia? media = this.media;
		SessionKernelProcessMedia? terminalMedia = this.terminalMedia;
		SessionKernelHostClient? previewClient = this.previewClient;
		SessionKernelProcessMedia? previewMedia = this.previewMedia;
		this.previewClient = this.terminalClient = this.client = null;
		this.previewMedia = this.terminalMedia = this.media = null;
		// Each new retirement is chained with the previous one, so Start waits for every earlier
		// teardown, not just the latest. An earlier teardown that failed or ran past the
		// retirement wait no longer fails or holds up the later ones.
		retirement = Task.WhenAll(
			Settled(retirement),
			HostRuntimeRetirement.RetireNetworkAndMedia(
				() => client?.Stop() ?? Task.CompletedTask,
				() => media?.WaitForRetirement() ?? Task.CompletedTask,
				() => media == null || media.RetirementConfirmed),
			HostRuntimeRetirement.RetireNetworkAndMedia(
				() => terminalClient?.Stop() ?? Task.CompletedTask,
				() => terminalMedia?.WaitForRetirement() ?? Task.CompletedTask,
				() => terminalMedia == null || terminalMedia.RetirementConfirmed),
				HostRuntimeRetirement.RetireNetworkAndMedia(
					() => previewClient?.Stop() ?? Task.CompletedTask,
					() => previewMedia?.WaitForRetirement() ?? Task.CompletedTask,
					() => previewMedia == null || previewMedia.RetirementConfirmed));
		return retirement;
	}

	/// <summary>
	/// Turns a failed or over-long earlier teardown into a completed task; WaitAsync only stops
	/// waiting, and the teardown itself keeps running.
	/// </summary>
	private static async Task Settled(Task task)
	{
		try {
			await task.WaitAsync(RetirementWait);
		} catch {
		}
	}

	public Task Stop()
	{
		// Bounds the shutdown wait to the retirement limit and throws on timeout.
		return StopForShutdown().WaitAsync(RetirementWait);
	}

	internal Task StopForShutdown()
	{
		// Recovery is stopped first so the teardown below does not trigger an automatic restart.
		recovery.Stop();
		return Retire();
	}

	/// <summary>
	/// Forwards lock changes to input and the login screen. If the media client's desktop
	/// notification faults, the whole runtime is stopped, with the continuation on the caller's
	/// synchronization context when there is one.
	/// </summary>
	public void DesktopLocked(bool locked)
	{
		input.ObserveDesktopLocked(locked);
		if (locked) {
			options.LoginScreen?.OnDesktopLocked();
		} else {
			options.LoginScreen?.OnDesktopUnlocked();
		}
		SessionKernelHostClient? client = this.client;
		if (client != null) {
			KernelLoop.Forget(client.DesktopChanged().ContinueWith(
					task => task.IsFaulted ? Stop() : Task.CompletedTask,
					SynchronizationContext.Current == null
						? TaskScheduler.Default
						: TaskScheduler.FromCurrentSynchronizationContext())
				.Unwrap());
		}
	}

	public bool Started => client != null;

	public async ValueTask DisposeAsync()
	{
		// Recovery is reset rather than stopped here. Terminal and LAN shutdown failures are
		// ignored, the retirement wait is bounded, and the login screen is disposed last.
		recovery.Reset();
		if (terminals != null) {
			try {
				await terminals.Shutdown();
			} catch {
			}
		}
		if (lan != null) {
			try {
				await lan.Close();
			} catch {
			}
		}
		await Retire().WaitAsync(RetirementWait);
		options.LoginScreen?.Dispose();
	}
}
